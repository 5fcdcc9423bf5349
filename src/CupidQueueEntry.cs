/*
 * Serializable value holding a player name, a user id and a last-seen count.
 */
using UnityEngine;
using System;

[System.Serializable]
public struct CupidQueueEntry
{
    public string Name;
    public long LastSeen;
    public int UserId;
}
