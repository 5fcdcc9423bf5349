/*
 * Reads the active player connection count each frame and quits the server after 65 seconds in a
 * row with none. It logs each change in the count and a countdown every ten seconds.
 */
using UnityEngine;
using System;
using Mirror;
using Mirror.SimpleWeb;

public class ServerAutoClose : MonoBehaviour
{
    private bool hasPlayerEverJoined = false;
    private float noPlayersTimer = 0f;
    /// <summary>
    /// Starts at -1 so the first count that is read gets logged.
    /// </summary>
    private int lastObservedPlayerCount = -1;
    private int lastCountdownLoggedSecond = -1;
    private const float NoPlayersTimeoutSeconds = 65f;


    void Start()
    {
        Logger.Log("Starting auto close watchdog");
    }

    void Update()
    {
        // Check the number of players in the server
        int activePlayerConnectionCount = 0;
        try
        {
            activePlayerConnectionCount = CupidConnector.GetActivePlayerConnectionCount();
        }
        catch (Exception e)
        {
            Logger.Log("Error getting active player connection count: " + e.Message);
            // A failed read skips the rest of the frame, so the timer does not advance either.
            return;
        }
        
        if (activePlayerConnectionCount != lastObservedPlayerCount)
        {
            Logger.Log("Active player connections: " + activePlayerConnectionCount);
            lastObservedPlayerCount = activePlayerConnectionCount;
        }

        if (activePlayerConnectionCount > 0)
        {
            hasPlayerEverJoined = true;
            // A player being present resets the timer, though this frame's delta is still added
            // below.
            noPlayersTimer = 0f;
            lastCountdownLoggedSecond = -1;
        }

        noPlayersTimer += Time.deltaTime;

        // Ceiling of the time left; e.g. 29.4 seconds left gives 30, which is logged once because
        // lastCountdownLoggedSecond then holds 30.
        int remainingSeconds = Mathf.CeilToInt(NoPlayersTimeoutSeconds - noPlayersTimer);
        if (remainingSeconds > 0 && remainingSeconds % 10 == 0 && remainingSeconds != lastCountdownLoggedSecond)
        {
            lastCountdownLoggedSecond = remainingSeconds;
            Logger.Log("Server will be closed due to no players in, " + remainingSeconds);
        }

        if (noPlayersTimer >= NoPlayersTimeoutSeconds)
        {
            if (hasPlayerEverJoined)
            {
                Logger.Log("All players left, exiting");
            }
            else
            {
                Logger.Log("No players joined, exiting");
            }
            // The room is reported closed before the process quits.
            GameManager.ReportDedicatedMatchRoomClosed();
            Application.Quit();
        }
    }
}
