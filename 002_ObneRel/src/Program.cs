/*
 * Finds one on-screen click target and writes its screen position as an INI-style result file. The
 * target can be a Steam friends-list row, a search box, a button, a character card or a game menu
 * option. It captures each matching window (or loads a fixture image), then uses the image finders
 * or Windows OCR to find the target. With "--server" it polls a request file in a folder while a
 * parent process is alive. It answers each new request id by writing a temporary file and moving
 * it onto the response file, and it exits after enough requests or enough resource growth.
 * Otherwise it runs one recognition from the command-line arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Server mode needs a folder and the parent process id; any other argument list goes to
        // the single-shot call at the end of Main.
        if (args.Length >= 3 && args[0] == "--server")
        {
            var folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(folder);
            using var parent = Process.GetProcessById(int.Parse(args[2]));
            // The host name is read once and passed to every Recognize call this worker makes.
            var hostName = ObneRel.HostIdentity.Read(folder);
            // lastWrite avoids rereading an unchanged request file, and lastId stops a rewritten
            // file that still has the same id from being answered twice.
            string lastId = "";
            DateTime lastWrite = DateTime.MinValue;
            using var self = Process.GetCurrentProcess();
            int completed = 0;
            // The health file starts at zero requests, so a reader sees that a fresh worker is
            // running.
            File.WriteAllText(Path.Combine(folder, "recognition-health.ini"), "[Worker]\nRequests=0\nRecycling=0\n");
            while (!parent.HasExited)
            {
                try
                {
                    var requestPath = Path.Combine(folder, "recognition-request.txt");
                    if (File.Exists(requestPath) && File.GetLastWriteTimeUtc(requestPath) != lastWrite)
                    {
                        // The timestamp is taken before the read, so a rewrite that lands during
                        // the read leaves a newer time and is checked again on the next pass.
                        var requestWrite = File.GetLastWriteTimeUtc(requestPath);
                        // A request is "id|target", with an optional third field that is passed as
                        // the fixture image path.
                        var parts = File.ReadAllText(requestPath).Trim().Split('|');
                        if (parts.Length >= 2 && parts[0] != lastId)
                        {
                            var requestId = parts[0];
                            var temporary = Path.Combine(folder, "recognition-response.tmp");
                            // Only these targets reach Recognize, and diagnostics stay off; any
                            // other target gets a plain Found=0 answer.
                            if (parts[1] is "TaldanexRow" or "JoinGame" or "FriendsSearch" or "FriendsFilter" or "CharacterCard" or "FriendsSearchToggle" or "SinglePlayer" or "Yes")
                                await Recognize(parts[1], temporary, parts.Length > 2 ? parts[2] : null, false, hostName);
                            else
                                File.WriteAllText(temporary, "[Result]\nFound=0\n");
                            // The request id goes after the result so the reader can match the
                            // response to the request it sent.
                            File.AppendAllText(temporary, "RequestId=" + requestId + "\n");
                            bool recycle = false;
                            // Resources are checked on every 32nd request; for example, when
                            // completed is 31, this is request 32 and it gets checked.
                            if ((completed + 1) % 32 == 0)
                            {
                                self.Refresh();
                                long memory = self.PrivateMemorySize64;
                                // The worker recycles after 2048 requests, after private memory
                                // passes 402653184 bytes (384 MiB), or after it holds more than
                                // 2048 handles.
                                recycle = completed + 1 >= 2048 || memory > 402653184L || self.HandleCount > 2048;
                                File.WriteAllText(Path.Combine(folder, "recognition-health.ini"), $"[Worker]\nRequests={completed + 1}\nPrivateBytes={memory}\nHandles={self.HandleCount}\nRecycling={(recycle ? 1 : 0)}\n");
                            }
                            // The response is published before any recycling return, so the last
                            // request still gets its answer.
                            await PublishResponse(temporary, Path.Combine(folder, "recognition-response.ini"));
                            lastId = requestId;
                            lastWrite = requestWrite;
                            completed++;
                            // Returning ends Main and the process, after the health file has
                            // already reported Recycling=1.
                            if (recycle)
                                return;
                        }
                        else if (parts.Length >= 2)
                            lastWrite = requestWrite;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // IO and access errors above are swallowed, so a half-written or locked request is
                // simply retried after this pause.
                await Task.Delay(8);
            }
            return;
        }
        // In single-shot form the arguments are target, output file (default recognition.ini),
        // fixture path and host name; diagnostics stay on.
        await Recognize(args[0], args.Length > 1 ? args[1] : "recognition.ini", args.Length > 2 ? args[2] : null, hostName:args.Length>3?args[3]:"taldanex");
    }
    /// <summary>
    /// A move with overwrite replaces the response in one step. An IOException is retried up to 100
    /// times, 8 ms apart, and the next failure is thrown to the caller.
    /// </summary>
    internal static async Task PublishResponse(string temporary, string output)
    {
        for (int attempt = 0; ; attempt++)
            try { File.Move(temporary, output, true); break; }
            catch (IOException) when (attempt < 100) { await Task.Delay(8); }
    }
    /// <summary>
    /// An output file is written on every path; any exception becomes Found=0, with the exception
    /// message on one line.
    /// </summary>
    internal static async Task Recognize(string target, string output, string fixture, bool diagnostics = true,string hostName="taldanex")
    {
        try
        {
            // -4 asks for per-monitor-v2 DPI awareness, so client sizes and screen points are
            // physical pixels that match CopyFromScreen.
            Native.SetProcessDpiAwarenessContext(-4);
            var candidates = new List<(int X, int Y, long Window)>();
            var windows = new List<nint>();
            // Windows are chosen by target. Friends targets need a steamwebhelper friends window.
            // JoinGame also accepts steamwebhelper windows with a client area up to 700x1400. All
            // other targets use windows of the HWR2 process.
            if (fixture == null)
                Native.EnumWindows(delegate (nint h, nint p)
                {
                    if (!Native.IsWindowVisible(h) || Native.IsIconic(h))
                        return true;
                    Native.GetWindowThreadProcessId(h, out var processId);
                    try
                    {
                        string name = Native.ProcessName(processId);
                        if (target is "TaldanexRow" or "FriendsSearch" or "FriendsSearchToggle"or "FriendsFilter")
                        {
                            if (name.Equals("steamwebhelper", StringComparison.OrdinalIgnoreCase) && Native.IsFriendsWindow(h))
                                windows.Add(h);
                        }
                        else if (target == "JoinGame")
                        {
                            Native.GetClientRect(h, out var size);
                            if (name.Equals("steamwebhelper", StringComparison.OrdinalIgnoreCase) && (size.Right <= 700 && size.Bottom <= 1400 || Native.IsFriendsWindow(h)))
                                windows.Add(h);
                        }
                        else if (name.Equals("HWR2", StringComparison.OrdinalIgnoreCase))
                            windows.Add(h);
                    }
                    catch
                    {
                    }
                    return true;
                }, nint.Zero);
            // With a fixture, one zero handle stands for the image, and the image size replaces
            // the client size below.
            if (fixture != null) { windows.Clear(); windows.Add(nint.Zero); }
            foreach (var window in windows)
            {
                Native.GetClientRect(window, out var size);
                var point = new Native.Point();
                Native.ClientToScreen(window, ref point);
                if (fixture != null)
                {
                    using var image = Image.FromFile(fixture);
                    size.Right = image.Width;
                    size.Bottom = image.Height;
                }
                // Captures smaller than 80x60 or larger than 4096 on either side are skipped.
                if (size.Right < 80 || size.Bottom < 60 || size.Right > 4096 || size.Bottom > 4096)
                    continue;
                using var bitmap = new Bitmap(size.Right, size.Bottom, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    if (fixture != null)
                    {
                        using var image = Image.FromFile(fixture);
                        graphics.DrawImageUnscaled(image, 0, 0);
                    }
                    else
                        graphics.CopyFromScreen(point.X, point.Y, 0, 0, bitmap.Size);
                }
                // The search box is located only for the two targets that use it.
                Rectangle? search = target is "FriendsSearch" or "FriendsFilter" ? RecognitionSupport.SteamSearch.Find(bitmap) : null;
                if (target == "FriendsSearch" && search.HasValue)
                {
                    var r = search.Value;
                    int x = point.X + r.X + r.Width / 2, y = point.Y + r.Y + r.Height / 2;
                    // This hit test keeps a point only if the topmost window there belongs to this
                    // window's root, so covered targets are dropped; fixture runs skip the test.
                    if (fixture != null || Native.GetAncestor(Native.WindowFromPoint(new Native.Point { X = x, Y = y }), Native.GA_ROOT) == window)
                        candidates.Add((x, y, window.ToInt64()));
                    // When FriendsSearch finds no box, it falls through to OCR and looks for the
                    // "search friends" text instead.
                    continue;
                }
                else if (target== "CharacterCard")
                {
                    // Character cards come only from the roster finder and are never read by OCR.
                    foreach (var card in CharacterRoster.Find(bitmap))
                    {
                        int x = point.X + card.X, y = point.Y + card.Y;
                        if (fixture != null || Native.GetAncestor(Native.WindowFromPoint(new Native.Point { X = x, Y = y }), Native.GA_ROOT) == window)
                            candidates.Add((x, y, window.ToInt64()));
                    }
                    continue;
				}
				else 
				{
					bool found=false;
					if (target is "SinglePlayer" or "Yes")
						foreach(var option in Visual.Find(bitmap,target))
						{
							int x = point.X + option.X, y = point.Y + option.Y;
							if (fixture != null || Native.GetAncestor(Native.WindowFromPoint(new Native.Point { X = x, Y = y }), Native.GA_ROOT) == window)
							{
								candidates.Add((x, y, window.ToInt64()));
								found = true;
							}
						}
					// SinglePlayer and Yes stop here whether or not a visual match was added.
					if (found || target is "SinglePlayer" or "Yes")
						continue;
				}
                var engine = SharedRecognition.Engine.Value;
                // Without an OCR engine this window yields no candidates.
                if (engine == null)
                    continue;
                if (target == "FriendsFilter")
                {
                    if (diagnostics) File.WriteAllText(output + ".box", search.ToString());
                    // FriendsFilter clicks the centre of the search box, and only if Matches
                    // confirms the host name against that box.
                    if (search.HasValue && await RecognitionSupport.SteamSearch.Matches(bitmap, search.Value,hostName,engine, diagnostics ? output + ".text" : null))
                    {
                        var r = search.Value;
                        int x = point.X + r.X + r.Width / 2, y = point.Y + r.Y + r.Height / 2;
                        if (fixture != null || Native.GetAncestor(Native.WindowFromPoint(new Native.Point { X = x, Y = y }), Native.GA_ROOT) == window)
                            candidates.Add((x, y, window.ToInt64()));
                    }
                    continue;
                }
                // The capture is enlarged up to 3x but kept within the OCR limit. For a 1200x800
                // capture, the scale is 3 only if MaxImageDimension is at least 3600; otherwise it
                // is that limit divided by 1200.
                double scale = Math.Min(3, Math.Min((double)Windows.Media.Ocr.OcrEngine.MaxImageDimension / bitmap.Width, (double)Windows.Media.Ocr.OcrEngine.MaxImageDimension / bitmap.Height));
                using var ocrBitmap = new Bitmap((int)(bitmap.Width * scale), (int)(bitmap.Height * scale));
                {
                    using var graphics = Graphics.FromImage(ocrBitmap);
                    // Nearest-neighbour scaling with half-pixel offset keeps glyph edges hard
                    // instead of blurring them.
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    graphics.DrawImage(bitmap, 0, 0, ocrBitmap.Width, ocrBitmap.Height);
                }
                var bytes = new byte[ocrBitmap.Width * ocrBitmap.Height * 4];
                var data = ocrBitmap.LockBits(new Rectangle(0, 0, ocrBitmap.Width, ocrBitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // Copying row by row drops the stride padding, leaving tightly packed width*4
                    // bytes in the B,G,R,A order that Bgra8 expects.
                    for (int y = 0; y < ocrBitmap.Height; y++)
                        Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * ocrBitmap.Width * 4, ocrBitmap.Width * 4);
                }
                finally { ocrBitmap.UnlockBits(data); }
                using var writer = new Windows.Storage.Streams.DataWriter();
                writer.WriteBytes(bytes);
                using var software = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(writer.DetachBuffer(), Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, ocrBitmap.Width, ocrBitmap.Height, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
                var result = await engine.RecognizeAsync(software);
                if (fixture != null&&diagnostics)
                    File.WriteAllText(output + ".text", result.Text);
                foreach (var line in result.Lines)
                {
                    string text = Normalize(line.Text);
                    // These are the normalized texts each target expects; TaldanexRow and
                    // FriendsFilter match the host name instead.
                    string[] labels = target switch
                    {
                        "TaldanexRow" => ["taldanex"],
                        "JoinGame" => ["joingame"],
                        "FriendsSearchToggle" => ["friends"],
                        "FriendsSearch" => ["searchfriends"],
                        "SinglePlayer" => ["singleplayer"],
                        "Yes" => ["yes"],
                        _ => []
                    };
                    var words = line.Words.ToList();
					// A line counts as the host when it matches the host name after
					// HostIdentity.Normalize. A last word made only of z, Z, ² or ³ is dropped
					// before a second comparison, so "Name zz" compares as "Name".
					var isTaldanex=ObneRel.HostIdentity.Normalize(line.Text)==ObneRel.HostIdentity.Normalize(hostName);
					if (!isTaldanex&&words.Count>1&&Regex.IsMatch(words[^1].Text,"^[zZ²³]+$"))
						isTaldanex=ObneRel.HostIdentity.Normalize(string.Join(" ",words.Take(words.Count-1).Select(w=>w.Text)))==ObneRel.HostIdentity.Normalize(hostName);
					if(target=="TaldanexRow"&&!isTaldanex) continue;
					else
					{
					if (target == "FriendsFilter")
					{
                        if (diagnostics) File.WriteAllText(output + ".box", search.ToString());
                        if (!isTaldanex || !search.HasValue) continue;
                        var box = search.Value;
                        // The average vertical centre of the words is divided by scale to get
                        // capture pixels, and it must fall inside the search box.
                        double wordY = words.Average(w => (w.BoundingRect.Top + w.BoundingRect.Bottom) / 2) / scale;
                        if (wordY < box.Top || wordY > box.Bottom) continue;
                    }
                    if (target != "TaldanexRow"&&target != "FriendsFilter"&&!labels.Contains(text))
                    {
                        // Native Steam can OCR “Join Game” as an extra small token.
                        if (words.Count != 3 || Normalize(words[0].Text).Length > 3 ||
                            (target != "JoinGame" || Normalize(words[1].Text) != "join" || Normalize(words[2].Text) != "game")&&
                            (target != "FriendsSearch" || Normalize(words[1].Text) != "search" || Normalize(words[2].Text) != "friends"))
                            continue;
                        // Dropping the stray first token keeps it out of the bounding box computed
                        // next.
                        words = words.Skip(1).ToList();
                    }
                    // These bounds are in scaled OCR pixels, not capture pixels.
                    double left = words.Min(w => w.BoundingRect.Left), top = words.Min(w => w.BoundingRect.Top);
					double right=words.Max(w => w.BoundingRect.Right),bottom=words.Max(w => w.BoundingRect.Bottom);
					// A host row counts only when a "Heroes of Hammerwatch II" line (with OCR
					// variants of II) starts below it. That line must begin within 40*scale pixels
					// of the row's bottom and within 60*scale pixels of its left edge.
					if(target=="TaldanexRow"&&!result.Lines.Any(next =>
						Regex.IsMatch(Normalize(next.Text), "^heroesofhammerwatch(ii|2|11|ll)$") &&
						Math.Abs(next.Words.Min(w => w.BoundingRect.Left) - left) < 60 * scale &&
						next.Words.Min(w => w.BoundingRect.Top) >= bottom &&
						next.Words.Min(w => w.BoundingRect.Top) < bottom + 40 * scale))
						continue;
					                    // Never click Yes unless a No answer is also visible.
					if(target=="Yes"&&!result.Lines.Any(l=>Normalize(l.Text)=="no"))
						continue;
					if(target=="SinglePlayer"&&(top<bitmap.Height*scale*.15||top>bitmap.Height*scale*.9))
						continue;
                    // The box centre is divided by scale and offset by the client origin; left
                    // 300, right 420 and scale 2 give x = point.X + 180.
                    int x = point.X + (int)((left + right) / (2 * scale)), y = point.Y + (int)((top + bottom) / (2 * scale));
                    if (target == "FriendsSearchToggle")
                    {
                        // The Friends label must lie 10–55% down the window. The click x is then
                        // fixed at 49/300 of the width in from the right edge; a width of 300
                        // gives point.X + 251.
                        if (top < bitmap.Height * scale * .10 || top > bitmap.Height * scale * .55) continue;
                        x = point.X + size.Right - (int)(49 * size.Right / 300.0);
                    }
                    var actual = Native.GetAncestor(Native.WindowFromPoint(new Native.Point { X = x, Y = y }), Native.GA_ROOT);
                    // JoinGame may hit another Steam window. The reported handle is the window
                    // actually hit, except in fixture runs, which report the placeholder.
                    if (fixture != null || actual == window || target == "JoinGame" && Native.IsSteamWindow(actual))
                        candidates.Add((x, y, fixture == null ? actual.ToInt64() : window.ToInt64()));
					}
                }
            }
            // Candidates within 4 pixels on both axes merge into the first one seen, since several
            // windows or lines can yield the same spot.
            var unique = new List<(int X, int Y, long Window)>();
            foreach (var candidate in candidates)
                if (!unique.Any(p => Math.Abs(p.X - candidate.X) <= 4 && Math.Abs(p.Y - candidate.Y) <= 4))
                    unique.Add(candidate);
            candidates = unique;
            // Zero or several distinct points both give Found=0, so nothing is clicked when the
            // target is ambiguous.
            if (candidates.Count != 1)
                File.WriteAllText(output, "[Result]\nFound=0\nMessage=" + (candidates.Count == 0 ? "Target not visible" : "Ambiguous target") + "\n");
            else
                File.WriteAllText(output, $"[Result]\nFound=1\nX={candidates[0].X}\nY={candidates[0].Y}\nWindow={candidates[0].Window}\n");
        }
        catch (Exception ex)
        {
            // Newlines are replaced so the message stays a single INI value.
            File.WriteAllText(output, "[Result]\nFound=0\nMessage=" + ex.Message.Replace('\n', ' ') + "\n");
        }
    }
    /// <summary>
    /// Lowercases the text and strips everything outside a-z and 0-9, so "Join Game!" becomes
    /// "joingame".
    /// </summary>
    internal static string Normalize(string value) { return Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]", ""); }
}
