/*
 * Tests the web services' room lifecycle with separate processes. GameProcess clients register and
 * press Play against one TestBackend, which runs a server process for each match. The tests then
 * check the client screens and output, the backend's room logs, its HTTP replies and, through
 * State, its private dictionaries. SignUp creates funded accounts directly over HTTP for players
 * that never run a client.
 */
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

public class RoomTests
{
    /// <summary>Signs up through the web services and buys 20.0 RC; answers the token.</summary>
    static string SignUp(TestBackend backend, string name)
    {
        // The name goes into the JSON unescaped, so it must contain no quotes or backslashes.
        string token = (string)backend.Call("/auth/register", $"{{\"username\":\"{name}\",\"email\":\"{name}@example.com\",\"password\":\"password1\"}}")["token"];
        Assert.True((bool)backend.Call("/auth/purchase-rc", "{\"pack\":\"usd_20\"}", token)["ok"]);
        return token;
    }

    /// <summary>The web services' own record of a room or a match (internal state, read by reflection).</summary>
    static object State(TestBackend backend, string service, string table, int key, string field)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // The service is resolved from the backend's container by type name in the Backend
        // namespace; table names an instance field holding a dictionary keyed by int, such as a
        // match id or a port.
        object owner = backend.App.Services.GetService(typeof(Backend.BackendApp).Assembly.GetType("Backend." + service));
        object row = ((IDictionary)owner.GetType().GetField(table, all).GetValue(owner))[key];
        return row.GetType().GetField(field, all).GetValue(row);
    }

    [Fact]
    public void TwoPlayersPressPlayAndMeetInOneRoomOnOppositeTeams()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        // PressPlay also reports the match's port, used below for the room log.
        int port = GameProcess.PressPlay(alice, bob).Port;
        foreach (var p in new[] { alice, bob })
        {
            p.Until("VS", 10);
            string vs = string.Join("\n", p.Screen("matchmadeUI"));
            Assert.Contains("_name: text \"alice\"", vs);
            Assert.Contains("_name: text \"bob\"", vs);
            Assert.Contains("txtRcPrize: text \"9.0 RC\"", vs);
            // Exactly two "L10  0 -0" lines appear, one for each player, since neither has played
            // before.
            Assert.Equal(2, vs.Split("_l10: text \"L10  0 -0\"").Length - 1);
        }
        GameProcess.Turn(alice, bob);
        string log = backend.RoomLog(port);
        Assert.Contains("Team Red joined", log);
        Assert.Contains("Team Blue joined", log);
        // Ids 1 and 2 are the two accounts this new backend created; each reads 80 rc after the
        // first turn.
        for (int id = 1; id <= 2; id++)
            Assert.Equal(80, (int)backend.Call($"/players/{id}/rc")["rc"]);
    }

    [Fact]
    public void PlayerWhoCancelsLeavesTheQueueAndIsNotMatched()
    {
        using var backend = new TestBackend(paid: true);
        using var carol = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        carol.Register("carol");
        bob.Register("bob");
        // Carol cancels 1.5 s after queueing. The "mark" line is echoed as "> mark", which WaitFor
        // uses to know that the whole script has run.
        carol.Send("click btnGameModes", "click btnPlay", "wait 1.5", "click btnCancelMatchmaking", "wait 0.5", "mark");
        carol.WaitFor("> mark");
        bob.Send("click btnGameModes", "click btnPlay", "wait 3", "mark");
        bob.WaitFor("> mark");
        // Alone in the queue for 3 s, bob is matched with nobody, so neither output mentions a
        // port.
        Assert.DoesNotContain("found on port", bob.Output + carol.Output);
        // A third player queued over HTTP gets a match listing bob and not carol, which shows
        // carol's cancel removed her from the queue; bob's client then reaches VS.
        string match = backend.Call("/queue", "{}", SignUp(backend, "dave")).ToJsonString();
        Assert.Contains("\"bob\"", match);
        Assert.DoesNotContain("carol", match);
        bob.Until("VS", 10);
    }

    [Fact]
    public void EmotesShowOnBothClientsAtTheSendersSide()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        GameProcess.PressPlay(alice, bob);
        GameProcess.Turn(alice, bob);
        // Bob is the Blue player here, so his text emote and emoji2 must appear under
        // EmoteSpawnBlue on both clients and never under the Red side.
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
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = GameProcess.PressPlay(alice, bob).Port;
        GameProcess.Turn(alice, bob);
        ((Process)State(backend, "Rooms", "byPort", port, "Proc")).Kill(true);
        // Times the reconnection from the moment the server process tree is killed.
        var clock = Stopwatch.StartNew();
        alice.WaitFor("Client disconnected");
        alice.WaitFor("Reconnect: attempting StartClient");
        // While reconnecting, the reconnect overlay is fully visible.
        Assert.Contains("NetManager/reconnectCanvasGroup: alpha 1", alice.Screen("reconnectCanvasGroup"));
        alice.WaitFor($"/reopen success on port {port}", 20);
        // The reopen succeeds between 15 and 20 s after the kill.
        Assert.InRange(clock.Elapsed.TotalSeconds, 15, 20);
        alice.WaitFor("Client connected", 40);
        Assert.Contains("NetManager/reconnectCanvasGroup: alpha 0", alice.Screen("reconnectCanvasGroup"));
        // The room log shows two server launches on the same port: the original and the reopened
        // one.
        Assert.Equal(2, backend.RoomLog(port).Split("--server --port").Length - 1);
    }

    [Fact]
    public void DedicatedServerStartedByHandWaitsForItsTwoPlayers()
    {
        using var backend = new TestBackend(true, "--game", "true");
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        var (match, port) = GameProcess.PressPlay(alice, bob);
        // The test starts the server process itself, giving it the port and match that PressPlay
        // reported plus the backend URL and a secret.
        using var server = new GameProcess("--server", "--port", port.ToString(), "--match", match.ToString(),
            "--api", backend.Url, "--secret", "test-secret");
        server.WaitFor($"Dedicated server for match {match} listening on port {port}");
        // The server reports zero connections and waits, and starts the match only after both
        // teams have joined.
        server.WaitFor("Active player connections: 0");
        server.WaitFor("Match started");
        Assert.Contains("Team Red joined", server.Output);
        Assert.Contains("Team Blue joined", server.Output);
        GameProcess.Turn(alice, bob);
    }

    [Fact]
    public void ServerLeftWithoutPlayersReportsItsRoomClosedAndExits()
    {
        using var backend = new TestBackend(paid: true);
        backend.Call("/queue", "{}", SignUp(backend, "alice"));
        // The second queue call pairs bob with alice and answers with the room prepared for Red,
        // including its port and match id.
        var room = backend.Call("/queue", "{}", SignUp(backend, "bob"))["for_red"];
        int port = (int)room["Port"], match = (int)room["match_id"];
        Assert.Equal("created", State(backend, "BackendState", "matches", match, "Status"));
        // With no client joining, the room's process exits on its own within 80 s and its match is
        // marked closed.
        Assert.True(((Process)State(backend, "Rooms", "byPort", port, "Proc")).WaitForExit(80_000));
        Assert.Contains("No players joined, exiting", backend.RoomLog(port));
        Assert.Equal("closed", State(backend, "BackendState", "matches", match, "Status"));
    }
}
