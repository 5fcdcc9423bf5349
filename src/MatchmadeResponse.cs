/*
 * Holds the matchmaking reply, with one payload per team, and the static rules that read it.
 * IsMatchReady accepts both teams listing at least two players, or rosters with different first
 * players that, unless both are single, share no user. Either way both teams must have one shared
 * match id and a positive port. SelectTeamPayload picks the local user's payload from the root
 * your_team, then by team membership, then by seat order or a caller hint. TryResolveMyAndOpponent
 * then finds the local and opposing players from that payload and its counterpart.
 */
using System;
using UnityEngine;

[Serializable]
public class MatchmadePlayer
{
    public string Name;
    public long LastSeen;
    public int l10_wins;
    public int l10_losses;
    public int UserId;
    public float rc;
}

[Serializable]
public class MatchmadeTeamPayload
{
    public MatchmadePlayer[] Players;
    public string GameName;
    public int Port;
    public long InitTime;
    public bool instance_started;
    public int match_id;
    public int entry_fee;
    public int rc_prize;
    /// <summary>
    /// SelectTeamPayload reads only the root your_team, never this one.
    /// </summary>
    public string your_team;
}

[Serializable]
public class MatchmadeResponse
{
    public bool ok;
    public int entry_fee;
    public int rc_prize;
    public MatchmadeTeamPayload for_red;
    public MatchmadeTeamPayload for_blue;
    public string your_team;

    /// <summary>
    /// A payload counts only when it is present and has a port above zero.
    /// </summary>
    public static bool TeamPayloadHasPort(MatchmadeTeamPayload p) => p != null && p.Port > 0;

    /// <summary>True when both teams list at least two players for the same match and port.</summary>
    public static bool IsMatchReadyDuplicateRosters(MatchmadeResponse e)
    {
        if (e == null || !e.ok)
            return false;
        if (!TeamPayloadHasPort(e.for_red) || !TeamPayloadHasPort(e.for_blue))
            return false;
        if (e.for_red.Players == null || e.for_blue.Players == null)
            return false;
        // Both teams must name the same match and port, for example match 12 on port 7777 for
        // each.
        if (e.for_red.match_id != e.for_blue.match_id || e.for_red.Port != e.for_blue.Port)
            return false;
        // Only the counts are checked and the contents are not compared, so identical two-player
        // lists on both sides pass.
        return e.for_red.Players.Length >= 2 && e.for_blue.Players.Length >= 2;
    }

    /// <summary>
    /// True when red/blue lists are different users but share match_id + port.
    /// Requires the first players to differ and, beyond single seats, a disjoint roster.
    /// </summary>
    public static bool IsMatchReadySplitRosters(MatchmadeResponse e)
    {
        if (e == null || !e.ok)
            return false;
        if (!TeamPayloadHasPort(e.for_red) || !TeamPayloadHasPort(e.for_blue))
            return false;
        if (e.for_red.Players == null || e.for_blue.Players == null)
            return false;
        if (e.for_red.match_id != e.for_blue.match_id || e.for_red.Port != e.for_blue.Port)
            return false;
        // Empty rosters are rejected before the first players are read.
        if (e.for_red.Players.Length < 1 || e.for_blue.Players.Length < 1)
            return false;

        int aid = e.for_red.Players[0].UserId;
        int bid = e.for_blue.Players[0].UserId;
        if (aid == bid)
            return false;

        // Single-seat slots: the differing first players are enough.
        if (e.for_red.Players.Length == 1 && e.for_blue.Players.Length == 1)
            return true;

        // Larger rosters must be disjoint, so red [5, 8] and blue [9, 8] fail on the shared 8.
        foreach (var p in e.for_red.Players)
        {
            foreach (var q in e.for_blue.Players)
            {
                if (p.UserId == q.UserId)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Red [5, 9] with blue [5, 9] passes only the duplicate rule, while red [5] with blue [9]
    /// passes only the split rule.
    /// </summary>
    public static bool IsMatchReady(MatchmadeResponse e) =>
        IsMatchReadyDuplicateRosters(e) || IsMatchReadySplitRosters(e);

    private static bool PayloadContainsUserId(MatchmadeTeamPayload p, int userId)
    {
        // A userId of 0 is treated as no user and matches nothing.
        if (p?.Players == null || userId == 0)
            return false;
        for (int i = 0; i < p.Players.Length; i++)
        {
            if (p.Players[i].UserId == userId)
                return true;
        }

        return false;
    }

    private static int IndexOfUserId(MatchmadePlayer[] players, int userId)
    {
        if (players == null || userId == 0)
            return -1;
        for (int i = 0; i < players.Length; i++)
        {
            if (players[i].UserId == userId)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Compares user ids position by position, and equal lengths are required.
    /// </summary>
    private static bool SamePlayerOrder(MatchmadePlayer[] a, MatchmadePlayer[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].UserId != b[i].UserId)
                return false;
        }

        return true;
    }

    /// <summary>
    /// When the server duplicates the same 1v1 roster under both teams, pick the team by seat
    /// (slot 0 = red, slot 1 = blue).
    /// </summary>
    private static MatchmadeTeamPayload SelectDuplicateRosterBySlot(MatchmadeResponse env, int userId)
    {
        var redP = env.for_red?.Players;
        var blueP = env.for_blue?.Players;
        // Only two-seat rosters in identical order qualify: with red [5, 9] and blue [5, 9], user
        // 9 sits in slot 1 and gets for_blue.
        if (redP == null || blueP == null || redP.Length != 2 || blueP.Length != 2)
            return null;
        if (!SamePlayerOrder(redP, blueP))
            return null;

        int idx = IndexOfUserId(redP, userId);
        if (idx == 0)
            return env.for_red;
        if (idx == 1)
            return env.for_blue;
        return null;
    }

    /// <summary>Prefer server <c>your_team</c>; then single-side membership; duplicate-roster rule uses slot.</summary>
    public static MatchmadeTeamPayload SelectTeamPayload(MatchmadeResponse env, int userId, Team? teamDisambiguation = null)
    {
        if (env == null)
            return null;

        // The root your_team wins when it reads red or blue after trimming and lowercasing, so "
        // Blue " works; any other value falls through to membership.
        if (!string.IsNullOrEmpty(env.your_team))
        {
            string yt = env.your_team.Trim().ToLowerInvariant();
            if (yt == "red")
                return env.for_red;
            if (yt == "blue")
                return env.for_blue;
        }

        bool inR = PayloadContainsUserId(env.for_red, userId);
        bool inB = PayloadContainsUserId(env.for_blue, userId);

        // Membership on one side only decides the team.
        if (inR && !inB)
            return env.for_red;
        if (inB && !inR)
            return env.for_blue;

        // When both sides list the user, seat order is tried first, then the caller's hint, then a
        // warning is logged.
        if (inR && inB)
        {
            var bySlot = SelectDuplicateRosterBySlot(env, userId);
            if (bySlot != null)
                return bySlot;

            if (teamDisambiguation.HasValue)
            {
                if (teamDisambiguation.Value == Team.Red)
                    return env.for_red;
                if (teamDisambiguation.Value == Team.Blue)
                    return env.for_blue;
            }

            Debug.LogWarning(
                $"{nameof(MatchmadeResponse)}: both sides list this user but roster is not 1v1 duplicate order; set root your_team on the server or pass team disambiguation.");
        }

        // Red is the default: it is returned when the user is on neither side or nothing above
        // decided.
        return env.for_red;
    }

    /// <summary>
    /// Resolves the matchmade UI roster for <paramref name="userId"/> from the selected team payload,
    /// looking in the other team's payload for the opponent when the branch holds a single seat.
    /// </summary>
    public static bool TryResolveMyAndOpponent(
        MatchmadeResponse env,
        MatchmadeTeamPayload branch,
        int userId,
        out MatchmadePlayer myPlayer,
        out MatchmadePlayer opponentPlayer)
    {
        myPlayer = null;
        opponentPlayer = null;
        // A userId of 0 or a missing roster fails at once, with both outputs left null.
        if (env == null || branch?.Players == null || userId == 0)
            return false;

        // Any branch that is not for_blue by reference counts as red, which makes blue the other
        // side.
        var otherBranch = branch == env.for_blue ? env.for_red : env.for_blue;

        // A roster of two or more is read as holding both players, and the opponent is the first
        // other user in it.
        if (branch.Players.Length >= 2)
        {
            for (int i = 0; i < branch.Players.Length; i++)
            {
                if (branch.Players[i].UserId == userId)
                {
                    myPlayer = branch.Players[i];
                    break;
                }
            }

            if (myPlayer == null)
                return false;

            for (int i = 0; i < branch.Players.Length; i++)
            {
                if (branch.Players[i].UserId != myPlayer.UserId)
                {
                    opponentPlayer = branch.Players[i];
                    break;
                }
            }

            // Fails when every entry in the roster has the local id.
            return opponentPlayer != null;
        }

        // Single-seat branch: the opponent is in the other team's payload.
        for (int i = 0; i < branch.Players.Length; i++)
        {
            if (branch.Players[i].UserId == userId)
            {
                myPlayer = branch.Players[i];
                break;
            }
        }

        if (myPlayer == null && branch.Players.Length == 1 && branch.Players[0].UserId == userId)
            myPlayer = branch.Players[0];

        var oppPayload = otherBranch?.Players;
        if (oppPayload == null)
            return false;

        // The opponent is the first other user in the other payload; if that payload has a single
        // entry it is taken anyway and rejected below when it matches the local user.
        for (int i = 0; i < oppPayload.Length; i++)
        {
            if (oppPayload[i].UserId != userId)
            {
                opponentPlayer = oppPayload[i];
                break;
            }
        }

        if (opponentPlayer == null && oppPayload.Length == 1)
            opponentPlayer = oppPayload[0];

        // With branch red [5], blue [9] and userId 5, the result is me 5 and opponent 9; a blue
        // [5] instead fails on the equal ids.
        return myPlayer != null && opponentPlayer != null && myPlayer.UserId != opponentPlayer.UserId;
    }
}
