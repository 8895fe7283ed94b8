// Stand-in for Windows' OCR (Windows.Media.Ocr with the imaging and stream types that feed it) on
// Linux: the pixels go to Debian's tesseract, and its word rows become the result.
using System.Diagnostics;
using System.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Storage.Streams
{
    sealed class DataWriter : IDisposable
    {
        readonly MemoryStream buffer = new();
        public void WriteBytes(byte[] value) => buffer.Write(value);
        public byte[] DetachBuffer() => buffer.ToArray();
        public void Dispose() => buffer.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    enum BitmapPixelFormat { Bgra8 }
    enum BitmapAlphaMode { Ignore }

    sealed class SoftwareBitmap : IDisposable
    {
        public required byte[] Pixels { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }

        // Only Bgra8 is written by the callers; the alpha byte is ignored, as the mode says. The
        // buffer is already a detached copy, so it is kept as it is.
        public static SoftwareBitmap CreateCopyFromBuffer(byte[] buffer, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) =>
            new() { Pixels = buffer, Width = width, Height = height };

        public void Dispose() { }
    }
}

namespace Windows.Foundation
{
    readonly record struct Rect(double Left, double Top, double Right, double Bottom);
}

namespace Windows.Media.Ocr
{
    sealed record OcrWord(string Text, Windows.Foundation.Rect BoundingRect);
    sealed record OcrLine(string Text, IReadOnlyList<OcrWord> Words);
    sealed record OcrResult(string Text, IReadOnlyList<OcrLine> Lines);

    sealed class OcrEngine
    {
        public static uint MaxImageDimension => 2000;

        public static OcrEngine? TryCreateFromUserProfileLanguages() => new();

        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            // A binary PPM is the plainest image that tesseract's image library reads.
            var file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".ppm");
            try
            {
                using (var stream = File.Create(file))
                {
                    stream.Write(System.Text.Encoding.ASCII.GetBytes($"P6\n{bitmap.Width} {bitmap.Height}\n255\n"));
                    var rgb = new byte[bitmap.Width * bitmap.Height * 3];
                    for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
                    {
                        rgb[j] = bitmap.Pixels[i + 2];
                        rgb[j + 1] = bitmap.Pixels[i + 1];
                        rgb[j + 2] = bitmap.Pixels[i];
                    }
                    stream.Write(rgb);
                }
                using var tesseract = Process.Start(new ProcessStartInfo("tesseract", [file, "stdout", "tsv"])
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                })!;
                var errors = tesseract.StandardError.ReadToEndAsync();
                var tsv = await tesseract.StandardOutput.ReadToEndAsync();
                await tesseract.WaitForExitAsync();
                if (tesseract.ExitCode != 0)
                    throw new InvalidOperationException("tesseract failed: " + (await errors).Trim());
                return Parse(tsv);
            }
            finally { File.Delete(file); }
        }

        // Columns: level page block paragraph line word left top width height confidence text.
        static OcrResult Parse(string tsv)
        {
            var lines = new List<(string Key, List<OcrWord> Words)>();
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var cells = row.TrimEnd('\r').Split('\t');
                if (cells.Length < 12 || cells[0] != "5" || string.IsNullOrWhiteSpace(cells[11]))
                    continue;
                var key = $"{cells[2]}.{cells[3]}.{cells[4]}";
                if (lines.Count == 0 || lines[^1].Key != key)
                    lines.Add((key, []));
                double Cell(int i) => double.Parse(cells[i], CultureInfo.InvariantCulture);
                lines[^1].Words.Add(new OcrWord(cells[11].Trim(),
                    new Windows.Foundation.Rect(Cell(6), Cell(7), Cell(6) + Cell(8), Cell(7) + Cell(9))));
            }
            var result = lines.Select(l => new OcrLine(string.Join(" ", l.Words.Select(w => w.Text)), l.Words)).ToList();
            return new OcrResult(string.Join("\n", result.Select(l => l.Text)), result);
        }
    }
}
