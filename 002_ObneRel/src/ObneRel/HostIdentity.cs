/*
 * Loads the host's Steam display name, which is stored in an INI file as Base64-encoded UTF-8
 * text. Any missing, malformed or invalid value falls back to Default. Normalize produces the form
 * used when comparing names.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneRel;

public static class HostIdentity
{
    public const string Default = "questhost";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string fallback, StringBuilder result, int size, string path);

    /// <summary>
    /// Trims first, then requires 1–64 UTF-16 code units and no control characters. Otherwise it
    /// throws ArgumentException, which Decode catches.
    /// </summary>
    public static string Validate(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length is < 1 or > 64 || trimmed.Any(char.IsControl))
            throw new ArgumentException("Enter a Steam display name of 1–64 characters, without line breaks.");
        return trimmed;
    }

    public static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Validate(value)));

    public static string Decode(string encoded)
    {
        try { return Validate(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))); }
        catch { return Default; }
    }

    /// <summary>
    /// A missing file or key reads as an empty string. That string decodes to empty text, fails
    /// validation and therefore returns Default.
    /// </summary>
    public static string Read(string directory)
    {
        var result = new StringBuilder(1024);
        GetPrivateProfileString("Host", "NameBase64", "", result, result.Capacity, Path.Combine(directory, "Hammerwatch-Cycle-Bot.ini"));
        return Decode(result.ToString());
    }

    /// <summary>
    /// Folds compatibility characters, lowercases, collapses whitespace runs to one space and
    /// trims, so "  Quest\tHost " becomes "quest host".
    /// </summary>
    public static string Normalize(string value) =>
        Regex.Replace(value.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"\s+", " ").Trim();
}
