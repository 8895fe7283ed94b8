/*
 * Identifies windows through Win32 calls. Each window's title can be checked against the
 * friends-list captions, and each window can be traced to the executable of its owning process to
 * tell whether it belongs to Steam. The remaining imports expose window enumeration, visibility,
 * minimised state, client geometry and hit testing to callers. ProcessName opens a handle for each
 * lookup and closes it in a finally block.
 */
using System.Runtime.InteropServices;
using System.Text;

static class Native
{
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(nint h, uint flags, StringBuilder buffer, ref uint length);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hwnd, StringBuilder title, int capacity);
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(nint value);
    [DllImport("user32.dll")] public static extern bool EnumWindows(Callback cb, nint p);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint h, out uint p);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint h, out Rect r);
    [DllImport("user32.dll")] public static extern bool ClientToScreen(nint h, ref Point p);
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(Point p);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint h, uint flag);
    /// <summary>
    /// GetAncestor flag for the root window.
    /// </summary>
    public const uint GA_ROOT = 2;
    public delegate bool Callback(nint h, nint p);
    public struct Point { public int X, Y; }
    public struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Each title must match exactly, so a caption with any extra text fails. A title longer than
    /// the 256-character buffer is cut off before the comparison.
    /// </summary>
    static bool HasTitle(nint hwnd, params string[] titles)
    {
        var text = new StringBuilder(256); GetWindowText(hwnd, text, text.Capacity);
        return titles.Contains(text.ToString());
    }

    /// <summary>
    /// Returns an empty string when the process cannot be opened or its image path cannot be read.
    /// Otherwise it strips the folder and extension, so a path ending in "\steam.exe" gives
    /// "steam".
    /// </summary>
    public static string ProcessName(uint pid)
    {
        var process = OpenProcess(0x1000, false, pid);
        if (process == 0) return "";
        try
        {
            // On input, length gives the buffer size in characters, and the call updates it to the
            // length it wrote.
            var path = new StringBuilder(1024); uint length = 1024;
            return QueryFullProcessImageName(process, 0, path, ref length) ? Path.GetFileNameWithoutExtension(path.ToString()) : "";
        }
        finally { CloseHandle(process); }
    }

    public static bool IsFriendsWindow(nint hwnd) => HasTitle(hwnd, "Friends List", "Friends & Chat", "Friends");
    /// <summary>
    /// Both the Steam client and its web-helper processes count. Any exception during the lookup
    /// yields false rather than propagating.
    /// </summary>
    public static bool IsSteamWindow(nint hwnd)
    {
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            return ProcessName(pid) is "steamwebhelper" or "steam";
        }
        catch { return false; }
    }
}
