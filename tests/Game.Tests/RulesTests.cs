/*
 * Unit tests for coin formatting, pack IDs, matchmaking response checks, team and opponent
 * resolution, and internal API request building. The matchmaking tests build responses through the
 * P and Match helpers, then vary one field at a time to find which case each check turns on. The
 * last test starts a local HTTP listener that records each request as one line of text. It sends
 * three built requests in turn and compares the recorded lines with the expected ones.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Each row pairs a coin count with its expected float value and its one-decimal string.
    /// </summary>
    [Theory]
    [InlineData(0, 0f, "0.0")]
    [InlineData(5, 1.1f, "1.1")]
    [InlineData(23, 5.3f, "5.3")]
    [InlineData(400, 100f, "100.0")]
    public void CoinHelperFormatsQuartersAndBack(int coins, float rc, string text)
    {
        Assert.Equal(rc, CoinHelper.Format(coins));
        Assert.Equal(text, CoinHelper.FormatString(coins));
        // Converting the formatted value back must return the starting coin count.
        Assert.Equal(coins, CoinHelper.RcToCoins(CoinHelper.Format(coins)));
    }

    [Fact]
    public void RcPackAcceptsOnlyTheThreePacks()
    {
        Assert.True(RcPack.IsValid("usd_5") && RcPack.IsValid("usd_20") && RcPack.IsValid("usd_50"));
        Assert.False(RcPack.IsValid("usd_10"));
        // Pack IDs are matched case-sensitively, so the uppercase form is rejected.
        Assert.False(RcPack.IsValid("USD_5"));
        Assert.False(RcPack.IsValid(null));
    }

    static MatchmadePlayer P(int id, string name) => new MatchmadePlayer { UserId = id, Name = name };

    /// <summary>
    /// Both teams share port 7780 and match id 9 unless the caller overrides them, and the root
    /// your_team is left unset.
    /// </summary>
    static MatchmadeResponse Match(MatchmadePlayer[] red, MatchmadePlayer[] blue, int port = 7780, int blueMatchId = 9) => new MatchmadeResponse
    {
        ok = true,
        for_red = new MatchmadeTeamPayload { Players = red, Port = port, match_id = 9, your_team = "red" },
        for_blue = new MatchmadeTeamPayload { Players = blue, Port = port, match_id = blueMatchId, your_team = "blue" },
    };

    [Fact]
    public void MatchIsReadyOnlyWithBothRostersOnOneRoom()
    {
        var a = P(1, "a");
        var b = P(2, "b");
        // Listing the same two players in both rosters still counts as ready.
        Assert.True(MatchmadeResponse.IsMatchReady(Match(new[] { a, b }, new[] { a, b })));
        Assert.True(MatchmadeResponse.IsMatchReady(Match(new[] { a }, new[] { b })));
        // One player in both rosters is not ready, nor are port 0, match ids that differ between
        // teams, or a response with no team payloads.
        Assert.False(MatchmadeResponse.IsMatchReady(Match(new[] { a }, new[] { a })));
        Assert.False(MatchmadeResponse.IsMatchReady(Match(new[] { a }, new[] { b }, port: 0)));
        Assert.False(MatchmadeResponse.IsMatchReady(Match(new[] { a }, new[] { b }, blueMatchId: 10)));
        Assert.False(MatchmadeResponse.IsMatchReady(new MatchmadeResponse { ok = true }));
    }

    [Fact]
    public void TeamPayloadIsChosenByRootTeamThenMembershipThenSeat()
    {
        var a = P(1, "a");
        var b = P(2, "b");
        var split = Match(new[] { a }, new[] { b });
        Assert.Same(split.for_blue, MatchmadeResponse.SelectTeamPayload(split, 2));
        // Once set, the root team wins over roster membership, even with different casing and a
        // trailing space.
        split.your_team = "Red ";
        Assert.Same(split.for_red, MatchmadeResponse.SelectTeamPayload(split, 2));

        // Both players sit in both rosters, so membership cannot decide and the player's seat
        // picks the team: user 1 gets red and user 2 gets blue.
        var duplicate = Match(new[] { a, b }, new[] { a, b });
        Assert.Same(duplicate.for_red, MatchmadeResponse.SelectTeamPayload(duplicate, 1));
        Assert.Same(duplicate.for_blue, MatchmadeResponse.SelectTeamPayload(duplicate, 2));

        var reordered = Match(new[] { a, b }, new[] { b, a });
        // Here the explicit Blue team argument picks the payload.
        Assert.Same(reordered.for_blue, MatchmadeResponse.SelectTeamPayload(reordered, 1, Team.Blue));
    }

    [Fact]
    public void MeAndOpponentComeFromTheBranchOrTheOtherTeam()
    {
        var a = P(1, "a");
        var b = P(2, "b");
        var duplicate = Match(new[] { a, b }, new[] { a, b });
        // Inside the given branch, the opponent is the other player in the same roster.
        Assert.True(MatchmadeResponse.TryResolveMyAndOpponent(duplicate, duplicate.for_blue, 2, out var me, out var opp));
        Assert.Equal(("b", "a"), (me.Name, opp.Name));

        var split = Match(new[] { a }, new[] { b });
        // With one player per team, the opponent comes from the other team's roster.
        Assert.True(MatchmadeResponse.TryResolveMyAndOpponent(split, split.for_red, 1, out me, out opp));
        Assert.Equal(("a", "b"), (me.Name, opp.Name));
        // An unknown user id 3 and a user id of 0 both fail.
        Assert.False(MatchmadeResponse.TryResolveMyAndOpponent(split, split.for_red, 3, out _, out _));
        Assert.False(MatchmadeResponse.TryResolveMyAndOpponent(split, split.for_red, 0, out _, out _));
    }

    [Fact]
    public async Task InternalApiRequestsCarryUrlMethodSecretAndBody()
    {
        var seen = new List<string>();
        string baseUrl = $"http://127.0.0.1:{TestPorts.Free()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The server loop runs in the background. The lock guards the list shared with the test
        // thread.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                string body = await new System.IO.StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                lock (seen)
                    seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {ctx.Request.Headers["X-Dedicated-Server-Secret"]} {ctx.Request.ContentType} {body}");
                ctx.Response.StatusCode = 200;
                ctx.Response.Close();
            }
        });

        foreach (var req in new[]
                 {
                     DedicatedMatschInternalApi.BuildRequest(baseUrl, 7, "s", "{\"status\":\"started\"}"),
                     DedicatedMatschInternalApi.BuildWinnerRequest(baseUrl, 7, "s", "{\"winner_id\":2}"),
                     DedicatedMatschInternalApi.BuildRematchRequest(baseUrl, "s", "{\"entry_fee\":8}"),
                 })
        {
            // The requests run one at a time, polled every 10 ms, so the recorded lines keep the
            // send order.
            req.SendWebRequest();
            while (!req.isDone)
                await Task.Delay(10);
            Assert.Equal(UnityWebRequest.Result.Success, req.result);
        }

        // Each line holds the method, path, secret header, content type and body.
        Assert.Equal(new[]
        {
            "PATCH /internal/match/7 s application/json {\"status\":\"started\"}",
            "PATCH /internal/match/7/winner s application/json {\"winner_id\":2}",
            "POST /internal/rematch s application/json {\"entry_fee\":8}",
        }, seen);
    }
}
