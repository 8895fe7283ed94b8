using Windows.Media.Ocr;

static class SharedRecognition
{
    /// <summary>
    /// The engine uses the user's profile languages and is created once, on first access.
    /// </summary>
    public static readonly Lazy<OcrEngine?> Engine = new(OcrEngine.TryCreateFromUserProfileLanguages);
}
