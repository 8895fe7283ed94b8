using System.Drawing;
using System.Runtime.InteropServices;

static class CharacterRoster
{
    /// <summary>
    /// Returns the centre of each card: a closed gold frame whose sides, at a 1024 px reference
    /// width, are 80 to 300 px wide and 110 to 450 px tall.
    /// </summary>
    public static List<Point> Find(Bitmap image)
    {
        var scale = image.Width / 1024.0;
        int minWidth = (int)(80 * scale), maxWidth = (int)(300 * scale), minHeight = (int)(110 * scale), maxHeight = (int)(450 * scale);
        var rows = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bytes = new byte[Math.Abs(rows.Stride) * image.Height];
        try { Marshal.Copy(rows.Scan0, bytes, 0, bytes.Length); }
        finally { image.UnlockBits(rows); }
        var gold = new bool[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = y * rows.Stride + x * 4;
                gold[y * image.Width + x] = Visual.Gold(Color.FromArgb(bytes[i + 2], bytes[i + 1], bytes[i]));
            }
        bool Gold(int x, int y) => gold[y * image.Width + x];
        var cards = new List<Point>();
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                // Only an outer top-left corner starts a frame.
                if (!Gold(x, y) || x > 0 && Gold(x - 1, y) || y > 0 && Gold(x, y - 1)) continue;
                var right = x; while (right + 1 < image.Width && Gold(right + 1, y)) right++;
                var bottom = y; while (bottom + 1 < image.Height && Gold(x, bottom + 1)) bottom++;
                int width = right - x + 1, height = bottom - y + 1;
                if (width < minWidth || width > maxWidth || height < minHeight || height > maxHeight) continue;
                // The right and bottom sides must close the frame without a gap.
                var closed = true;
                for (var v = y; v <= bottom && closed; v++) closed = Gold(right, v);
                for (var u = x; u <= right && closed; u++) closed = Gold(u, bottom);
                if (!closed) continue;
                var centre = new Point(x + width / 2, y + height / 2);
                // Nested edges of one card lie closer than a minimum card size, so the first wins.
                if (!cards.Any(c => Math.Abs(c.X - centre.X) < minWidth && Math.Abs(c.Y - centre.Y) < minHeight)) cards.Add(centre);
            }
        return cards;
    }
}
