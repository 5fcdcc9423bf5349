using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The Cupid matchmaker's address and its last read settings. The start sets the URI and the
/// settings password; matchmaking sets the room's port when a match is made.
/// </summary>
public static class Cupid
{
    public static string CupidURI;
    public static string SettingsPassword;
    public static int RoomPort;
    public static CupidSettings Settings;

    public static bool IsEndpointReady => !string.IsNullOrWhiteSpace(CupidURI);

    /// <summary>Reads GET /settings into Settings; a failed read keeps the old value.</summary>
    public static IEnumerator CoRefreshSettings()
    {
        if (!IsEndpointReady)
        {
            Logger.Log("Cupid: settings not refreshed, no endpoint");
            yield break;
        }

        string url = CupidURI.TrimEnd('/') + "/settings?password=" + UnityWebRequest.EscapeURL(SettingsPassword ?? "");
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            if (req.result != UnityWebRequest.Result.Success)
            {
                Logger.Log($"Cupid: settings request failed: {req.responseCode} {req.error} {body}");
                yield break;
            }

            try
            {
                Settings = JsonUtility.FromJson<CupidSettings>(body);
            }
            catch (Exception e)
            {
                Logger.Log($"Cupid: could not parse settings: {e.Message} body={body}");
            }
        }
    }
}
