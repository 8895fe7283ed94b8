/*
 * Keeps the host's display name as Base64 of its UTF-8 bytes under key NameBase64 in section Host
 * of an INI file, read through Win32 GetPrivateProfileString. Encode validates before encoding,
 * and Decode falls back to Default on bad Base64 or an invalid name. Normalize gives a form for
 * comparing names.
 */
using System.Text.RegularExpressions;

namespace ObneRel;

public static class HostIdentity
{
    public const string Default = "hostplayer";

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string fallback,
        System.Text.StringBuilder result, int size, string path);

    public static string Validate(string value)
    {
        string name = value.Trim();
        // Length counts UTF-16 code units after trimming, so "  Ann  " passes as "Ann".
        if (name.Length is < 1 or > 64 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a Steam display name of 1–64 characters, without line breaks.");
        return name;
    }

    public static string Encode(string value) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Validate(value)));

    public static string Decode(string encoded)
    {
        try
        {
            return Validate(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
        }
        catch
        {
            return Default;
        }
    }

    public static string Read(string directory)
    {
        var value = new System.Text.StringBuilder(1024);
        // A missing file or key returns the empty fallback, which fails validation in Decode and
        // so yields Default.
        GetPrivateProfileString("Host", "NameBase64", "", value, value.Capacity,
            Path.Combine(directory, "Hammerwatch-Cycle-Bot.ini"));
        return Decode(value.ToString());
    }

    /// <summary>
    /// FormKC folds compatibility characters such as full-width letters, then whitespace runs
    /// become one space, so "  Host\tPlayer " becomes "host player".
    /// </summary>
    public static string Normalize(string value) =>
        Regex.Replace(value.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant(), @"\s+", " ")
            .Trim();
}
