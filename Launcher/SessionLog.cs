/*
 * Launches the game process and gathers its output into a capped, filtered line list, and keeps a
 * short summary of the last session on disk. Start resets all state, points the game's log
 * argument at a fresh timestamped file and queues console lines under a lock. Poll must then be
 * called repeatedly from one thread: Tail reads newly written log bytes and drains the console
 * queue into Lines through Append, which filters every line and scans it for adapter and GPU
 * policy records. Save writes the header fields and recent lines, the constructor reads them back,
 * and Report builds a summary from strictly checked fields only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class SessionLog : IDisposable
{
    /// <summary>
    /// crash is the crash report beside the host; latest is the saved summary of the previous
    /// session, read by the constructor and rewritten by Save.
    /// </summary>
    readonly string folder, crash, latest;
    readonly object gate = new object();
    /// <summary>
    /// Console lines from the game are filled on event threads and drained by Tail under gate,
    /// capped at 500 so a flood of output drops lines instead of growing.
    /// </summary>
    readonly Queue<string> messages = new Queue<string>();
    Process child;
    /// <summary>
    /// Byte position in the raw log already consumed by Tail; before holds the crash report's write
    /// time at launch, so Poll can tell a new report from an old one.
    /// </summary>
    long offset;
    DateTime before;
    /// <summary>
    /// raw is this run's log path; pending is the unterminated tail of the last read, carried into
    /// the next one.
    /// </summary>
    string raw = "", pending = "";
    public readonly List<string> Lines = new List<string>();
    public string GpuName { get; private set; }
    public string GpuMode { get; private set; }
    public bool Fallback { get; private set; }
    public bool Active { get { return child != null; } }
    /// <summary>
    /// Exit stays empty while running, so a failure needs either a recorded nonzero exit code or
    /// any fault text.
    /// </summary>
    public bool Failed { get { return Exit != "" && Exit != "0x00000000" || Fault != ""; } }
    static readonly Regex Adapter = new Regex(@"\[gpu\]\s+(?:\[t\d+\]\s+)?DXGI adapter: ([\p{L}0-9 .()+,_\-®™]{1,128}) \(vendor 0x([0-9a-f]{4}), device 0x([0-9a-f]{4})\)\s*$", RegexOptions.IgnoreCase);
    static readonly Regex Policy = new Regex(@"\[gpu\]\s+(?:\[t\d+\]\s+)?GAMMA GPU requested=(discrete|integrated) active=(discrete|integrated|unknown) fallback=([01])\s*$");
    /// <summary>
    /// Started, Mode, Exit and Fault form the first four lines of the saved summary, in that order.
    /// </summary>
    public string Exit = "", Started = "", Mode = "", Fault = "";
    /// <summary>
    /// The full matched adapter and policy records are kept so Save can persist them and Report can
    /// parse them again.
    /// </summary>
    string adapterLine = "", policyLine = "";
    public SessionLog(string dir, string host)
    {
        folder = dir;
        crash = Path.Combine(host, @"crash-report.txt");
        latest = Path.Combine(folder, @"last-session.txt");
        Directory.CreateDirectory(dir);
        if (!File.Exists(latest)) return;
        try
        {
            var data = File.ReadAllLines(latest, Encoding.UTF8);
            // A summary with fewer than four lines is ignored; otherwise the header is restored
            // and at most 1000 following lines are replayed, with the saved #adapter and #policy
            // records fed straight to ReadGpu so they never enter Lines.
            if (data.Length < 4) return;
            Started = data[0]; Mode = data[1]; Exit = data[2]; Fault = data[3];
            foreach (var line in data.Skip(4).Take(1000))
            {
                if (line.StartsWith("#adapter ") || line.StartsWith("#policy ")) ReadGpu(SafeLine(line));
                else Append(line);
            }
        }
        catch (IOException) {}
    }
    /// <summary>
    /// Blank input gives an empty string; other text is cut to 2048 characters and flattened to one
    /// line. A line matching a credential keyword, URL, email-like token or drive or user path is
    /// replaced wholesale by a placeholder; otherwise each run of 36 or more key-like characters
    /// becomes [redacted], so a 40-character hex hash is hidden.
    /// </summary>
    public static string SafeLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = text.Substring(0, Math.Min(text.Length, 2048)).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        if (Regex.IsMatch(text, @"(?i)authorization|secret|bearer\s|cookie|api[ _-]?key|token\s*[:=]|password|private.key|github_pat_|gh[pousr]_|sk-[a-zA-Z0-9_-]{9,}|https?://|[\w.+-]+@[\w.-]+|[a-z]:[\\/]|\\\\[^\\]|/users/|/home/")) return "[private]  …";
        return Regex.Replace(text, @"[a-zA-Z0-9_\-+/=]{36,}", "[redacted]");
    }
    /// <summary>
    /// GPU details change only when a line fully matches the adapter or policy pattern; other lines
    /// keep the previous values. The patterns are not anchored at the start, so prefixed records
    /// such as saved #adapter lines still match.
    /// </summary>
    void ReadGpu(string line)
    {
        if (line.Contains("DXGI adapter: "))
        {
            var m = Adapter.Match(line);
            if (!m.Success) return;
            GpuName = m.Groups[1].Value.Trim();
            adapterLine = m.Value.Trim();
        }
        else if (line.Contains("GAMMA GPU requested="))
        {
            var m = Policy.Match(line);
            if (!m.Success) return;
            // Group 2 is the active adapter kind, not the requested one; fallback=1 sets Fallback.
            GpuMode = m.Groups[2].Value;
            Fallback = m.Groups[3].Value == "1";
            policyLine = m.Value.Trim();
        }
    }
    /// <summary>
    /// Blank results are dropped and consecutive placeholders collapse into one. At 1200 stored
    /// lines the oldest 200 are removed, so the list never exceeds 1200.
    /// </summary>
    void Append(string line)
    {
        string text = SafeLine(line);
        ReadGpu(text);
        if (text == "" || (text == "[private]  …" && Lines.LastOrDefault() == text)) return;
        if (Lines.Count >= 1200) Lines.RemoveRange(0, 200);
        Lines.Add(text);
    }
    /// <summary>
    /// Runs on the process's reader threads; null Data marks the end of a stream and is skipped.
    /// </summary>
    void Message(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (gate) { if (messages.Count < 500) messages.Enqueue(e.Data); } }
    /// <summary>
    /// Reads only what the raw log gained since offset, sharing the file with the writing game. If
    /// the file shrank it is reread from the start, and if more than 512 KiB are new only the last
    /// 512 KiB are read. For "a\nb\nc" lines a and b are appended while c waits in pending until
    /// its newline arrives or closing forces it out.
    /// </summary>
    void Tail(bool closing)
    {
        if (File.Exists(raw))
            try
            {
                using (var file = new FileStream(raw, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (file.Length < offset) { offset = 0; pending = ""; }
                    if (file.Length - offset > 524288) { offset = file.Length - 524288; pending = ""; }
                    file.Position = offset;
                    using (var reader = new StreamReader(file, Encoding.UTF8, true, 8192, true))
                    {
                        string all = pending + reader.ReadToEnd();
                        offset = file.Position;
                        string[] seen = all.Split('\n');
                        for (int i = 0; i < seen.Length - 1; i++) Append(seen[i]);
                        pending = seen.Last();
                        if (pending.Length > 4096) pending = "[truncated]";
                    }
                }
            }
            catch (IOException) {}
        if (closing && pending.Length > 0) { Append(pending); pending = ""; }
        // Console lines are appended after the file lines, so the two sources are not interleaved
        // by time.
        lock (gate) while (messages.Count > 0) Append(messages.Dequeue());
    }
    /// <summary>
    /// Writes the four header fields, the two prefixed GPU records and the newest 600 lines in the
    /// layout the constructor reads back; write failures are ignored.
    /// </summary>
    void Save()
    {
        try
        {
            var lines = new[] { Started, Mode, Exit, Fault, "#adapter " + adapterLine, "#policy " + policyLine }
                .Concat(Lines.Skip(Math.Max(0, Lines.Count - 600)));
            File.WriteAllLines(latest, lines, Encoding.UTF8);
        }
        catch (IOException) {}
    }
    public void Start(ProcessStartInfo info, string mode)
    {
        if (Active) throw new InvalidOperationException("Game is already running");
        Started = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); Mode = mode; Exit = ""; Fault = "";
        // Clearing the previous run first makes Save and Report describe only this run.
        Lines.Clear(); offset = 0; pending = ""; GpuName = GpuMode = adapterLine = policyLine = ""; Fallback = false;
        // Poll treats the crash report as new only if its write time differs from this value.
        before = File.GetLastWriteTimeUtc(crash);
        raw = Path.Combine(folder, "game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        // Keeps the seven newest logs whose names match the exact timestamp pattern, which sort by
        // time as text; reparse points are skipped and delete failures ignored.
        foreach (var old in new DirectoryInfo(folder).GetFiles("game-*.log").Where(v => Regex.IsMatch(v.Name, @"^game-\d{8}-\d{6}-\d{3}\.log$")).OrderByDescending(v => v.Name).Skip(7))
            try { if ((old.Attributes & FileAttributes.ReparsePoint) == 0) old.Delete(); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        // The game's arguments name gamma.log in this folder; that path is swapped for this run's
        // file, which Tail reads.
        info.Arguments = info.Arguments.Replace(Path.Combine(folder, "gamma.log"), raw);
        info.UseShellExecute = false; info.RedirectStandardError = true; info.RedirectStandardOutput = true;
        Process process = new Process { StartInfo = info };
        process.OutputDataReceived += Message; process.ErrorDataReceived += Message;
        Append("[Gamma]  " + Started + "    " + mode);
        try
        {
            if (!process.Start()) throw new IOException("Unable to start host.");
        }
        catch (Exception ex)
        {
            // A failed launch is recorded with its HRESULT, saved and rethrown, leaving child null
            // so Active stays false.
            Fault = "Launch failed " + Hex(ex.HResult); Append("[error]  " + Fault);
            Save(); process.Dispose(); throw;
        }
        // child is set only after a successful start, and reading begins afterwards so output
        // events arrive only for a tracked process.
        child = process;
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        Append("[Gamma]  Process started");
        Save();
    }
    /// <summary>
    /// Formats as unsigned eight-digit hex, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    static string Hex(int n) { return "0x" + ((uint)n).ToString("X8"); }
    /// <summary>
    /// Returns true on the call that observes the exit; calls before that only collect output and
    /// return false, and calls after it return false because child is cleared.
    /// </summary>
    public bool Poll()
    {
        if (child == null) return false;
        bool exited = child.HasExited;
        Tail(exited); if (!exited) return false;
        // WaitForExit without a timeout also waits for redirected output to finish, so the second
        // Tail collects the last console lines and any unterminated log text.
        child.WaitForExit(); Tail(true);
        Exit = Hex(child.ExitCode); child.Dispose(); child = null;
        // A head line containing "exception 0x12345678" sets Fault to "Exception 0x12345678", any
        // other gives "Crash report"; up to 14 further lines are appended.
        if (File.Exists(crash) && File.GetLastWriteTimeUtc(crash) != before)
            try
            {
                using (var stream = new StreamReader(crash))
                {
                    string head = stream.ReadLine() ?? "";
                    var code = Regex.Match(head, @"(?i)\bexception (0x[\dA-F]{8})");
                    Fault = code.Success ? "Exception " + code.Groups[1].Value : "Crash report"; Append("[error]  " + head);
                    for (int i = 0; i < 14 && !stream.EndOfStream; i++) Append(stream.ReadLine());
                }
            }
            catch (IOException) {}
        Append("[Gamma]  Process exited    " + Exit);
        Save();
        return true;
    }
    /// <summary>
    /// Every field must pass a strict format check or is left out.
    /// </summary>
    public string Report()
    {
        var s = new StringBuilder("Project Gamma  /  " + VersionInfo.Number + "  /  Windows x64\r\n");
        if (Regex.IsMatch(Started, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$")) s.AppendLine(Started);
        if (Regex.IsMatch(Mode, @"^D3D12  \d{3,4}p -> \d{3,4}p  FX \d{4}p  Direct (on|off)$")) s.AppendLine(Mode);
        var m = Adapter.Match(adapterLine);
        if (m.Success)
        {
            string name = m.Groups[1].Value.Trim();
            // Names not starting with a listed vendor, or containing sensitive words or 24
            // alphanumerics in a row, are shown as DXGI; vendor and device IDs are kept.
            if (!Regex.IsMatch(name, @"(?i)^(NVIDIA|AMD|Intel|Radeon|GeForce|Qualcomm|Microsoft|Arm|Adreno)\b") || Regex.IsMatch(name, @"(?i)private|secret|auth|token|key|password|credential|[a-z0-9]{24}")) name = "DXGI";
            s.AppendLine("GPU  " + name + "  " + m.Groups[2].Value + ":" + m.Groups[3].Value);
        }
        var policy = Policy.Match(policyLine);
        if (policy.Success) s.AppendLine("Requested  " + policy.Groups[1].Value + "  Active  " + policy.Groups[2].Value + "  Fallback  " + policy.Groups[3].Value);
        s.AppendLine(Active ? "State  running" : Regex.IsMatch(Exit, @"^0x[0-9A-F]{8}$") ? "Exit  " + Exit : "Exit  unavailable");
        if (Regex.IsMatch(Fault, @"^(?:Exception|Launch failed) 0x[0-9A-Fa-f]{8}$")) s.AppendLine(Fault);
        var context = new List<string>();
        foreach (string line in Lines)
        {
            var level = Regex.Match(line, @"(?i)\[(critical|fatal|error|warning)\]");
            var code = Regex.Match(line, @"(?i)\b0x[0-9a-f]{8}\b");
            var component = Regex.Match(line, @"(?i)\b(?:rexgpu-xenos\.dll|rexruntime\.dll|incredible_hulk\.exe|d3d12\.dll|dxgi\.dll|ntdll\.dll)(?:!sub_[0-9a-f]{8})?(?:\+0x[0-9a-f]{1,14})?");
            var subsystem = Regex.Match(line, @"(?i)\[(gpu|apu|krnl|core|sys|hid|cpu|xam|vfs|memory|kernel)\]");
            // Only lines with a severity tag or a listed module contribute, and only their matched
            // tokens: "[error] [gpu] failed 0x12345678 device lost" becomes "[error] [gpu]
            // 0x12345678 device lost".
            if (level.Success || component.Success)
            {
                var reason = Regex.Match(line, @"(?i)\b(DXGI_ERROR_DEVICE_REMOVED|DXGI_ERROR_DEVICE_HUNG|device lost|out of memory|access violation|unhandled exception|missing function|pipeline creation failed|invalid callback)\b");
                context.Add(string.Join(" ", new[] { level.Value, subsystem.Value, code.Value, reason.Value, component.Value }.Where(x => x != "")));
            }
        }
        // The last 20 entries are taken before duplicates are removed, so fewer than 20 may
        // appear.
        if (context.Count > 0) s.AppendLine(string.Join("\r\n", context.Skip(Math.Max(0, context.Count - 20)).Distinct()));
        return s.ToString();
    }
    /// <summary>
    /// Acts only while a game is tracked: collects pending output, saves, then releases the Process
    /// object.
    /// </summary>
    public void Dispose()
    {
        if (child != null) { Tail(false); Save(); child.Dispose(); child = null; }
    }
}
