/*
 * Drives the setup assembly's Engine and Setup window, either by calling Engine directly or by
 * showing the window and pressing its buttons, with Answer clicking through message boxes and
 * recording their texts in said. Every test starts from the emptied scratch root, whose default
 * folder is root/VST3. Private members are reached through Get and Call. Results are checked
 * against Tree(), the uninstall registry key and Environment.ExitCode.
 */
extern alias setup;
extern alias remove;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Engine = setup::Engine;

public class Installer : Host
{
  /// <summary>
  /// Root-relative paths in the ordinal order Tree() returns, expected after one install into
  /// Plugins: the bundle under Plugins and the garvitra/Acoustic folder beside it at the root.
  /// </summary>
  static readonly string[] Installed = { "Plugins", "Plugins/garvitra.vst3", "Plugins/garvitra.vst3/Contents",
    "Plugins/garvitra.vst3/Contents/Resources", "Plugins/garvitra.vst3/Contents/Resources/moduleinfo.json",
    "Plugins/garvitra.vst3/Contents/x86_64-win", "Plugins/garvitra.vst3/Contents/x86_64-win/garvitra.vst3",
    "garvitra", "garvitra/Acoustic", "garvitra/Acoustic/Credits.txt", "garvitra/Acoustic/Remove.exe" };
  /// <summary>
  /// Invokes Engine's private static Paths for a bundle; the tests read indexes 0 to 3 as the files
  /// written from payloads r0 to r3, and index 3 as the file the registry names as DisplayIcon and
  /// UninstallString.
  /// </summary>
  static string[] Files(string bundle) { return (string[])Call(typeof(Engine), "Paths", bundle); }
  /// <summary>
  /// DoEvents lets the shown window handle its pending messages before a test reads or clicks its
  /// controls.
  /// </summary>
  setup::Setup Window() { var w = new setup::Setup(); w.Show(); Application.DoEvents(); return w; }

  [Fact] public void StartShowsSavedFolderAndLanguage()
  {
    using (var key = Registry.LocalMachine.CreateSubKey(Key)) { key.SetValue("InstallLocation", At("Plugins/garvitra.vst3")); key.SetValue("SetupLanguage", "ru"); }
    string[] texts = null; Image art = null;
    // onForm runs only for the non-message-box window; closing it there ends Main, so Answer
    // returns.
    Answer(() => Call(typeof(setup::Setup), "Main"), f => { texts = f.Controls.OfType<Button>().Select(b => b.Text).ToArray(); art = (Image)Get(f, "art"); f.Close(); });
    Assert.Equal(new[] { "Отмена", "Установить", "РУС", "ENG", "Изменить…", "По умолчанию" }, texts);
    Assert.Equal(new Size(336, 504), art.Size);
    // Main adopted the saved InstallLocation as the bundle.
    Assert.Equal(At("Plugins/garvitra.vst3"), Engine.bundle);
    Assert.Empty(said); Assert.Equal(0, Environment.ExitCode);
  }

  [Fact] public void StartWithInvalidSavedLocationFails()
  {
    // The saved path does not end in garvitra.vst3, so Main shows one message and sets exit code 1
    // without opening a window.
    using (var key = Registry.LocalMachine.CreateSubKey(Key)) key.SetValue("InstallLocation", At("Plugins/other"));
    Answer(() => Call(typeof(setup::Setup), "Main"), f => Assert.Fail("window opened"));
    Assert.Equal(new[] { "Invalid install location." }, said);
    Assert.Equal(1, Environment.ExitCode);
  }

  [Fact] public void LanguageSwitchesTextsAndIsSaved()
  {
    Engine.SelectFolder(At("Plugins"));
    var w = Window();
    Button(w, "РУС").PerformClick();
    Assert.Equal(new[] { "Отмена", "Установить", "РУС", "ENG", "Изменить…", "По умолчанию" }, w.Controls.OfType<Button>().Select(b => b.Text));
    // After the install the action button reads "Готово"; clearing ru and rereading settings in
    // both engines proves the language was written where the uninstaller also reads it.
    Button(w, "Установить").PerformClick();
    Assert.Equal("Готово", ((Button)Get(w, "action")).Text);
    Engine.ru = false; Engine.ReadSettings(); remove::Engine.ReadSettings();
    Assert.True(Engine.ru); Assert.True(remove::Engine.ru);
  }

  [Fact] public void SelectFolderNormalizesAndRefuses()
  {
    // A trailing backslash is accepted, and garvitra.vst3 is appended to a folder of another name;
    // a path already ending in garvitra.vst3 is kept as given.
    Engine.SelectFolder(At("Plugins") + "\\");
    Assert.Equal(At("Plugins/garvitra.vst3"), Engine.bundle);
    Engine.SelectFolder(At("Other/garvitra.vst3"));
    Assert.Equal(At("Other/garvitra.vst3"), Engine.bundle);
    // Paths nested inside another .vst3 folder or passing through a symbolic link are refused with
    // IOException, and each refusal leaves bundle unchanged.
    Assert.Throws<IOException>(() => Engine.SelectFolder(At("Else.vst3/Sub")));
    Link("Linked", "Real");
    Assert.Throws<IOException>(() => Engine.SelectFolder(At("Linked/Sub")));
    Assert.Equal(At("Other/garvitra.vst3"), Engine.bundle);
  }

  [Fact] public void RefusedPickWarnsAndKeepsChoice()
  {
    Engine.SelectFolder(At("Plugins"));
    // Turning the default VST3 folder into a link makes the "Use default" choice fail in the
    // window.
    Link("VST3", "Real");
    var w = Window();
    Answer(() => Button(w, "Use default").PerformClick());
    Assert.Equal(new[] { "The path contains a link. Check the folder " + At("VST3") }, said);
    Assert.Equal(At("Plugins/garvitra.vst3"), Engine.bundle);
  }

  [Fact] public void UseDefaultShowsOnlyForAnotherFolder()
  {
    Engine.SelectFolder(At("Plugins"));
    var w = Window(); var reset = Button(w, "Use default");
    Assert.True(reset.Visible);
    reset.PerformClick();
    Assert.Equal(At("VST3/garvitra.vst3"), Engine.bundle);
    Assert.False(reset.Visible);
  }

  [Fact] public void TooltipShowsFullPathOverDrawnPath()
  {
    // Both the mouse position and the drawn path scale with the window's scale factor: at a scale
    // of 1.5 the point becomes (750, 540).
    var w = Window(); var scale = (float)Get(w, "scale"); var tip = (ToolTip)Get(w, "tip");
    Call(w, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)(500 * scale), (int)(360 * scale), 0));
    Assert.Equal(At("VST3/garvitra.vst3"), tip.GetToolTip(w));
    Call(w, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 0));
    // Moving away from the path clears the tooltip to an empty string.
    Assert.Equal("", tip.GetToolTip(w));
  }

  [Fact] public void InstallWritesFilesAndEntryThenFinishCloses()
  {
    Engine.SelectFolder(At("Plugins"));
    var w = Window();
    Button(w, "Install").PerformClick();
    Assert.Equal(Installed, Tree());
    var files = Files(Engine.bundle);
    // Each of the first four installed files must equal its embedded payload byte for byte.
    for (var i = 0; i < 4; i++)
      using (var data = new MemoryStream()) { Engine.Data("r" + i).CopyTo(data); Assert.Equal(data.ToArray(), File.ReadAllBytes(files[i])); }
    using (var key = Registry.LocalMachine.OpenSubKey(Key))
      Assert.Equal(new object[] { "en", "garvitra. Acoustic (VST3 x64)", "0.11.15", "garvitra.", files[3], "\"" + files[3] + "\"", 1, 1, 0, At("Plugins/garvitra.vst3") },
        new[] { "SetupLanguage", "DisplayName", "DisplayVersion", "Publisher", "DisplayIcon", "UninstallString", "NoModify", "NoRepair", "EstimatedSize", "InstallLocation" }.Select(n => key.GetValue(n)));
    // After a successful install the action button reads Finish and hides the window.
    Button(w, "Finish").PerformClick();
    Assert.False(w.Visible);
  }

  [Fact] public void SecondInstallUpdatesInPlace()
  {
    Engine.SelectFolder(At("Plugins"));
    // Overwriting the first file shows that a second install rewrites it from the payload while
    // the tree stays the same.
    Engine.Install(); File.WriteAllText(Files(Engine.bundle)[0], "old");
    Engine.Install();
    Assert.Equal(Installed, Tree());
    Assert.Equal(0, new FileInfo(Files(Engine.bundle)[0]).Length);
  }

  [Fact] public void RelocationAsksThenMoves()
  {
    Engine.SelectFolder(At("Old")); Engine.Install();
    File.WriteAllText(At("Old/garvitra.vst3/Contents/notes.txt"), "mine");
    Engine.SelectFolder(At("Plugins"));
    var before = Tree(); var w = Window();
    // Answering No leaves everything in place; answering Yes moves the installed files to Plugins,
    // while notes.txt, which the installer did not write, stays in Old together with its folders.
    Answer(() => Button(w, "Install").PerformClick(), "No");
    Assert.Equal(before, Tree());
    Answer(() => Button(w, "Install").PerformClick(), "Yes");
    Assert.StartsWith("Move the plug-in to the selected folder?", said[0]);
    Assert.Equal(new[] { "Old", "Old/garvitra.vst3", "Old/garvitra.vst3/Contents", "Old/garvitra.vst3/Contents/notes.txt" }.Concat(Installed).OrderBy(p => p, StringComparer.Ordinal), Tree());
    // One question per click and no further message, so the move raised no error.
    Assert.Equal(2, said.Count);
  }

  [Fact] public void RelocationFromAbsentDriveFailsBeforeAnyChange()
  {
    // The recorded install sits on a drive that does not exist, so Install throws before it
    // creates anything under the root.
    Engine.installed = @"Z:\Old\garvitra.vst3"; Engine.SelectFolder(At("Plugins"));
    Assert.Equal("Connect the previous installation drive.", Assert.Throws<IOException>(() => Engine.Install()).Message);
    Assert.Empty(Tree());
  }

  [Fact] public void DamagedPayloadRollsBackAndOffersRetry()
  {
    Engine.SelectFolder(At("Plugins")); Engine.Install(); File.WriteAllText(Files(Engine.bundle)[0], "old");
    // Hashes.values is static and shared by every test, so the altered entry is restored in
    // finally.
    var w = Window(); var hash = setup::Hashes.values[3];
    setup::Hashes.values[3] = new string('0', 64);
    try { Answer(() => Button(w, "Install").PerformClick()); }
    finally { setup::Hashes.values[3] = hash; }
    Assert.Equal(new[] { "Installation failed. Close your DAW and check folder permissions.\n\nThe installer data is damaged." }, said);
    Assert.Equal("Retry", ((Button)Get(w, "action")).Text);
    Assert.Equal(Installed, Tree());
    // The failed check rolls back the whole install, so the earlier "old" contents survive and the
    // button offers Retry.
    Assert.Equal("old", File.ReadAllText(Files(Engine.bundle)[0]));
  }

  [Fact] public void TargetThatCannotBeReplacedRollsBack()
  {
    Engine.SelectFolder(At("Plugins")); Engine.Install();
    var files = Files(Engine.bundle); File.WriteAllText(files[0], "old");
    // A directory where file 2 belongs makes writing it fail, and the files replaced before it are
    // restored.
    File.Delete(files[2]); Directory.CreateDirectory(files[2]);
    Assert.Throws<IOException>(() => Engine.Install());
    Assert.Equal(Installed, Tree());
    Assert.Equal("old", File.ReadAllText(files[0]));
  }

  [Fact] public void CancelClosesWithoutChanges()
  {
    var w = Window();
    Button(w, "Cancel").PerformClick();
    Assert.False(w.Visible);
    Assert.Empty(Tree());
    Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
  }
}
