/*
 * Locates copies of an embedded PNG template in a screenshot and returns their centres. Template
 * pixels are classed as gold or not. Screenshot pixels inside a search area are classed as gold or
 * letter-like. The template is then slid over the area, and a position is accepted when at most 6%
 * of pixels disagree. Overlapping hits are reduced to the first one found.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

static class Visual
{
    /// <summary>
    /// Gold means a warm tone: strong red, moderate green no stronger than red, and blue below
    /// three quarters of red.
    /// </summary>
    internal static bool Gold(Color c) => c.R > 140 && c.G > 90 && c.B < c.R * .75 && c.G < c.R * 1.05;
    /// <summary>
    /// Letter pixels are either gold or bright, near-grey pixels whose channels differ by less than
    /// 45.
    /// </summary>
    static bool Letter(Color c) => Gold(c) || c.R > 170 && c.G > 170 && c.B > 170 && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) < 45;

    public static List<Point> Find(Bitmap image, string target)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Recognition.Templates." + target + ".png")!;
        using var template = new Bitmap(stream);
        var pixels = new List<(int X, int Y, bool Gold)>();
        for (var y = 0; y < template.Height; y++)
            for (var x = 0; x < template.Width; x++)
                pixels.Add((x, y, Gold(template.GetPixel(x, y))));
        // Gold pixels come first, so positions that miss the template's strokes fail quickly.
        pixels = pixels.OrderByDescending(p => p.Gold).ToList();
        var source = new bool[image.Width * image.Height];
        var rows = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // LockBits exposes 32bpp ARGB rows stored as B, G, R, A bytes, so the loop below reads red
        // at i + 2 and blue at i.
        var bytes = new byte[Math.Abs(rows.Stride) * image.Height];
        try { Marshal.Copy(rows.Scan0, bytes, 0, bytes.Length); }
        finally { image.UnlockBits(rows); }
        var area = new Rectangle(0, 0, image.Width, image.Height);
        // On a 1024×768 capture the search is limited: the Yes template gets a central region, and
        // other templates get a left region. Pixels outside the area stay false.
        if (image.Width == 1024 && image.Height == 768)
            area = target == "Yes" ? new Rectangle(320, 280, 390, 260) : new Rectangle(0, 110, 660, 590);
        for (var y = area.Top; y < area.Bottom; y++)
            for (var x = area.Left; x < area.Right; x++)
            {
                var i = y * rows.Stride + x * 4; var c = Color.FromArgb(bytes[i + 2], bytes[i + 1], bytes[i]);
                source[y * image.Width + x] = Gold(c) || Letter(c);
            }
        var gold = pixels.Where(p => p.Gold).ToArray();
        // Four gold pixels spread through the list serve as a cheap pre-check; at least three must
        // hit before the full comparison runs.
        var anchors = new[] { gold[0], gold[gold.Length / 3], gold[gold.Length * 2 / 3], gold[^1] };
        var matches = new List<Point>();
        // A 40×20 template has 800 pixels, so it tolerates up to 48 mismatches.
        var limit = (int)(pixels.Count * .06);
        for (var y = area.Top; y <= area.Bottom - template.Height; y++)
            for (var x = area.Left; x <= area.Right - template.Width; x++)
            {
                var anchored = 0; foreach (var p in anchors) if (source[(y + p.Y) * image.Width + x + p.X]) anchored++;
                if (anchored < 3) continue;
                var missed = 0;
                foreach (var p in pixels)
                {
                    var recognized = source[(y + p.Y) * image.Width + x + p.X];
                    if (recognized != p.Gold && ++missed > limit) break;
                }
                if (missed > limit) continue;
                var point = new Point(x + template.Width / 2, y + template.Height / 2);
                // Scanning runs top-left first, so the earliest hit is kept. A later centre closer
                // than one template width and height to it is dropped.
                if (!matches.Any(m => Math.Abs(m.X - point.X) < template.Width && Math.Abs(m.Y - point.Y) < template.Height)) matches.Add(point);
            }
        return matches;
    }
}
