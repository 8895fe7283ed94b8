/*
 * Finds Steam's search box in a captured window image and checks whether OCR reads a given name
 * inside it. Find returns the box, and Matches takes that rectangle. Both use pixel thresholds
 * scaled to the image width relative to 300 pixels. Matches crops, enlarges and binarises the text
 * area before running recognition.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using ObneRel;

namespace RecognitionSupport;

static class SteamSearch
{
    public static async Task<bool> Matches(
        Bitmap image,
        Rectangle box,
        string name,
        OcrEngine engine,
        string? debug = null)
    {
        // Skips the box's left part, likely an icon. At width 600 this is 22·600/300 = 44; at
        // width 150 it is floored at 15. The next line also trims 24 pixels on the right and 3 on
        // top and bottom.
        var left = Math.Max(15, (int)(22.0 * image.Width / 300));
        var textBox = new Rectangle(box.X + left, box.Y + 3, box.Width - left - 24, box.Height - 6);
        if (textBox.Width < 20 || textBox.Height < 6) return false;
        // The text is enlarged 4× with nearest-neighbour sampling so edges stay hard. A 20-pixel
        // dark margin surrounds it on every side.
        using var normalized = new Bitmap(textBox.Width * 4 + 40, textBox.Height * 4 + 40);
        using (var graphics = Graphics.FromImage(normalized))
        {
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.Clear(Color.FromArgb(30, 30, 30));
            graphics.DrawImage(
                image,
                new Rectangle(20, 20, textBox.Width * 4, textBox.Height * 4),
                textBox,
                GraphicsUnit.Pixel);
        }
        var rgba = new byte[normalized.Width * normalized.Height * 4];
        for (var y = 0; y < normalized.Height; y++)
            for (var x = 0; x < normalized.Width; x++)
            {
                var color = normalized.GetPixel(x, y);
                // Pixels with red of 58 or more become black and the rest white, so light text
                // ends up dark on a white field. Alpha is opaque.
                var value = (byte)(color.R >= 58 ? 0 : 255);
                var j = (y * normalized.Width + x) * 4;
                // B, G and R get the same value, so the array's byte order suits Bgra8.
                rgba[j] = rgba[j + 1] = rgba[j + 2] = value;
                rgba[j + 3] = 255;
            }
        using var writer = new DataWriter();
        writer.WriteBytes(rgba);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            writer.DetachBuffer(), BitmapPixelFormat.Bgra8, normalized.Width, normalized.Height,
            BitmapAlphaMode.Ignore);
        var result = await engine.RecognizeAsync(bitmap);
        if (debug != null) File.WriteAllText(debug, result.Text);
        // Both sides are normalised, so case, spacing and compatibility forms are ignored. Any
        // extra or missing recognised character still fails.
        return HostIdentity.Normalize(result.Text) == HostIdentity.Normalize(name);
    }

    /// <summary>Locates Steam's search input by its dark fill and bordered frame.</summary>
    public static Rectangle? Find(Bitmap image)
    {
        // Images narrower than 180 or wider than 750 pixels return null.
        if (image.Width < 180 || image.Width > 750) return null;
        var scale = image.Width / 300.0;
        static bool Border(Color c) => c.R is >= 60 and <= 105 && c.G >= c.R && c.B >= c.G && c.B - c.R < 30;
        // A row counts as input when a border-coloured pixel sits near the left edge and more than
        // 45% of the pixels sampled every 3 px across 40%–70% of the width are dark.
        bool InputRow(int y)
        {
            if (!Border(image.GetPixel(Math.Max(7, (int)(10 * scale)), y))) return false;
            var dark = 0; var sampled = 0;
            for (var x = image.Width * 2 / 5; x < image.Width * 7 / 10; x += 3)
            {
                var p = image.GetPixel(x, y); sampled++;
                if (p.R < 60 && p.G < 64 && p.B < 72) dark++;
            }
            return dark > sampled * .45;
        }

        var minPad = Math.Max(3, (int)(5 * scale));
        var right = image.Width - (int)(37 * scale);
        // First pass: scans from y = 35 down to 55% of the height, stopping 45 pixels above the
        // bottom. It accepts a run of input rows spanning 12–42 scaled pixels, then moves the left
        // edge past border pixels, up to a fifth of the width. Runs of other sizes are skipped
        // whole.
        for (var y = 35; y < Math.Min(image.Height * .55, image.Height - 45); y++)
        {
            if (!InputRow(y)) continue;
            var bottom = y; while (bottom + 1 < image.Height && InputRow(bottom + 1)) bottom++;
            if (bottom - y >= 12 * scale && bottom - y <= 42 * scale)
            {
                var center = (y + bottom) / 2;
                var left = 3; while (left < image.Width / 5 && Border(image.GetPixel(left, center))) left++;
                return new Rectangle(left, y, right - left, bottom - y + 1);
            }
            y = bottom;
        }

        // Fallback: looks for a top edge where at least 72% of samples taken every 5 px are
        // border-coloured. For each candidate height it requires a similar bottom edge and more
        // than 55% dark samples halfway down. At width 300, samples = 258/5 = 51, so the top edge
        // needs 37 border pixels.
        for (var y = 35; y < Math.Min(image.Height * .55, image.Height - 45); y++)
        {
            var edged = 0;
            for (var x = minPad; x < right; x += 5) if (Border(image.GetPixel(x, y))) edged++;
            if (edged < ((right - minPad) / 5) * .72) continue;
            for (var height = Math.Max(16, (int)(18 * scale)); height < Math.Min(65, 42 * scale); height++)
            {
                var bottom = y + height;
                if (bottom >= image.Height) break;
                var bottomEdged = 0; var dark = 0;
                for (var x = minPad; x < right; x += 5)
                {
                    if (Border(image.GetPixel(x, bottom))) bottomEdged++;
                    var p = image.GetPixel(x, y + height / 2);
                    if (p.R < 60 && p.G < 64 && p.B < 72) dark++;
                }
                if (bottomEdged > ((right - minPad) / 5) * .72 && dark > ((right - minPad) / 5) * .55)
                    return new Rectangle(minPad, y, right - minPad, height);
            }
        }
        return null;
    }
}
