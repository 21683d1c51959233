/*
 * Removes an installed VST3 plug-in bundle and its companion program folder. Main calls
 * ReadSettings, which reads the install location and language from the uninstall registry key,
 * validates the path and passes its parent to SelectFolder. SelectFolder rejects targets nested in
 * any .vst3 folder or reached through a reparse point, then repoints bundle and files. After the
 * user confirms, Remove deletes the plug-in files and registry key, schedules the renamed
 * uninstaller for deletion at restart, and prunes emptied folders. The shared static state means
 * ReadSettings must run before Remove.
 */
using System;
using System.IO;
using Microsoft.Win32;

internal static class Engine
{
  const string reg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\garvitra.Acoustic";
  public static string installed;
  /// <summary>
  /// Starts from the UI culture; ReadSettings may override it with the stored SetupLanguage.
  /// </summary>
  public static bool ru = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
  public static string T(string r, string e) { return ru ? r : e; }

  static string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
  static string program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
  public static readonly string standard = Path.GetFullPath(Path.Combine(common, @"VST3"));
  public static string bundle = Path.Combine(standard, @"garvitra.vst3");
  static string app = Path.GetFullPath(Path.Combine(program, @"garvitra\Acoustic"));
  /// <summary>
  /// Must stay below app, because static initializers run in textual order and Paths reads app.
  /// </summary>
  static string[] files = Paths(bundle);

  public static void ReadSettings()
  {
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(reg))
    {
      if (key != null) installed = key.GetValue("InstallLocation") as string;
      if (key != null) ru = (string)key.GetValue("SetupLanguage", ru ? "ru" : "en") == "ru";
    }
    if (installed != null)
    {
      // For example, C:\X\garvitra.vst3 passes, while a relative path or another folder name
      // throws.
      if (!Path.IsPathRooted(installed) || !Path.GetFileName(installed).Equals("garvitra.vst3", StringComparison.OrdinalIgnoreCase))
        throw new IOException(T("Неверный путь установки.", "Invalid install location."));
      SelectFolder(Path.GetDirectoryName(installed));
    }
  }
  /// <summary>
  /// The order is relied on: Remove deletes entries 0 to 2 and moves entry 3, and Clean takes the
  /// folders of entries 0 and 1.
  /// </summary>
  static string[] Paths(string dir)
  {
    return new string[] {
            Path.Combine(dir, @"Contents\x86_64-win\garvitra.vst3"),
            Path.Combine(dir, @"Contents\Resources\moduleinfo.json"),
            Path.Combine(app, "Credits.txt"),
            Path.Combine(app, "Remove.exe")
        };
  }
  public static void SelectFolder(string folder)
  {
    string dir = Path.GetFullPath(folder);
    while (dir.Length > Path.GetPathRoot(dir).Length && dir.EndsWith("\\")) dir = dir.TrimEnd('\\');
    // Choosing the bundle itself counts as choosing its parent, so C:\VST3 and
    // C:\VST3\garvitra.vst3 give the same target.
    if (Path.GetFileName(dir).Equals("garvitra.vst3", StringComparison.OrdinalIgnoreCase)) dir = Path.GetDirectoryName(dir);
    // Walks up to the root, so D:\A.vst3\Sub is rejected too.
    for (string check = dir; check != null; check = Path.GetDirectoryName(check))
      if (check.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)) throw new IOException(T("Выберите папку вне пакета VST3.", "Choose a folder outside the VST3 bundle."));
    string target = Path.Combine(dir, "garvitra.vst3");
    // Validation comes before assignment, so a rejected folder leaves bundle and files unchanged.
    foreach (string p in Paths(target)) Check(p);
    bundle = target;
    files = Paths(bundle);
  }
  public static bool relocating { get { return installed != null && !string.Equals(installed, bundle, StringComparison.OrdinalIgnoreCase); } }
  static void Check(string p)
  {
    // Walks from the path up to its root. Missing parts are skipped, but any existing ancestor
    // that is a link throws.
    for (; p != null; p = Path.GetDirectoryName(p))
      try { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException(T("Путь содержит ссылку. Проверьте папку ", "The path contains a link. Check the folder ") + p); }
      catch (FileNotFoundException) { }
      catch (DirectoryNotFoundException) { }
  }
  [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern bool MoveFileEx(string from, string to, int flags);
  static void Clean(string bundle)
  {
    string[] p = Paths(bundle);
    // Goes from innermost to outermost. The non-recursive delete removes only empty folders, and
    // each failure is ignored.
    foreach (string d in new string[] { Path.GetDirectoryName(p[0]), Path.GetDirectoryName(p[1]), Path.Combine(bundle, "Contents"), bundle, app, Path.GetDirectoryName(app) })
      try { Directory.Delete(d, false); }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
  }
  public static void Remove()
  {
    foreach (string file in files) Check(file);
    if (!Directory.Exists(Path.GetPathRoot(bundle))) throw new IOException(T("Подключите диск с плагином.", "Connect the plug-in drive."));
    // Only the first three files are deleted here, because entry 3 is the running uninstaller.
    for (int i = 0; i < 3; i++) if (File.Exists(files[i])) File.Delete(files[i]);
    installed = null;
    Registry.LocalMachine.DeleteSubKey(reg, false);
    // The random suffix keeps the name from clashing with earlier pending renames.
    string pending = files[3] + "." + Guid.NewGuid().ToString("N");
    File.Move(files[3], pending);
    if (!MoveFileEx(pending, null, 4)) throw new IOException(T("Не удалось запланировать удаление ", "Could not schedule removal of ") + pending);
    // The result is ignored. The folder goes at restart only if it is empty by then.
    MoveFileEx(app, null, 4);
    Clean(bundle);
  }
  [STAThread]
  static void Main()
  {
    System.Windows.Forms.Application.EnableVisualStyles();
    try { ReadSettings(); }
    catch (Exception failure)
    {
      System.Windows.Forms.MessageBox.Show(failure.Message, "garvitra.");
      Environment.ExitCode = 1;
      return;
    }
    // With no registry key or location there is nothing to remove, and the program exits with code
    // 0.
    if (installed == null) return;
    // The default button is No.
    if (System.Windows.Forms.MessageBox.Show(T("Закройте DAW. Удалить garvitra. Acoustic?\nПользовательские пресеты и избранное сохранятся.",
        "Close your DAW. Uninstall garvitra. Acoustic?\nYour presets and favourites will be kept."), "garvitra.",
        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
      return;
    try
    {
      Remove();
      System.Windows.Forms.MessageBox.Show(T("Плагин удалён. Файл деинсталлятора будет удалён при перезагрузке.",
          "The plug-in has been removed. Windows will remove the uninstaller at the next restart."), "garvitra.");
    }
    catch (Exception failure)
    {
      // Steps already completed are not undone, so a retry starts from the remaining files.
      System.Windows.Forms.MessageBox.Show(T("Закройте DAW и повторите удаление.\n", "Close your DAW and try uninstalling again.\n") + failure.Message, "garvitra.");
      Environment.ExitCode = 1;
    }
  }
}
