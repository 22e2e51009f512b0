/*
 * A borderless WinForms launcher window that keeps its settings in an INI file, draws every page
 * itself on a fixed 1280×720 canvas scaled to fit the screen, and starts or refocuses the game
 * process with command-line flags and environment variables built from those settings. On each
 * paint, every control registers its rectangle under a numeric id. The mouse and key handlers look
 * those ids up and pass them to Act, which changes a setting, switches tab or runs an action such
 * as launch, save backup, restore or update check. A 16 ms timer polls for the game process and
 * the session log, mutes or restores launcher audio, brings the window back when the game ends,
 * and repaints while animations run. Main either runs the window or, with --preview, renders every
 * tab to PNG files and writes the launch arguments to a text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// One form owns all state: settings, hit areas, cached fonts and bitmaps, audio, the session log
/// and the update check. Every coordinate below is in logical 1280×720 units.
/// </summary>
internal sealed class Gamma : Form {
 /// <summary>
 /// Logical canvas size. OnPaint scales it by scale, and Find divides mouse positions by the same
 /// factor, so layout numbers never change with window size.
 /// </summary>
 const int W = 1280, H = 720;
 /// <summary>
 /// Sound ids handed to the mixer's Click through Sfx: hover, button press and game launch.
 /// </summary>
 const int point = 0, click = 1, launch = 2;
 /// <summary>
 /// In-memory copy of the INI "PC" section. LoadPref fills it and Put writes each change through.
 /// Reading a key that was never loaded or put throws KeyNotFoundException.
 /// </summary>
 readonly Dictionary<string, int> cfg = new Dictionary<string, int>();
 string notice = "";
 /// <summary>
 /// tab is 0–4 for the pages and 5 for the console. hover and pressed hold control ids, or -1 for
 /// none. drag holds a slider id (80–82) while a slider is held and 0 otherwise. lastFrame is the
 /// slide index last loaded, or -1 before any.
 /// </summary>
 int tab, hover = -1, drag, pressed = -1, lastFrame = -1;
 float scale = 1f;
 /// <summary>
 /// testing is preview mode: no audio and no timer. muted silences music. returnWhenClosed makes
 /// the window restore itself once the game process goes away.
 /// </summary>
 bool testing, muted, returnWhenClosed;
 /// <summary>
 /// Zero when no game is found. -1 when a matching process exists without a main window, or was
 /// just launched. Otherwise it is the game's main window handle.
 /// </summary>
 IntPtr game;
 Graphics g;
 /// <summary>
 /// Rebuilt on every Render, so only controls drawn in the last frame can be hovered or clicked.
 /// </summary>
 Dictionary<int, Rectangle> hit = new Dictionary<int, Rectangle>();
 Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
 Dictionary<string, Font> faces = new Dictionary<string, Font>();
 PrivateFontCollection fonts = new PrivateFontCollection();
 FontFamily heavy, body, condensed;
 Color green = C(0xBAFB47), light = C(0xEDF6F7), mutedC = C(0xABBEC1);
 Color gold = C(0xFFC857), ink = C(0x0B1417);
 System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
 Stopwatch watch = Stopwatch.StartNew();
 GammaMixer audio;
 Bitmap wallpaper;
 /// <summary>
 /// Millisecond stamps from watch: tab switch time (drives the slide-in and extra repaints), last
 /// process scan, and last hover sound.
 /// </summary>
 long transition, lastGameCheck, lastSound;
 static readonly string root = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// All paths are resolved against the executable's folder, not the working directory.
 /// </summary>
 static readonly string ini = P(@"Gamma\settings.ini");
 static readonly string titleExe = P(@"Gamma\Direct\incredible_hulk.exe");
 static readonly string data = P(@"TRG\Base\IncredibleHulk\games\incredible_hulk\game");
 /// <summary>
 /// Home-screen slides, cycled by Movie.
 /// </summary>
 readonly string[] shots = {"factory.png","alley.png","emergence.png"};
 Image frame;
 /// <summary>
 /// Indexed by id - 60 in Act, so ids 60–67 map to entries 0–7 in this order.
 /// </summary>
 string[] urls = {
  "https://boosty.to/quatetia",
  "https://www.donationalerts.com/r/quatetiamax",
  "https://donatepay.ru/don/1234567",
  "https://www.patreon.com/cw/QuateTia",
  "https://t.me/neoteamquatetia",
  "https://github.com/QuateTia0",
  "https://github.com/ZalreVo/incredible-hulk-recompiled",
  "https://github.com/rexglue/rexglue-sdk"
 };

 /// <summary>
 /// Joins a backslash path to the base folder, swapping backslashes for the platform separator.
 /// </summary>
 static string P(string s) { return Path.Combine(root, s.Replace('\\', Path.DirectorySeparatorChar)); }
 static string A(string s) { return P(@"Gamma\Assets\" + s); }
 /// <summary>
 /// Returns the default when the key or file is missing, so a fresh install runs on the defaults in
 /// LoadPref.
 /// </summary>
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
 static extern uint GetPrivateProfileInt(string section, string name, int def, string file);
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
 static extern bool WritePrivateProfileString(string section, string name, string val, string file);
 /// <summary>
 /// The window scales itself through scale, so the process opts out of system DPI stretching.
 /// </summary>
 [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
 [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr w);
 [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr w, int n);
 [DllImport("user32.dll")] static extern bool IsIconic(IntPtr w);
 [DllImport("user32.dll")] static extern bool ReleaseCapture();
 [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr w, int m, IntPtr wp, IntPtr lp);

 /// <summary>
 /// names and defs are parallel arrays matched by position, 23 entries each. For example,
 /// Sensitivity defaults to 150, Width to 1920 and SceneScale to 2. Each call overwrites every
 /// in-memory value with the file's value.
 /// </summary>
 void LoadPref() {
  var names = "Russian Keyboard PreferKeyboard Fullscreen Vsync AA Aniso Sensitivity Mouse Music Sounds Live Sparks MusicVol SfxVol Threads Hints Width Minimize FX4K SceneScale DirectColor IntegratedGPU".Split(' ');
  int[] defs = {1,1,0,0,1,0,3,150,1,1,1,1,1,30,35,3,1,1920,1,1,2,1,0};
  for (int i = 0; i < names.Length; i++) cfg[names[i]] = (int)GetPrivateProfileInt("PC", names[i], defs[i], ini);
 }
 /// <summary>
 /// Writes to memory and to disk at once, so a change survives a restart and the next LoadPref (for
 /// example on window activation) reads it back unchanged.
 /// </summary>
 void Put(string key, int value) {
  cfg[key] = value;
  WritePrivateProfileString("PC", key, value.ToString(), ini);
 }
 /// <summary>
 /// Any nonzero Russian value selects the first argument.
 /// </summary>
 string T(string ru, string en) { return cfg["Russian"] == 0 ? en : ru; }
 int TrackIndex() { return audio == null ? 0 : audio.Track; }
 /// <summary>
 /// Splits 0xRRGGBB into an opaque colour: 0xBAFB47 gives R 186, G 251, B 71.
 /// </summary>
 static Color C(int x) { return Color.FromArgb(255, x >> 16, (x >> 8) & 255, x & 255); }
 /// <summary>
 /// Clamps alpha to 0–255, so callers can pass computed values such as particle fades without
 /// checking them.
 /// </summary>
 static Color Alpha(Color c, int a) { return Color.FromArgb(Math.Max(0, Math.Min(255, a)), c); }
 /// <summary>
 /// Bitmaps are loaded once per file name and kept until Dispose.
 /// </summary>
 Bitmap Img(string file) { if (!images.ContainsKey(file)) images.Add(file, new Bitmap(A(file))); return images[file]; }
 /// <summary>
 /// Fonts are cached by "size.style". Style 2 is the heavy family in italic, 1 the condensed family
 /// in bold, and anything else the body family regular. If a family lacks the wanted style it falls
 /// back to regular. Sizes are in pixels, so the paint transform alone decides on-screen size.
 /// </summary>
 Font F(int size, int style) {
  string key = size+"."+style;
  if (!faces.ContainsKey(key)) {
   FontFamily family = style == 2 ? heavy : style == 1 ? condensed : body;
   var fs = style == 2 ? FontStyle.Italic : style == 1 ? FontStyle.Bold : FontStyle.Regular;
   if (!family.IsStyleAvailable(fs)) fs = FontStyle.Regular;
   faces.Add(key, new Font(family, size, fs, GraphicsUnit.Pixel));
  }
  return faces[key];
 }
 /// <summary>
 /// The starting track comes straight from the INI "Track" key, which LoadPref does not load into
 /// cfg.
 /// </summary>
 void StartAudio() {
  audio = new GammaMixer(P(@"Gamma\Assets"), P(@"Gamma\QA\sound.log"), (int)GetPrivateProfileInt("PC","Track",0,ini));
  Mix();
 }
 /// <summary>
 /// Music level is 0 while muted or with Music off, otherwise MusicVol. Sounds and SfxVol govern
 /// effects the same way. With MusicVol 30 and not muted, musicLevel becomes 30.
 /// </summary>
 void Mix() {
  if (audio == null) return;
  audio.musicLevel = muted || cfg["Music"] == 0 ? 0 : cfg["MusicVol"];
  audio.soundLevel = cfg["Sounds"] == 0 ? 0 : cfg["SfxVol"];
 }
 /// <summary>
 /// Interface sounds stay silent while muted, for example while the game runs.
 /// </summary>
 void Sfx(int item) {
  if (audio != null && !muted && cfg["Sounds"] != 0) audio.Click(item);
 }
 /// <summary>
 /// The slide index steps every 5600 ms and wraps over the three shots. At 12000 ms, 12000/5600 = 2
 /// and 2 % 3 = 2, so the third shot shows. A bitmap is fetched only when the index changes.
 /// </summary>
 void Movie() {
  int n = (int)((watch.ElapsedMilliseconds/5600)%shots.Length);
  if (n == lastFrame) return;
  frame = Img(shots[n]); lastFrame = n;
 }

 /// <summary>
 /// preview skips audio, timer and minimizing, so the window can be rendered off-screen.
 /// </summary>
 public Gamma(bool preview) {
  testing = preview;
  // Created first because the sound log, preview images and launcher error file all go here.
  Directory.CreateDirectory(P(@"Gamma\QA"));
  LoadPref();
  Text = "Project Gamma   /   Beta 1";
  Icon = new Icon(A("Gamma.ico"));
  StartPosition = FormStartPosition.CenterScreen;
  FormBorderStyle = FormBorderStyle.None;
  DoubleBuffered = true; KeyPreview = true;
  AutoScaleMode = AutoScaleMode.None;
  BackColor = ink;
  var area = Screen.PrimaryScreen.WorkingArea;
  // Fits the canvas into the working area minus a 32 px margin and never enlarges it. On a
  // 1366×728 area: 1334/1280 ≈ 1.04 and 696/720 ≈ 0.967, so scale is 0.967 and the client area is
  // 1237×696.
  scale = Math.Min(1f, Math.Min((area.Width - 32f)/W, (area.Height - 32f)/H));
  ClientSize = new Size((int)(scale * W), (int)(scale * H));
  fonts.AddFontFile(A("GS06Exo2BlackItalic.ttf"));
  fonts.AddFontFile(A("GS06Exo2SemiBold.ttf"));
  fonts.AddFontFile(A("Oswald-700.ttf"));
  // Families are picked by name substrings. "Black" is tested before "SemiBold", so a family can
  // only fill one slot.
  foreach (FontFamily f in fonts.Families) {
   if (f.Name.Contains("Black")) heavy = f;
   else if (f.Name.Contains("SemiBold")) body = f;
   else if (f.Name.Contains("Oswald")) condensed = f;
  }
  // Thrown to Main, which writes it to the error file and exits with 1.
  if (heavy == null || body == null || condensed == null) throw new IOException("Не найдены шрифты Gamma.");
  // If the game is already running at startup, the launcher starts muted.
  Img("cover.png"); game = FindGame(); muted = game != IntPtr.Zero;
  // Minimized, with a flag so the timer restores the window once the game exits.
  if (!testing && muted) { returnWhenClosed = true; WindowState = FormWindowState.Minimized; }
  if (!testing) StartAudio();
  clock.Interval = 16;
  // Mixer problems are copied into the notice bar on every tick. ConsoleTick applies its own 400
  // ms throttle. The process scan runs at most every 1400 ms.
  clock.Tick += (s,e)=>{
   if (audio != null && audio.Problem != "") notice = audio.Problem;
   long now = watch.ElapsedMilliseconds;
   ConsoleTick(now);
   if (now - lastGameCheck > 1400) {
    lastGameCheck = now;
    IntPtr found = FindGame();
    // Reacts only when the handle changes, including the switch from the -1 placeholder to a real
    // window.
    if (found != game) {
     game = found;
     muted = game != IntPtr.Zero || WindowState == FormWindowState.Minimized;
     if (game == IntPtr.Zero && returnWhenClosed) {
      // The game has gone and the window had been minimized for it. Settings are re-read from the
      // INI, the window is restored and music resumes.
      returnWhenClosed = false; LoadPref(); WindowState = FormWindowState.Normal; muted = false;
     }
     Mix(); Invalidate();
    }
   }
   // Repaints every tick only while something animates: the home page with particles or slides, or
   // the 510 ms after a tab switch.
   if (WindowState != FormWindowState.Minimized && ((tab == 0 && (cfg["Sparks"] != 0 || cfg["Live"] != 0)) || now - transition < 510)) Invalidate();
  };
  if (!testing) clock.Start();
  // Re-reads the INI whenever the window gains focus, so cfg matches the file.
  Activated += (s,e)=>{ LoadPref(); muted = game != IntPtr.Zero; Mix(); Invalidate(); };
  // Minimizing also mutes music. Restoring unmutes only if no game is found.
  Resize += (s,e)=>{ muted = game != IntPtr.Zero || WindowState == FormWindowState.Minimized; Mix(); };
  MouseMove += (s,e)=>{
   int moved = Find(e.Location);
   // While a slider is held, hover tracking stops and only the slider value follows the mouse.
   if (drag > 0) { DragTo((int)(e.X / scale)); return; }
   if (moved != hover) {
    hover = moved; Cursor = moved < 0 ? Cursors.Default : Cursors.Hand;
    // Hover sounds play at most once per 120 ms, so sweeping across buttons does not stack clicks.
    if (moved >= 0 && watch.ElapsedMilliseconds - lastSound > 120) { lastSound = watch.ElapsedMilliseconds; Sfx(point); }
    Invalidate();
   }
  };
  MouseDown += (s,e)=>{
   if (e.Button != MouseButtons.Left) return;
   pressed = Find(e.Location);
   // Ids 80–82 are the sliders. Capturing the mouse keeps MouseMove arriving when the pointer
   // leaves the window mid-drag.
   if (pressed >= 80 && pressed <= 82) { drag = pressed; Capture = true; DragTo((int)(e.X / scale)); }
   else if (pressed < 0 && e.Y < 68*scale) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
  };
  // A click counts only if press and release land on the same id, so dragging off a button cancels
  // it.
  MouseUp += (s,e)=>{ if (drag > 0) { drag=0; Capture=false; } else if (pressed >= 0 && pressed == Find(e.Location)) Act(pressed); pressed = -1; };
  MouseLeave += (s,e)=>{ hover = -1; Invalidate(); };
  // scroll counts lines back from the newest entry. Wheel up adds 3. LogPage clamps the upper
  // bound.
  MouseWheel += (s,e)=>{ if (tab == 5) { scroll = Math.Max(0, scroll + 3*Math.Sign(e.Delta)); Invalidate(); } };
  // Esc closes on Home and returns Home elsewhere. Enter is Play (id 10). F11 toggles the
  // Fullscreen setting (id 33). Left and Right cycle through six tabs, with index 5 sent as id 9,
  // the console: from tab 0, Left gives (0 + 5) % 6 = 5, so Act(9). Ctrl+C and End work only on
  // the console.
  KeyDown += (s,e)=>{ if (e.KeyCode == Keys.Escape) { if (tab == 0) Close(); else Act(0); } if (e.KeyCode == Keys.Return) Act(10); if (e.KeyCode == Keys.F11) Act(33); if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) { int next = (tab + (e.KeyCode == Keys.Left ? 5 : 1)) % 6; Act(next == 5 ? 9 : next); } if (tab==5 && e.Control && e.KeyCode==Keys.C) Act(78); if (tab==5 && e.KeyCode==Keys.End) Act(83); };
 }
 /// <summary>
 /// x is in logical units. value is the clamped fraction across the slider's hit rectangle.
 /// Sensitivity maps to 20–400: halfway gives 20 + 190 = 210, shown as 2.10. Volumes map to 0–100.
 /// </summary>
 void DragTo(int x) {
  // Uses the rectangle registered in the last paint, so the slider must have been drawn on the
  // current tab.
  Rectangle r = hit[drag];
  float value = Math.Max(0f, Math.Min(1f, (float)(x - r.X) / r.Width));
  if (drag == 82) Put("Sensitivity", 20 + (int)Math.Round(value * 380));
  else Put(drag == 80 ? "MusicVol" : "SfxVol", (int)Math.Round(value * 100));
  Mix(); Invalidate();
 }

 /// <summary>
 /// Matches by process name, then by full executable path, ignoring case. Processes whose module
 /// can't be read are skipped by the empty catch. A match without a main window yet returns -1 so
 /// callers still see the game as running.
 /// </summary>
 IntPtr FindGame() {
  foreach (Process p in Process.GetProcessesByName("incredible_hulk")) using (p) { try { if (string.Equals(p.MainModule.FileName, titleExe, StringComparison.OrdinalIgnoreCase)) return p.MainWindowHandle == IntPtr.Zero ? new IntPtr(-1) : p.MainWindowHandle; } catch { } }
  return IntPtr.Zero;
 }
 /// <summary>
 /// Clamps the stored value to 1–3, which multiplies the 720-line base.
 /// </summary>
 int SceneScale() { return Math.Max(1, Math.Min(3, cfg["SceneScale"])); }
 /// <summary>
 /// Windowed mode uses the chosen Width. Fullscreen picks 3840 only on screens at least 3840×2160,
 /// 2560 on screens at least 2560×1440, and 1920 otherwise. Height is always derived as width × 9 /
 /// 16.
 /// </summary>
 int DisplayWidth() { if (cfg["Fullscreen"] == 0) return cfg["Width"]; var b=Screen.PrimaryScreen.Bounds; return b.Width < 3840 || b.Height < 2160 ? b.Width < 2560 || b.Height < 1440 ? 1920 : 2560 : 3840; }
 /// <summary>
 /// Each path flag is quoted whole so spaces in the install folder survive. Window height is
 /// w*9/16: 1920 gives 1080, 1600 gives 900, 1280 gives 720. The local scale here is the scene
 /// scale, not the form's scale.
 /// </summary>
 string Args() {
  int w = DisplayWidth(), scale = SceneScale();
  // AA values 0, 1 and 2 become none, fxaa and fxaa_extreme.
  string aa = cfg["AA"] == 0 ? "none" : cfg["AA"] == 1 ? "fxaa" : "fxaa_extreme";
  return "\"--game_data_root=" + data + "\" \"--user_data_root=" + P("Gamma\\Saves") + "\" \"--log_file=" + P("logs\\gamma.log") + "\" --resolution=1080p --d3d12_adapter=-1 --window_width=" + w + " --window_height=" + (w*9/16) +
   " --fullscreen=" + Flag("Fullscreen") + " --vsync=" + Flag("Vsync") + " --store_shaders=true --resolution_scale=" + scale + " --draw_resolution_scale_x=" + scale + " --draw_resolution_scale_y=" + scale + " --d3d12_pipeline_creation_threads=" + cfg["Threads"] +
   " --swap_post_effect=" + aa + " --anisotropic_override=" + cfg["Aniso"] +
   " --mnk_mode=" + Flag("Keyboard") + " --mnk_mouse=" + Flag("Mouse") + " --mnk_sensitivity=" + (cfg["Sensitivity"]*.01).ToString("0.00", CultureInfo.InvariantCulture) +
   " --keybind_start=Escape --keybind_back=Tab --keybind_a=Space,Return --keybind_b=RMB,E,Backspace --keybind_x=LMB --keybind_y=Q" +
   " --keybind_left_trigger=C --keybind_right_trigger=R --keybind_left_shoulder=1 --keybind_right_shoulder=3" +
   " --keybind_lstick_press=F --keybind_rstick_press=K,MMB --keybind_rstick_up=I --keybind_rstick_down=M --keybind_rstick_left=J --keybind_rstick_right=L" +
   " --keybind_dpad_up=Up --keybind_dpad_down=Down --keybind_dpad_left=Left --keybind_dpad_right=Right";
 }
 string Flag(string key) { return cfg[key] == 0 ? "false" : "true"; }
 /// <summary>
 /// Converts client pixels to logical units and returns the first rectangle in the map that
 /// contains the point, or -1.
 /// </summary>
 int Find(Point p) { foreach (var item in hit) if (item.Value.Contains((int)(p.X / scale), (int)(p.Y / scale))) return item.Key; return -1; }
 /// <summary>
 /// Returns the first save found anywhere under Saves, or null if there is none. Directory.GetFiles
 /// throws if the Saves folder does not exist.
 /// </summary>
 string SavePath() { return Directory.GetFiles(P(@"Gamma\Saves"), "HULK.SAV", SearchOption.AllDirectories).FirstOrDefault(); }
 /// <summary>
 /// Refuses while the game runs. Every failure is an IOException whose message Act shows in the
 /// notice bar.
 /// </summary>
 void Backup() {
  if (FindGame() != IntPtr.Zero) throw new IOException(T("Сначала выйди из игры, чтобы запись завершилась.","Close the game before managing saves."));
  string file = SavePath(); if (file == null) throw new IOException(T("Сохранений пока нет.","No save yet."));
  string folder = P(@"Gamma\Backups"); Directory.CreateDirectory(folder);
  byte[] data = File.ReadAllBytes(file); if (data.Length == 0) throw new IOException("Empty save");
  // Named with the local time down to milliseconds, so backups made in quick succession get
  // distinct names.
  string name = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff"), target = Path.Combine(folder, name + ".sav");
  // Reads the copy back and compares it byte for byte before reporting success.
  File.WriteAllBytes(target, data); if (!File.ReadAllBytes(target).SequenceEqual(data)) throw new IOException("Backup error");
  notice = T("Сохранена копия  ", "Backup created  ") + name;
 }
 /// <summary>
 /// Restores only a backup that lives directly in the Backups folder, is at least 16 bytes long and
 /// has the same length as the current save. The confirmation dialog defaults to No.
 /// </summary>
 void Restore() {
  if (FindGame() != IntPtr.Zero) throw new IOException(T("Сначала выйди из игры.","Exit the game first."));
  using (OpenFileDialog dialog = new OpenFileDialog()) {
   Directory.CreateDirectory(P(@"Gamma\Backups"));
   dialog.InitialDirectory = P(@"Gamma\Backups");
   dialog.Filter = "Project Gamma (*.sav)|*.sav";
   dialog.Title = T("Выбери копию", "Choose a backup");
   if (dialog.ShowDialog() != DialogResult.OK) return;
   string file = SavePath(), selected = dialog.FileName;
   byte[] data = File.ReadAllBytes(selected);
   if (file == null || data.Length < 16 || data.Length != new FileInfo(file).Length || !string.Equals(Path.GetDirectoryName(selected), P(@"Gamma\Backups"), StringComparison.OrdinalIgnoreCase)) throw new IOException(T("Выбери совместимую копию из папки Backups.","Select a matching backup from Backups."));
   if (MessageBox.Show(T("Вернуть выбранное сохранение? Текущий прогресс останется в резервной копии.","Restore this save? Current progress will be backed up."), "Project Gamma", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
   // The current save is backed up before it is overwritten, so a restore can itself be undone.
   Backup();
   string temp = file + "." + Guid.NewGuid().ToString("N");
   // The temporary file is written beside the save, so File.Replace swaps it in within the same
   // folder.
   File.WriteAllBytes(temp, data); File.Replace(temp, file, null);
   notice = T("Копия восстановлена.","Backup restored.");
  }
 }
 /// <summary>
 /// If no game is running, this checks the files, backs up any existing save and launches. If the
 /// game's window is known, it brings that window forward. Either way the launcher will return when
 /// the game closes.
 /// </summary>
 void PlayGame() {
  game = FindGame();
  if (game == IntPtr.Zero) {
   if (!File.Exists(Path.Combine(data, "default.xex")) || !File.Exists(titleExe)) throw new IOException(T("Не найдена игра. Проверь папку Project Gamma.","Game is missing."));
   Directory.CreateDirectory(P("logs")); Directory.CreateDirectory(P(@"Gamma\Saves"));
   if (SavePath() != null) Backup();
   var psi = new ProcessStartInfo(titleExe, Args()) { WorkingDirectory = Path.GetDirectoryName(titleExe), UseShellExecute = false };
   // The game receives the INI path, the GPU preference and the effects resolution through
   // environment variables, not flags.
   psi.EnvironmentVariables["GAMMA_PROFILE"] = ini; psi.EnvironmentVariables["GAMMA_GPU"] = cfg["IntegratedGPU"]==1 ? "integrated" : "discrete"; psi.EnvironmentVariables["GAMMA_FX_MODE"] = cfg["FX4K"] == 1 ? "2160" : "1080";
   // Clears these variables if the launcher inherited them, so only values set here reach the
   // game.
   foreach (string name in new[]{"GAMMA_CAPTURE_LAB","GAMMA_NATIVE_COLOR","GAMMA_COMPAT","HULK_GPU_TRACE","GAMMA_OPEN_SETTINGS","HULK_TEST_BACKGROUND"}) psi.EnvironmentVariables.Remove(name);
   // Native colour is passed only above 720p scene scale with DirectColor on, matching the switch
   // shown on the Graphics page.
   if (SceneScale() > 1 && cfg["DirectColor"] != 0) psi.EnvironmentVariables["GAMMA_NATIVE_COLOR"] = "1";
   // The session summary reads, for example, with SceneScale 2, a 1920 output, FX4K on and
   // DirectColor on: "D3D12  1440p -> 1080p  FX 2160p  Direct on". game is set to -1 at once so
   // the UI shows the game as running before its window exists. The console view resets to the
   // newest unfiltered lines.
   Sfx(launch); muted = true; Mix(); console.Start(psi, "D3D12  " + (SceneScale()*H) + "p -> " + (DisplayWidth()*9/16) + "p  FX " + (cfg["FX4K"] == 1 ? "2160" : "1080") + "p  Direct " + (psi.EnvironmentVariables.ContainsKey("GAMMA_NATIVE_COLOR") ? "on" : "off")); game = new IntPtr(-1); notice = ""; scroll = 0; errorsOnly = false;
  } else if (game != new IntPtr(-1)) {
   // A real handle: restore it if minimized (SW_RESTORE is 9), then focus it.
   if (IsIconic(game)) ShowWindowAsync(game, 9);
   SetForegroundWindow(game);
  }
  returnWhenClosed = true;
  // The console tab stays visible so the live log can be watched.
  if (cfg["Minimize"] != 0 && tab != 5) WindowState = FormWindowState.Minimized;
 }
 void Toggle(string key) { Put(key, cfg[key] == 0 ? 1 : 0); }
 /// <summary>
 /// Central dispatcher for every control id. Any exception becomes the notice text and unmutes
 /// music. Ids 6 and 10 return early, skipping Mix, the click sound and Invalidate. PlayGame plays
 /// its own launch sound.
 /// </summary>
 void Act(int id) {
  notice = "";
  try {
   // Ids 0–4 select pages. The stamp starts the slide-in in Back and the extra repaints in the
   // timer.
   if (id <= 4) { tab = id; transition = watch.ElapsedMilliseconds; }
   else if (id == 5) WindowState = FormWindowState.Minimized;
   else if (id == 6) { Close(); return; }
   else if (id == 7 || id == 27) Toggle("Music");
   else if (id == 8 || id == 28) Toggle("Russian");
   else if (id == 9) { tab = 5; scroll = 0; transition = watch.ElapsedMilliseconds; }
   else if (id == 75) CheckReleases();
   else if (id == 76 || id == 77) { errorsOnly = id == 77; scroll = 0; }
   else if (id == 78) { Clipboard.SetText(console.Report()); notice = T("Очищенный отчёт скопирован.","Redacted report copied."); }
   else if (id == 79) Process.Start("explorer.exe", "\"" + P("logs") + "\"");
   else if (id == 83) scroll = 0;
   else if (id == 10) { PlayGame(); return; }
   else if (id == 72 || id == 73) { int t = (TrackIndex() + (id == 72 ? 2 : 1)) % 3; Put("Track", t); Put("Music", 1); if (audio != null) audio.Select(t); }
   else if (id == 12) { Directory.CreateDirectory(P(@"Gamma\Saves")); Process.Start("explorer.exe", "\"" + P(@"Gamma\Saves") + "\""); }
   else if (id == 13) Backup();
   else if (id == 14) Restore();
   else if (id == 15) Toggle("Live");
   else if (id == 16) Toggle("Sparks");
   else if (id == 17) Toggle("Sounds");
   else if (id == 18) Toggle("Minimize");
   else if (id == 19) Toggle("Keyboard");
   else if (id == 20) Toggle("Mouse");
   else if (id == 21) { Put("Keyboard", 1); Put("PreferKeyboard", 1); }
   else if (id == 22) { Put("Keyboard", 0); Put("PreferKeyboard", 0); }
   else if (id == 23) { Put("Keyboard", 1); Put("PreferKeyboard", 0); }
   else if (id >= 24 && id <= 26) Put("SceneScale", id - 23);
   else if (id == 33) Toggle("Fullscreen"); else if (id == 34) Toggle("Vsync");
   else if (id == 55) Toggle("FX4K");
   else if (id == 56 && SceneScale() > 1) Toggle("DirectColor");
   else if (id == 57 || id == 58) Put("IntegratedGPU", id - 57);
   else if (id >= 35 && id <= 37) Put("AA", id - 35);
   else if (id >= 40 && id <= 43) Put("Aniso", id - 38);
   else if (id >= 45 && id <= 47) { Put("Width", new[]{1280,1600,1920}[id-45]); Put("Fullscreen", 0); }
   else if (id >= 50 && id <= 52) Put("Threads", id - 48);
   else if (id >= 60 && id < 68) Process.Start(new ProcessStartInfo(urls[id-60]) { UseShellExecute = true });
   // Reached for every id that did not return early. It applies any volume change and plays the
   // click.
   Mix(); Sfx(click);
  } catch (Exception ex) { notice = ex.Message; muted = false; Mix(); }
  Invalidate();
 }
 /// <summary>
 /// Registers the control's rectangle for this frame and reports whether the last mouse move was
 /// over it.
 /// </summary>
 bool Hot(int id,int x,int y,int w,int h){ hit[id]=new Rectangle(x,y,w,h); return hover==id; }
 /// <summary>
 /// With a width, the text is centred in the box and shrunk 1 px at a time until it fits within
 /// width - 8, but never below 11 px. Without one it is drawn at its point, unwrapped.
 /// </summary>
 void Label(string t,int x,int y,int size,Color c,int style=0,int width=0,int height=0){
  using (SolidBrush b=new SolidBrush(c))
  using (StringFormat f=(StringFormat)StringFormat.GenericTypographic.Clone()) {
   f.FormatFlags |= StringFormatFlags.NoWrap;
   if (width>0) {
    f.Alignment=StringAlignment.Center;f.LineAlignment=StringAlignment.Center;
    while (size>11 && g.MeasureString(t,F(size,style),2000,f).Width>width-8) size--;
    g.DrawString(t,F(size,style),b,new RectangleF(x,y,width,height),f);
   }
   else g.DrawString(t,F(size,style),b,x,y,f);
  }
 }
 void Line(Color c,int x,int y,int x2,int y2,float thick=1){ using(Pen p=new Pen(c,thick))g.DrawLine(p,x,y,x2,y2); }
 void Fill(Color c,int x,int y,int w,int h){ using(SolidBrush b=new SolidBrush(c))g.FillRectangle(b,x,y,w,h); }
 /// <summary>
 /// The brush rectangle is one pixel larger on every side, so the filled area never reaches the
 /// edge where the gradient starts repeating.
 /// </summary>
 void Grad(int x,int y,int w,int h,Color top,Color bottom,float angle=90){ using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(x-1,y-1,w+2,h+2),top,bottom,angle))g.FillRectangle(b,x,y,w,h); }
 /// <summary>
 /// An eight-point outline with corners cut by cut. The top edge is shifted right by lean, which
 /// slants the shape.
 /// </summary>
 GraphicsPath Shape(int x,int y,int w,int h,int cut,int lean){
  GraphicsPath p=new GraphicsPath(); p.AddPolygon(new[]{new Point(x+lean+cut,y),new Point(x+w+lean-cut,y),new Point(x+w+lean,y+cut),new Point(x+w,y+h-cut),new Point(x+w-cut,y+h),new Point(x+cut,y+h),new Point(x,y+h-cut),new Point(x+lean,y+cut)});return p;
 }
 /// <summary>
 /// The corner cut is 10, or h/5 on shorter panels: a 38 px badge gets 7.
 /// </summary>
 void Panel(int x,int y,int w,int h,bool active=false,int lean=0,bool highlight=false){
  using(GraphicsPath p=Shape(x,y,w,h,Math.Min(10,h/5),lean)){
   var topColor=active?C(0x415820):C(0x18272C);
   using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(x,y-1,w,h+2),Alpha(highlight?C(0x394845):topColor,245),Alpha(active?C(0x182C14):C(0x0B141A),246),90f))g.FillPath(b,p);
   using(Pen pen=new Pen(active?green:highlight?light:C(0x43575C),active?1.8f:1f))g.DrawPath(pen,p);
   Line(active?green:Alpha(light,70),x+lean+11,y,x+lean+w/3,y,2);
  }
 }
 /// <summary>
 /// A 38 px-tall button. on draws it active and green.
 /// </summary>
 void Badge(int id,int x,int y,int w,string name,bool on=false){
  bool hot=Hot(id,x,y,w,38); Panel(x,y,w,38,on,0,hot); Label(name,x,y,15,on?green:light,0,w,38);
 }
 /// <summary>
 /// The whole 45 px row is the hit area. The pill toggle sits 54 px in from the right edge, with
 /// the knob on the right when the setting is nonzero.
 /// </summary>
 void Switch(int id,int x,int y,int w,string name,string cfgName){
  bool hot=Hot(id,x,y,w,45),on=cfg[cfgName]!=0;Label(name,x,y+12,16,hot?green:light);
  int sx=x+w-54,sy=y+10;
  using(Pen track=new Pen(on?C(0x779C27):C(0x40525C),24){StartCap=LineCap.Round,EndCap=LineCap.Round})g.DrawLine(track,sx+12,sy+12,sx+38,sy+12);
  using(SolidBrush knob=new SolidBrush(on?green:mutedC))g.FillEllipse(knob,sx+(on?29:3),sy+3,18,18);
 }
 /// <summary>
 /// p is the fill fraction. Sensitivity uses the same 20–400 mapping as DragTo, so 150 gives
 /// 130/380 ≈ 0.34 and the label "1.50". The hit row starts 30 px below the label, and DragTo
 /// measures from it.
 /// </summary>
 void Range(int id,int x,int y,int w,int v,string label){
  float p=id==82?(v-20)/380f:v/100f;bool hot=Hot(id,x,y+30,w,28);Label(label,x,y,16,light);Label(id==82?(v*.01).ToString("0.00"):v+"%",x+w-56,y-1,16,green,2);
  Fill(C(0x3C504C),x,y+41,w,5);Fill(green,x,y+41,(int)(w*p),5);using(SolidBrush b=new SolidBrush(hot?green:light))g.FillEllipse(b,x+w*p-9,y+34,19,19);
 }
 /// <summary>
 /// The hit width adds 12 px to cover the 16 px lean of the shape. The sheen cycles every 4700 ms.
 /// With Sparks off it is parked left of the button, where the clip hides it.
 /// </summary>
 void Play(int x,int y,int w,bool big){
  int h=big?78:48; bool hot=Hot(10,x,y,w+12,h);
  using(GraphicsPath p=Shape(x,y,w,h,9,16)){
   if(hot)using(Pen s=new Pen(Alpha(green,80),9))g.DrawPath(s,p);
   using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(x,y-1,w,h+2),C(0xEBFF98),C(0x78B516),90))
   {b.InterpolationColors=new ColorBlend(4){Colors=new[]{C(0xEFEFB0),hot?C(0xE4FF84):C(0xC9F956),C(0x9EE32B),C(0x7AAE1B)},Positions=new[]{0,.08f,.52f,1}};g.FillPath(b,p);}
   using(Pen pen=new Pen(C(0xDCFF94),2))g.DrawPath(pen,p);
   var clip=g.Save();g.SetClip(p);float pos=cfg["Sparks"]==0?-120:(watch.ElapsedMilliseconds%4700)/4f-200;using(SolidBrush gl=new SolidBrush(Color.FromArgb(49,255,255,255)))g.FillPolygon(gl,new PointF[]{new PointF(x+pos,y),new PointF(x+pos+41,y),new PointF(x+pos-12,y+h),new PointF(x+pos-54,y+h)});g.Restore(clip);
  }
  int tx=x+(big?44:23),t=big?15:10;using(SolidBrush b=new SolidBrush(ink)){g.FillPolygon(b,new[]{new Point(tx,y+h/2-t),new Point(tx,y+h/2+t),new Point(tx+t+8,y+h/2)});}
  // Reads "return" instead of "play" whenever a game process is known.
  string text=game!=IntPtr.Zero?T("В ИГРУ","RETURN"):T("ИГРАТЬ","PLAY");Label(text,x+30,y,big?34:22,ink,2,w-36,h-2);
 }
 /// <summary>
 /// The word is built as a path at 112 px, then stretched non-uniformly so its bounds exactly fill
 /// w×h. Over it go a dark outline, a light edge, a banded gradient, scanlines every 3 px and an
 /// optional moving sheen, all clipped to the letters.
 /// </summary>
 void Metal(string text,int x,int y,int w,int h,bool accent){
  using(GraphicsPath p=new GraphicsPath()){
   p.AddString(text,heavy,(int)FontStyle.Italic,112,new PointF(0,0),StringFormat.GenericTypographic);var b=p.GetBounds();float sx=w/b.Width,sy=h/b.Height;using(Matrix m=new Matrix(sx,0,0,sy,x-b.X*sx,y-b.Y*sy))p.Transform(m);
   using(Pen dark=new Pen(C(0x05100D),10){LineJoin=LineJoin.Round})g.DrawPath(dark,p);using(Pen edge=new Pen(C(0xE6EFDC),2.6f){LineJoin=LineJoin.Round})g.DrawPath(edge,p);
   using(LinearGradientBrush b2=new LinearGradientBrush(new Rectangle(x,y-1,w,h+2),Color.White,ink,90){InterpolationColors=new ColorBlend(5){Colors=accent?new[]{C(0xEAFFB0),C(0xBBFF4B),C(0x78B010),C(0xA3E928),C(0x496A09)}:new[]{Color.White,C(0xB9C9C8),C(0x495D5E),C(0xA3BABE),C(0x647778)},Positions=new[]{0,.45f,.485f,.81f,1}}})g.FillPath(b2,p);
   var clip=g.Save();g.SetClip(p);for(int i=1;i<h;i+=3)Line(Alpha(Color.Black,28),x,y+i,x+w,y+i);
   // The sheen offset runs from -360 to about 1640 over each 6000 ms.
   if(cfg["Sparks"]!=0){int pos=(int)(watch.ElapsedMilliseconds%6000)/3-360;using(SolidBrush gl=new SolidBrush(Alpha(Color.White,74)))g.FillPolygon(gl,new[]{new Point(x+pos,y),new Point(x+pos+34,y),new Point(x+pos-8,y+h),new Point(x+pos-46,y+h)});}g.Restore(clip);
  }
 }
 /// <summary>
 /// Draws the shared background for every tab. The cover crop is scaled once into a cached 1280×655
 /// bitmap placed under the 66 px top bar.
 /// </summary>
 void Back() {
  g.Clear(ink);
  if (wallpaper == null) {
   wallpaper = new Bitmap(W,655,PixelFormat.Format32bppPArgb);
   using(Graphics wb=Graphics.FromImage(wallpaper)){wb.InterpolationMode=InterpolationMode.HighQualityBicubic;wb.DrawImage(Img("cover.png"),new Rectangle(0,0,W,655),new Rectangle(0,0,1920,970),GraphicsUnit.Pixel);}
  }
  g.DrawImageUnscaled(wallpaper,0,66);
  Grad(0,65,W,69,Alpha(ink,167),Alpha(ink,0),90);Grad(0,468,W,227,Alpha(ink,0),C(0x081114),90);
  // Slides show only on Home, clipped to a slanted frame, using rows 316–738 of a 1920-wide shot.
  // On any error Live is switched off in memory only, so the INI keeps its value and the next
  // LoadPref brings it back.
  if(cfg["Live"]!=0&&tab==0)try{Movie();if(frame!=null){var clip=g.Save();using(GraphicsPath p=Shape(679,539,542,119,9,24))g.SetClip(p);g.DrawImage(frame,new Rectangle(679,539,542,119),new Rectangle(0,316,1920,422),GraphicsUnit.Pixel);Grad(675,516,580,164,Alpha(ink,160),Alpha(ink,36),0);g.Restore(clip);using(GraphicsPath p=Shape(679,539,542,119,9,24))using(Pen pen=new Pen(C(0x65746B)))g.DrawPath(pen,p);Fill(green,713,625,4,18);Label(T("ИГРОВЫЕ КАДРЫ","GAME FOOTAGE"),726,622,16,Color.White,2);}}catch{frame=null;cfg["Live"]=0;}
  // Pages other than Home get a dark veil so their panels stay readable over the art.
  if(tab!=0)Fill(Alpha(C(0x020B11),195),0,65,W,619);
  // 75 particles, each placed from its index and the time, wrapping over 1360 px horizontally and
  // 607 px vertically. Alpha follows a sine of height, so they fade in at the bottom and out at
  // the top. None are drawn in the upper-left area where x < 610 and y < 430.
  if(cfg["Sparks"]!=0){float t=watch.ElapsedMilliseconds*.001f;for(int i=0;i<75;i++){int px=(int)((i*147.815+t*(8+(i%17)))%1360)-45,py=665-(int)((i*93.545+t*(17+(i%37)))%607);float alpha=(float)Math.Sin((665-py)*Math.PI/607);if(px>=610||py>=430)Line(Alpha(i%5==1?gold:green,(int)((43+(i%105))*alpha)),px,py,px+(i%3),py-2-(i%4),i%10==0?2:1);}}
  // The page enters from 28 px to the right and eases quadratically to rest over 260 ms: at 130
  // ms, p = 0.5 gives 7 px. Render restores the graphics state before drawing the top bar, so the
  // bar does not move.
  if(!testing&&cfg["Sparks"]!=0&&watch.ElapsedMilliseconds-transition<260){float p=(watch.ElapsedMilliseconds-transition)/260f;g.TranslateTransform(28*(1-p)*(1-p),0);}
 }
 void DrawTopBar(){
  Grad(0,0,W,66,C(0x0D1B20),C(0x071115),90);Line(C(0x334742),0,65,W,65)
  ;g.DrawImage(Img("Gamma.png"),19,11,45,45);Label("PROJECT GAMMA",76,10,19,light,2);Label("BETA  1    /    WINDOWS  x64",78,37,11,green);
  // Six tabs with fixed widths laid out from x 261. The console tab registers as id 9, which Act
  // maps to tab 5.
  string[]names={T("Главная","Home"),T("Графика","Graphics"),T("Управление","Controls"),T("Звук и меню","Audio & menu"),T("О проекте","About"),T("Консоль","Console")};int[] tabWidths={103,115,146,141,129,117};int x=261;
  for(int i=0;i<6;i++){int w=tabWidths[i];bool hot=Hot(i==5?9:i,x,0,w,65);
   if(tab==i||hot){Grad(x+2,1,w-5,63,Alpha(green,3),Alpha(green,tab==i?54:24));if(tab==i)Fill(green,x+13,62,w-26,3);}
   Label(names[i],x,0,17,tab==i?green:hot?light:mutedC,2,w,68);x+=w;
  }
  Badge(8,1025,14,55,T("RU","EN"),false);
  bool musicHot=Hot(7,1094,5,62,54);
  // Five bars bounce on offset sine phases while music is on, and sit flat at 4 px while it is
  // off.
  for(int i=0;i<5;i++){int h=cfg["Music"]==0?4:(int)(6+(1+Math.Sin(watch.ElapsedMilliseconds*.006+i*1.6))*10);Fill(musicHot?light:cfg["Music"]==0?mutedC:green,1106+i*8,33-h/2,4,h);}
  Color minimizeColor=Hot(5,1166,0,51,65)?green:light;Line(minimizeColor,1181,35,1197,35,2);
  Color closeColor=Hot(6,1218,0,62,65)?gold:light;Line(closeColor,1240,25,1255,40,2);Line(closeColor,1255,25,1240,40,2);
 }
 /// <summary>
 /// The active input card follows the keys Act writes: Keyboard 0 means controller, PreferKeyboard
 /// 1 means mouse and keys, and anything else means automatic. The card ids 23, 21 and 22 follow
 /// the same order.
 /// </summary>
 void Home(){
  Metal("PROJECT",54,266,148,21,false);Metal("GAMMA",49,295,493,83,true);Label("BETA  1",54,391,16,green,2);
  Line(C(0x6F847E),214,402,245,402);Label(T("Версия для Windows","Windows edition"),260,391,16,light);
  Label(T("УПРАВЛЕНИЕ","INPUT"),53,437,15,mutedC,1);string[]names={T("Автовыбор","Automatic"),T("Клавиатура и мышь","Mouse + keys"),T("Геймпад","Controller")};int active=cfg["Keyboard"]==0?2:(cfg["PreferKeyboard"]==1?1:0);
  for(int i=0;i<3;i++){int x=52+i*188;int id=i==1?21:i==0?23:22;bool hot=Hot(id,x,468,178,61);Panel(x,468,178,61,i==active,0,hot);
   if(i==1)g.DrawImage(Img("M1.png"),x+9,483,32,32);else if(i==2)g.DrawImage(Img("Gamma.png"),x+12,485,28,28);else Label("A",x+13,479,23,green,2);
   Label(names[i],x+34,469,16,i==active?green:light,0,137,60);
  }
  Play(52,562,390,true);Label(T("НАЖМИ","PRESS"),486,573,15,green,1);Label("ENTER",483,598,26,light,2);
 }
 void Head(string title,string subtitle){Label(title,48,90,35,light,2);Label(subtitle,49,143,17,mutedC);}
 void Section(string title,int x,int y){Label(title,x,y,18,green,2);}
 void GraphicsPage(){
  Head(T("Графика","Graphics"),T("Выбери видеокарту и разрешение сцены. Изменения вступят в силу при следующем запуске.","Choose your GPU and rendering resolution. Changes take effect next launch."));
  string[]names={T("Апскейл Gamma","Gamma upscale"),"Quad HD","Ultra HD"};
  string[]details={T("1280 × 720  •  Быстрый режим","1280 × 720  •  Performance"),T("2560 × 1440  •  Рекомендуем","2560 × 1440  •  Recommended"),T("3840 × 2160  •  Высокая нагрузка","3840 × 2160  •  High GPU load")};
  // Scene cards use ids 24–26, and the card whose number matches SceneScale() lights up.
  for(int i=0;i<3;i++){int x=48+399*i;bool on=SceneScale()==i+1,hot=Hot(24+i,x,189,385,89);Panel(x,189,385,89,on,0,hot);Label(names[i],x+25,201,23,on?green:light,2);Label(details[i],x+25,238,16,light);}
  Panel(48,303,581,333);Panel(648,303,583,333);Section(T("Видеокарта","GPU"),74,330);
  Badge(57,238,320,174,T("Дискретная","Dedicated"),cfg["IntegratedGPU"]!=1);Badge(58,422,320,174,T("Встроенная","Integrated"),cfg["IntegratedGPU"]==1);
  Label(T("Если выбранной карты нет, игра использует доступную.","If your GPU is unavailable, the game will use a compatible one."),74,370,15,mutedC);
  Switch(33,74,397,524,T("Во весь экран","Fullscreen"),"Fullscreen");Switch(34,74,442,524,T("Вертикальная синхронизация","Vertical sync"),"Vsync");
  // A size badge lights only in windowed mode, because fullscreen output ignores Width.
  Label(T("Размер окна","Window size"),74,495,16,light);int[]widths={1280,1600,1920};for(int i=0;i<3;i++)Badge(45+i,74+i*177,526,167,widths[i]+" × "+widths[i]*9/16,cfg["Width"]==widths[i]&&cfg["Fullscreen"]==0);
  // Shows the internal scene size next to the output size that DisplayWidth will send.
  int scale=SceneScale();Label(T("Сцена  ","Scene  ")+scale*W+" × "+scale*H+T("    /    Вывод  ","    /    Output  ")+DisplayWidth()+" × "+DisplayWidth()*9/16,74,586,15,mutedC);
  Section(T("Качество изображения","Image quality"),675,327);Label(T("Сглаживание","Anti-aliasing"),675,373,16,light);
  for(int i=0;i<3;i++)Badge(35+i,910+i*99,362,94,i==1?"FXAA":i==0?T("Выкл.","Off"):"FXAA +",cfg["AA"]==i);
  Label(T("Фильтрация текстур","Texture filtering"),675,426,16,light);for(int i=0;i<4;i++)Badge(40+i,908+i*75,415,70,(2<<i)+"×",cfg["Aniso"]==2+i);
  Label(T("Потоки компиляции","Compiler threads"),675,479,16,light);for(int i=0;i<3;i++)Badge(50+i,912+i*98,468,90,(i+2).ToString(),cfg["Threads"]==2+i);
  // Shows the switch only above 720p, matching Act's guard on id 56.
  if(SceneScale()>1)Switch(56,675,518,519,T("Прямая передача текстур","Direct texture transfer"),"DirectColor");else Label(T("Прямая передача доступна в Quad HD и Ultra HD","Direct transfer is available in Quad HD and Ultra HD"),675,530,15,mutedC);
  Switch(55,675,571,519,T("Эффекты","Effects")+(cfg["FX4K"]==1?"   4K":"   1080p"),"FX4K");
 }
 void InputPage(){
  Head(T("Управление","Controls"),T("Значки меняются в самой игре, когда ты берёшь геймпад или пользуешься клавиатурой.","In-game prompts follow the device you are using."));
  Panel(48,185,1182,101);Switch(19,76,211,313,T("Клавиатура и геймпад","Mouse, keys and pad"),"Keyboard");Switch(20,441,211,266,T("Камера мышью","Mouse camera"),"Mouse");Range(82,765,203,418,cfg["Sensitivity"],T("Чувствительность","Sensitivity"));
  string[]icons={"LS","RS","M1","M2","Space","Q","Esc","Tab","1","3","C","R","Dpad","F","K"};string[]names={T("Движение","Move"),T("Обзор","Look"),T("Удар","Attack"),T("Схватить","Grab"),T("Прыжок","Jump"),T("Действие Y","Y action"),T("Пауза","Pause"),T("Карта","Map"),"LB","RB","LT","RT",T("Крестовина","D-pad"),T("Нажать LS","LS click"),T("Нажать RS","RS click")};string[]keys={"WASD",T("Мышь","Mouse"),T("ЛКМ","LMB"),T("ПКМ / E","RMB / E"),T("Пробел","Space"),"Q","Esc","Tab","1","3","C","R",T("Стрелки","Arrows"),"F","K / MMB"};
  // 15 tiles in three columns of five: i / 5 picks the column and i % 5 the row.
  for(int i=0;i<15;i++){int x=48+i/5*398,y=305+i%5*62;Panel(x,y,384,54);g.DrawImage(Img(icons[i]+".png"),x+12,y+4,46,46);Label(names[i],x+74,y+16,16,light);Label(keys[i],x+245,y+1,17,green,2,122,52);}
  Label(T("Esc — пауза.   Enter или пробел — выбор.   ПКМ или Backspace — назад.","Esc pauses. Enter or Space selects. Backspace or RMB goes back."),51,624,16,mutedC);
 }
 void AudioPage(){
  Head(T("Звук и меню","Sound and menu"),T("Громкость относится к лаунчеру. Во время игры музыка меню автоматически останавливается.","Launcher audio pauses automatically during the game."));
  Panel(48,195,578,414);Panel(648,195,581,414);Section(T("Музыка и эффекты","Music and effects"),78,225);
  Switch(27,78,264,510,T("Музыка из игры","Game soundtrack"),"Music");Range(80,78,329,510,cfg["MusicVol"],T("Громкость музыки","Music volume"));Switch(17,78,401,510,T("Звуки интерфейса","Interface sounds"),"Sounds");Range(81,78,470,510,cfg["SfxVol"],T("Громкость эффектов","Effects volume"));
  // Title lookup goes through TrackIndex, which gives 0 when there is no mixer.
  Badge(72,78,546,50,"<");Label(GammaMixer.titles[TrackIndex()],153,554,17,green,2);Badge(73,535,546,50,">");
  Section(T("Лаунчер","Launcher"),678,225);Switch(15,678,264,516,T("Скриншоты на главной","Home screenshots"),"Live");Switch(16,678,323,516,T("Анимация и частицы","Animations and particles"),"Sparks");Switch(18,678,382,516,T("Сворачивать при запуске игры","Minimize on play"),"Minimize");
  Label(T("Язык лаунчера","Launcher language"),678,461,18,light);Badge(28,990,450,205,T("Русский","English"),true);Label(T("Перевод игры в работе. Сохранения общие.","Game translation in progress. Both languages share saves."),678,550,15,mutedC);
 }
 void About(){
  Head(T("О проекте","About"),"Project Gamma   /   Beta 1   /   v" + VersionInfo.Number + "   /   Windows x64");
  Badge(75,924,98,303,checking?T("Проверяем…","Checking…"):T("Проверить обновления","Check for updates"),true);
  Panel(48,189,576,446);Panel(645,189,585,446);
  Section(T("Команда и исходники","Team and sources"),76,215);Label("QuateTia",76,260,24,light,2);Label(T("Лаунчер, управление, значки и вывод Full HD.","Launcher, controls, button art and Full HD output."),76,300,16,mutedC);Label("Edge of Reality   /   SEGA",76,342,17,light);Label(T("Оригинальная игра для Xbox 360.","Original game for Xbox 360."),76,372,16,mutedC);
  Label(T("Основа сборки и среда исполнения","Game build and runtime"),76,412,16,green);Badge(66,76,448,249,"ZalreVo   ↗",false);Badge(67,341,448,250,"ReXGlue SDK   ↗",false);
  Label(T("Исследование ресурсов и меню — SYLALOR.","Asset and menu research by SYLALOR."),76,517,16,mutedC);Label(T("Фанатский проект. Права на игру у правообладателей.","Fan project. Game rights belong to their respective owners."),76,560,14,mutedC);
  Section(T("Поддержать проект","Support the project"),676,215);string[]platforms={"Boosty","DonationAlerts","DonatePay","Patreon","Telegram","GitHub"};string[]kind={T("Подписка","Membership"),T("Разовый донат","One-off donation"),T("Разовый донат","One-off donation"),T("Подписка","Membership"),T("Новости","News"),T("Проекты","Projects")};int[]colors={0xFF7547,0xF5A333,0x33E392,0xFF796B,0x56BFFC,0xDBDFEB};
  // Six link tiles in two columns, ids 60–65, with a small arrow drawn in the tile's accent
  // colour.
  for(int i=0;i<6;i++){int x=675+i%2*269,y=256+i/2*83;bool hot=Hot(60+i,x,y,254,70);Panel(x,y,254,70,false,0,hot);Fill(C(colors[i]),x+13,y+15,4,40);Label(platforms[i],x+30,y+9,18,light,2);Label(kind[i],x+30,y+37,14,mutedC);Line(C(colors[i]),x+216,y+31,x+229,y+18,2);Line(C(colors[i]),x+217,y+18,x+229,y+18,2);Line(C(colors[i]),x+229,y+18,x+229,y+30,2);}
  Section(T("Сохранения","Saved games"),675,516);Badge(12,674,563,151,T("Папка","Folder"),false);Badge(13,836,563,165,T("Сделать копию","Back up"),false);Badge(14,1013,563,185,T("Восстановить","Restore"),false);
 }
 /// <summary>
 /// Clearing the hit map first means only what this frame draws can be clicked. The page is drawn
 /// inside a saved graphics state, so the slide-in translation from Back stops before the top bar
 /// and footer.
 /// </summary>
 void Render(Graphics ctx){
  hit.Clear();g=ctx;
  g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.InterpolationMode=InterpolationMode.Bilinear;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
  var clip=g.Save();Back();switch(tab){case 0:Home();break;case 1:GraphicsPage();break;case 2:InputPage();break;case 3:AudioPage();break;case 4:About();break;case 5:LogPage();break;}g.Restore(clip);DrawTopBar();
  // The status dot is green only when both the executable and the game data file exist.
  Fill(C(0x081115),0,668,W,52);Line(C(0x374846),0,668,W,668);bool ready=File.Exists(titleExe)&&File.Exists(Path.Combine(data,"default.xex"));using(SolidBrush b=new SolidBrush(ready?green:gold))g.FillEllipse(b,37,691,9,9);string status=game!=IntPtr.Zero?T("Игра запущена","Running"):ready?T("Игра найдена","Ready"):T("Игра не найдена","Missing files");int output=DisplayWidth();Label(status,58,684,15,light);Label("DX12",244,684,15,green,2);Label((SceneScale()*H)+"p   /   "+T("Экран  ","Output  ")+output+" × "+output*9/16,331,684,15,mutedC);
  if (tab!=0) Play(1017,670,201,false);else{
   // Off Home the footer holds a small Play button. On Home it holds the track switcher and a
   // progress bar that assumes an 80-second track.
   Badge(72,677,676,48,"<",false);Badge(73,1174,676,48,">",false);int seconds = audio == null ? 0 : audio.Seconds;
   Label(cfg["Music"]==0?T("Музыка выключена","Music off"):GammaMixer.titles[TrackIndex()],751,681,17,light,2);Label(seconds/60+":"+(seconds%60).ToString("00")+"  /  1:20",1047,684,15,green);Fill(C(0x415344),751,707,393,3);Fill(green,751,707,(int)(393*seconds/80f),3);}
  // The notice covers the left part of the footer until the next action clears it.
  if (notice!="") {Fill(C(0x28342F),26,661,949,51);Label(notice,41,676,16,light);}
  // g is cleared so the drawing helpers work only during a Render call.
  using(Pen p=new Pen(C(0x414F47)))g.DrawRectangle(p,0,0,W-1,H-1);g=null;
 }
 /// <summary>
 /// Scaling is applied once here, so every helper draws in logical units.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){ e.Graphics.ScaleTransform(scale,scale); Render(e.Graphics); }
 /// <summary>
 /// Cancelling network stops an update check that is still running. Cached fonts and bitmaps are
 /// released along with the private font files.
 /// </summary>
 protected override void Dispose(bool disposing){
  if(disposing){
   clock.Stop();clock.Dispose();if(audio!=null)audio.Dispose();if(wallpaper!=null)wallpaper.Dispose();network.Cancel();
   console.Dispose();fixedFace.Dispose();
   foreach(Font f in faces.Values)f.Dispose();foreach(Bitmap b in images.Values)b.Dispose();fonts.Dispose();
  }
  base.Dispose(disposing);
 }
 /// <summary>
 /// Renders all six tabs off-screen into the QA folder. It fails if slides are enabled but none
 /// loaded, then saves the exact launch arguments.
 /// </summary>
 void Preview(){for(int i=0;i<6;i++){tab=i;using(Bitmap b=new Bitmap(W,H))using(Graphics gfx=Graphics.FromImage(b)){Render(gfx);b.Save(P(@"Gamma\QA\gamma-"+i+".png"),ImageFormat.Png);}}if(cfg["Live"]!=0 && lastFrame < 0) throw new IOException("Slides failed");File.WriteAllText(P(@"Gamma\QA\launch.txt"),Args(),Encoding.UTF8);}
 /// <summary>
 /// Returns 0 on success. Any exception, including font or asset failures in the constructor, is
 /// written to the launcher error file with exit code 1.
 /// </summary>
 [STAThread] public static int Main(string[]args){SetProcessDPIAware();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);bool preview=args.Length>0&&args[0]=="--preview";try{using(Gamma form=new Gamma(preview)){if(preview)form.Preview();else Application.Run(form);}return 0;}catch(Exception ex){File.WriteAllText(P(@"Gamma\QA\launcher-error.txt"),ex.ToString());return 1;}}

 /// <summary>
 /// The session log uses the logs folder and the game's folder. PlayGame starts it and ConsoleTick
 /// polls it.
 /// </summary>
 readonly SessionLog console = new SessionLog(P("logs"), Path.GetDirectoryName(titleExe));
 readonly Font fixedFace = new Font("Consolas", 15, FontStyle.Regular, GraphicsUnit.Pixel);
 readonly CancellationTokenSource network = new CancellationTokenSource();
 /// <summary>
 /// Number of lines scrolled back from the newest one, so 0 always shows the tail.
 /// </summary>
 int scroll;
 bool errorsOnly;
 long nextRead;
 /// <summary>
 /// Runs at most every 400 ms and only while a session is active. When Poll returns true the game
 /// is treated as closed: state resets, music returns and the window is restored. A failed session
 /// opens the console tab on the newest lines.
 /// </summary>
 void ConsoleTick(long now) {
  if (now < nextRead) return;
  nextRead = now + 400;
  if (console.Active) {
   if (console.Poll()) {
    game = IntPtr.Zero; returnWhenClosed = false; muted = false; Mix(); WindowState = FormWindowState.Normal;
    if (console.Failed) { tab = 5; notice = ""; scroll = 0; errorsOnly = false; }
   }
   // Repaints for live log lines, or while the game has no known window.
   if (tab == 5 || game == IntPtr.Zero) Invalidate();
  }
 }
 /// <summary>
 /// Draws the live or last session: GPU line, status, filterable log tail, scrollbar and report
 /// actions.
 /// </summary>
 void LogPage() {
  string gpu = string.IsNullOrEmpty(console.GpuName) ? T("Видеокарта появится здесь после запуска игры.", "The active GPU will appear here after launch.") : (console.Active ? T("Видеокарта  ", "GPU  ") : T("Последний запуск  ", "Last session  ")) + console.GpuName;
  if (console.GpuMode == "integrated") gpu += T("  /  Встроенная", "  /  Integrated");
  if (console.GpuMode == "discrete") gpu += T("  /  Дискретная", "  /  Dedicated");
  if (console.Fallback) gpu += T("  ·  Выбранная карта недоступна", "  ·  Requested GPU unavailable");
  Head(T("Консоль", "Console"), gpu);
  string status = console.Active ? T("Игра запущена", "Running") : console.Failed ? T("Сбой", "Failed") : console.Exit != "" ? T("Завершено", "Exited") : console.Started != "" ? T("Сеанс прерван", "Session interrupted") : T("Ожидание запуска", "Ready");
  Color stateColor = console.Failed ? C(0xFF906E) : green;
  Panel(48, 184, 1182, 399);
  using (SolidBrush b = new SolidBrush(stateColor)) g.FillEllipse(b, 73, 210, 10, 10);
  Label(status, 95, 201, 18, stateColor, 2);
  Label(console.Started, 302, 203, 15, mutedC);
  Label(console.Fault != "" ? console.Fault : console.Exit == "" ? "" : T("Код выхода  ", "Exit code  ") + console.Exit, 552, 203, 16, light);
  Badge(76, 913, 194, 88, T("Все", "All"), !errorsOnly);
  Badge(77, 1012, 194, 191, T("Ошибки", "Errors"), errorsOnly);
  Line(C(0x3C5050), 73, 246, 1205, 246);
  // The errors filter keeps lines containing error, critical or fatal, ignoring case.
  string[] source = console.Lines.Where(l => !errorsOnly || l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("critical", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
  // Clamps scroll so the view never goes past the oldest full page: with 40 lines the maximum is
  // 27.
  scroll = Math.Max(0, Math.Min(scroll, source.Length - 13));
  // Shows up to 13 lines ending scroll lines before the tail. With 40 lines and scroll 5, end is
  // 35 and first is 22.
  int end = source.Length - scroll, first = Math.Max(0, end - 13);
  if (source.Length == 0) {
   Label(errorsOnly ? T("Ошибок в журнале нет", "No errors recorded") : T("Пока нет сообщений", "No messages yet"), 86, 325, 25, light, 2);
   Label(errorsOnly ? T("Нажми «Все», чтобы увидеть события игры.", "Select All to see other events.") : T("Нажми «Играть». Сообщения появятся здесь автоматически.", "Press Play to start the live console."), 87, 376, 17, mutedC);
  }
  for (int i = first; i < end; i++) {
   string raw = source[i];
   // Drops the date and fractional seconds from a leading timestamp and keeps the time.
   string text = Regex.Replace(raw, @"^\[\d{4}-\d\d-\d\d (\d\d:\d\d:\d\d)\.\d+\] ", "$1  ");
   // Colour precedence is error or critical, then GAMMA lines, then warnings, then [Gamma] lines,
   // then everything else.
   Color c = text.Contains("[error]") || text.Contains("[critical]") ? C(0xFF906E) : text.Contains("GAMMA ") ? mutedC : text.Contains("[warning]") ? gold : text.Contains("[Gamma]") ? green : light;
   using (SolidBrush b = new SolidBrush(c))
   using (StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone()) {
    f.FormatFlags = StringFormatFlags.NoWrap; f.Trimming = StringTrimming.EllipsisCharacter;
    g.DrawString(text, fixedFace, b, new RectangleF(77, 259 + (i - first) * 24, 1108, 22), f);
   }
  }
  if (source.Length > 13) {
   Fill(C(0x304241), 1200, 259, 3, 308);
   // The thumb height is proportional to the visible share, with a 15 px minimum: 40 lines give
   // 308 × 13 / 40 = 100. Scroll 0 puts it at the bottom and the maximum scroll at the top.
   int thumb = Math.Max(15, 308 * 13 / source.Length);
   Fill(green, 1200, 259 + (308 - thumb) * (source.Length - 13 - scroll) / (source.Length - 13), 3, thumb);
  }
  Badge(78, 48, 601, 259, T("Копировать отчёт", "Copy report"), true);
  Badge(79, 324, 601, 230, T("Папка журналов", "Log folder"), false);
  Badge(83, 571, 601, 190, T("К последним", "Jump to latest"), false);
  Label(T("Отчёт не содержит путей и сырых логов.", "Reports exclude raw logs and file paths."), 805, 610, 15, mutedC);
 }
 /// <summary>
 /// Guards against overlapping update checks.
 /// </summary>
 bool checking;
 /// <summary>
 /// The check and download run on worker threads. After each await, a closed form ends the method.
 /// Progress is created on the UI thread, so its callback updates notice there. Missing channel,
 /// bad signature and any other failure each get their own notice, and the finally block always
 /// clears the guard.
 /// </summary>
 async void CheckReleases() {
  if (checking) return;
  if (FindGame() != IntPtr.Zero) { notice = T("Закрой игру перед обновлением.", "Close the game before updating."); return; }
  checking = true; notice = T("Проверяем GitHub Releases…", "Checking GitHub Releases…"); Invalidate();
  try {
   UpdateChannel.Offer offer = await Task.Run(() => UpdateChannel.Check(network.Token));
   if (IsDisposed) return;
   if (offer == null) { notice = T("Новых подписанных сборок нет.", "No newer signed builds."); return; }
   if (MessageBox.Show(this, T("Загрузить версию ", "Download version ") + offer.version + T("? Лаунчер перезапустится. Сохранения останутся на месте.", "? The launcher will restart. Your saves will stay in place."), "Project Gamma", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes) { notice = ""; return; }
   IProgress<int> progress = new Progress<int>(p => { if (!IsDisposed) { notice = T("Загрузка обновления   ", "Downloading update   ") + p + "%"; Invalidate(); } });
   string folder = await Task.Run(() => UpdateChannel.Fetch(offer, network.Token, progress.Report));
   if (IsDisposed || network.IsCancellationRequested) return;
   // Checked again after the download, since the game may have been started in the meantime.
   if (FindGame() != IntPtr.Zero) { notice = T("Закрой игру и проверь обновления снова.", "Close the game and retry."); return; }
   UpdateChannel.Apply(folder, offer.version);
   // Closes the launcher once the update has been applied.
   Close();
  } catch (FileNotFoundException) { notice = T("Канал релизов пока недоступен. Установлена версия ", "Release channel unavailable. Installed version ") + VersionInfo.Number; }
  catch (System.Security.Cryptography.CryptographicException) { notice = T("Подпись не прошла проверку. Обновление отменено.", "Signature verification failed. Update cancelled."); }
  catch (Exception) { notice = T("Обновление недоступно. Файлы игры не изменены.", "Update unavailable. Game files were not changed."); }
  finally { checking = false; if (!IsDisposed) Invalidate(); }
 }
}
