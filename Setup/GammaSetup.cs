/*
 * Runs a borderless, self-painted window that takes a source (disc image, archive or game folder)
 * and a destination, then installs or updates the game on a worker task while showing progress; it
 * also has headless command-line modes. Apart from the two text boxes, everything is drawn by
 * ShowState in fixed 1080×648 design coordinates under a scale transform, and ShowState records
 * each clickable area in hot under a numeric id. Mouse, keyboard and drag handlers map input back
 * to those ids through Find and route them to Act. BeginInstall runs Disc.Install or Disc.Update
 * with a cancellation token and a progress callback, and the busy and done flags pick which screen
 * is drawn and which actions are accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed class GammaSetup:Form
{
    /// <summary>
    /// Design size of the window. All drawing and hit rectangles use these units, and scale
    /// converts them to real pixels.
    /// </summary>
    const int W = 1080, H = 648;
    static readonly Color green = Art.Lime, ink = Art.Ink, white = Art.Paper, dim = Art.Faint, panel = Color.FromArgb(22,33,36);
    readonly TextBox source = new TextBox(), dest = new TextBox();
    /// <summary>
    /// Maps an action id to its clickable rectangle in unscaled design units. ShowState clears and
    /// refills it on every paint, so hit-testing always matches the last painted screen. Ids: 1
    /// minimize, 2 close/cancel, 3 language, 4 choose file, 5 game folder, 6 change destination, 7
    /// shortcut toggle, 8 update tab, 9 install tab, 10 main button, 11 open folder, 12 empty
    /// source placeholder.
    /// </summary>
    readonly Dictionary<int, Rectangle> hot = new Dictionary<int, Rectangle>();
    readonly Stopwatch ticker = Stopwatch.StartNew();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Cancellation source for the running install or update. It is set only while BeginInstall is
    /// working and disposed in its finally block.
    /// </summary>
    CancellationTokenSource job;
    readonly float scale;
    Bitmap bg;
    Graphics g;
    /// <summary>
    /// hover is the id under the mouse and press is the id under the mouse at button-down. focus is
    /// the id chosen with Tab, and -1 means none.
    /// </summary>
    int hover = -1, press = -1, focus = -1, percent;
    bool english, busy, done, update, dragging, shortcut = true;
    string phase = "", detail = "", error = "";
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr w, int msg, IntPtr wp, IntPtr lp);
    /// <summary>
    /// Picks the Russian or English string based on the current language flag.
    /// </summary>
    string T(string ru, string en)
    {
        return english ? en : ru;
    }
    public GammaSetup(bool preview, string destination = null)
    {
        Text = "Project Gamma   /   Beta 1   /   Setup";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ink;
        DoubleBuffered = true;
        AllowDrop = true;
        KeyPreview = true;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Shrinks the window only when it would not fit in the working area with a 32-pixel
        // margin, and never enlarges it. For example, a 1024×728 area gives min(992/1080, 696/648)
        // = 0.9185, so the client size becomes 991×595.
        scale = Math.Min(1f, Math.Min((area.Width - 32f) / W, (area.Height - 32f) / H));
        ClientSize = new Size((int)(scale * W), (int)(scale * H));
        // English is used unless the UI language is Russian.
        english = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru";
        if(preview) english = false;
        // Passing a destination puts the form in update mode, where the source field is hidden.
        update = destination != null;
        dest.Text = destination ?? DefaultFolder();
        if(preview) dest.Text = @"D:\Games\Project Gamma";
        foreach(TextBox field in new[] { source, dest })
        {
            field.BorderStyle = BorderStyle.None;
            field.BackColor = panel;
            field.ForeColor = white;
            // The font size is multiplied by scale because the text boxes are real controls and
            // are not drawn under the paint transform.
            field.Font = new Font("Segoe UI", 15.6f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            // Editing either field clears the error message shown under the form.
            field.TextChanged += delegate { error = ""; Invalidate(); };
            field.GotFocus += delegate { Invalidate(); };
            field.LostFocus += delegate { Invalidate(); };
            Controls.Add(field);
        }
        LayoutFields();
        DragEnter += delegate(object s, DragEventArgs e)
        {
            if(!busy && !done && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                dragging = true;
                Invalidate();
            }
        };
        DragLeave += delegate { dragging = false; Invalidate(); };
        DragDrop += delegate(object s, DragEventArgs e)
        {
            dragging = false;
            string[] items = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Only a single dropped item is accepted. In update mode it becomes the game folder,
            // otherwise the source.
            if(items != null && items.Length == 1)
            {
                if(update) dest.Text = items[0];
                else source.Text = items[0];
            }
            Invalidate();
        };
        MouseMove += delegate(object s, MouseEventArgs e)
        {
            int find = Find(e.Location);
            if(find != hover)
            {
                hover = find;
                Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        };
        MouseDown += delegate(object s, MouseEventArgs e)
        {
            if(e.Button != MouseButtons.Left) return;
            press = Find(e.Location);
            // A press outside any hot area, in the top band or over the left poster, starts a
            // window drag. Releasing capture and sending a non-client left-button-down on the
            // caption makes the borderless form move like a title bar.
            if(press == -1 && (e.Y < 64*scale || e.X < 416*scale))
            {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
            }
        };
        MouseUp += delegate(object s, MouseEventArgs e)
        {
            int find = Find(e.Location);
            // An action fires only when the button is released over the same id it was pressed on,
            // as with a normal click.
            if(find >= 0 && find == press) Act(find);
            press = -1;
        };
        MouseLeave += delegate { hover = -1; Invalidate(); };
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Enter activates the Tab-focused item or, if none, the main button (id 10). Escape
            // maps to close/cancel, Ctrl+O to choose file, and Alt+U to update mode.
            if(e.KeyCode == Keys.Return) { Act(focus >= 0 ? focus : 10); e.SuppressKeyPress = true; }
            if(e.KeyCode == Keys.Escape) { Act(2); e.SuppressKeyPress = true; }
            if(e.Control && e.KeyCode == Keys.O) { Act(4); e.SuppressKeyPress = true; }
            if(e.Alt && e.KeyCode == Keys.U && !busy && !done) { Act(8); e.SuppressKeyPress = true; }
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Closing is refused while a job runs. It asks the job to cancel instead, and the form
            // can be closed once BeginInstall clears busy.
            if(busy) { e.Cancel = true; if(job != null) job.Cancel(); }
        };
        timer.Interval = 90;
        // Repaints about every 90 ms while busy so the moving highlight on the progress bar
        // animates.
        timer.Tick += delegate { if(busy) Invalidate(); };
        if(!preview) timer.Start();
    }
    /// <summary>
    /// Prefers an existing installation: first under local application data, then under Games on
    /// each ready fixed drive, checked in order of most free space. With no existing install, it
    /// keeps the local folder unless its drive has less than 5 GiB free, in which case it uses the
    /// fixed drive with the most free space. I/O and access errors fall back to the local folder.
    /// </summary>
    static string DefaultFolder()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Games", "Project Gamma");
        try
        {
            if(Disc.Installed(folder)) return folder;
            DriveInfo[] drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).OrderByDescending(d => d.AvailableFreeSpace).ToArray();
            foreach(DriveInfo drive in drives)
            {
                string old = Path.Combine(drive.RootDirectory.FullName, "Games", "Project Gamma");
                if(Disc.Installed(old)) return old;
            }
            if(new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace < 5L * 1073741824L && drives.Length > 0)
                return Path.Combine(drives[0].RootDirectory.FullName, "Games", "Project Gamma");
        }
        catch(IOException) { }
        catch(UnauthorizedAccessException) { }
        return folder;
    }
    void LayoutFields()
    {
        // The source box shows only on the install screen before work starts, and the destination
        // box on both input screens. Both are hidden while busy and after completion.
        source.Visible = !busy && !done && !update;
        dest.Visible = !busy && !done;
        source.Bounds = Rect(490,272,498,23);
        // The destination box moves to match the row ShowState draws for the current mode (294 or
        // 388 design units, plus 12).
        dest.Bounds = Rect(490,update?306:400,395,23);
        // Putting the caret at position 0 keeps the start of a long path in view when the box is
        // not being edited.
        if(!dest.Focused) dest.Select(0,0);
    }
    /// <summary>
    /// Converts design units to real pixels for the child controls. With scale 0.8,
    /// Rect(490,272,498,23) becomes (392,217,398,18).
    /// </summary>
    Rectangle Rect(int x,int y,int w,int h) { return new Rectangle((int)(scale*x),(int)(scale*y),(int)(scale*w),(int)(scale*h)); }
    int Find(Point p)
    {
        // Divides the mouse point by scale because hot holds design units. With scale 0.8, a click
        // at (400,240) is tested as (500,300).
        foreach(var rect in hot) if(rect.Value.Contains((int)(p.X / scale), (int)(p.Y / scale))) return rect.Key;
        return -1;
    }
    protected override bool ProcessCmdKey(ref Message m, Keys key)
    {
        if(key == Keys.Tab || key == (Keys.Shift | Keys.Tab))
        {
            // Tab cycles only through the registered ids other than minimize, close and language,
            // in the dictionary's enumeration order. With no focus (index -1), Tab moves to the
            // first id.
            List<int> ids = hot.Keys.Where(i => i != 1 && i != 2 && i != 3).ToList();
            if(ids.Count > 0)
            {
                int index = ids.IndexOf(focus);
                focus = ids[(index + (key == Keys.Tab ? 1 : ids.Count - 1)) % ids.Count];
                // Clearing ActiveControl takes focus away from the text boxes, so Enter goes to
                // the Tab-selected item.
                ActiveControl = null;
                Invalidate();
                return true;
            }
        }
        return base.ProcessCmdKey(ref m, key);
    }
    void Browse(bool game)
    {
        using(FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.ShowNewFolderButton = !game;
            dialog.Description = game ? T("Папка игры Xbox 360", "Xbox 360 game folder") : T("Папка Project Gamma", "Project Gamma folder");
            if(!game && Directory.Exists(dest.Text)) dialog.SelectedPath = dest.Text;
            if(dialog.ShowDialog(this) != DialogResult.OK) return;
            if(game) source.Text = dialog.SelectedPath;
            else
            {
                string selected = dialog.SelectedPath;
                // On the install screen, a non-empty folder that is not already an installation
                // gets a game subfolder appended, so files are not placed loose in an occupied
                // folder. Picking an existing installation switches to update mode and turns off
                // the shortcut.
                if(!update && Directory.EnumerateFileSystemEntries(selected).Any() && !Disc.Installed(selected))
                    selected = Path.Combine(selected, "Project Gamma");
                if(Disc.Installed(selected))
                {
                    update = true;
                    shortcut = false;
                }
                dest.Text = selected;
            }
            LayoutFields();
        }
    }
    void Act(int id)
    {
        // Any action, from the mouse or the keyboard, clears the Tab selection.
        focus = -1;
        try
        {
            if(id == 1) { WindowState = FormWindowState.Minimized; return; }
            // While busy, Cancel only signals the token, and BeginInstall reports the cancellation
            // when the worker stops.
            if(id == 2) { if(busy) { if(job != null) job.Cancel(); } else Close(); return; }
            // Only minimize and cancel get past this check while a job runs.
            if(busy) return;
            if(id == 3) { english = !english; error = ""; }
            if(id == 10) { if(done) Launch(); else BeginInstall(); return; }
            // After completion, only the open-folder action is handled here. The main button was
            // already handled above as launch.
            if(done) { if(id == 11) Process.Start("explorer.exe", "\"" + dest.Text + "\""); return; }
            if(id == 4 && !update)
            {
                using(OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = T("Игра Xbox 360", "Xbox 360 game") + "|*.iso;*.xiso;*.zip;default.xex";
                    if(dialog.ShowDialog(this) == DialogResult.OK) source.Text = dialog.FileName;
                }
            }
            if(id == 5) Browse(true);
            if(id == 6) Browse(false);
            if(id == 7) shortcut = !shortcut;
            // Switching tabs also sets the default for the shortcut box: on for install, off for
            // update.
            if(id == 8 || id == 9) { update = id == 8; shortcut = !update; error = ""; }
            // Clicking the empty source placeholder reveals the hidden text box and focuses it for
            // typing.
            if(id == 12) { source.Visible = true; source.Focus(); }
            LayoutFields();
        }
        catch(Exception ex) { error = ex.Message; }
        Invalidate();
    }
    void Shortcut(string folder)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Project Gamma Beta 1.lnk");
        // An existing desktop shortcut with this name is left untouched.
        if(File.Exists(path)) return;
        dynamic item = shell.CreateShortcut(path);
        item.TargetPath = Path.Combine(folder, "Project GAMMA.exe"); item.WorkingDirectory = folder; item.Description = "Project Gamma Beta 1";
        item.Save();
    }
    void Launch()
    {
        string exe = Path.Combine(dest.Text, "Project GAMMA.exe");
        // The setup window closes only if Process.Start returned a process for the launched
        // executable.
        using(Process process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dest.Text })) if(process != null) Close();
    }
    public async void BeginInstall()
    {
        if(busy || done) return;
        // Surrounding spaces and then quotes are stripped, so a pasted " "D:\Games\X\" " becomes
        // D:\Games\X\ before validation.
        string original = source.Text.Trim().Trim('"'), path = dest.Text.Trim().Trim('"');
        // The source is checked only for installs, because an update works on the destination
        // folder alone.
        if(!update && (original == "" || (!File.Exists(original) && !Directory.Exists(original))))
        {
            error = T("Выбери ISO, ZIP или папку с игрой.", "Select an ISO, a ZIP or a game folder.");
            Invalidate(); return;
        }
        if(!Path.IsPathRooted(path))
        {
            error = T("Укажи полный путь установки.", "Enter a full installation path.");
            Invalidate(); return;
        }
        // Normalizes the rooted path and removes trailing backslashes, so D:\Games\X\ is stored as
        // D:\Games\X and shown back in the field. A drive root keeps its backslash, as D: alone
        // names that drive's current folder.
        path = Path.GetFullPath(path);
        if(path != Path.GetPathRoot(path)) path = path.TrimEnd('\\');
        dest.Text = path;
        percent = 0; error = ""; phase = T("Подготовка", "Preparing"); detail = ""; busy = true;
        LayoutFields();
        Invalidate();
        // The progress callback runs on the worker thread. It forwards a report only when the
        // percent value changes, and a new title or file with the same percent is dropped.
        // BeginInvoke moves the field updates onto the UI thread.
        job = new CancellationTokenSource(); CancellationToken token = job.Token; int last = -1; Action<int, string, string> progress = delegate(int n, string title, string file)
        {
            if(n == last) return;
            last = n;
            BeginInvoke(new Action(delegate { percent = n; phase = title; detail = file; Invalidate(); }));
        };
        try
        {
            // The job runs on a thread-pool thread. Awaiting it resumes on the UI thread, so the
            // flags below are set where painting reads them.
            await Task.Run(delegate { if(update) Disc.Update(path, english, token, progress); else Disc.Install(original, path, english, token, progress); });
            done = true;
            // A failed shortcut still counts as a finished install and only shows a message.
            if(shortcut) try { Shortcut(path); } catch { error = T("Не удалось создать ярлык. Запусти Project GAMMA.exe из папки игры.", "Shortcut unavailable. Open Project GAMMA.exe in the game folder."); }
        }
        catch(OperationCanceledException) { error = T("Установка отменена.", "Setup cancelled."); }
        catch(Exception ex) { error = ex.Message; }
        finally { busy = false; LayoutFields(); job.Dispose(); job = null; Invalidate(); }
    }
    void TextAt(string s, int x,int y,int size, Color c, bool black = false)
    {
        Art.Draw(g,s,x,y,size,c,black);
    }
    void Box(int x,int y,int w,int h, Color c)
    {
        using(SolidBrush brush=new SolidBrush(c)) g.FillRectangle(brush,x,y,w,h);
    }
    void Line(int x,int y,int x2,int y2, Color c, int thick = 1)
    {
        using(Pen pen=new Pen(c,thick)) g.DrawLine(pen,x,y,x2,y2);
    }
    void Info(string s, int x,int y,int w,int h,int size,Color c)
    {
        using(SolidBrush brush = new SolidBrush(c)) using(StringFormat format = new StringFormat(StringFormat.GenericTypographic)) { format.Trimming = StringTrimming.EllipsisCharacter; g.DrawString(s,Art.Font(size),brush,new RectangleF(x,y,w,h),format); }
    }
    /// <summary>
    /// Registers id's rectangle in design units for this frame and reports whether it is hovered or
    /// Tab-focused, so drawing can highlight it.
    /// </summary>
    bool Hot(int id,int x,int y,int w,int h) { hot[id]=new Rectangle(x,y,w,h); return hover==id || focus==id; }
    void Button(int id,int x,int y,int w,int h,string t,bool main=false)
    {
        // The outline is a rectangle with the top-left and bottom-right corners cut 10 units in.
        bool on=Hot(id,x,y,w,h); Point[] outline={new Point(x+10,y),new Point(x+w,y),new Point(x+w,y+h-10),new Point(x+w-10,y+h),new Point(x,y+h),new Point(x,y+10)};
        using(LinearGradientBrush brush=new LinearGradientBrush(new Rectangle(x,y-1,w,h+2),main?(on?Color.FromArgb(240,255,170):green):Color.FromArgb(34,49,49),main?Color.FromArgb(151,204,21):panel,90)) g.FillPolygon(brush,outline);
        using(Pen pen=new Pen(on?white:main?green:Color.FromArgb(60,82,80),on?2:1)) g.DrawPolygon(pen,outline);
        // The main button's text area is 20 units narrower, leaving room for the arrow drawn next.
        using(SolidBrush text=new SolidBrush(main?ink:on?green:white)) using(StringFormat format=new StringFormat(){Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}) g.DrawString(t,Art.Font(main?21:15,main),text,new RectangleF(x,y,w-(main?20:0),h),format);
        if(main) { Line(x+w-36,y+h/2,x+w-20,y+h/2,ink,2); Line(x+w-28,y+h/2-8,x+w-20,y+h/2,ink,2); Line(x+w-28,y+h/2+8,x+w-20,y+h/2,ink,2); }
    }
    void Poster()
    {
        // The poster is rendered once at design size into a cached bitmap. Later paints only copy
        // it, and the paint transform scales it. It is released in Dispose.
        if(bg==null)
        {
            bg=new Bitmap(W,H); using(Graphics h=Graphics.FromImage(bg)) { Art.Quality(h); Art.Field(h,W,H,203,286,469); using(SolidBrush c=new SolidBrush(ink)) h.FillPolygon(c,new Point[]{new Point(451,0),new Point(W,0),new Point(W,H),new Point(383,H)}); using(Pen seam=new Pen(Color.FromArgb(130,Art.Lime),2)) h.DrawLine(seam,450,0,382,H); using(SolidBrush line=new SolidBrush(green)) h.FillRectangle(line,34,32,55,4); Art.Draw(h,"THE INCREDIBLE HULK",105,22,17,white,true); h.DrawImage(Art.mark,-11,53,435,435); Art.Draw(h,"PROJECT",33,470,34,white,true); Art.Draw(h,"GAMMA",29,492,82,green,true); Art.Draw(h,"QUATETIA    /    WINDOWS x64",36,605,14,white,true); }
        }
        g.DrawImageUnscaled(bg,0,0);
    }
    void ShowState()
    {
        // Resetting hot first means only areas drawn in the current state can be clicked.
        hot.Clear(); Poster();
        TextAt("PROJECT GAMMA",470,31,15,dim,true); Box(618,29,79,24,green); TextAt("BETA  1",633,32,14,ink,true);
        if(!busy) Button(3,891,22,66,34,english?"EN":"RU");
        Color minimizeColor=Hot(1,968,11,45,56)?green:dim; Line(981,44,996,44,minimizeColor,2);
        Color closeColor=Hot(2,1019,11,50,56)?green:dim; Line(1035,31,1049,45,closeColor,2); Line(1035,45,1049,31,closeColor,2);
        Line(470,71,1034,71,Color.FromArgb(55,70,70),1);
        if(!busy && !done)
        {
            string installText=T("Установка","Install"), updateText=T("Обновление","Update");
            TextAt(installText,470,93,26,!update||Hot(9,468,91,157,48)?white:dim,true);
            TextAt(updateText,643,93,26,update||Hot(8,642,91,192,48)?white:dim,true);
            Box(update?643:470,135,update?150:115,3,green);
            if(!update)
            {
                Info(T("Выбери свою копию игры для Xbox 360.","Choose your copy of the Xbox 360 game."),470,159,563,47,18,white);
                TextAt(T("Версия USA GameStop   /   Проверка файлов по SHA-256","USA GameStop edition   /   SHA-256 file verification"),470,194,15,dim);
                TextAt(T("ИСТОЧНИК","SOURCE"),470,235,14,green,true); Box(470,260,562,48,panel); Line(470,307,1032,307,source.Focused?green:dim,1);
                // An empty, unfocused source box is hidden, and its area becomes clickable id 12
                // with a drop hint drawn in its place.
                if(source.Text.Length==0 && !source.Focused) { source.Visible=false; Hot(12,470,260,562,48); TextAt(T("Перетащи сюда ISO, ZIP или папку","Drop an ISO, ZIP or folder here"),489,273,16,dim); }
                TextAt(T("Поддерживаются ISO, ZIP и папки с вложенными файлами.","Supports ISO, ZIP and nested game folders."),470,318,14,dim);
                Button(4,749,222,140,31,T("Выбрать файл","Choose file"));
                Button(5,899,222,133,31,T("Папка игры","Game folder"));
            }
            else
            {
                Info(T("Выбери папку с установленной Project Gamma. Игровые данные, настройки и сохранения останутся на месте.","Select the installed Project Gamma folder. Your game data, preferences and saves will stay in place."),470,165,543,96,19,white);
                TextAt(T("Установщик сохранит копию предыдущей версии.","A backup of the current build will be kept."),470,373,16,dim);
            }
            // Update mode has no source section, so the folder row sits 94 units higher.
            int row=update?294:388;
            TextAt(update?T("ПАПКА PROJECT GAMMA","PROJECT GAMMA FOLDER"):T("ПАПКА УСТАНОВКИ","INSTALL FOLDER"),470,row-28,14,green,true); Box(470,row,422,48,panel); Line(470,row+47,892,row+47,dest.Focused?green:dim,1);
            Button(6,904,row,128,47,T("Изменить","Change"));
            bool checkHot=Hot(7,470,450,532,38); Box(470,460,20,20,shortcut?green:panel);
            if(shortcut){Line(473,470,479,475,ink,2);Line(479,475,487,464,ink,2);} else using(Pen checkPen=new Pen(dim)) g.DrawRectangle(checkPen,470,460,20,20);
            TextAt(T("Создать ярлык на рабочем столе","Create a desktop shortcut"),503,458,16,checkHot?green:white,false);
            if(dragging) using(Pen drop=new Pen(green,3){DashStyle=DashStyle.Dash}) g.DrawRectangle(drop,460,150,584,295);
        }
        else if(busy)
        {
            TextAt(update?T("Обновляем игру","Updating"):T("Устанавливаем игру","Installing"),470,123,36,white,true); TextAt(percent+"%",467,202,78,green,true);
            // The fill width is 558*percent/100, for example 279 units at 50%.
            Box(472,320,558,12,panel); Box(472,320,558*percent/100,12,green);
            // Above 6%, an 18-unit white block runs along the filled part, moving one unit per 9
            // ms and wrapping at the fill width minus 19. At 50% it wraps every 260 units, about
            // 2.3 seconds. Max(1,…) keeps the modulo from dividing by zero.
            if(percent>6) Box(472+(int)(ticker.ElapsedMilliseconds/9%Math.Max(1,558*percent/100-19)),320,18,12,white);
            TextAt(phase,471,360,21,white,true); Info(detail,472,405,551,78,16,dim);
        }
        else
        {
            TextAt(update?T("Обновление готово","Update complete"):T("Всё готово","Ready to play"),470,133,43,white,true); TextAt(T("PROJECT GAMMA УСТАНОВЛЕНА","PROJECT GAMMA INSTALLED"),472,221,17,green,true);
            Info(dest.Text,472,256,545,65,17,dim);
            Info(T("Начни с Quad HD для экрана 1080p. Раскладка клавиш и консоль доступны в лаунчере.","Start with Quad HD on a 1080p display. Controls and Console are available in the launcher."),470,333,545,104,19,white);
            Button(11,470,445,231,44,T("Открыть папку","Open folder"));
        }
        // An error replaces the hint line. The hint is shown only on the input screens.
        if(error!="") Info(error,470,493,563,65,15,Color.FromArgb(255,169,114));
        else if(!busy && !done) Info(update?T("Закрой игру и лаунчер перед обновлением.","Close the game and launcher before updating."):T("Нужно 5 ГБ. Для ZIP с образом диска — до 15 ГБ.","Allow 5 GB of space, or up to 15 GB for an ISO inside a ZIP."),470,509,565,48,15,dim);
        Line(470,555,1034,555,Color.FromArgb(55,70,70),1);
        // The main button is hidden while busy, so only Cancel remains.
        if(!busy) Button(10,741,573,291,54,done?T("Открыть лаунчер","Open launcher"):update?T("Обновить","Update"):T("Установить","Install"),true);
        Button(2,470,573,142,54,done?T("Закрыть","Close"):T("Отмена","Cancel"));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        g = e.Graphics; Art.Quality(g);
        // Everything ShowState draws uses design coordinates, and this transform maps them to the
        // scaled client area.
        g.ScaleTransform(scale, scale);
        ShowState();
        // Clearing g after painting ensures the helpers never hold a graphics object after this
        // paint returns.
        g = null;
    }
    /// <summary>
    /// Renders the current screen at full design size to a PNG with no scale transform. The
    /// destination text is drawn by hand because the child text boxes are not part of the bitmap.
    /// </summary>
    public void Preview(string file)
    {
        using(Bitmap shot = new Bitmap(W,H)) using(Graphics graphics = Graphics.FromImage(shot))
        {
            g = graphics;
            Art.Quality(g);
            ShowState();
            TextAt(dest.Text,490,401,16,white,false);
            g = null;
            shot.Save(file,ImageFormat.Png);
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The job's token source is not disposed here because BeginInstall disposes it when the
        // work ends.
        if(disposing) { timer.Dispose(); if(bg != null) bg.Dispose(); }
        base.Dispose(disposing);
    }
    [STAThread]
    static int Main(string[] args)
    {
        SetProcessDPIAware();
        try
        {
            // Headless modes install or update with English messages and no progress output. They
            // return 0 on success, and any exception reaches the catch below, which returns 1.
            if(args.Length == 3 && args[0] == "--install")
            {
                Disc.Install(args[1], args[2], true, CancellationToken.None, delegate(int n, string t, string f) { });
                return 0;
            }
            if(args.Length == 2 && args[0] == "--update")
            {
                Disc.Update(args[1], true, CancellationToken.None, delegate(int n, string t, string f) { });
                return 0;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // --preview takes an output file, and --upgrade takes a game folder and a process id.
            Art.Load(); bool preview = args.Length==2 && args[0]=="--preview"; bool upgrade = args.Length==3 && args[0]=="--upgrade";
            if(upgrade)
            {
                try
                {
                    using(Process launcher=Process.GetProcessById(int.Parse(args[2])))
                    {
                        // Waits up to 15 seconds for the given process only when it is the game
                        // executable in that folder, so the update does not run into files the
                        // process still holds. A process id that no longer exists throws
                        // ArgumentException, a process that has just exited throws
                        // InvalidOperationException and an unreadable module throws
                        // Win32Exception; each is ignored and the update goes on.
                        if(string.Equals(launcher.MainModule.FileName,Path.Combine(args[1],"Project GAMMA.exe"),StringComparison.OrdinalIgnoreCase)) launcher.WaitForExit(15000);
                    }
                }
                catch(ArgumentException) { }
                catch(InvalidOperationException) { }
                catch(System.ComponentModel.Win32Exception) { }
            }
            using(GammaSetup form=new GammaSetup(preview,upgrade?args[1]:null))
            {
                if(preview) { form.Preview(args[1]); return 0; }
                // Upgrade mode starts the update as soon as the window first appears, with the
                // shortcut turned off.
                if(upgrade) { form.shortcut=false; form.Shown+=delegate { form.BeginInstall(); }; }
                // --install-update opens straight into update mode with the default folder.
                if(args.Length==1 && args[0]=="--install-update") { form.update=true; form.shortcut=false; form.LayoutFields(); }
                Application.Run(form);
            }
            return 0;
        }
        catch(Exception ex)
        {
            // Only a launch with no arguments shows the error in a dialog. Other modes report
            // failure only through exit code 1.
            if(args.Length == 0) MessageBox.Show(ex.Message, "Project Gamma", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
