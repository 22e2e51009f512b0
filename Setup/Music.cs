/*
 * Decodes stereo clips of a 4-bit adaptive-step delta code from a sound bank and writes them in a
 * set order as 16-bit stereo WAV files at 32000 Hz. Build reads the bank once and calls Mix once
 * per track. Mix walks the clip headers and has Piece decode only the clips named in the order.
 * Piece resamples each clip to four seconds and evens its loudness. Mix then streams the clips
 * through a per-channel high-pass, a fade-in and fade-out across the whole track, and tanh soft
 * clipping.
 */
using System;
using System.IO;
using System.Threading;

internal static class Music
{
    /// <summary>
    /// Step sizes are indexed 0 to 88; each nibble moves the index by inc[nib &amp; 7], so
    /// magnitudes 0 to 3 lower it by one and 4 to 7 raise it by 2, 4, 6 or 8.
    /// </summary>
    static readonly int[] step = {
        7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,41,45,50,55,
        60,66,73,80,88,97,107,118,130,143,157,173,190,209,230,253,279,307,
        337,371,408,449,494,544,598,658,724,796,876,963,1060,1166,1282,
        1411,1552,1707,1878,2066,2272,2499,2749,3024,3327,3660,4026,4428,
        4871,5358,5894,6484,7132,7845,8630,9493,10442,11487,12635,13899,
        15289,16818,18500,20350,22385,24623,27086,29794,32767 };
    static readonly int[] inc = { -1,-1,-1,-1,2,4,6,8 };

    /// <summary>
    /// Each 72-byte block has 8 header bytes (per channel, at offsets 0 and 4: a 16-bit start
    /// sample, then an index byte) and 64 nibble bytes, giving 64 samples per channel; the result
    /// is always 256000 floats.
    /// </summary>
    static float[] Piece(byte[] b, int at, int len, int rate)
    {
        if (rate < 8000 || rate > 32000 || len % 72 != 0)
            throw new InvalidDataException("FSB3");
        short[] s = new short[len / 72 * 128];
        for (int p = 0; p < len; p += 72)
        for (int ch = 0; ch < 2; ch++)
        {
            int o = p / 72 * 128 + ch;
            int sm = BitConverter.ToInt16(b, at + p + ch * 4);
            int ix = b[at + p + ch * 4 + 2];
            s[o] = (short)sm;
            for (int j = 0; j < 63; j++)
            {
                // Channels alternate in 4-byte groups, low nibble first; for example, j = 9 on
                // channel 1 reads the high nibble of block byte 20.
                int nib = b[at + p + 8 + j / 8 * 8 + ch * 4 + j / 2 % 4] >> (j % 2 * 4) & 15;
                int d = step[ix];
                // Example: d = 16 and nib = 5 give 2 + 4 + 16 = 22, which is added because bit 3
                // is clear.
                int diff = (d >> 3) + (nib & 1) * (d >> 2) + (nib >> 1 & 1) * (d >> 1) + (nib >> 2 & 1) * d;
                sm = Math.Max(-32768, Math.Min(32767, sm + ((nib & 8) != 0 ? -diff : diff)));
                ix = Math.Max(0, Math.Min(88, ix + inc[nib & 7]));
                o += 2;
                s[o] = (short)sm;
            }
        }
        float[] rs = new float[256000];
        double ss = 0;
        for (int t = 0; t < rs.Length / 2; t++)
        {
            // Linear interpolation: at rate 22050, t = 100 reads frame 68 with weight 0.90625 on
            // frame 69; a short source leaves the tail at zero.
            double i = t * (double)rate / 32000, f = i - (int)i;
            if ((int)i * 2 >= s.Length) break;
            for (int ch = 0; ch < 2; ch++)
            {
                int o = (int)i * 2 + ch;
                double v = (s[o] * (1 - f) + s[Math.Min(o + 2, s.Length - 1)] * f) / 32768;
                ss += v * v;
                // The output has 96-frame ramps at both ends.
                rs[2 * t + ch] = (float)(v * Math.Min(1, Math.Min(t, 127999 - t) / 96.0));
            }
        }
        // Scales the RMS toward 0.135, with the gain capped at 1.95; the 1e-5 keeps the gain
        // finite on silence.
        double g = Math.Min(1.95, 0.135 / (Math.Sqrt(ss / rs.Length) + 1e-5));
        for (int k = 0; k < rs.Length; k++) rs[k] *= (float)g;
        return rs;
    }

    static void Mix(byte[] src, int off, string name, int[] seq, CancellationToken cancel)
    {
        // The bank header holds the clip count at +4 and the header-table size at +8; the table
        // starts at +24, and the clip data follows it.
        int hdr = off + 24, dat = hdr + BitConverter.ToInt32(src, off + 8), n = BitConverter.ToInt32(src, off + 4);
        float[][] clips = new float[n][];
        for (int i = 0; i < n; i++)
        {
            cancel.ThrowIfCancellationRequested();
            int len = BitConverter.ToInt32(src, hdr + 36);
            // Only the listed clips are decoded, once each even if they repeat, but every clip's
            // length still advances dat.
            if (Array.IndexOf(seq, i) >= 0) clips[i] = Piece(src, dat, len, BitConverter.ToInt32(src, hdr + 52));
            dat += len;
            hdr += BitConverter.ToUInt16(src, hdr);
        }
        // Each clip is 128000 stereo frames at 4 bytes, so 512000 bytes.
        int bytes = 32000 * 4 * seq.Length * 4;
        using (var w = new BinaryWriter(File.Create(name)))
        {
            w.Write(0x46464952); w.Write(36 + bytes);
            w.Write(0x45564157); w.Write(0x20746D66); w.Write(16);
            w.Write(0x00020001); w.Write(32000); w.Write(128000); w.Write(0x00100004);
            w.Write(0x61746164); w.Write(bytes);
            double[] lp = new double[2];
            int o = 0;
            foreach (int it in seq)
            {
                cancel.ThrowIfCancellationRequested();
                float[] piece = clips[it]; byte[] raw = new byte[512000];
                for (int s = 0; s < piece.Length; s++)
                {
                    int ch = s & 1;
                    // A one-pole low-pass per channel; subtracting it removes DC offset and
                    // rumble.
                    lp[ch] += 0.0066 * (piece[s] - lp[ch]);
                    // o counts samples: the track fades in over the first 28000 and out over the
                    // last 34000.
                    double g = Math.Min(1.0, Math.Min(o / 28000.0, (bytes / 2 - o) / 34000.0));
                    // Soft-clips the output to within plus or minus 27850.
                    short v = (short)(Math.Tanh((piece[s] - lp[ch]) * 1.12 * g) * 27850);
                    raw[2 * s] = (byte)v; raw[2 * s + 1] = (byte)(v >> 8);
                    o++;
                }
                w.Write(raw);
            }
        }
    }

    public static void Build(string file, string target, CancellationToken cancel)
    {
        byte[] b = File.ReadAllBytes(file);
        // The gamma and iron tracks read the same bank section in different orders.
        Mix(b, 27711304, Path.Combine(target, "gamma.wav"), new[] { 3, 8, 7, 19, 0, 5, 10, 15,
            16, 12, 13, 1, 2, 6, 9, 17, 0, 5, 10, 15 }, cancel);
        Mix(b, 65726026, Path.Combine(target, "anger.wav"), new[] { 14, 16, 19, 9, 6, 13, 8, 18,
            0, 7, 12, 17, 11, 3, 2, 15, 0, 7, 12, 17 }, cancel);
        Mix(b, 27711304, Path.Combine(target, "iron.wav"), new[] { 16, 12, 13, 1, 2, 6, 9, 17,
            18, 6, 9, 17, 0, 5, 10, 15, 3, 8, 7, 19 }, cancel);
    }
}
