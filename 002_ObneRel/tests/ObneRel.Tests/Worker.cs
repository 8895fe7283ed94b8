/*
 * Runs the built worker as a dotnet child process and reads its INI output back as a key map.
 * Recognize builds the arguments in order (target, output path, then the optional fixture and
 * host), waits up to a minute and parses the file. Found and Missing then assert on the parsed
 * keys.
 */
using System.Diagnostics;

namespace ObneRel.Tests;

/// <summary>
/// Runs the built worker as its caller does, as a process with arguments, and reads its INI result.
/// </summary>
static class Worker
{
    public static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Fixtures", name);

    public static string TemporaryFolder() => Directory.CreateTempSubdirectory("obnerel-").FullName;

    public static Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = TemporaryFolder() };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObneRel.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    public static Dictionary<string, string> Recognize(string target, string? fixture = null, string? host = null)
    {
        var output = Path.Combine(TemporaryFolder(), "result.ini");
        var args = new List<string> { target, output };
        if (fixture != null) args.Add(Fixture(fixture));
        // The host is added only after a fixture, so a host passed without a fixture would land in
        // the fixture's slot.
        if (host != null) args.Add(host);
        using var worker = Start([.. args]);
        Assert.True(worker.WaitForExit(60_000), "the worker did not finish");
        return Read(output);
    }

    /// <summary>
    /// Splits each line at its first '=', so a value may hold more '=' signs. Section headers are
    /// skipped, and a key repeated in two sections makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> Read(string ini) =>
        File.ReadAllLines(ini).Where(l => l.Contains('=')).ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);

    public static void Found(Dictionary<string, string> result, int x, int y, int tolerance = 0)
    {
        Assert.Equal("1", result["Found"]);
        Assert.InRange(int.Parse(result["X"]), x - tolerance, x + tolerance);
        Assert.InRange(int.Parse(result["Y"]), y - tolerance, y + tolerance);
    }

    public static void Missing(Dictionary<string, string> result, string message = "Target not visible")
    {
        Assert.Equal("0", result["Found"]);
        Assert.Equal(message, result["Message"]);
    }
}
