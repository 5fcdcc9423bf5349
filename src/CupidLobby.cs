/*
 * Matchmake starts one polling coroutine. Each round it POSTs /queue with the signed-in player's
 * bearer token. A failed round logs and stops. A ready match is handed to OnMatchMade. Otherwise
 * it beeps and waits PollIntervalSeconds before the next round. The isMatchmaking flag is the
 * shared state: Cancel clears it and stops the coroutine, and the loop checks it again after every
 * request, so a cancel during a request drops that answer. OnMatchMade picks this player's team
 * payload and fills GameManager's static match fields and Cupid.RoomPort before it loads the Game
 * scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Main menu matchmaking: joins Cupid's queue with the signed-in player's token and polls it
/// about once a second until both rosters are ready, then sets up the match and loads the Game
/// scene, where CupidConnector connects to the room.
/// </summary>
public class CupidLobby : MonoBehaviour
{
    private const float PollIntervalSeconds = 1f;

    /// <summary>
    /// Set in Awake, so the most recently awakened lobby is the one that others reach.
    /// </summary>
    public static CupidLobby instance;

    public bool isMatchmaking;

    private Coroutine matchmakeRoutine;

    void Awake()
    {
        instance = this;
    }

    public void Matchmake()
    {
        // Keeps a second call from starting a second polling coroutine while one is running.
        if (isMatchmaking)
            return;

        isMatchmaking = true;
        matchmakeRoutine = StartCoroutine(CoMatchmake());
    }

    public void Cancel()
    {
        if (matchmakeRoutine != null)
        {
            StopCoroutine(matchmakeRoutine);
            matchmakeRoutine = null;
        }

        // After a failure or a found match, isMatchmaking is already false, so no cancel POST is
        // sent for a queue entry that is gone.
        if (!isMatchmaking)
            return;

        isMatchmaking = false;
        // Runs on its own coroutine with no callback, so CoSend only logs a failed cancel.
        StartCoroutine(CoSend("/queue/cancel", null));
    }

    private UnityWebRequest BuildQueueRequest(string path)
    {
        var req = new UnityWebRequest(Cupid.CupidURI.TrimEnd('/') + path, "POST")
        {
            downloadHandler = new DownloadHandlerBuffer()
        };
        req.SetRequestHeader("Authorization", "Bearer " + LoginManager.AuthToken);
        return req;
    }

    /// <summary>
    /// The request is disposed right after onDone returns, so a callback must read everything it
    /// needs from req inside the callback.
    /// </summary>
    private IEnumerator CoSend(string path, System.Action<UnityWebRequest> onDone)
    {
        using (UnityWebRequest req = BuildQueueRequest(path))
        {
            yield return req.SendWebRequest();
            if (onDone != null)
                onDone(req);
            else if (req.result != UnityWebRequest.Result.Success)
                Logger.Log($"Cupid {path} failed: {req.responseCode} {req.error} {req.downloadHandler.text}");
        }
    }

    private IEnumerator CoMatchmake()
    {
        while (isMatchmaking)
        {
            MatchmadeResponse response = null;
            string failure = null;
            // Yielding the nested enumerator runs the whole request inside this coroutine before
            // the checks below.
            yield return CoSend("/queue", req =>
            {
                string body = req.downloadHandler.text;
                try
                {
                    response = JsonUtility.FromJson<MatchmadeResponse>(body);
                }
                catch (System.Exception e)
                {
                    failure = e.Message;
                }

                // This overrides any parse error message. A body that parses but has ok false, or
                // a transport failure, still counts as a failure.
                if (req.result != UnityWebRequest.Result.Success || response == null || !response.ok)
                    failure = $"{req.responseCode} {req.error} {body}";
            });

            if (!isMatchmaking)
                yield break;

            if (failure != null)
            {
                Logger.Log("Cupid matchmaking failed: " + failure);
                isMatchmaking = false;
                // Clearing the handle means a later Cancel neither stops a finished coroutine nor,
                // with isMatchmaking false, sends a cancel.
                matchmakeRoutine = null;
                yield break;
            }

            if (MatchmadeResponse.IsMatchReady(response))
            {
                isMatchmaking = false;
                matchmakeRoutine = null;
                OnMatchMade(response);
                yield break;
            }

            AudioManager.instance.PlayMatchMakingBeep();
            yield return new WaitForSeconds(PollIntervalSeconds);
        }
    }

    private void OnMatchMade(MatchmadeResponse data)
    {
        int userId = LoginManager.CurrentUser != null ? LoginManager.CurrentUser.id : 0;
        MatchmadeTeamPayload payload = MatchmadeResponse.SelectTeamPayload(data, userId, LoginManager.MatchYourTeam);
        if (payload == null ||
            !MatchmadeResponse.TryResolveMyAndOpponent(data, payload, userId, out MatchmadePlayer me, out MatchmadePlayer opp))
        {
            Debug.LogWarning("CupidLobby: could not resolve roster for the match");
            return;
        }

        // The payload's team wins over the top-level one when both are present.
        string yourTeam = string.IsNullOrEmpty(payload.your_team) ? data.your_team : payload.your_team;
        // Only "blue", ignoring case and surrounding spaces, gives Blue. For example " Blue "
        // gives Blue, while null or "" gives Red.
        Team team = (yourTeam ?? "").Trim().ToLowerInvariant() == "blue" ? Team.Blue : Team.Red;
        GameManager.RedPlayer = team == Team.Red ? me : opp;
        GameManager.BluePlayer = team == Team.Red ? opp : me;
        GameManager.MyTeam = team;
        // A positive top-level prize is preferred. For example, rc_prize 0 with a payload prize of
        // 50 gives 50.
        int prizeCoins = data.rc_prize > 0 ? data.rc_prize : payload.rc_prize;
        GameManager.MatchRcPrizeCoins = prizeCoins;

        AudioManager.instance.PlayMatchFound();
        LevelLoadManager.instance.SetupMatchMade(team, me, opp, CoinHelper.FormatString(prizeCoins) + " RC");
        GameManager.ConfigureDedicatedMatchReporting(payload.match_id);
        // Must be set before LoadLevel, because CupidConnector.Start reads it when the Game scene
        // starts.
        Cupid.RoomPort = payload.Port;
        LoginManager.SetMatchYourTeam(yourTeam);
        Logger.Log($"Match {payload.match_id} found on port {payload.Port} as {team}");
        LevelLoadManager.LoadLevel("Game");
    }
}
