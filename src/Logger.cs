using UnityEngine;

/// <summary>
/// One log line for the game's own messages, through Debug.Log so it reaches the console and
/// Application.logMessageReceived like any other log.
/// </summary>
public static class Logger
{
    public static void Log(string message)
    {
        Debug.Log(message);
    }
}
