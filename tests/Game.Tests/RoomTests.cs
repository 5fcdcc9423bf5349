using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

public class RoomTests
{
    static readonly HttpClient Http = new HttpClient();

    static JsonNode Call(TestBackend backend, string path, string json = null, string token = null)
    {
        var req = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, backend.Url + path);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return JsonNode.Parse(Http.Send(req).Content.ReadAsStringAsync().Result);
    }

    static string SignUp(TestBackend backend, string name) =>
        (string)Call(backend, "/auth/register", $"{{\"username\":\"{name}\",\"email\":\"{name}@example.com\",\"password\":\"password1\"}}")["token"];

    /// <summary>The web services' own record of a room or a match (internal state, read by reflection).</summary>
    static object State(TestBackend backend, string service, string table, int key, string field)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        object owner = backend.App.Services.GetService(typeof(Backend.BackendApp).Assembly.GetType("Backend." + service));
        object row = ((IDictionary)owner.GetType().GetField(table, all).GetValue(owner))[key];
        return row.GetType().GetField(field, all).GetValue(row);
    }

    static void Register(GameProcess p, string name)
    {
        p.Register(name);
        p.Until("25.0 RC");
    }

    /// <summary>Both register; Alice presses Play first (Red), then Bob. Answers the match and the room's port.</summary>
    static (int Match, int Port) PressPlay(GameProcess alice, GameProcess bob)
    {
        Register(alice, "alice");
        Register(bob, "bob");
        alice.Send("click btnGameModes", "click btnPlay", "wait 1.5", "mark");
        alice.WaitFor("> mark");
        bob.Send("click btnGameModes", "click btnPlay");
        string[] found = alice.WaitFor("found on port").Split(' ');
        Assert.Equal("Red", found[^1]);
        Assert.Equal(string.Join(' ', found[..^1]) + " Blue", bob.WaitFor("found on port"));
        return (int.Parse(found[2]), int.Parse(found[6]));
    }

    static void Started(GameProcess red, GameProcess blue)
    {
        red.Until("Your Turn");
        blue.Until("Opponent's Turn");
    }

    [Fact]
    public void TwoPlayersPressPlayAndMeetInOneRoomOnOppositeTeams()
    {
        using var backend = new TestBackend();
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = PressPlay(alice, bob).Port;
        foreach (var p in new[] { alice, bob })
        {
            p.Until("VS", 10);
            string vs = string.Join("\n", p.Screen("matchmadeUI"));
            Assert.Contains("_name: text \"alice\"", vs);
            Assert.Contains("_name: text \"bob\"", vs);
            Assert.Contains("txtRcPrize: text \"9.0 RC\"", vs);
            Assert.Equal(2, vs.Split("_l10: text \"L10  0 -0\"").Length - 1);
        }
        Started(alice, bob);
        string log = backend.RoomLog(port);
        Assert.Contains("Team Red joined", log);
        Assert.Contains("Team Blue joined", log);
        for (int id = 1; id <= 2; id++)
            Assert.Equal(80, (int)Call(backend, $"/players/{id}/rc")["rc"]);
    }

    [Fact]
    public void PlayerWhoCancelsLeavesTheQueueAndIsNotMatched()
    {
        using var backend = new TestBackend();
        using var carol = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        Register(carol, "carol");
        Register(bob, "bob");
        carol.Send("click btnGameModes", "click btnPlay", "wait 1.5", "click btnCancelMatchmaking", "wait 0.5", "mark");
        carol.WaitFor("> mark");
        bob.Send("click btnGameModes", "click btnPlay", "wait 3", "mark");
        bob.WaitFor("> mark");
        Assert.DoesNotContain("found on port", bob.Output + carol.Output);
        string match = Call(backend, "/queue", "{}", SignUp(backend, "dave")).ToJsonString();
        Assert.Contains("\"bob\"", match);
        Assert.DoesNotContain("carol", match);
        bob.Until("VS", 10);
    }

    [Fact]
    public void EmotesShowOnBothClientsAtTheSendersSide()
    {
        using var backend = new TestBackend();
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        PressPlay(alice, bob);
        Started(alice, bob);
        bob.Send("click btnEmote", "click emote Nice shot!", "wait 0.5", "click btnEmote", "click emoji2", "wait 0.3");
        foreach (var p in new[] { bob, alice })
        {
            string[] shown = p.Screen("EmoteSpawn");
            Assert.Contains(shown, l => l.StartsWith("GameCanvas/EmoteSpawnBlue/") && l.EndsWith("text \"Nice shot!\""));
            Assert.Contains(shown, l => l.StartsWith("GameCanvas/EmoteSpawnBlue/emoji2"));
            Assert.DoesNotContain(shown, l => l.Contains("EmoteSpawnRed"));
        }
    }

    [Fact]
    public void ClientWhoseServerDiesReopensTheRoomAndReconnects()
    {
        using var backend = new TestBackend();
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = PressPlay(alice, bob).Port;
        Started(alice, bob);
        ((Process)State(backend, "Rooms", "byPort", port, "Proc")).Kill(true);
        var clock = Stopwatch.StartNew();
        alice.WaitFor("Client disconnected");
        alice.WaitFor("Reconnect: attempting StartClient");
        Assert.Contains("NetManager/reconnectCanvasGroup: alpha 1", alice.Screen("reconnectCanvasGroup"));
        alice.WaitFor($"/reopen success on port {port}", 20);
        Assert.InRange(clock.Elapsed.TotalSeconds, 15, 20);
        alice.WaitFor("Client connected", 40);
        Assert.Contains("NetManager/reconnectCanvasGroup: alpha 0", alice.Screen("reconnectCanvasGroup"));
        Assert.Equal(2, backend.RoomLog(port).Split("--server --port").Length - 1);
    }

    [Fact]
    public void DedicatedServerStartedByHandWaitsForItsTwoPlayers()
    {
        using var backend = new TestBackend(100, null, "--game", "true");
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        var (match, port) = PressPlay(alice, bob);
        using var server = new GameProcess("--server", "--port", port.ToString(), "--match", match.ToString(),
            "--api", backend.Url, "--secret", "test-secret");
        server.WaitFor($"Dedicated server for match {match} listening on port {port}");
        server.WaitFor("Active player connections: 0");
        server.WaitFor("Match started");
        Assert.Contains("Team Red joined", server.Output);
        Assert.Contains("Team Blue joined", server.Output);
        Started(alice, bob);
    }

    [Fact]
    public void ServerLeftWithoutPlayersReportsItsRoomClosedAndExits()
    {
        using var backend = new TestBackend();
        Call(backend, "/queue", "{}", SignUp(backend, "alice"));
        var room = Call(backend, "/queue", "{}", SignUp(backend, "bob"))["for_red"];
        int port = (int)room["Port"], match = (int)room["match_id"];
        Assert.Equal("created", State(backend, "BackendState", "matches", match, "Status"));
        Assert.True(((Process)State(backend, "Rooms", "byPort", port, "Proc")).WaitForExit(80_000));
        Assert.Contains("No players joined, exiting", backend.RoomLog(port));
        Assert.Equal("closed", State(backend, "BackendState", "matches", match, "Status"));
    }
}
