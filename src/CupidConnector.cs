using System;
using Mirror;
using Mirror.SimpleWeb;
using UnityEngine;

/// <summary>
/// Connects a client that enters the Game scene to the room that matchmaking found: the host of
/// Cupid's URI and the room's port. The server's watchdog counts its players through it.
/// </summary>
public class CupidConnector : MonoBehaviour
{
    void Start()
    {
        if (NetworkServer.active)
            return;

        NetManager.instance.networkAddress = new Uri(Cupid.CupidURI).Host;
        ((SimpleWebTransport)Transport.active).port = (ushort)Cupid.RoomPort;
        Logger.Log($"Connecting to room {NetManager.instance.networkAddress}:{Cupid.RoomPort}");
        NetManager.instance.StartClient();
    }

    public static int GetActivePlayerConnectionCount()
    {
        if (!NetworkServer.active)
            return 0;

        int count = 0;
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            if (conn != null && conn.identity != null)
                count++;
        }
        return count;
    }
}
