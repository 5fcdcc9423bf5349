/*
 * Networked player object for a Mirror match in which the player drags from a puck and releases to
 * send it, exchanges emotes and negotiates rematches. The local instance registers itself and
 * hooks pointer listeners into a shared UI input panel. A press picks the nearest puck locally and
 * asks the server to confirm it, and the release sends that puck's line end to the server for
 * GameManager to apply. Emotes and rematch requests travel client to server to every client
 * through Command and ClientRpc pairs. An accepted rematch makes the server request a new
 * dedicated match, broadcast the JSON response so clients reconfigure and reload, then quit five
 * seconds later.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class NetPlayer : NetworkBehaviour
{
    [SyncVar]
    public int userId;
    [SyncVar]
    public Team myTeam;
    
    /// <summary>
    /// Assigned in Start only for the instance this client owns, and cleared in OnDestroy only if
    /// it still points at the destroyed instance.
    /// </summary>
    public static NetPlayer localPlayer;
    /// <summary>
    /// RedPlayer and BluePlayer are assigned only in CmdSetTeam, so they are set on the server only
    /// when a client reports its team; OnRematchAcceptedServer reads both userIds.
    /// </summary>
    public static NetPlayer RedPlayer;
    public static NetPlayer BluePlayer;
    
    /// <summary>
    /// Static copy of the latest drag screen position, written by UpdateDragScreenPosition and
    /// restored from lastDragScreenPosition when no pointer can be read.
    /// </summary>
    public static Vector2 curPosition;
    public Vector2 startPosition;
    /// <summary>
    /// Length of the selected puck's lineEnd, refreshed on every drag position update.
    /// </summary>
    public float curPuckPullForce = 0;
    
    /// <summary>
    /// Client-side drag flag: set by an accepted press and cleared only in
    /// CompleteActivePointerDrag once no touch is still down.
    /// </summary>
    bool isDragging = false;
    /// <summary>
    /// Fallback position that TryReadPointerHeld and Update use when no device reports a pointer.
    /// </summary>
    private Vector2 lastDragScreenPosition;
    /// <summary>
    /// Server-side guard: while true, further CmdOnPointerDown calls are ignored until
    /// CmdOnPointerUp clears it.
    /// </summary>
    private bool serverDragActive;

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        
        // The team comes from GameManager.MyTeam, and the user id from whichever GameManager
        // player record matches that team.
        SetMyTeam(GameManager.MyTeam);
        SetMyData(GameManager.MyTeam == Team.Red ? GameManager.RedPlayer.UserId : GameManager.BluePlayer.UserId);
        
        // Reads myTeam, which SetMyTeam has just written locally even on a client.
        TeamSpecificEffects.instance.SetTeamSpecificEffects(myTeam);
        if (GameManager.instance != null)
        {
            GameManager.instance.OnLocalPlayerJoinedMatch();
        }
    }
    
    /// <summary>
    /// On a client the value is written locally at once and also sent by Command; the server's
    /// value then reaches every copy through the SyncVar.
    /// </summary>
    private void SetMyData(int uid)
    {
        if (isServer)
        {
            this.setMyData(uid);
        }
        else
        {
            CmdSetMyData(uid);
            this.setMyData(uid);
        }
    }

    private void setMyData(int uid)
    {
        this.userId = uid;
    }
    
    [Command]
    void CmdSetMyData(int uid)
    {
        userId = uid;
    }
    
    void SetMyTeam(Team team)
    {
        if (isServer)
        {
            this.setMyTeam(team);
        }
        else
        {
            CmdSetTeam(team);
            this.setMyTeam(team);
        }
    }

    /// <summary>
    /// Runs on the server and, on a client, locally too, so GameManager is told of the team on both
    /// sides.
    /// </summary>
    void setMyTeam(Team team)
    {
        this.myTeam = team;
        if (GameManager.instance != null)
        {
            GameManager.instance.OnMatchPlayerTeamAssigned(team);
        }
    }

    [Command]
    void CmdSetTeam(Team team)
    {
        setMyTeam(team);
        Logger.Log($"Client {netId} set team to {team}");
        // Any team other than Red is stored as the blue player.
        if (team == Team.Red)
        {
            RedPlayer = this;
        }
        else
        {
            BluePlayer = this;
        }
    }

    /// <summary>
    /// On the server the Rpc is sent and the emote shown directly; a client routes it through
    /// CmdSendTextEmote, which does the same on the server.
    /// </summary>
    public void SendTextEmote(string txtName)
    {
        if (isServer)
        {
            RpcSendTextEmote(txtName);
            ShowTextEmote(txtName);
        }
        else
        {
            CmdSendTextEmote(txtName);
        }
    }

    [Command]
    void CmdSendTextEmote(string txtName)
    {
        RpcSendTextEmote(txtName);
        ShowTextEmote(txtName);
        Logger.Log($"Client {netId} sent text emote {txtName}");
    }

    [ClientRpc]
    void RpcSendTextEmote(string txtName)
    {
        ShowTextEmote(txtName);
    }

    void ShowTextEmote(string txtName)
    {
        // The sender's team is passed along with the emote name.
        GameCanvas.instance.ShowTextEmote(txtName, myTeam);
    }

    /// <summary>
    /// Same routing as SendTextEmote, carrying an emoji id instead of a text name.
    /// </summary>
    public void SendEmojiEmote(int id)
    {
        if (isServer)
        {
            RpcSendEmojiEmote(id);
            ShowEmojiEmote(id);
        }
        else
        {
            CmdSendEmojiEmote(id);
        }
    }

    [Command]
    void CmdSendEmojiEmote(int id)
    {
        RpcSendEmojiEmote(id);
        ShowEmojiEmote(id);
        Logger.Log($"Client {netId} sent emoji emote {id}");
    }

    [ClientRpc]
    void RpcSendEmojiEmote(int id)
    {
        ShowEmojiEmote(id);
    }

    void ShowEmojiEmote(int id)
    {
        GameCanvas.instance.ShowEmojiEmote(id, myTeam);
    }

    void Start()
    {
        // Only the owning client registers itself and hooks the input panel, so remote copies
        // never react to this device's input.
        if (isLocalPlayer)
        {
            localPlayer = this;
            SetupInputPanel();
        }
    }

    private void OnDestroy()
    {
        if (localPlayer == this)
        {
            localPlayer = null;
        }
    }

    /// <summary>
    /// Adds three separate entries, for press, release and drag, to the shared panel's
    /// EventTrigger, since each entry carries one event type.
    /// </summary>
    void SetupInputPanel()
    {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerDown;
        entry.callback.AddListener(OnPointerDown);
        GameCanvas.instance.gameInputPanel.triggers.Add(entry);
        
        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerUp;
        entry.callback.AddListener(OnPointerUp);
        GameCanvas.instance.gameInputPanel.triggers.Add(entry);
        
        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.Drag;
        entry.callback.AddListener(OnDrag);
        GameCanvas.instance.gameInputPanel.triggers.Add(entry);
    }

    private bool TryGetPointerEvent(BaseEventData eventData, out PointerEventData pointerEventData)
    {
        pointerEventData = eventData as PointerEventData;
        return pointerEventData != null;
    }

    /// <summary>
    /// Counts pressed contacts on the Input System touchscreen; without one it falls back to the
    /// legacy Input.touchCount.
    /// </summary>
    private static int CountPressedTouches()
    {
        if (Touchscreen.current != null)
        {
            int count = 0;
            var touches = Touchscreen.current.touches;
            for (int i = 0; i < touches.Count; i++)
            {
                if (touches[i].press.isPressed)
                {
                    count++;
                }
            }

            return count;
        }

        return Input.touchCount;
    }

    private void UpdateDragScreenPosition(Vector2 screenPosition)
    {
        lastDragScreenPosition = screenPosition;
        curPosition = screenPosition;
        if (GameManager.SelectedPuck != null)
        {
            // Example: a lineEnd of (3, 4) gives a pull force of 5.
            curPuckPullForce = GameManager.SelectedPuck.lineEnd.magnitude;
        }
    }

    /// <summary>
    /// Polls the pointer each frame during a drag, so a release the panel does not report still
    /// ends the drag.
    /// </summary>
    void Update()
    {
        if (!isLocalPlayer)
        {
            return;
        }

        if (!isDragging)
        {
            return;
        }

        if (!TryReadPointerHeld(out Vector2 screenPosition, out bool isPressed))
        {
            // No device readable this frame: keep the last known position.
            curPosition = lastDragScreenPosition;
            return;
        }

        UpdateDragScreenPosition(screenPosition);
        // The drag completes only when the read pointer is up and no touch at all remains pressed.
        if (!isPressed && CountPressedTouches() == 0)
        {
            CompleteActivePointerDrag();
        }
    }

    /// <summary>
    /// Checks sources in order: Input System primary touch held, primary touch released this frame,
    /// any other held touch, mouse left button held or released this frame, then legacy touch 0 and
    /// legacy mouse. Returns false when none applies; release frames return true with isPressed
    /// false.
    /// </summary>
    bool TryReadPointerHeld(out Vector2 screenPosition, out bool isPressed)
    {
        screenPosition = lastDragScreenPosition;
        isPressed = false;

        if (Touchscreen.current != null)
        {
            var primaryTouch = Touchscreen.current.primaryTouch;
            if (primaryTouch.press.isPressed)
            {
                screenPosition = primaryTouch.position.ReadValue();
                isPressed = true;
                return true;
            }

            if (primaryTouch.press.wasReleasedThisFrame)
            {
                screenPosition = primaryTouch.position.ReadValue();
                return true;
            }

            var touches = Touchscreen.current.touches;
            for (int i = 0; i < touches.Count; i++)
            {
                var touch = touches[i];
                if (touch.press.isPressed)
                {
                    screenPosition = touch.position.ReadValue();
                    isPressed = true;
                    return true;
                }
            }
        }

        if (Mouse.current != null)
        {
            if (Mouse.current.leftButton.isPressed)
            {
                screenPosition = Mouse.current.position.ReadValue();
                isPressed = true;
                return true;
            }

            if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                screenPosition = Mouse.current.position.ReadValue();
                return true;
            }
        }

        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            screenPosition = touch.position;
            // Ended and Canceled legacy phases count as released.
            isPressed = touch.phase != UnityEngine.TouchPhase.Ended && touch.phase != UnityEngine.TouchPhase.Canceled;
            return true;
        }

        if (Input.GetMouseButton(0))
        {
            screenPosition = Input.mousePosition;
            isPressed = true;
            return true;
        }

        if (Input.GetMouseButtonUp(0))
        {
            screenPosition = Input.mousePosition;
            return true;
        }

        return false;
    }

    void CompleteActivePointerDrag()
    {
        if (!isDragging)
        {
            return;
        }
        if (CountPressedTouches() > 0)
        {
            return;
        }
        // isDragging is cleared before the selection and turn checks, so the drag ends even when
        // nothing is sent.
        isDragging = false;

        if (GameManager.SelectedPuck == null)
        {
            return;
        }
        if (GameManager.instance == null)
        {
            return;
        }
        if (GameManager.instance.SelectedTeam != myTeam)
        {
            return;
        }
        // The server receives the puck's lineEnd as the direction, not the pointer position.
        Vector2 lineEnd = GameManager.SelectedPuck.lineEnd;
        CmdOnPointerUp(lineEnd);
        if (CameraEffects.instance != null)
        {
            CameraEffects.instance.ReleaseStretchFactor();
        }
    }

    /// <summary>
    /// A press is ignored when it is not this player's team's turn, while pieces are moving, during
    /// a drag, or with more than one touch down.
    /// </summary>
    void OnPointerDown(BaseEventData eventData)
    {
        if (GameManager.instance == null)
        {
            return;
        }
        if (GameManager.instance.SelectedTeam != myTeam)
        {
            return;
        }
        if (GameManager.instance.m_isMoving)
        {
            return;
        }
        if (isDragging)
        {
            return;
        }
        if (CountPressedTouches() > 1)
        {
            return;
        }

        if (!TryGetPointerEvent(eventData, out PointerEventData pointerEventData))
        {
            return;
        }

        Vector2 pos = pointerEventData.position;
        // The screen point is projected at the camera's near clip plane to find the closest puck
        // in world space.
        Vector3 worldPos = Camera.main.ScreenToWorldPoint(
            new Vector3(pos.x, pos.y, Camera.main.nearClipPlane));

        Puck closestPuck = GameManager.instance.GetClosestPuck(worldPos);
        if (closestPuck == null)
        {
            return;
        }
        
        // Dragging and selection start locally before the server answers, so the drag responds at
        // once; RpcOnPointerDown later applies the server's choice.
        isDragging = true;
        UpdateDragScreenPosition(pos);
        
        GameManager.SelectedPuck = closestPuck;

        CmdOnPointerDown(worldPos);
    }

    [Command]
    void CmdOnPointerDown(Vector2 position)
    {
        if (GameManager.instance == null)
        {
            return;
        }
        if (serverDragActive)
        {
            return;
        }
        if (GameManager.instance.SelectedTeam != myTeam)
        {
            return;
        }
        // The server repeats the closest-puck search with its own state instead of taking the
        // client's selection.
        Puck closestPuck = GameManager.instance.GetClosestPuck(position);
        if (closestPuck == null || closestPuck.gameObject == null)
        {
            return;
        }
        serverDragActive = true;
        GameManager.SelectedPuck = closestPuck;
        RpcOnPointerDown(closestPuck.gameObject);
    }
        
    [ClientRpc]
    void RpcOnPointerDown(GameObject puckGo)
    {
        if (puckGo == null)
        {
            return;
        }
        // The Rpc runs on every client's copy of this player; only the owner's copy applies the
        // selection.
        if (!isLocalPlayer)
        {
            return;
        }

        var selectedPuck = puckGo.GetComponent<Puck>();
        if (selectedPuck != GameManager.SelectedPuck)
        {
            // A mismatch is logged, then overwritten with the server's puck.
            Debug.LogError("Selected puck changed on client, This cant happen. Resetting to servers choice", this.gameObject);
        }
        GameManager.SelectedPuck = selectedPuck;
    }

    void OnDrag(BaseEventData eventData)
    {
        if (!isDragging)
        {
            return;
        }
        if (!TryGetPointerEvent(eventData, out PointerEventData pointerEventData))
        {
            return;
        }
        UpdateDragScreenPosition(pointerEventData.position);
    }

    void OnPointerUp(BaseEventData eventData)
    {
        if (!isDragging)
        {
            return;
        }

        if (TryGetPointerEvent(eventData, out PointerEventData pointerEventData))
        {
            UpdateDragScreenPosition(pointerEventData.position);
        }

        if (CountPressedTouches() > 0)
        {
            // Multi-touch: wait until every contact lifts; Update() detects this.
            return;
        }

        CompleteActivePointerDrag();
    }

    [Command]
    void CmdOnPointerUp(Vector2 direction)
    {
        // Cleared before any check, so a rejected release never leaves the server blocking the
        // next press.
        serverDragActive = false;
        if (GameManager.instance == null)
        {
            return;
        }
        if (GameManager.instance.SelectedTeam != myTeam)
        {
            return;
        }
        Debug.Log("Pointer up");
        GameManager.instance.OnPointerUp(direction);
        RpcOnPointerUp();
    }
    
    [ClientRpc]
    void RpcOnPointerUp()
    {
        
    }

    public void RequestRematch()
    {
        // The sender's personal bet limit travels with the request to every client.
        int maxBetLimitCoins = GameOverCanvas.GetPersonalBetLimit();
        if (isServer)
        {
            GameOverCanvas.instance.OnRematchRequested(maxBetLimitCoins);
            RpcRequestRematch(maxBetLimitCoins);
        }
        else
        {
            CmdRequestRematch(maxBetLimitCoins);
        }
    }

    [Command]
    void CmdRequestRematch(int maxBetLimitCoins)
    {
        Logger.Log("Rematch requested, max bet limit coins: " + maxBetLimitCoins);
        // The canvas is updated directly only when this server also runs a client.
        if (!isServerOnly)
        {
            GameOverCanvas.instance.OnRematchRequested(maxBetLimitCoins);
        }

        RpcRequestRematch(maxBetLimitCoins);
    }

    [ClientRpc]
    void RpcRequestRematch(int maxBetLimitCoins)
    {
        GameOverCanvas.instance.OnRematchRequested(maxBetLimitCoins);
    }

    public void AcceptRematch(int betRcCoins)
    {
        if (isServer)
        {
            OnRematchAcceptedServer(betRcCoins);
        }
        else
        {
            CmdAcceptRematch(betRcCoins);
        }
    }

    [Command]
    void CmdAcceptRematch(int betRcCoins)
    {
        OnRematchAcceptedServer(betRcCoins);
    }

    void OnRematchAcceptedServer(int betRcCoins)
    {
        if (!isServer)
        {
            return;
        }
        // A bet of zero or less is treated as declining and cancels the rematch on all sides.
        if (betRcCoins <= 0)
        {
            OnRematchCancelledServer();
            return;
        }

        GameManager.DedicatedRematchResult result = GameManager.RequestDedicatedRematch(
            RedPlayer.userId,
            BluePlayer.userId,
            betRcCoins);
        if (result.Success && result.Response != null)
        {
            // The response object is serialized to a JSON string to pass through the Rpc.
            string matchmadeResponse = JsonUtility.ToJson(result.Response);
            RpcRematchConfirmed(matchmadeResponse);

            Logger.Log("Rematch was confirmed, closing in 5 secs. new room :");
            Logger.Log(matchmadeResponse);
            // Give client a sec to say its byee or smth
            StartCoroutine(CoroutineOnRematchConfirmedServer());
        }
        else
        {
            OnRematchCancelledServer();
        }
    }

    /// <summary>
    /// Waits five seconds, reports the room closed, then quits the server process.
    /// </summary>
    IEnumerator CoroutineOnRematchConfirmedServer()
    {
        yield return new WaitForSeconds(5);

        Logger.Log("Exiting for rematch.");
        GameManager.ReportDedicatedMatchRoomClosed();
        Application.Quit();
    }

    [ClientRpc]
    void RpcRematchConfirmed(string matchmadeResponseString)
    {
        // Empty payloads and responses not marked ok are ignored, leaving the current scene as it
        // is.
        if (string.IsNullOrEmpty(matchmadeResponseString))
        {
            return;
        }
        MatchmadeResponse data = JsonUtility.FromJson<MatchmadeResponse>(matchmadeResponseString);
        if (data == null || !data.ok)
        {
            return;
        }
        // Team hint: the stored matchmade team if any, otherwise GameManager.MyTeam; the actor id
        // falls back from the local player's userId to the logged-in user's id, then to 0.
        Team? myTeamForPayload = LoginManager.MatchYourTeam;
        if (myTeamForPayload == null)
        {
            myTeamForPayload = GameManager.MyTeam;
        }
        int rematchActorUserId = localPlayer != null
            ? localPlayer.userId
            : (LoginManager.CurrentUser != null ? LoginManager.CurrentUser.id : 0);
        MatchmadeTeamPayload payload = MatchmadeResponse.SelectTeamPayload(
            data, rematchActorUserId, myTeamForPayload);
        if (payload == null ||
            !MatchmadeResponse.TryResolveMyAndOpponent(data, payload, rematchActorUserId, out MatchmadePlayer me, out MatchmadePlayer opp))
        {
            Debug.LogWarning("RpcRematchConfirmed: could not resolve roster for rematch UI");
            return;
        }

        Team yourTeamFromPayload =
            (payload.your_team ?? "").Trim().ToLowerInvariant() == "blue" ? Team.Blue : Team.Red;
        if (yourTeamFromPayload == Team.Red)
        {
            GameManager.RedPlayer = me;
            GameManager.BluePlayer = opp;
        }
        else
        {
            GameManager.BluePlayer = me;
            GameManager.RedPlayer = opp;
        }
        GameManager.MyTeam = yourTeamFromPayload;
        // The top-level prize wins when positive; for example rc_prize 0 with a payload prize of
        // 200 gives 200.
        int rematchPrizeCoins = data.rc_prize > 0 ? data.rc_prize : payload.rc_prize;
        GameManager.MatchRcPrizeCoins = rematchPrizeCoins;
        if (LevelLoadManager.instance != null)
        {
            LevelLoadManager.instance.SetupMatchMade(
                yourTeamFromPayload,
                me,
                opp,
                CoinHelper.FormatString(rematchPrizeCoins) + " RC");
        }
        // Reporting, room port and stored team are set before leaving, so the next scene starts
        // with the new match's values.
        GameManager.ConfigureDedicatedMatchReporting(payload.match_id);
        Cupid.RoomPort = payload.Port;
        LoginManager.SetMatchYourTeam(payload.your_team);

        LevelLoadManager.instance.Leave("Game");
    }

    void OnRematchCancelledServer()
    {
        if (!isServer)
        {
            return;
        }

        // Every client is told to cancel, and a host also cancels its own UI directly.
        RpcCancelRematch();
        if (!isServerOnly)
        {
            CancelRematch();
        }
    }

    [ClientRpc]
    void RpcCancelRematch()
    {
        CancelRematch();
    }

    void CancelRematch()
    {
        GameOverCanvas.instance.OnRematchCancelled();
    }
}
