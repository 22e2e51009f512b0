/*
 * Build-time stand-in for the launcher's art and sound: writes blank placeholder images of the sizes
 * the launcher draws from, short silent-free PCM loops and clicks (16-bit stereo 32000 Hz, the format
 * GammaMixer reads), and a blank Gamma.ico into the first folder, and the setup's blank Mark.png into the second.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

static class Assets
{
    static void Png(string dir, string name, int w, int h)
    {
        using (var b = new Bitmap(w, h)) using (var g = Graphics.FromImage(b)) { g.Clear(Color.FromArgb(11, 20, 23)); b.Save(Path.Combine(dir, name), ImageFormat.Png); }
    }
    static void Wav(string dir, string name, int frames, double hz)
    {
        using (var w = new BinaryWriter(File.Create(Path.Combine(dir, name + ".wav"))))
        {
            w.Write(0x46464952u); w.Write(36 + frames * 4); w.Write(0x45564157u);
            w.Write(0x20746d66); w.Write(16); w.Write((ushort)1); w.Write((ushort)2); w.Write(32000); w.Write(128000); w.Write((ushort)4); w.Write((ushort)16);
            w.Write(0x61746164); w.Write(frames * 4);
            for (int i = 0; i < frames; i++) { short v = (short)(6000 * Math.Sin(2 * Math.PI * hz * i / 32000)); w.Write(v); w.Write(v); }
        }
    }
    static void Main(string[] args)
    {
        string dir = args[0]; Directory.CreateDirectory(dir);
        Png(dir, "cover.png", 1920, 970); Png(dir, "Gamma.png", 256, 256); Png(args[1], "Mark.png", 256, 256);
        foreach (string s in new[] { "factory", "alley", "emergence" }) Png(dir, s + ".png", 1920, 738);
        foreach (string s in "LS RS M1 M2 Space Q Esc Tab 1 3 C R Dpad F K".Split(' ')) Png(dir, s + ".png", 64, 64);
        Wav(dir, "gamma", 64000, 220); Wav(dir, "anger", 64000, 247); Wav(dir, "iron", 64000, 262);
        Wav(dir, "tick", 1600, 880); Wav(dir, "switch", 2400, 660); Wav(dir, "start", 6400, 440);
        using (var b = new Bitmap(32, 32)) using (var icon = Icon.FromHandle(b.GetHicon())) using (var f = File.Create(Path.Combine(dir, "Gamma.ico"))) icon.Save(f);
    }
}
