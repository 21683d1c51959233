/*
 * Runs the remove assembly's Engine against an install that setup's Engine wrote into Plugins,
 * calling its Main through reflection. Answer clicks Yes or No on each message box, and any other
 * window fails the test. Message texts, the remaining tree, the uninstall key and the exit code
 * are then checked.
 */
extern alias setup;
extern alias remove;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using Engine = remove::Engine;

/// <summary>
/// The uninstaller against what the installer wrote into Plugins; the MoveFileExW stand-in lists
/// its scheduled paths in pending-removals.txt in the working folder.
/// </summary>
public class Uninstaller : Host
{
  /// <summary>
  /// The confirmation every run that finds a valid install asks first.
  /// </summary>
  const string Question = "Close your DAW. Uninstall garvitra. Acoustic?\nYour presets and favourites will be kept.";
  void Install() { setup::Engine.SelectFolder(At("Plugins")); setup::Engine.Install(); }
  void Main(params string[] clicks) { Answer(() => Call(typeof(Engine), "Main"), f => Assert.Fail("window opened"), clicks); }

  [Fact] public void NothingRecordedExitsAtOnce()
  {
    // With no uninstall key, Main shows nothing and keeps exit code 0.
    Main();
    Assert.Empty(said); Assert.Equal(0, Environment.ExitCode);
  }

  [Fact] public void InvalidSavedLocationFails()
  {
    // A relative InstallLocation is rejected with exit code 1.
    using (var key = Registry.LocalMachine.CreateSubKey(Key)) key.SetValue("InstallLocation", "Plugins/garvitra.vst3");
    Main();
    Assert.Equal(new[] { "Invalid install location." }, said);
    Assert.Equal(1, Environment.ExitCode);
  }

  [Fact] public void NoChangesNothing()
  {
    Install(); var before = Tree();
    Main("No");
    Assert.Equal(new[] { Question }, said);
    Assert.Equal(before, Tree());
    Assert.NotNull(Registry.LocalMachine.OpenSubKey(Key));
  }

  [Fact] public void YesRemovesSchedulesAndKeepsFoldersInUse()
  {
    // notes.txt was not installed, so it and the folders above it must survive removal.
    Install(); File.WriteAllText(At("Plugins/garvitra.vst3/Contents/notes.txt"), "mine");
    Main("Yes");
    Assert.Equal(new[] { Question, "The plug-in has been removed. Windows will remove the uninstaller at the next restart." }, said);
    // The running uninstaller is renamed to a name starting with "Remove.exe.", then it and its
    // folder are scheduled, in that order, for removal at restart.
    var pending = Directory.GetFiles(At("garvitra/Acoustic")).Single();
    Assert.StartsWith(At("garvitra/Acoustic/Remove.exe."), pending);
    Assert.Equal(new[] { pending, At("garvitra/Acoustic") }, File.ReadAllLines(At("pending-removals.txt")).Select(p => p.Replace('\\', '/')));
    Assert.Equal(new[] { "Plugins", "Plugins/garvitra.vst3", "Plugins/garvitra.vst3/Contents", "Plugins/garvitra.vst3/Contents/notes.txt",
      "garvitra", "garvitra/Acoustic", pending.Substring(root.Length + 1), "pending-removals.txt" }, Tree());
    Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
    Assert.Equal(0, Environment.ExitCode);
  }

  [Fact] public void FailedStepKeepsWhatIsDoneAndExitsWithOne()
  {
    // Deleting Remove.exe makes a later step fail: files already removed stay gone, empty folders
    // stay, the key is deleted and the exit code is 1.
    Install(); File.Delete(At("garvitra/Acoustic/Remove.exe"));
    Main("Yes");
    Assert.StartsWith("Close your DAW and try uninstalling again.\n", said[1]);
    Assert.Equal(new[] { "Plugins", "Plugins/garvitra.vst3", "Plugins/garvitra.vst3/Contents", "Plugins/garvitra.vst3/Contents/Resources",
      "Plugins/garvitra.vst3/Contents/x86_64-win", "garvitra", "garvitra/Acoustic" }, Tree());
    Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
    Assert.Equal(1, Environment.ExitCode);
  }

  [Fact] public void LinkInPathFailsBeforeAnyDelete()
  {
    // ReadSettings runs before the move so Engine holds the bundle path, which now passes through
    // the Plugins link; Remove refuses before deleting anything and keeps the key.
    Install(); Engine.ReadSettings();
    Directory.Move(At("Plugins"), At("Real")); Link("Plugins", "Real");
    var before = Tree();
    Assert.StartsWith("The path contains a link.", Assert.Throws<IOException>(() => Engine.Remove()).Message);
    Assert.Equal(before, Tree());
    Assert.NotNull(Registry.LocalMachine.OpenSubKey(Key));
  }
}
