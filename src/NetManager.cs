/*
 * A Mirror NetworkManager that passes server transport errors and selected Mirror log lines to
 * Logger, and keeps the client reconnecting after an unplanned disconnect. OnClientDisconnect
 * starts ReconnectLoopCoroutine when ShouldReconnect holds. The loop shows an overlay, waits 2
 * seconds, then restarts the client every interval, and after 15 seconds asks Cupid once per
 * disconnect to reopen the room port. MarkIntentionalClientDisconnect, also called on quit,
 * suppresses reconnecting until OnStopClient clears the flag. OnClientConnect stops the loop and
 * resets the reopen flags.
 */
using System.Collections;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class NetManager : NetworkManager
{
    /// <summary>
    /// The wait between StartClient attempts inside the reconnect loop.
    /// </summary>
    [SerializeField] private float reconnectIntervalSeconds = 15f;
    private const float InitialReconnectDelaySeconds = 2f;
    private const float ReopenTriggerDelaySeconds = 15f;
    Coroutine reconnectCoroutine;
    /// <summary>
    /// Limits each disconnect episode to one reopen request. reopenRequestInFlight keeps requests
    /// from overlapping.
    /// </summary>
    private bool reopenRequestedThisDisconnect;
    private bool reopenRequestInFlight;
    [SerializeField] private CanvasGroup reconnectCanvasGroup;
    /// <summary>
    /// Static, so a caller can set it without an instance reference. It is read by ShouldReconnect.
    /// </summary>
    static bool s_IntentionalClientDisconnect;

    public static NetManager instance;

    // -------------------- Server --------------------

    public override void Awake()
    {
        base.Awake();
        instance = this;
        // Assumes Transport.active is already set at this point. OnDestroy unsubscribes with a
        // null check.
        Transport.active.OnClientError += OnTransportClientError;
    }
    private void OnDestroy()
    {
        if (Transport.active != null)
            Transport.active.OnClientError -= OnTransportClientError;
    }

    static void OnTransportClientError(TransportError error, string reason)
    {
        Logger.Log($"Transport client error ({error}): {reason}");
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Paired with the removal in OnStopServer, so a restarted server does not forward each log
        // line twice.
        Application.logMessageReceived += ForwardMirrorServerLogToLogger;
        Logger.Log("Mirror server exception logging enabled");
    }

    public override void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason)
    {
        // -1 stands in the log for a missing connection.
        int connId = conn != null ? conn.connectionId : -1;
        Logger.Log($"Mirror server transport error (connId={connId}, {error}): {reason}");
        base.OnServerError(conn, error, reason);
    }

    public override void OnServerTransportException(NetworkConnectionToClient conn, System.Exception exception)
    {
        int connId = conn != null ? conn.connectionId : -1;
        Logger.Log($"Mirror server transport exception (connId={connId}): {exception}");
        base.OnServerTransportException(conn, exception);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        if (conn != null)
            Logger.Log($"Mirror server: client disconnected (connId={conn.connectionId})");
        base.OnServerDisconnect(conn);
    }

    private static void ForwardMirrorServerLogToLogger(string logString, string stackTrace, LogType type)
    {
        // The handler sees every log in the process, so nothing is forwarded unless a server is
        // running.
        if (!NetworkServer.active)
            return;

        if (!ShouldForwardMirrorServerLog(logString, stackTrace, type))
            return;

        if (string.IsNullOrEmpty(stackTrace))
            Logger.Log($"[Mirror/{type}] {logString}");
        else
            Logger.Log($"[Mirror/{type}] {logString}\n{stackTrace}");
    }

    private static bool ShouldForwardMirrorServerLog(string message, string stackTrace, LogType type)
    {
        // Exceptions pass only with Mirror context. Errors pass only when they contain one of the
        // listed phrases. Warnings and plain logs are never forwarded.
        if (type == LogType.Exception)
            return ContainsMirrorNetworkContext(message, stackTrace);

        if (type != LogType.Error)
            return false;

        return message.Contains("Disconnecting connection:")
            || message.Contains("NetworkServer:")
            || message.Contains("because handling a message")
            || message.Contains("because reading a message")
            || message.Contains("failed to unpack and invoke")
            || message.Contains("was too short (messages should start with message id)");
    }

    private static bool ContainsMirrorNetworkContext(string message, string stackTrace)
    {
        return (message != null && (message.Contains("Mirror") || message.Contains("NetworkServer")))
            || (stackTrace != null && stackTrace.Contains("Mirror"));
    }

    public static void MarkIntentionalClientDisconnect()
    {
        s_IntentionalClientDisconnect = true;
    }

    public override void OnApplicationQuit()
    {
        // The flag is set before shutdown, so the disconnect during quit does not start a
        // reconnect.
        MarkIntentionalClientDisconnect();
        StopReconnectLoop();
        base.OnApplicationQuit();
    }

    public override void OnStopServer()
    {
        Application.logMessageReceived -= ForwardMirrorServerLogToLogger;
        GameManager.ReportDedicatedMatchRoomClosed();
        base.OnStopServer();
    }

    // -------------------- Client --------------------

    public override void OnClientConnect()
    {
        base.OnClientConnect();
        Logger.Log("Client connected");
        // Clearing these lets a later disconnect request a reopen again.
        reopenRequestedThisDisconnect = false;
        reopenRequestInFlight = false;
        StopReconnectLoop();
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        Logger.Log("Client disconnected");
        if (ShouldReconnect())
        {
            // Only one loop runs at a time. If one is already running, the overlay is simply shown
            // again.
            if (reconnectCoroutine == null)
                reconnectCoroutine = StartCoroutine(ReconnectLoopCoroutine());
            else
                SetReconnectCanvasVisible(true);
        }
        else
        {
            SetReconnectCanvasVisible(false);
        }
    }

    public override void OnStopClient()
    {
        // Cleared whenever the client stops, so a later unplanned disconnect can reconnect again.
        s_IntentionalClientDisconnect = false;
        base.OnStopClient();
    }

    private void StopReconnectLoop()
    {
        if (reconnectCoroutine == null)
        {
            SetReconnectCanvasVisible(false);
            return;
        }

        StopCoroutine(reconnectCoroutine);
        reconnectCoroutine = null;
        SetReconnectCanvasVisible(false);
    }

    private void SetReconnectCanvasVisible(bool visible)
    {
        if (reconnectCanvasGroup == null)
            return;

        // Interactable and blocksRaycasts follow alpha, so the hidden overlay does not capture
        // input.
        reconnectCanvasGroup.alpha = visible ? 1f : 0f;
        reconnectCanvasGroup.interactable = visible;
        reconnectCanvasGroup.blocksRaycasts = visible;
    }

    private IEnumerator ReconnectLoopCoroutine()
    {
        SetReconnectCanvasVisible(true);
        reopenRequestedThisDisconnect = false;
        reopenRequestInFlight = false;
        float reconnectStartedAt = Time.realtimeSinceStartup;
        // The initial 2-second grace period ends early if ShouldReconnect turns false, for example
        // when the client connects.
        float initialWaitEnd = Time.realtimeSinceStartup + InitialReconnectDelaySeconds;
        while (ShouldReconnect() && Time.realtimeSinceStartup < initialWaitEnd)
            yield return null;

        while (ShouldReconnect())
        {
            // Elapsed time is counted from the start of the loop, so with the 15-second constant
            // the reopen request fires on the first check at or after 15 seconds.
            if (!reopenRequestedThisDisconnect
                && !reopenRequestInFlight
                && Time.realtimeSinceStartup - reconnectStartedAt >= ReopenTriggerDelaySeconds)
            {
                reopenRequestedThisDisconnect = true;
                StartCoroutine(CoRequestReopenForCurrentPort());
            }

            // A client that is active but not connected is stopped first. The next iteration then
            // finds it inactive and calls StartClient.
            if (NetworkClient.active && !NetworkClient.isConnected)
            {
                StopClient();
                yield return null;
            }
            else
            {
                if (!NetworkClient.active)
                {
                    Logger.Log("Reconnect: attempting StartClient");
                    StartClient();
                }
                // With the default of 15 seconds, a client is started at most once per interval.
                // Connecting makes ShouldReconnect false, which ends the wait and the loop.
                float waitEnd = Time.realtimeSinceStartup + reconnectIntervalSeconds;
                while (ShouldReconnect() && Time.realtimeSinceStartup < waitEnd)
                    yield return null;
            }
        }

        // Clears the handle, so the next disconnect can start a new loop.
        reconnectCoroutine = null;
        SetReconnectCanvasVisible(false);
    }

    private bool ShouldReconnect()
    {
        // Reconnecting is ruled out by an intentional disconnect, a running server, an existing
        // connection or a finished game.
        if (s_IntentionalClientDisconnect)
            return false;
        if (NetworkServer.active)
            return false;
        if (NetworkClient.isConnected)
            return false;
        if (GameManager.instance != null && GameManager.instance.isGameEnded)
            return false;
        return true;
    }

    private IEnumerator CoRequestReopenForCurrentPort()
    {
        reopenRequestInFlight = true;
        int port = Cupid.RoomPort;
        // A port of zero or below cannot be reopened, so the request is skipped and the in-flight
        // flag is cleared.
        if (port <= 0)
        {
            Logger.Log("Reconnect: skipping /reopen because room port is invalid");
            reopenRequestInFlight = false;
            yield break;
        }

        string cupidUri = Cupid.CupidURI;
        string password = Cupid.SettingsPassword;
        if (string.IsNullOrWhiteSpace(cupidUri) || string.IsNullOrEmpty(password))
        {
            Logger.Log("Reconnect: skipping /reopen because Cupid URI/password is not available");
            reopenRequestInFlight = false;
            yield break;
        }

        // The password is URL-escaped and the integer port is appended unchanged.
        string query = "?password=" + UnityWebRequest.EscapeURL(password) + "&port=" + port;
        // The admin path is tried first and plain /reopen second. The first 2xx response stops the
        // loop.
        string[] endpointCandidates = new[]
        {
            cupidUri.TrimEnd('/') + "/internal/admin/reopen" + query,
            cupidUri.TrimEnd('/') + "/reopen" + query,
        };

        bool success = false;
        for (int i = 0; i < endpointCandidates.Length; i++)
        {
            string url = endpointCandidates[i];
            // The using block disposes each request after its attempt.
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                yield return req.SendWebRequest();

                string resp = req.downloadHandler != null ? req.downloadHandler.text : "";
                if (req.result == UnityWebRequest.Result.Success && req.responseCode >= 200 && req.responseCode < 300)
                {
                    Logger.Log("Reconnect: /reopen success on port " + port + ". Response: " + resp);
                    success = true;
                    break;
                }

                // Split('?')[0] strips the query string, so the password does not appear in the
                // log.
                Logger.Log("Reconnect: /reopen failed at " + url.Split('?')[0] + " status " + req.responseCode + " error: " + req.error + " body: " + resp);
            }
        }

        if (!success)
            Logger.Log("Reconnect: all /reopen endpoint attempts failed.");
        // Cleared here and on both early exits, so a later disconnect episode can request a reopen
        // again.
        reopenRequestInFlight = false;
    }
}
