/*
 * On the server, OnMatchPlayerTeamAssigned records each team as it joins, and once both have
 * joined, StartMatch sets the synced state, reports "started" and tells clients. Every server
 * frame, ServerUpdate waits until the ball and pucks are at rest, then passes the turn after a
 * shot or once turnTimerCounter reaches turnTimer. OnPointerUp launches the selected puck. OnGoal
 * scores and then either resets the pitch and gives the turn to the team that conceded, or ends
 * the game and reports the winner. The static fields are set before the scene loads, and reporting
 * needs a positive match id, an API base and a secret.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Runs a match on the server: the two teams join, turns pass between them with a timer, shots
/// launch the selected puck, goals are counted and the first to goalsToWin wins. Clients follow
/// through synced state and RPCs. The static fields carry the match from matchmaking into the
/// Game scene, and the dedicated server reports the match to the web services.
/// </summary>
public class GameManager : NetworkBehaviour
{
    public static GameManager instance;

    [Header("Tuning")]
    public float puckForce = 60f;
    public float puckDragClampMax = 3f;
    public float puckDragMinClamp = 0.3f;
    /// <summary>
    /// Applied as the ball's linearDamping in ApplyTuning.
    /// </summary>
    public float ballMoveTime = 1f;
    public float puckMass = 5f;
    public float puckDrag = 2f;

    [Header("Match")]
    public int goalsToWin = 3;
    public float turnTimer = 15f;
    /// <summary>
    /// A body counts as moving only when its speed is above this, so slow drift does not hold up
    /// the turn.
    /// </summary>
    public float movingSpeedThreshold = 0.05f;
    public float goalResetDelay = 2f;
    public float resetDuration = 0.5f;

    [SyncVar] public Team SelectedTeam = Team.Red;
    /// <summary>
    /// Counts up on the server from 0 to turnTimer. Clients read it to work out the seconds left
    /// for the beep.
    /// </summary>
    [SyncVar] public float turnTimerCounter;
    [SyncVar] public bool m_isMoving;
    [SyncVar] public bool isGameEnded;
    [SyncVar] public bool isMatchStarted;
    [SyncVar] public int redScore;
    [SyncVar] public int blueScore;

    /// <summary>
    /// Filled by CupidLobby.OnMatchMade before the Game scene loads.
    /// </summary>
    public static MatchmadePlayer RedPlayer;
    public static MatchmadePlayer BluePlayer;
    public static Team MyTeam;
    public static int MatchRcPrizeCoins;
    public static string DedicatedInternalApiBase;
    public static string DedicatedServerSecret;
    public static Action<Team> OnTeamChanged;

    /// <summary>
    /// Zero makes CanReport false, so no status, winner or closed report is sent.
    /// </summary>
    private static int s_DedicatedMatchId;
    /// <summary>
    /// Makes the closed report go out at most once per configured match.
    /// </summary>
    private static bool s_RoomClosedReported;
    private static Puck s_SelectedPuck;

    /// <summary>
    /// The setter raises OnSelectedPuckChanged on every assignment, including null or the same
    /// puck.
    /// </summary>
    public static Puck SelectedPuck
    {
        get => s_SelectedPuck;
        set
        {
            s_SelectedPuck = value;
            GameEvents.OnSelectedPuckChanged?.Invoke(value);
        }
    }

    public static bool NoPuckSelected => SelectedPuck == null;

    public static bool isMoving => instance != null && instance.m_isMoving;

    /// <summary>
    /// Stops a second goal trigger from counting while a goal's reset is still running.
    /// </summary>
    public bool CanProcessGoal => isMatchStarted && !isGameEnded && !goalInProgress;

    private readonly List<Puck> pucks = new List<Puck>();
    private Ball ball;
    private bool redJoined;
    private bool blueJoined;
    private bool shotTaken;
    private bool goalInProgress;
    private bool clientMatchStartShown;
    /// <summary>
    /// -1 means no beep has played yet in the current countdown.
    /// </summary>
    private int lastBeepSecond = -1;

    public struct DedicatedRematchResult
    {
        public bool Success;
        public MatchmadeResponse Response;
    }

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        ball = FindObjectOfType<Ball>();
        // Static event, so it is removed in OnDestroy to stop a destroyed manager from being
        // called.
        DevSettingsPanel.OnChanged += ApplyTuning;
        ApplyTuning();
    }

    private void OnDestroy()
    {
        DevSettingsPanel.OnChanged -= ApplyTuning;
    }

    private void ApplyTuning()
    {
        foreach (Puck puck in pucks)
            ApplyPuckTuning(puck);
        if (ball != null && ball.rb != null)
            ball.rb.linearDamping = ballMoveTime;
    }

    private void ApplyPuckTuning(Puck puck)
    {
        if (puck.rb == null)
            return;
        puck.rb.mass = puckMass;
        puck.rb.linearDamping = puckDrag;
    }

    public void RegisterPuck(Puck puck)
    {
        // A duplicate registration is ignored, but the tuning is still applied again.
        if (!pucks.Contains(puck))
            pucks.Add(puck);
        ApplyPuckTuning(puck);
    }

    public void DisposePuck(Puck puck)
    {
        pucks.Remove(puck);
    }

    public Puck GetClosestPuck(Vector2 point)
    {
        Puck closest = null;
        float best = float.MaxValue;
        foreach (Puck puck in pucks)
        {
            // Only pucks of the team whose turn it is are considered. The result is null if there
            // are none.
            if (puck == null || puck.team != SelectedTeam)
                continue;
            float dist = Vector2.Distance(point, puck.transform.position);
            if (dist < best)
            {
                best = dist;
                closest = puck;
            }
        }
        return closest;
    }

    /// <summary>min for a position at the camera's centre, rising to max at the edge of its view.</summary>
    public float GetCameraStretchDistanceMultiplier(Vector3 position, float min, float max)
    {
        Camera cam = Camera.main;
        if (cam == null || cam.orthographicSize <= 0f)
            return min;
        Vector2 offset = position - cam.transform.position;
        // The z offset is dropped by the Vector2 conversion. With orthographicSize 5, a point 2.5
        // units from the camera gives 0.5, the midpoint between min and max. Any point 5 or more
        // units away gives max.
        return Mathf.Lerp(min, max, Mathf.Clamp01(offset.magnitude / cam.orthographicSize));
    }

    // -------------------- Match start --------------------

    public void OnMatchPlayerTeamAssigned(Team team)
    {
        // Only the server tracks joins and starts the match.
        if (!isServer)
            return;
        if (team == Team.Red)
            redJoined = true;
        else
            blueJoined = true;
        Logger.Log($"Team {team} joined the match");
        // A team reported again after the start does not restart the match.
        if (redJoined && blueJoined && !isMatchStarted)
            StartMatch();
    }

    private void StartMatch()
    {
        isMatchStarted = true;
        // Red always opens.
        SelectedTeam = Team.Red;
        turnTimerCounter = 0f;
        Logger.Log("Match started");
        StartCoroutine(CoReportStatus("{\"status\":\"started\"}"));
        RpcMatchStarted();
    }

    [ClientRpc]
    private void RpcMatchStarted()
    {
        ShowMatchStartOnClient();
    }

    public void OnLocalPlayerJoinedMatch()
    {
        // Covers a client whose local player joins after RpcMatchStarted was sent, because the
        // synced isMatchStarted arrives with the object's state.
        if (isMatchStarted)
            ShowMatchStartOnClient();
    }

    private void ShowMatchStartOnClient()
    {
        // Both the RPC and the late-join path can call this, so the flag shows the start only
        // once.
        if (clientMatchStartShown)
            return;
        clientMatchStartShown = true;
        if (GameCanvas.instance != null)
            GameCanvas.instance.HideWaitingForOpponentPanel();
        if (AudioManager.instance != null)
        {
            AudioManager.instance.PlayRefereeWhistle();
            AudioManager.instance.SetCrowdNoiseType(CrowdNoiseType.Normal);
        }
    }

    // -------------------- Turns --------------------

    private void Update()
    {
        // On a host both branches run.
        if (isServer)
            ServerUpdate();
        if (isClient)
            BeepInLastSeconds();
    }

    private void ServerUpdate()
    {
        if (!isMatchStarted || isGameEnded)
            return;

        // Recomputed every frame and synced, so clients also pause the beep while things move.
        m_isMoving = AnythingMoving();
        if (goalInProgress || m_isMoving)
            return;

        // A shot passes the turn only once everything has come to rest, not on the frame of the
        // shot.
        if (shotTaken)
        {
            shotTaken = false;
            PassTurn(Other(SelectedTeam));
            return;
        }

        // The timer only advances while nothing moves and no goal is running, and it stops at
        // turnTimer.
        turnTimerCounter = Mathf.Min(turnTimerCounter + Time.deltaTime, turnTimer);
        if (turnTimerCounter >= turnTimer)
        {
            Logger.Log($"Turn timer ran out for {SelectedTeam}");
            PassTurn(Other(SelectedTeam));
        }
    }

    private bool AnythingMoving()
    {
        if (ball != null && ball.rb != null && ball.rb.linearVelocity.magnitude > movingSpeedThreshold)
            return true;
        foreach (Puck puck in pucks)
        {
            if (puck != null && puck.rb != null && puck.rb.linearVelocity.magnitude > movingSpeedThreshold)
                return true;
        }
        return false;
    }

    private static Team Other(Team team) => team == Team.Red ? Team.Blue : Team.Red;

    private void PassTurn(Team team)
    {
        // The server clears its selection and raises OnTeamChanged itself, and the RPC does the
        // same on clients. On a host, both run.
        SelectedTeam = team;
        turnTimerCounter = 0f;
        SelectedPuck = null;
        OnTeamChanged?.Invoke(team);
        RpcTeamChanged(team);
    }

    [ClientRpc]
    private void RpcTeamChanged(Team team)
    {
        SelectedPuck = null;
        OnTeamChanged?.Invoke(team);
    }

    private void BeepInLastSeconds()
    {
        if (!isMatchStarted || isGameEnded || m_isMoving)
        {
            lastBeepSecond = -1;
            return;
        }
        // Example with turnTimer 15: at 10.2 elapsed, ceil(4.8) is 5, so it beeps. At 10.9 it is
        // still 5, so no beep. At 11.1 it is 4, so it beeps. That gives one beep per second over
        // the last five seconds.
        int remaining = Mathf.CeilToInt(turnTimer - turnTimerCounter);
        if (remaining > 5 || remaining <= 0)
        {
            lastBeepSecond = -1;
            return;
        }
        if (remaining != lastBeepSecond)
        {
            lastBeepSecond = remaining;
            if (AudioManager.instance != null)
                AudioManager.instance.PlayTimerBeep();
        }
    }

    /// <summary>Shoots the selected puck like a slingshot: away from where it was pulled.</summary>
    public void OnPointerUp(Vector2 direction)
    {
        // Shots are applied only on the server, and never while something moves or a goal is being
        // reset.
        if (!isServer || !isMatchStarted || isGameEnded || m_isMoving || goalInProgress)
            return;
        Puck puck = SelectedPuck;
        if (puck == null || puck.team != SelectedTeam)
            return;
        // Compares the drag vector's length before any transform. For example, a pull of 0.2 with
        // puckDragMinClamp 0.3 is ignored.
        if (direction.magnitude < puckDragMinClamp)
        {
            Logger.Log("Shot too short, ignored");
            return;
        }

        // The drag is turned from the puck's local space into world space, then negated so the
        // puck flies opposite to the pull, scaled by puckForce.
        Vector2 worldDirection = puck.transform.TransformDirection(direction);
        puck.rb.AddForce(-worldDirection * puckForce, ForceMode2D.Impulse);
        shotTaken = true;
        Logger.Log($"{SelectedTeam} shot {puck.name} with {direction}");
    }

    // -------------------- Goals --------------------

    public void OnGoal(Team team)
    {
        if (!CanProcessGoal)
            return;
        // Blocks further goals, shots and ServerUpdate's turn handling until CoResetAfterGoal
        // clears it.
        goalInProgress = true;
        // Clearing it keeps ServerUpdate from passing the turn for the scoring shot. The reset
        // hands the turn over instead.
        shotTaken = false;
        if (team == Team.Red)
            redScore++;
        else
            blueScore++;
        Logger.Log($"Goal for {team}: {redScore}-{blueScore}");
        RpcGoalScored(team);

        // With goalsToWin 3, a score of 2-2 followed by a Red goal gives 3-2 and EndGame(Red).
        if (redScore >= goalsToWin || blueScore >= goalsToWin)
            EndGame(team);
        else
            StartCoroutine(CoResetAfterGoal(Other(team)));
    }

    [ClientRpc]
    private void RpcGoalScored(Team team)
    {
        if (AudioManager.instance != null)
            AudioManager.instance.PlayGoalScoredSfxSequence();
    }

    private IEnumerator CoResetAfterGoal(Team concededTeam)
    {
        // The first wait lets the goal play out. The second one covers the reset animation before
        // play resumes.
        yield return new WaitForSeconds(goalResetDelay);

        if (ball != null)
        {
            StopBody(ball.rb);
            ball.Reset(resetDuration);
        }
        foreach (Puck puck in pucks)
        {
            StopBody(puck.rb);
            puck.UnscheduleReset();
            puck.Reset(null, resetDuration);
        }
        yield return new WaitForSeconds(resetDuration);

        goalInProgress = false;
        PassTurn(concededTeam);
    }

    private static void StopBody(Rigidbody2D rb)
    {
        if (rb == null)
            return;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
    }

    // -------------------- Game over --------------------

    private void EndGame(Team winner)
    {
        // Set at once so turns, shots and goals stop while the winner report is sent.
        isGameEnded = true;
        StartCoroutine(CoEndGame(winner));
    }

    private IEnumerator CoEndGame(Team winner)
    {
        NetPlayer winnerPlayer = winner == Team.Red ? NetPlayer.RedPlayer : NetPlayer.BluePlayer;
        // Zero when no NetPlayer holds the winning side.
        int winnerId = winnerPlayer != null ? winnerPlayer.userId : 0;
        Logger.Log($"Game over, {winner} wins {redScore}-{blueScore} (user {winnerId})");

        if (CanReport())
        {
            // The winner request is awaited before the RPC, so clients see the game over only
            // after it completes or fails.
            using (UnityWebRequest req = DedicatedMatschInternalApi.BuildWinnerRequest(
                       DedicatedInternalApiBase, s_DedicatedMatchId, DedicatedServerSecret, "{\"winner_id\":" + winnerId + "}"))
            {
                yield return req.SendWebRequest();
                DedicatedMatschInternalApi.LogWinnerPatchResult(req);
            }
        }

        // Sends the server's prize value, which overwrites each client's static before its game
        // over screen reads it.
        RpcGameOver(winner, redScore, blueScore, MatchRcPrizeCoins);
    }

    [ClientRpc]
    private void RpcGameOver(Team winner, int red, int blue, int prizeCoins)
    {
        MatchRcPrizeCoins = prizeCoins;
        if (LevelLoadManager.instance != null)
            LevelLoadManager.instance.SetupGameOver(winner, red, blue);
        if (GameOverCanvas.instance != null)
            GameOverCanvas.instance.Show(winner, MyTeam, red, blue);
    }

    public void StopClient()
    {
        if (NetworkManager.singleton != null)
            NetworkManager.singleton.StopClient();
    }

    // -------------------- Reporting to the web services --------------------

    public static void ConfigureDedicatedMatchReporting(int matchId)
    {
        s_DedicatedMatchId = matchId;
        // Resetting the flag lets the newly configured match be reported closed once.
        s_RoomClosedReported = false;
    }

    private static bool CanReport() =>
        s_DedicatedMatchId > 0 && !string.IsNullOrEmpty(DedicatedInternalApiBase) && !string.IsNullOrEmpty(DedicatedServerSecret);

    private static IEnumerator CoReportStatus(string jsonBody)
    {
        if (!CanReport())
            yield break;
        using (UnityWebRequest req = DedicatedMatschInternalApi.BuildRequest(
                   DedicatedInternalApiBase, s_DedicatedMatchId, DedicatedServerSecret, jsonBody))
        {
            yield return req.SendWebRequest();
            DedicatedMatschInternalApi.LogIfFailed(req);
        }
    }

    /// <summary>The process quits right after, so this waits for the answer (a few seconds at most).</summary>
    private static void SendAndWait(UnityWebRequest req)
    {
        // Blocks the calling thread, checking every 10 ms for up to 5 seconds. On timeout it
        // returns with isDone still false.
        req.SendWebRequest();
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!req.isDone && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
    }

    public static void ReportDedicatedMatchRoomClosed()
    {
        if (s_RoomClosedReported || !CanReport())
            return;
        // Set before sending, so a later call does not resend even if this attempt fails.
        s_RoomClosedReported = true;
        using (UnityWebRequest req = DedicatedMatschInternalApi.BuildRequest(
                   DedicatedInternalApiBase, s_DedicatedMatchId, DedicatedServerSecret, "{\"status\":\"closed\"}"))
        {
            SendAndWait(req);
            DedicatedMatschInternalApi.LogIfFailed(req);
        }
    }

    public static DedicatedRematchResult RequestDedicatedRematch(int redUserId, int blueUserId, int betCoins)
    {
        var result = new DedicatedRematchResult();
        var body = new DedicatedRematchRequestBody { user_red_id = redUserId, user_blue_id = blueUserId, entry_fee = betCoins };
        // Null base or secret becomes an empty string.
        using (UnityWebRequest req = DedicatedMatschInternalApi.BuildRematchRequest(
                   DedicatedInternalApiBase ?? "", DedicatedServerSecret ?? "", JsonUtility.ToJson(body)))
        {
            SendAndWait(req);
            string text = req.downloadHandler.text;
            // A request still running after the wait counts as a failure.
            if (req.isDone && req.result == UnityWebRequest.Result.Success)
            {
                result.Response = JsonUtility.FromJson<MatchmadeResponse>(text);
                result.Success = result.Response != null && result.Response.ok;
            }
            if (!result.Success)
            {
                string error = text;
                try
                {
                    // Uses the envelope's error when one parses. Otherwise, including when parsing
                    // throws, it logs the raw body.
                    error = JsonUtility.FromJson<DedicatedRematchErrorEnvelope>(text)?.error ?? text;
                }
                catch (Exception)
                {
                }
                Logger.Log($"Dedicated rematch failed: {req.responseCode} {req.error} {error}");
            }
        }
        return result;
    }
}
