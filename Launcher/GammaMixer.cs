/*
 * Plays looping music and short effect sounds through the default waveOut device from a background
 * thread. The constructor starts the worker, which loads three tracks and three effects, opens the
 * device with four buffers and keeps refilling them in turn as the device returns them. Select and
 * Click only post requests through Interlocked slots that the worker picks up before the next
 * buffer, while the volume fields are read once per buffer. Dispose signals the loop to stop and
 * waits briefly for it to release the device and memory.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

// GAMMA's native Windows audio backend.

internal sealed class GammaMixer : IDisposable
{
    /// <summary>
    /// Each buffer holds 1280 16-bit values, 640 stereo frames or 20 ms at 32000 Hz, so four give
    /// about 80 ms queued.
    /// </summary>
    const int Count = 4, Samples = 1280;
    IntPtr h;
    readonly string log;
    volatile bool close;
    Thread worker;
    [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, uint id, ref WaveFormat fmt, IntPtr cb, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr header, int bytes);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr header, int bytes);
    [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr header, int bytes);
    [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);
    [StructLayout(LayoutKind.Sequential, Pack = 2)] struct WaveFormat { public ushort tag, channels; public int rate, bytes; public ushort align, bits, extra; }
    [StructLayout(LayoutKind.Sequential)] struct WaveHeader { public IntPtr data; public uint length, recorded; public UIntPtr user; public uint flags, loops; public IntPtr next; public UIntPtr reserved; }
    int idx, pos;
    public int Track { get { return Volatile.Read(ref idx); } }
    /// <summary>
    /// pos counts interleaved values, 64000 per second of stereo at 32000 Hz, so pos 192000 reports
    /// 3.
    /// </summary>
    public int Seconds { get { return Volatile.Read(ref pos) / 64000; } }
    /// <summary>
    /// Walks the chunks of name.wav, skipping the pad byte after odd-sized chunks. A chunk of one
    /// type is checked for tag 1, two channels and 32000 Hz and throws if it differs; the first
    /// chunk of the other type is returned as 16-bit values, and reaching the end without it
    /// throws.
    /// </summary>
    short[] Read(string folder, string name)
    {
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(folder, name + ".wav"))))
        {
            if (r.ReadUInt32() != 0x46464952u) throw new IOException(name); r.ReadInt32();
            if (r.ReadUInt32() != 0x45564157u) throw new IOException(name);
            while (r.BaseStream.Position < r.BaseStream.Length - 7) {
                int type = r.ReadInt32(), size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (type == 0x20746d66) { if (r.ReadUInt16() != 1 || r.ReadUInt16() != 2 || r.ReadInt32() != 32000) throw new IOException("Format: " + name); }
                if (type == 0x61746164) { byte[] b = r.ReadBytes(size); short[] pcm = new short[size / 2]; Buffer.BlockCopy(b, 0, pcm, 0, size); return pcm; }
                r.BaseStream.Position = next;
            }
        }
        throw new IOException(name);
    }
    readonly IntPtr[] header = new IntPtr[Count], data = new IntPtr[Count];
    readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
    /// <summary>
    /// The worker reads the flags field at this offset to see whether the device has finished a
    /// buffer.
    /// </summary>
    readonly int flagsOffset = Marshal.OffsetOf(typeof(WaveHeader), "flags").ToInt32();
    readonly short[][] tracks = new short[3][], sounds = new short[3][];
    public static string[] titles = new[] { "Iron Hulk", "Anger Management", "Iron Hulk  /  Combat" };
    short[] block = new short[Samples];
    /// <summary>
    /// action and queued are request slots written by other threads, with -1 meaning none; fx is
    /// the effect being mixed and soundPos its position.
    /// </summary>
    int action = -1, queued = -1, fx = -1, soundPos;
    public volatile int musicLevel, soundLevel;
    public volatile string Problem = "";
    void Record(string line)
    {
        try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine); }
        catch {}
    }
    public GammaMixer(string folder, string report, int first)
    {
        log = report;
        idx = Math.Max(0, Math.Min(2, first));
        worker = new Thread(() => Run(folder)) { IsBackground = true, Name = "Gamma Audio" };
        worker.Start();
    }
    void Require(int value) { if (value != 0) throw new IOException("waveOut " + value); }
    /// <summary>
    /// Wraps the choice into the track range, so -1 selects track 2.
    /// </summary>
    public void Select(int choice) { Interlocked.Exchange(ref queued, (choice + tracks.Length) % tracks.Length); }
    public void Click(int id) { Interlocked.Exchange(ref action, id); }
    void Run(string folder)
    {
        int sent = 0, opened = 0, peak = 0; double level = 0;
        try
        {
            string[] names = { "gamma", "anger", "iron" }, events = { "tick", "switch", "start" };
            for (int i = 0; i < 3; i++) { tracks[i] = Read(folder, names[i]); sounds[i] = Read(folder, events[i]); }
            var format = new WaveFormat { tag = 1, channels = 2, rate = 32000, bytes = 128000, align = 4, bits = 16 };
            // uint.MaxValue asks for the default mapper; with no callback, finished buffers are
            // found by polling header flags.
            Require(waveOutOpen(out h, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0));
            for (int i = 0; i < Count; i++) {
                data[i] = Marshal.AllocHGlobal(Samples * 2); header[i] = Marshal.AllocHGlobal(headerSize);
                // Each header is prepared once and reused; opened counts prepared headers so
                // cleanup unprepares only those.
                Marshal.StructureToPtr(new WaveHeader { data = data[i], length = Samples * 2 }, header[i], false);
                Require(waveOutPrepareHeader(h, header[i], headerSize)); opened++;
            }
            Record("Opened Windows audio, stereo 32000 Hz. Track " + names[idx]);
            int turn = 0;
            while (!close) {
                // Until all four buffers have been queued once any can be filled; after that the
                // loop waits in 3 ms steps for the done bit on the next buffer in turn, keeping
                // playback order.
                if (sent >= Count && (Marshal.ReadInt32(header[turn], flagsOffset) & 1) == 0) { Thread.Sleep(3); continue; }
                int picked = Interlocked.Exchange(ref queued, -1);
                // A new selection restarts the track from the beginning and from silence, so it
                // fades in.
                if (picked >= 0) { idx = picked; pos = 0; level = 0; Record("Now playing " + names[idx]); }
                int touched = Interlocked.Exchange(ref action, -1);
                if (touched >= 0) { fx = touched; soundPos = 0; }
                double target = musicLevel * .01, effect = soundLevel * .01;
                for (int i = 0; i < Samples; i++) {
                    // Each value moves the level 0.2% toward the target; from silence to full
                    // volume one buffer reaches about 0.92.
                    level += (target - level) * .002;
                    int v = 0;
                    // Below this level the track position does not advance, so muted music resumes
                    // where it stopped.
                    if (level > .0001) {
                        // At the end of a track playback moves on to the next of the three instead
                        // of repeating.
                        if (pos >= tracks[idx].Length) { pos = 0; idx = (idx + 1) % tracks.Length; Record("Loop " + names[idx]); }
                        v = (int)(tracks[idx][pos++] * level);
                    }
                    if (fx >= 0) {
                        if (soundPos < sounds[fx].Length) v += (int)(sounds[fx][soundPos++] * effect); else fx = -1;
                    }
                    if (Math.Abs(v) > peak) peak = Math.Abs(v);
                    // The sum can exceed 16 bits, so it is clamped; peak records the unclamped
                    // size.
                    block[i] = (short)Math.Max(-32768, Math.Min(32767, v));
                }
                Marshal.Copy(block, 0, data[turn], Samples);
                Require(waveOutWrite(h, header[turn], headerSize));
                sent++; turn = (turn + 1) % Count;
                // Logs once after 85 buffers, about 1.7 s, then every 1500, about 30 s; the count
                // excludes the four still queued.
                if (sent == 85 || sent % 1500 == 0) { Record("Returned buffers " + (sent - Count) + ", peak " + peak + ", source " + names[idx] + ", volume " + musicLevel); peak = 0; }
            }
        }
        catch (Exception ex) { Problem = ex.Message; Record("Error " + Problem); }
        finally {
            // Reset hands back queued buffers so they can be unprepared before closing; skipped
            // when the device never opened.
            if (h != IntPtr.Zero) { waveOutReset(h); for (int i = 0; i < opened; i++) waveOutUnprepareHeader(h, header[i], headerSize); waveOutClose(h); }
            for (int i = 0; i < Count; i++) { if (header[i] != IntPtr.Zero) Marshal.FreeHGlobal(header[i]); if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]); }
        }
    }
    /// <summary>
    /// Waits at most 1.2 s for the worker to leave its loop and free the device.
    /// </summary>
    public void Dispose() { close = true; if (worker != null) worker.Join(1200); }
}
