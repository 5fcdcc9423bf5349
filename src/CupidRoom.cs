/*
 * Serializable room record pairing an array of queue entries with a game name, port, start time,
 * match id and team string.
 */
using UnityEngine;
using System;

[System.Serializable]
public struct CupidRoom
{
    public CupidQueueEntry[] Players;
    public string GameName;
    public int Port;

    public long InitTime;
    public int match_id;
    public string your_team;
}
