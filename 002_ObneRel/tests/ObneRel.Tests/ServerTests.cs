/*
 * Starts the worker in server mode on a temporary folder and a throwaway parent process, then
 * talks to it through files in that folder. A request is one line of id, target and image path
 * split by bars, and each answer is an INI file that carries RequestId. The test checks the
 * startup health file, an answered hit, an answered miss, that a repeated id gets no answer, and
 * that the server exits once its parent is killed.
 */
using System.Diagnostics;
using static ObneRel.Tests.Worker;

namespace ObneRel.Tests;

public class ServerTests
{
    /// <summary>
    /// Polls every 50 ms and fails the test after about a minute of waiting.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 60_000, "the server did not answer");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task ServerPairsEachRequestWithOneAnswerAndEndsWithItsParent()
    {
        var folder = TemporaryFolder();
        string request = Path.Combine(folder, "recognition-request.txt"), response = Path.Combine(folder, "recognition-response.ini");
        File.WriteAllText(Path.Combine(folder, "Hammerwatch-Cycle-Bot.ini"), "[Host]\nNameBase64=" + HostIdentity.Encode("Quest Host") + "\n");
        using var parent = Process.Start("sleep", "300");
        try
        {
            using var server = Start("--server", folder, parent.Id.ToString());
            var health = Path.Combine(folder, "recognition-health.ini");
            await Until(() => File.Exists(health));
            Assert.Equal("0", Read(health)["Requests"]);

            // The host name comes from the folder's INI file.
            File.WriteAllText(request, "7|TaldanexRow|" + Fixture("friends.png"));
            await Until(() => File.Exists(response));
            var answer = Read(response);
            Found(answer, 85, 161, 4);
            Assert.Equal("7", answer["RequestId"]);

            // Each response is deleted before the next request, so Until waits for a new file
            // rather than seeing the old one.
            File.Delete(response);
            File.WriteAllText(request, "8|NoSuchTarget|" + Fixture("friends.png"));
            await Until(() => File.Exists(response));
            Assert.Equal(new Dictionary<string, string> { ["Found"] = "0", ["RequestId"] = "8" }, Read(response));

            File.Delete(response);
            File.WriteAllText(request, "8|JoinGame|" + Fixture("friends.png"));
            await Task.Delay(1500);
            Assert.False(File.Exists(response), "a repeated id was answered twice");

            parent.Kill();
            parent.WaitForExit();
            Assert.True(server.WaitForExit(10_000), "the server outlived its parent");
        }
        finally
        {
            if (!parent.HasExited) parent.Kill();
        }
    }
}
