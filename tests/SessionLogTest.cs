// SessionLog against the game stand-in: log rotation, exit code, crash report, report rules, the
// saved summary read back, line redaction and a failed launch. Prints each failed check; exit 1 if any.
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Threading;
static class SessionLogTest {
    static int failed;
    /// <summary>
    /// Any failed check sets failed to 1, which Main returns as the exit code; checking goes on
    /// after a failure.
    /// </summary>
    static void Check(bool ok, string what) { if (!ok) { Console.WriteLine("FAIL: " + what); failed = 1; } }
    /// <summary>
    /// Compares whole lines after dropping carriage returns, so a line only partly matching does
    /// not count.
    /// </summary>
    static bool Has(string report, string line) { return report.Replace("\r", "").Split('\n').Contains(line); }
    static int Main(string[] args) {
        string dir = Path.Combine(Path.GetTempPath(), "sessionlog-" + Guid.NewGuid().ToString("N")), host = Path.Combine(dir, "host");
        Directory.CreateDirectory(host);
        var log = new SessionLog(dir, host);
        // Nine dated logs, 000000 to 000008, plus one undated name, give Start something to
        // rotate.
        for (int i = 0; i < 9; i++) File.WriteAllText(Path.Combine(dir, "game-20260101-00000" + i + "-000.log"), "");
        File.WriteAllText(Path.Combine(dir, "game-other.log"), "");
        var psi = new ProcessStartInfo(args[0], "\"--log_file=" + Path.Combine(dir, "gamma.log") + "\"");
        psi.EnvironmentVariables["GAMMA_STUB_SECONDS"] = "1"; psi.EnvironmentVariables["GAMMA_STUB_EXIT"] = "3";
        log.Start(psi, "D3D12  1440p -> 1080p  FX 1080p  Direct off");
        var names = Directory.GetFiles(dir, "game-*.log").Select(Path.GetFileName).ToList();
        // Of the nine, 000001 must be gone and 000002 kept, and the undated file must be left
        // alone.
        Check(!names.Contains("game-20260101-000001-000.log") && names.Contains("game-20260101-000002-000.log") && names.Contains("game-other.log"), "rotation keeps the seven newest: " + string.Join(" ", names));
        // The crash report is written into the host folder while the game still runs, before
        // polling.
        File.WriteAllText(Path.Combine(host, "crash-report.txt"), "Unhandled exception 0xC0000005 in incredible_hulk.exe+0x1f2e\nframe 1\n");
        // Polls every 100 ms, at most 100 times, until Poll returns true.
        for (int i = 0; i < 100 && !log.Poll(); i++) Thread.Sleep(100);
        Check(!log.Active && log.Exit == "0x00000003" && log.Failed && log.Fault == "Exception 0xC0000005", "exit and fault: " + log.Exit + " " + log.Fault);
        Check(log.Lines.Contains("stand-in console line") && log.GpuName == "NVIDIA Stand-in GPU" && log.GpuMode == "discrete", "game output");
        string report = log.Report();
        // Exact report lines expected; the last reorders the crash text to code, message and
        // module.
        foreach (string want in new[] { "D3D12  1440p -> 1080p  FX 1080p  Direct off", "GPU  NVIDIA Stand-in GPU  10de:2484", "Requested  discrete  Active  discrete  Fallback  0",
            "Exit  0x00000003", "Exception 0xC0000005", "[error] 0xC0000005 Unhandled exception incredible_hulk.exe+0x1f2e" })
            Check(Has(report, want), "report lacks " + want + ":\n" + report);
        // A second SessionLog on the same folders must rebuild the identical report and lines from
        // the saved summary.
        var again = new SessionLog(dir, host);
        Check(again.Report() == report && again.Lines.SequenceEqual(log.Lines), "saved summary read back");
        // A hand-written summary: time, mode line, exit code, a blank line, then tagged lines.
        File.WriteAllLines(Path.Combine(dir, "last-session.txt"), new[] { "2026-01-01 00:00:00", "custom mode", "0x00000000", "",
            "#adapter [gpu] DXGI adapter: Workstation Card (vendor 0x1234, device 0x5678)", "#policy [gpu] GAMMA GPU requested=integrated active=unknown fallback=1", "[warning] [apu] late 0x00000010" });
        var saved = new SessionLog(dir, host);
        report = saved.Report();
        // Fallback=1 sets Fallback, active=unknown becomes the mode, exit zero is not a failure,
        // the adapter shows as "DXGI  1234:5678", the mode line is left out, and "late" is
        // dropped.
        Check(saved.Fallback && saved.GpuMode == "unknown" && !saved.Failed && Has(report, "GPU  DXGI  1234:5678") && !report.Contains("custom mode") && Has(report, "Exit  0x00000000") && Has(report, "[warning] [apu] 0x00000010"), "saved summary rules:\n" + report);
        // Lines with keys or paths become "[private]  …", whitespace-only becomes empty, a
        // 40-character hex run becomes [redacted], and the trailing CR and LF come back as two
        // spaces.
        Check(SessionLog.SafeLine("api_key=abc") == "[private]  …" && SessionLog.SafeLine("open /home/me/x") == "[private]  …" && SessionLog.SafeLine(" \t") == ""
            && SessionLog.SafeLine("hash " + new string('a', 40) + " ok\r\n") == "hash [redacted] ok  ", "line redaction");
        // Start must throw for a missing file and leave the log inactive with a "Launch failed
        // 0x…" fault.
        try { saved.Start(new ProcessStartInfo(Path.Combine(dir, "missing.exe")), "mode"); Check(false, "missing game started"); }
        catch (Exception) { Check(!saved.Active && saved.Fault.StartsWith("Launch failed 0x") && saved.Failed, "launch failure: " + saved.Fault); }
        Directory.Delete(dir, true);
        return failed;
    }
}
