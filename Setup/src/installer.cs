/*
 * Installs a VST3 plug-in bundle and two support files. Each embedded payload is staged next to
 * its target and checked against a stored SHA-256 before it is swapped into place, and an
 * uninstall registry entry is written last. Engine holds the shared state: the language flag, the
 * target bundle path, the four target file paths, and any earlier install location that
 * ReadSettings reads at startup. Setup is the window: its folder buttons call SelectFolder, which
 * validates the choice and updates that state, and its action button calls Install. If any step
 * fails, Install restores the files it replaced and removes empty folders it left.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;

internal static class Engine
{
  /// <summary>
  /// Uninstall entry under HKLM; it also keeps the install location and language that ReadSettings
  /// reads back.
  /// </summary>
  const string reg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\garvitra.Acoustic";
  /// <summary>
  /// Starts from the UI culture; ReadSettings and the language buttons may replace it.
  /// </summary>
  public static bool ru = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
  static string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
  static string program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
  public static readonly string standard = Path.GetFullPath(Path.Combine(common, "VST3"));
  public static string bundle = Path.Combine(standard, "garvitra.vst3");
  static string app = Path.GetFullPath(Path.Combine(program, @"garvitra\Acoustic"));
  /// <summary>
  /// Starts at the default bundle and is replaced only by SelectFolder, after its checks pass.
  /// </summary>
  static string[] files = Paths(bundle);
  /// <summary>
  /// Stays null when no earlier install is recorded.
  /// </summary>
  public static string installed;
  public static string T(string r, string e)
  {
    return ru ? r : e;
  }
  /// <summary>
  /// A saved language replaces the culture guess, and the default argument keeps the current choice
  /// when none is saved. A stored location must be rooted and end in the bundle name, otherwise
  /// startup aborts. Its parent is passed to SelectFolder so that a reinstall targets the same
  /// folder.
  /// </summary>
  public static void ReadSettings()
  {
    using (var key = Registry.LocalMachine.OpenSubKey(reg))
    {
      if (key != null)
        installed = key.GetValue("InstallLocation") as string;
      if (key != null)
        ru = (string)key.GetValue("SetupLanguage", T("ru", "en")) == "ru";
    }
    if (installed != null)
    {
      if (!Path.IsPathRooted(installed) ||
          !Path.GetFileName(installed).Equals("garvitra.vst3", StringComparison.OrdinalIgnoreCase))
        throw new IOException(T("Неверный путь установки.", "Invalid install location."));
      SelectFolder(Path.GetDirectoryName(installed));
    }
  }
  /// <summary>
  /// The first two paths sit inside the bundle and follow the chosen folder; the last two always go
  /// to the fixed folder under Program Files. Order matters: index i pairs with resource "r"+i and
  /// Hashes.values[i], index 0 gives the size estimate, and index 3 is the uninstaller.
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
  /// <summary>
  /// Normalizes the choice: for example, "D:\Plugins\VST3\" is trimmed to "D:\Plugins\VST3", while
  /// the loop guard leaves a drive root such as "C:\" intact. Picking the bundle folder itself
  /// falls back to its parent.
  /// </summary>
  public static void SelectFolder(string folder)
  {
    var dir = Path.GetFullPath(folder);
    while (dir.Length > Path.GetPathRoot(dir).Length && dir.EndsWith(@"\")) dir = dir.TrimEnd('\\');
    if (Path.GetFileName(dir).Equals("garvitra.vst3", StringComparison.OrdinalIgnoreCase))
      dir = Path.GetDirectoryName(dir);
    // Rejects a folder if it or any ancestor ends in .vst3, so the bundle is never nested inside
    // another bundle.
    for (var p = dir; p != null; p = Path.GetDirectoryName(p))
      if (p.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase))
        throw new IOException(T("Выберите папку вне пакета VST3.", "Choose a folder outside the VST3 bundle."));
    var next = Path.Combine(dir, "garvitra.vst3");
    // All four target paths are checked before bundle and files change, so a rejected pick keeps
    // the previous selection.
    foreach (var p in Paths(next)) Check(p);
    bundle = next;
    files = Paths(bundle);
  }
  /// <summary>
  /// True only when an earlier install exists at a different bundle path, compared
  /// case-insensitively; Install then moves the bundle files away from it.
  /// </summary>
  public static bool relocating
  {
    get { return installed != null && !string.Equals(installed, bundle, StringComparison.OrdinalIgnoreCase); }
  }
  /// <summary>
  /// Walks from the path up to its root, where GetDirectoryName returns null, and fails on any
  /// existing component marked as a reparse point. Components that don't exist yet are skipped.
  /// </summary>
  static void Check(string p)
  {
    for (; p != null; p = Path.GetDirectoryName(p))
      try
      {
        if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
          throw new IOException(T("Путь содержит ссылку. Проверьте папку ", "The path contains a link. Check the folder ") + p);
      }
      catch (FileNotFoundException) { }
      catch (DirectoryNotFoundException) { }
  }
  /// <summary>
  /// Removes the folders innermost first and non-recursively, so each goes only if it is already
  /// empty. A folder that still holds files, or is already gone, is left silently.
  /// </summary>
  static void Clean(string bundle)
  {
    var files = Paths(bundle);
    foreach (var d in new string[] {Path.GetDirectoryName(files[0]),
      Path.GetDirectoryName(files[1]),Path.Combine(bundle,"Contents"),
      bundle,app,Path.GetDirectoryName(app)})
      try { Directory.Delete(d, false); }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Resources "r0" to "r3" are the payload files; "reel" and "logo" are the window images.
  /// </summary>
  public static Stream Data(string id) { return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(id); }
  public static void Install()
  {
    // A random suffix keeps staged and backup names from colliding with existing files;
    // FileMode.CreateNew below fails rather than overwrite one.
    var stamp="."+Guid.NewGuid().ToString("N");
    var backups=new List<string>(); var done=0;
    var old=relocating?installed:null;
    // If the earlier install's drive is absent, this fails before anything is touched.
    if(old!=null&&!Directory.Exists(Path.GetPathRoot(old)))
      throw new IOException(T("Подключите диск предыдущей установки.","Connect the previous installation drive."));
    try{
      foreach(var f in files)Check(f);
      // Stage phase: each payload is written beside its target under the temporary name, then
      // rewound and hashed from disk. A mismatch aborts before any installed file is replaced.
      for(var i=0;i<files.Length;i++){var f=files[i];
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        using (var output=new FileStream(f+stamp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))
        {
          using (var data=Data("r"+i))
          {
            using (var sha=SHA256.Create())
            {
              data.CopyTo(output);
              output.Position=0;
              // BitConverter gives uppercase byte pairs joined by dashes, so removing the dashes
              // yields the stored format.
              if(BitConverter.ToString(sha.ComputeHash(output)).Replace("-","")!=Hashes.values[i])
                throw new IOException(T("Повреждены данные установщика.","The installer data is damaged."));
            }
          }
        }
      }
      // Only the two bundle files are moved aside at the old location, because the app files share
      // one fixed path and the swap below handles them. Each one is recorded in backups so
      // rollback can restore it.
      if(old!=null){var prev=Paths(old);for(var i=0;i<2;i++){var f=prev[i];Check(f);
        if(File.Exists(f)){File.Move(f,f+stamp+".bak");backups.Add(f);}
      }}
      // Swap phase: an existing target is renamed to .bak, then the staged copy takes its name.
      // done is incremented before the move, so rollback also covers an entry whose final move
      // failed.
      foreach(var f in files){
        if(File.Exists(f))File.Move(f,f+stamp+".bak");
        done++; File.Move(f+stamp,f);
      }
      using(var key=Registry.LocalMachine.CreateSubKey(reg)){
        key.SetValue("SetupLanguage",T("ru","en"));
        key.SetValue("DisplayName","garvitra. Acoustic (VST3 x64)");
        key.SetValue("DisplayVersion","0.11.15");key.SetValue("Publisher","garvitra.");
        key.SetValue("DisplayIcon",files[3]);
        key.SetValue("UninstallString","\""+files[3]+"\"");
        key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
        // Size in KiB of the main binary only; for example, 3,145,728 bytes becomes 3072.
        key.SetValue("EstimatedSize",(int)(new FileInfo(files[0]).Length/1024));
        key.SetValue("InstallLocation",bundle);
      }
    }catch{
      // Newest first, the new file is deleted only if its staged copy is gone, meaning it was
      // moved in; then the .bak, if any, is restored. Old-location backups are restored next,
      // leftover staged files are deleted, empty folders are removed, and the exception is
      // rethrown to the window.
      for(var i=done-1;i>=0;i--){var f=files[i];
        if(!File.Exists(f+stamp))File.Delete(f);if(File.Exists(f+stamp+".bak"))File.Move(f+stamp+".bak",f);}
      foreach(var f in backups)File.Move(f+stamp+".bak",f);
      foreach(var f in files)if(File.Exists(f+stamp))File.Delete(f+stamp);
      Clean(bundle);throw;
    }
    // The recorded location now equals bundle, so relocating becomes false.
    installed=bundle;
    // Backups from both the old location and the new targets are deleted. A failed delete leaves a
    // .bak behind but does not fail the install.
    backups.AddRange(files);
    foreach(var f in backups)
      try { File.Delete(f+stamp+".bak"); }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    // Old bundle folders are removed only if they are now empty.
    if(old!=null)Clean(old);
  }
}

internal class Setup : Form
{
  Color ink=Color.FromArgb(36,33,29), accent=Color.FromArgb(175,69,34), muted=Color.FromArgb(94,87,77);
  Image art = Image.FromStream(Engine.Data("reel"));
  Image logo = Image.FromStream(Engine.Data("logo"));
  Button action = new Button(), cancel = new Button();
  /// <summary>
  /// Ratio from design units (824 by 504) to pixels. OnPaint draws in design units through a
  /// transform, and Pixels converts control bounds.
  /// </summary>
  float scale = 1f;
  /// <summary>
  /// Set after a successful install; it switches the painted text to the finished state and makes
  /// the action button close the window.
  /// </summary>
  bool done;
  Button browse = new Button(), reset = new Button(), russian = new Button(), english = new Button();
  ToolTip tip = new ToolTip();
  /// <summary>
  /// SelectFolder errors, such as a nested bundle or a link in the path, appear as a warning and
  /// keep the previous folder. On success, Language refreshes reset's visibility and repaints the
  /// path.
  /// </summary>
  void Pick(string dir)
  {
    try { Engine.SelectFolder(dir); Language(Engine.ru); }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, "garvitra.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
  }
  protected override void Dispose(bool disposing)
  {
    if(disposing)tip.Dispose();base.Dispose(disposing);
  }
  /// <summary>
  /// Install writes Engine.ru to the registry. Reset shows only while the bundle's parent differs
  /// from the standard VST3 folder. Clearing the tooltip lets the next mouse move set it again;
  /// Invalidate repaints the text drawn in OnPaint.
  /// </summary>
  void Language(bool ru)
  {
    Engine.ru = ru;
    russian.ForeColor = ru ? Color.White : muted;
    english.ForeColor = ru ? muted : Color.White;
    russian.BackColor = ru ? ink : Color.FromArgb(232,226,215);
    english.BackColor = ru ? Color.FromArgb(232,226,215) : ink;
    browse.Text = Engine.T("Изменить…", "Browse…");
    reset.Text = Engine.T("По умолчанию", "Use default");
    reset.Visible = !string.Equals(Path.GetDirectoryName(Engine.bundle), Engine.standard, StringComparison.OrdinalIgnoreCase);
    tip.SetToolTip(this, null);
    cancel.Text = Engine.T("Отмена", "Cancel");
    action.Text = Engine.T("Установить", "Install");
    Invalidate();
  }
  public Setup()
  {
    Text="garvitra.   /   Acoustic   ·   0.11.15";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox=false;AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;
    // The window is shrunk to fit the screen. For example, 144 DPI gives 1.5, but a 1280 by 720
    // working area gives min(1256/824, 648/504), so scale is about 1.286.
    using (var g = CreateGraphics())
      scale=Math.Min(g.DpiX/96f,Math.Min((Screen.PrimaryScreen.WorkingArea.Width-24)/824f,(Screen.PrimaryScreen.WorkingArea.Height-72)/504f));
    ClientSize=new Size(Pixels(824),Pixels(504));BackColor=Color.FromArgb(246,242,234);
    Btn(cancel,"Отмена",496,112,false);Btn(action,"Установить",620,160,true);
    Btn(russian,"РУС",380,49,false);Btn(english,"ENG",429,49,false);
    foreach(var b in new[]{russian,english}){b.Top=Pixels(427);b.Height=Pixels(32);
      b.Font=new Font("Segoe UI",12f*scale,FontStyle.Bold,GraphicsUnit.Pixel);}
    russian.Click+= (o,e) => Language(true); english.Click+= (o,e) => Language(false);
    Btn(browse,"",682,98,false);Btn(reset,"",551,125,false);
    foreach(var b in new[]{browse,reset}){b.Top=Pixels(315);b.Height=Pixels(31);b.ForeColor=accent;
      b.Font=new Font("Segoe UI",13f*scale,FontStyle.Bold,GraphicsUnit.Pixel);b.Cursor=Cursors.Hand;}
    browse.BackColor=Color.FromArgb(235,226,211);
    reset.Click+= (o,e) => Pick(Engine.standard);
    browse.Click+= (o,e) => { using(var dialog=new FolderBrowserDialog()) {
      dialog.Description=Engine.T("Выберите папку VST3. Установщик добавит garvitra.vst3.","Choose the VST3 folder. Setup will add garvitra.vst3.");
      dialog.SelectedPath=Path.GetDirectoryName(Engine.bundle);
      if(dialog.ShowDialog(this)==DialogResult.OK) Pick(dialog.SelectedPath); } };
    Language(Engine.ru);
    // The tooltip shows the full bundle path over the area where OnPaint draws it with an
    // ellipsis. It is set only when the text changes.
    MouseMove+= (o,e) => { var r=new Rectangle(Pixels(379),Pixels(349),Pixels(402),Pixels(36));
      var next=r.Contains(e.Location)?Engine.bundle:"";
      if(tip.GetToolTip(this)!=next)tip.SetToolTip(this,next); };
    cancel.Click+= (o,e)=>Close(); CancelButton=cancel; AcceptButton=action;
    action.Click+= (o,e)=>
    { if(done)Close();
      else {
        // A relocation needs an explicit Yes; any other answer returns with nothing changed.
        if(Engine.relocating && MessageBox.Show(this,
          Engine.T("Перенести плагин в выбранную папку? Старая копия будет удалена после обновления.",
                   "Move the plug-in to the selected folder? The previous copy will be removed after the update.")
          +"\n\n"+Engine.installed+"\n→ "+Engine.bundle,
          "garvitra.",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
      // Install runs synchronously on the UI thread, so Refresh paints the disabled buttons and
      // new text before it blocks.
      action.Enabled=false;cancel.Enabled=false;action.Text=Engine.T("Установка…","Installing…");Refresh();
      try{Engine.Install();done=true;browse.Visible=reset.Visible=cancel.Visible=english.Visible=russian.Visible=false;action.Text=Engine.T("Готово","Finish");}
      catch(Exception ex){
        // Install has already rolled back by this point; Retry calls it again with the same
        // selection.
        MessageBox.Show(Engine.T("Не удалось установить плагин. Закройте DAW и проверьте доступ к папке.\n\n","Installation failed. Close your DAW and check folder permissions.\n\n")+ex.Message,"garvitra.",MessageBoxButtons.OK,MessageBoxIcon.Hand);
        action.Text=Engine.T("Повторить","Retry");
      }
      action.Enabled=true;cancel.Enabled=true;Invalidate();}
    };
  }
  /// <summary>
  /// Rounds design units to pixels; for example, 420 at scale 1.25 becomes 525.
  /// </summary>
  int Pixels(float x) { return (int)Math.Round(x*scale); }
  void Btn(Button b,string s,int x,int w,bool primary)
  {
    b.SetBounds(Pixels(x),Pixels(420),Pixels(w),Pixels(46));b.Text=s;b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=0;
    b.BackColor=primary?accent:BackColor;b.ForeColor=primary?Color.White:ink;
    b.Font=new Font("Segoe UI",15f*scale,FontStyle.Bold,GraphicsUnit.Pixel);Controls.Add(b);
  }
  void Label(Graphics g,string value,int x,int y,float size,Color c,
    bool bold=false,string family="Segoe UI") {
    using (var f = new Font(family,size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))
      using (Brush b = new SolidBrush(c))
        g.DrawString(value,f,b,x,y,StringFormat.GenericTypographic);
  }
  protected override void OnPaint(PaintEventArgs e)
  {
    // Every coordinate below is in design units, and the transform scales it to the window.
    var g=e.Graphics;g.ScaleTransform(scale,scale);
    g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    g.DrawImage(art,0,0,336,504);g.DrawImage(logo,43,26,250,47);
    Label(g,"I N D E P E N D E N T    A U D I O    T O O L S",47,81,11,ink,true);
    Label(g,"A C O U S T I C     /     0.11.15",380,48,12,accent,true);
    using (Pen wave = new Pen(accent,1)) {
      // Eleven curves: i from -5 to 5 gives v from -25 to 25, so the first segment's control point
      // runs from y 17 to 97 around the baseline 57. The second segment swings the other way at
      // 0.45 of v.
      for(int i=-5;i<=5;i++) {
        float v=i*5; float y=57+v*1.6f; float x=652;
        g.DrawBezier(wave,x,57,x+36,57,x+43,y,x+91,57);
        g.DrawBezier(wave,x+91,57,x+103,57-v*.45f,x+116,57-v*.45f,x+128,57);
      }
    }
    Label(g,done?Engine.T("Всё готово","All set"):Engine.T("Установка","Installation"),378,94,42,ink,true,"Georgia");
    Label(g,"VST3    /    Windows x64",381,158,16,muted);
    Label(g,done?Engine.T("Откройте DAW и найдите garvitra в списке","Open your DAW and look for garvitra in the"):Engine.T("Закройте DAW перед установкой. Если плагин","Close your DAW before installing. If garvitra is"),380,215,16,ink);
    Label(g,done?Engine.T("эффектов. Если его нет, запустите повторное","effects list. If it’s missing, rescan your VST3"):Engine.T("уже установлен, он будет обновлён.","already installed, this will update it."),380,239,16,ink);
    Label(g,done?Engine.T("сканирование VST3.","plug-ins."):Engine.T("Ваши пресеты сохранятся.","Your presets will be kept."),380,263,16,ink);
    using (Pen rule = new Pen(Color.FromArgb(205,196,182))) {
      g.DrawLine(rule,380,311,780,311);
      g.DrawLine(rule,380,388,780,388);
    }
    Label(g,Engine.T("П А П К А    П Л А Г И Н А","P L U G - I N    F O L D E R"),380,326,11,muted,true);
    using (var path = new Font("Segoe UI",14,FontStyle.Regular,GraphicsUnit.Pixel))
    using (StringFormat fit = new StringFormat()) {
      // EllipsisPath keeps both ends of a long path on one line inside the rectangle.
      fit.Trimming=StringTrimming.EllipsisPath; fit.FormatFlags=StringFormatFlags.NoWrap;
      using (Brush b = new SolidBrush(ink))
        g.DrawString(Engine.bundle,path,b,new RectangleF(379,352,401,31),fit);
    }
  }
  [STAThread] static void Main()
  {
    Application.EnableVisualStyles();
    // ReadSettings runs before the window so the saved language and folder appear. Its errors end
    // with a message and exit code 1.
    try { Engine.ReadSettings(); Application.Run(new Setup()); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "garvitra."); Environment.ExitCode = 1; }
  }
}
