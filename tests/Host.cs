extern alias setup;
extern alias remove;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in an emptied scratch folder that stands for the system drive, with no uninstall
/// key and both engines pointed at its standard VST3 folder. The engines fix their default folders
/// under the working folder once, so the folder is the same for every test and is made the working
/// folder before Reset first touches them.
/// </summary>
public abstract class Host : IDisposable
{
  public const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\garvitra.Acoustic";
  const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
  protected static readonly string root = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));
  protected readonly List<string> said = new List<string>();
  protected Host()
  {
    Directory.CreateDirectory(root); Directory.SetCurrentDirectory(root); Reset();
  }
  void Reset()
  {
    Registry.LocalMachine.DeleteSubKeyTree(Key, false);
    Environment.ExitCode = 0;
    setup::Engine.installed = null; setup::Engine.ru = false; setup::Engine.SelectFolder(Path.Combine(root, "VST3"));
    remove::Engine.installed = null; remove::Engine.ru = false; remove::Engine.SelectFolder(Path.Combine(root, "VST3"));
  }
  public void Dispose()
  {
    foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
    Directory.SetCurrentDirectory(Path.GetTempPath());
    Registry.LocalMachine.DeleteSubKeyTree(Key, false);
    Directory.Delete(root, true);
  }
  protected string At(string path) { return Path.Combine(root, path.Replace('\\', '/')); }
  protected void Link(string link, string target) { Directory.CreateDirectory(At(target)); Process.Start("ln", "-s " + At(target) + " " + At(link)).WaitForExit(); }
  protected string[] Tree() { return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => p.Substring(root.Length + 1)).OrderBy(p => p, StringComparer.Ordinal).ToArray(); }
  protected static object Get(object o, string name) { return (o as Type ?? o.GetType()).GetField(name, All).GetValue(o is Type ? null : o); }
  protected static object Call(object o, string name, params object[] args) { return (o as Type ?? o.GetType()).GetMethod(name, All).Invoke(o is Type ? null : o, args); }
  protected static Button Button(Form f, string text) { return f.Controls.OfType<Button>().Single(b => b.Text == text); }
  /// <summary>
  /// Runs the action while a timer answers each message box it opens, in order, by clicking the
  /// button with the given text ("" presses the default button), recording each text in said;
  /// onForm sees every other window once.
  /// </summary>
  protected void Answer(Action run, Action<Form> onForm, params string[] clicks)
  {
    var seen = new HashSet<Form>(); var next = 0;
    using (var timer = new Timer { Interval = 50 })
    {
      timer.Tick += (o, e) => {
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
          if (f.Visible && seen.Add(f))
            if (f.GetType().Name != "MessageBoxForm") onForm(f);
            else {
              said.Add((string)Get(f, "msgbox_text"));
              var answer = next < clicks.Length ? clicks[next++] : "OK";
              var buttons = ((Button[])Get(f, "buttons")).Where(b => b != null);
              (answer == "" ? (Button)f.AcceptButton : buttons.Single(b => b.Text == answer)).PerformClick();
            }
      };
      timer.Start(); run();
    }
  }
  protected void Answer(Action run, params string[] clicks) { Answer(run, f => { }, clicks); }
}
