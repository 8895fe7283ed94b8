using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using System.Drawing.Drawing2D;
using Windows.Storage.Streams;
using SharedText = ObneRel.HostIdentity;

static class SharedRecognition
{
    /// <summary>
    /// Created once on first use. Null when no profile language supports OCR.
    /// </summary>
    public static readonly Lazy<OcrEngine?> Engine = new(OcrEngine.TryCreateFromUserProfileLanguages);
}
