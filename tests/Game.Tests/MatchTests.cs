/*
 * Plays whole matches end to end. A paid TestBackend bills the RC purchases, and two game client
 * processes, driven through stdin, sign up as alice and bob, buy RC and press Play so the services
 * start a room. Tests wait for each player's turn before sending drags or clicks, then check each
 * screen's lines, the room's log file and the balances the services report. PlayToGameOver plays
 * Red to a 3-0 win; the rematch tests then ask for a rematch, with or without a bet limit, and
 * check that it is declined or moves both players to a new room.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>A match as two players play it: two clients, the web services and the room they start.</summary>
public class MatchTests
{
    /// <summary>
    /// Blue's shot is Red's mirrored in y. BlueNudge is a short drag at x 1.3, off the centre line,
    /// that moves a side puck without scoring.
    /// </summary>
    const string RedShot = "drag 0 -1.5 0 -4.5", BlueShot = "drag 0 1.5 0 4.5", BlueNudge = "drag 1.3 2.8 1.3 2.4";

    /// <summary>
    /// PressPlay makes alice id 1 and bob id 2.
    /// </summary>
    static int Rc(TestBackend backend, int id) => (int)backend.Call($"/players/{id}/rc")["rc"];

    static JsonNode User(TestBackend backend, string name)
    {
        string token = (string)backend.Call("/auth/login", $"{{\"username\":\"{name}\",\"password\":\"password1\"}}")["token"];
        return backend.Call("/auth/user", token: token)["user"];
    }

    static string Line(GameProcess p, string filter) => string.Join("\n", p.Screen(filter));

    /// <summary>
    /// Splits on colons and spaces and takes the last token that starts with a digit, so a line
    /// ending in ':40012' gives 40012 even when earlier tokens hold digits.
    /// </summary>
    static int PortOf(string line) => int.Parse(line.Split(':', ' ').Last(s => s.Length > 0 && char.IsDigit(s[0])));

    static void Shoot(GameProcess mover, GameProcess other, string drag)
    {
        // Both screens must show the mover's turn before the drag is sent, so the drag lands in
        // that player's turn.
        GameProcess.Turn(mover, other);
        mover.Send(drag);
    }

    /// <summary>Red scores three straight shots while Blue nudges a side puck; the game-over canvas shows on both (by default once its intro is over).</summary>
    static int PlayToGameOver(GameProcess alice, GameProcess bob, string shown = "Returning to menu in 1")
    {
        int port = GameProcess.PressPlay(alice, bob).Port;
        // Blue moves only after the first two goals: the third ends the game, so no Blue turn
        // follows it.
        for (int goal = 1; goal <= 3; goal++)
        {
            Shoot(alice, bob, RedShot);
            if (goal < 3) Shoot(bob, alice, BlueNudge);
        }
        alice.Until(shown);
        bob.Until(shown);
        return port;
    }

    /// <summary>The loser sets a personal bet limit in coins, then asks for a rematch.</summary>
    static void AskWithBetLimit(GameProcess loser, int limitCoins)
    {
        loser.Send("click btnBetLimit", $"slide betLimitSlider {limitCoins}", "click btnBetLimitAdjustAccept", "click btnRematch");
        loser.Until("Waiting for opponent to accept");
    }

    /// <summary>Both see the rematch declined and the countdown back, and neither balance changed.</summary>
    static void DeclinedOnBothAndNothingCharged(TestBackend backend, GameProcess alice, GameProcess bob)
    {
        foreach (var p in new[] { bob, alice })
        {
            p.Until("Rematch declined.");
            p.Until("Returning to menu in");
        }
        // These are the balances the first game leaves, as the game-over test checks, so a
        // declined rematch has charged nothing.
        Assert.Equal((116, 80), (Rc(backend, 1), Rc(backend, 2)));
    }

    [Fact]
    public void GoalScoresResetsTheBallAndPucksAndGivesTheTurnToTheConceder()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = GameProcess.PressPlay(alice, bob).Port;
        Shoot(alice, bob, RedShot);
        GameProcess.Turn(bob, alice);
        string log = backend.RoomLog(port);
        Assert.Contains("GOAL! Red", log);
        Assert.Contains("Goal for Red: 1-0", log);
        // Carriage returns are dropped so the two consecutive log lines match whatever line ending
        // the room writes.
        Assert.Contains("Puck goal\n[Log] BluePuck0", log.Replace("\r", ""));
        Assert.Contains("Resetting puck", log);
        // Blue's own straight shot scores only from the ball and its puck put back on their spots.
        bob.Send(BlueShot);
        GameProcess.Turn(alice, bob);
        Assert.Contains("Goal for Blue: 1-1", backend.RoomLog(port));
    }

    [Fact]
    public void UnplayedTurnPassesWhenItsTimerRunsOutAndTheTimerShowsOnBoth()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = GameProcess.PressPlay(alice, bob).Port;
        // Both waits are sent before either reply is read, so the two clients wait at the same
        // time for a timer to show :10.
        foreach (var p in new[] { alice, bob })
            p.Send("until :10 30");
        foreach (var p in new[] { alice, bob })
        {
            Assert.Contains("found", p.WaitFor("until: "));
            // The regex accepts :8 to :11 for Red when the screen is read, and Blue's timer is
            // blank.
            Assert.Matches("redTurnTimer: text \":([89]|1[01])\"", Line(p, "TurnTimer:"));
            Assert.Contains("blueTurnTimer: text \"\"", Line(p, "TurnTimer:"));
        }
        // Red makes no move. Within 20 s the turn passes to Blue, whose timer restarts and reads
        // :10 to :15.
        bob.Until("Your Turn", 20);
        alice.Until("Opponent's Turn");
        Assert.Contains("Turn timer ran out for Red", backend.RoomLog(port));
        foreach (var p in new[] { alice, bob })
        {
            Assert.Matches("blueTurnTimer: text \":1[0-5]\"", Line(p, "TurnTimer:"));
            Assert.Contains("redTurnTimer: text \"\"", Line(p, "TurnTimer:"));
        }
    }

    [Fact]
    public void ThirdGoalEndsTheGamePaysTheWinnerAndShowsGameOverOnBoth()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        int port = PlayToGameOver(alice, bob);
        string log = backend.RoomLog(port);
        Assert.Contains("Goal for Red: 3-0", log);
        Assert.Contains("Game over, Red wins 3-0 (user 1)", log);
        Assert.Equal((116, 100), ((int)User(backend, "alice")["rc"], (int)User(backend, "alice")["cc"]));
        Assert.Equal((80, 100), ((int)User(backend, "bob")["rc"], (int)User(backend, "bob")["cc"]));
        // Each client shows itself as p1 and the opponent as p2. Only the winner's reward is +9.0
        // RC, and both show the 9.0 RC bet and +100 CC.
        foreach (var (p, me, other, prize) in new[] { (alice, "alice", "bob", "+9.0 RC"), (bob, "bob", "alice", "+0.0 RC") })
        {
            string over = Line(p, "GameOverCanvas");
            Assert.Contains("GameOverCanvas: alpha 1", over);
            Assert.Contains($"p1_name: text \"{me}\"", over);
            Assert.Contains($"p2_name: text \"{other}\"", over);
            Assert.Contains("p1_l10: text \"L10  0-0\"", over);
            Assert.Contains("p2_l10: text \"L10  0-0\"", over);
            Assert.Contains($"txtRewardRC: text \"{prize}\"", over);
            Assert.Contains("txtRewardCC: text \"+100 CC\"", over);
            Assert.Contains("txtBetRC: text \"9.0 RC\"", over);
        }
        Assert.Contains("3 FINAL 0", Line(alice, "txtMiddle"));
        Assert.Contains("0 FINAL 3", Line(bob, "txtMiddle"));
        foreach (var (p, rc) in new[] { (alice, "29.0 RC"), (bob, "20.0 RC") })
        {
            // After the countdown both are back on the menu, whose balance texts show 29.0 and
            // 20.0 RC and 100 CC.
            p.Until("Buy RC", 30);
            p.Until(rc, 10);
            Assert.Contains($"rcText: text \"{rc}\"", Line(p, "rcText"));
            Assert.Contains("ccText: text \"100 CC\"", Line(p, "ccText"));
        }
    }

    [Fact]
    public void LosersRematchOpensTheWinnersBetPanelAndAcceptMovesBothToANewRoomWithTheBetCharged()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        // Waiting only for the L10 line returns as soon as the game-over canvas shows, so the
        // rematch click comes while its intro still runs.
        int port = PlayToGameOver(alice, bob, "L10  0-0");
        bob.Send("click btnRematch");   // during the game-over intro: no countdown follows it
        bob.Until("Waiting for opponent to accept");
        alice.Until("10.0");
        // The winner's bet panel opens at 40 on an 8 to 80 slider. For the next 2 s neither client
        // shows a countdown.
        Assert.Contains("betSlider: slider 40 [8..80]", Line(alice, "betSlider"));
        foreach (var p in new[] { alice, bob })
        {
            p.Send("wait 2");
            Assert.Contains("countdownTxt: text \"\"", Line(p, "countdownTxt"));
        }
        Assert.EndsWith("btnConfirmBet: button", Line(alice, "btnConfirmBet:"));
        alice.Send("click btnConfirmBet");
        // Confirming moves both clients to the same new room, on a port other than the first one.
        int newPort = PortOf(alice.WaitFor("Connecting to room"));
        Assert.NotEqual(port, newPort);
        Assert.Equal(newPort, PortOf(bob.WaitFor("Connecting to room")));
        alice.Until("Your Turn");
        bob.Until("Opponent's Turn");
        // Each balance falls by 40, the slider's value: 116 to 76 and 80 to 40.
        Assert.Equal((76, 40), (Rc(backend, 1), Rc(backend, 2)));
        Assert.Contains("txtRcPrize: text \"18.0 RC\"", Line(bob, "GameCanvas/txtRcPrize"));
        Assert.Contains("--match 2", backend.RoomLog(newPort));
        Assert.Contains("Match started", backend.RoomLog(newPort));
        Assert.Contains("Rematch was confirmed", backend.RoomLog(port));
    }

    [Fact]
    public void PersonalBetLimitCapsTheWinnersSliderAndRefusalRestartsTheCountdown()
    {
        using var backend = new TestBackend(paid: true);
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        PlayToGameOver(alice, bob);
        AskWithBetLimit(bob, 10);
        // Bob sees his 10-coin limit as Max Bet : 2.2 RC, with no countdown running. On Alice's
        // panel the limit caps the slider at 10, opening at its lower bound of 5.
        Assert.Contains("txtBetLimitWarning: text \"Max Bet : 2.2 RC\"", Line(bob, "txtBetLimitWarning:"));
        Assert.Contains("countdownTxt: text \"\"", Line(bob, "countdownTxt"));
        alice.Until("1.1");
        Assert.Contains("betSlider: slider 5 [5..10]", Line(alice, "betSlider"));
        alice.Send("click btnCancelBet");
        DeclinedOnBothAndNothingCharged(backend, alice, bob);
    }

    [Fact]
    public void RematchTheServicesRefuseIsDeclinedOnBothAndAStakeLimitUnderFiveHolds()
    {
        // The first match's room still holds the only allowed room port, so the services cannot
        // start a rematch room and refuse the rematch.
        int roomPort = TestPorts.Free();
        using var backend = new TestBackend(true, "--port-min", $"{roomPort}", "--port-max", $"{roomPort}");   // the one room port stays taken
        using var alice = GameProcess.Client(backend);
        using var bob = GameProcess.Client(backend);
        PlayToGameOver(alice, bob);
        AskWithBetLimit(bob, 3);
        alice.Until("0.3");
        // A limit of 3 also pulls the slider's lower bound down to 3, under the 5 that the 10-coin
        // limit test opens at.
        Assert.Contains("betSlider: slider 3 [3..3]", Line(alice, "betSlider"));
        alice.Send("click btnConfirmBet");
        DeclinedOnBothAndNothingCharged(backend, alice, bob);
    }
}
