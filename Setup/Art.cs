/*
 * Builds installer artwork from embedded resources, and `Load` must run first because `Font`,
 * `Draw`, `Banner` and `Icon` all rely on the font families and `mark` image it sets. `Banner`
 * paints a procedural background with `Field`, adds shading, accent shapes and text through `Draw`
 * and cached `Font` instances, then draws the logo and saves a PNG. `Icon` renders the logo at
 * several sizes and packs the PNG data into a single .ico file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class Art
{
    internal static readonly Color Lime = Color.FromArgb(196, 250, 51);
    internal static readonly Color Paper = Color.FromArgb(243, 246, 236);
    internal static readonly Color Faint = Color.FromArgb(152, 176, 168);
    internal static readonly Color Ink = Color.FromArgb(9, 15, 17);
    static readonly PrivateFontCollection fonts = new PrivateFontCollection();
    static readonly Dictionary<string, Font> faces = new Dictionary<string, Font>();
    /// <summary>
    /// Holds the unmanaged copies of the font data; `AddMemoryFont` needs that memory to stay valid
    /// while the collection is in use, so it is never freed.
    /// </summary>
    static readonly List<IntPtr> allocated = new List<IntPtr>();
    static FontFamily display;
    static FontFamily body;
    public static Image mark;

    public static void Load()
    {
        foreach (string name in new[] { "Black", "SemiBold" })
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            byte[] font = new BinaryReader(s).ReadBytes((int)s.Length);
            IntPtr pointer = Marshal.AllocCoTaskMem(font.Length);
            allocated.Add(pointer);
            Marshal.Copy(font, 0, pointer, font.Length);
            fonts.AddMemoryFont(pointer, font.Length);
        }
        foreach (FontFamily family in fonts.Families)
            if (family.Name.Contains("Black")) display = family;
            else if (family.Name.Contains("SemiBold")) body = family;
        // The logo is copied into a new `Bitmap` because an image from `Image.FromStream` needs
        // its stream kept open, and this stream is disposed here.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mark"))
        using (Image source = Image.FromStream(s))
            mark = new Bitmap(source);
    }

    /// <summary>
    /// Caches one font per size and weight under a key such as "63_True", so each font is created
    /// once. Callers must not dispose the result. Black text asks for italic and falls back to
    /// regular if the family lacks it.
    /// </summary>
    public static Font Font(int size, bool black = false)
    {
        string key = size + "_" + black;
        if (!faces.ContainsKey(key))
        {
            FontFamily family = black ? display : body;
            FontStyle style = black ? FontStyle.Italic : FontStyle.Regular;
            if (!family.IsStyleAvailable(style)) style = FontStyle.Regular;
            faces.Add(key, new Font(family, size, style, GraphicsUnit.Pixel));
        }
        return faces[key];
    }

    public static void Draw(Graphics g, string t, float x, float y, int size, Color col, bool black = false)
    {
        // `GenericTypographic` drops the default padding, so x and y place the glyphs tightly.
        using (SolidBrush b = new SolidBrush(col))
            g.DrawString(t, Font(size, black), b, x, y, StringFormat.GenericTypographic);
    }

    public static void Quality(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>
    /// Paints a gradient, a radial glow at (cx, cy), light wedges, a dot grid and scattered
    /// streaks. The fixed seed makes every run identical, but adding or removing any `r.Next` call
    /// changes all later shapes.
    /// </summary>
    public static void Field(Graphics g, int w, int h, int cx, int cy, int radius)
    {
        using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, w, h),
            Color.FromArgb(20, 36, 35), Color.FromArgb(6, 11, 14), 45)) g.FillRectangle(b, 0, 0, w, h);
        Random r = new Random(529);
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(cx - radius, cy - radius, radius * 2, radius * 2);
            using (PathGradientBrush pg = new PathGradientBrush(path))
            {
                pg.CenterColor = Color.FromArgb(137, 160, 193, 21);
                pg.SurroundColors = new[] { Color.Transparent };
                g.FillPath(pg, path);
            }
        }
        for (int i = 0; i < 145; i++)
        {
            // 6.283 is about 2π, so the 145 wedges spread evenly around the full circle. Each
            // wedge is 0.001 to 0.013 radians wide and radius+110 to radius+679 pixels long.
            double a = 6.283 * i / 145;
            int len = radius + r.Next(110, 680);
            double other = a + r.Next(1, 14) * .001;
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(r.Next(4, 27), 130, 176, 60)))
            g.FillPolygon(sb, new[] { new Point(cx, cy), new Point(cx + (int)(len * Math.Cos(a)), cy + (int)(len * Math.Sin(a))),
                new Point(cx + (int)(len * Math.Cos(other)), cy + (int)(len * Math.Sin(other))) });
        }
        using (SolidBrush dots = new SolidBrush(Color.FromArgb(55, 0, 0, 0)))
            for (int y = 0; y < h; y += 6)
                for (int x = (y % 12 == 0 ? 0 : 3); x < w; x += 6) g.FillEllipse(dots, x, y, 2, 2);
        for (int i = 0; i < 330; i++)
        {
            // Each streak rises by half its length, rounded down by integer division. A len of 1
            // therefore gives a flat 1 px line.
            int x = r.Next(w), y = r.Next(h), len = r.Next(1, 10);
            using (Pen pen = new Pen(Color.FromArgb(r.Next(12, 120), Lime), r.Next(1, 3)))
            g.DrawLine(pen, x, y, x + len, y - len / 2);
        }
    }

    public static void Banner(string path)
    {
        using (Bitmap b = new Bitmap(1280, 640, PixelFormat.Format32bppArgb))
        using (Graphics g = Graphics.FromImage(b))
        {
            Quality(g);
            // Centers the burst at (946, 320) so the glow sits on the right side, under the logo.
            Field(g, 1280, 640, 946, 320, 530);
            // Darkens the left 880 px, fading from alpha 236 at the left edge to 0 at x=880, which
            // keeps the title text readable.
            using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(0, 0, 880, 640),
                Color.FromArgb(236, 8, 15, 18), Color.FromArgb(0, 8, 15, 18), 0f))
                g.FillRectangle(shade, 0, 0, 880, 640);
            using (SolidBrush lime = new SolidBrush(Lime))
            {
                g.FillPolygon(lime, new[] { new Point(0, 0), new Point(21, 0), new Point(0, 170) });
                g.FillPolygon(lime, new[] { new Point(1280, 640), new Point(1259, 640), new Point(1280, 470) });
                g.FillRectangle(lime, 74, 110, 84, 6);
                // This lime block is the badge behind "BETA  1", which is drawn in `Ink` on top of
                // it.
                g.FillRectangle(lime, 74, 444, 133, 44);
            }
            Draw(g, "THE INCREDIBLE HULK   /   PC", 182, 97, 23, Paper);
            Draw(g, "PROJECT", 72, 166, 63, Paper, true);
            Draw(g, "GAMMA", 65, 214, 145, Lime, true);
            Draw(g, "BETA  1", 96, 449, 25, Ink, true);
            Draw(g, "WINDOWS x64     /     DIRECTX 12", 230, 453, 19, Paper);
            Draw(g, "MODMAKER", 74, 552, 17, Faint, true);
            // The logo is drawn last so it covers everything beneath it. It spans x 629 to 1278.
            g.DrawImage(mark, 629, -2, 649, 649);
            b.Save(path, ImageFormat.Png);
        }
    }

    public static void Icon(string file)
    {
        int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
        using (BinaryWriter w = new BinaryWriter(File.Create(file)))
        {
            // ICO header: reserved 0, type 1 for an icon, then the image count.
            w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
            // The six-byte header plus 16 bytes per directory entry puts the first image at 6 +
            // 16*7 = 118.
            int offset = 6 + 16 * sizes.Length;
            List<byte[]> images = new List<byte[]>();
            foreach (int size in sizes)
            using (Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream ms = new MemoryStream())
            {
                Quality(g);
                g.DrawImage(mark, 0, 0, size, size);
                b.Save(ms, ImageFormat.Png);
                byte[] data = ms.ToArray();
                images.Add(data);
                // A size of 256 cast to byte becomes 0, which the ICO format reads as 256.
                w.Write((byte)size); w.Write((byte)size);
                // The first short fills the colour-count and reserved bytes. Then come one plane
                // and 32 bits per pixel.
                w.Write((short)0); w.Write((short)1); w.Write((short)32);
                w.Write(data.Length); w.Write(offset);
                offset += data.Length;
            }
            // Image data must follow the complete directory, so the PNGs are held in a list until
            // all entries are written.
            foreach (byte[] image in images) w.Write(image);
        }
    }
}
