/*
 * Builds backend requests for a match, its winner and a rematch, and logs their results. The two
 * match builders form a URL from the match id and share BuildPatchJson, which makes a PATCH with a
 * UTF-8 JSON body. The rematch builder makes a POST the same way. Every request carries the secret
 * in the X-Dedicated-Server-Secret header and comes back unsent. The caller sends it, then passes
 * it to one of the two logging methods. The winner logger can also store the prize in
 * GameManager.MatchRcPrizeCoins.
 */
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// HTTP requests to the MATSCH backend's internal routes, authenticated with the dedicated server secret.
/// </summary>
static class DedicatedMatschInternalApi
{
    public static UnityWebRequest BuildRequest(string baseUrl, int matchId, string secret, string jsonBody)
    {
        // Trimming trailing slashes keeps a single separator, so a base of "X/" or "X" with match
        // 7 gives "X/internal/match/7".
        string trimmed = baseUrl.TrimEnd('/');
        string url = trimmed + "/internal/match/" + matchId;
        return BuildPatchJson(url, secret, jsonBody);
    }

    public static UnityWebRequest BuildWinnerRequest(string baseUrl, int matchId, string secret, string jsonBody)
    {
        string trimmed = baseUrl.TrimEnd('/');
        // This is the same URL as BuildRequest plus a winner suffix, so match 7 gives
        // "X/internal/match/7/winner".
        string url = trimmed + "/internal/match/" + matchId + "/winner";
        return BuildPatchJson(url, secret, jsonBody);
    }

    /// <summary>POST friend-room rematch (same secret header as match status PATCH).</summary>
    public static UnityWebRequest BuildRematchRequest(string baseUrl, string secret, string jsonBody)
    {
        string trimmed = baseUrl.TrimEnd('/');
        string url = trimmed + "/internal/rematch";
        // The body goes up as raw UTF-8 bytes, and the buffer download handler lets the caller
        // read the response text after sending.
        byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(jsonBody);
        UnityWebRequest req = new UnityWebRequest(url, "POST")
        {
            uploadHandler = new UploadHandlerRaw(postBytes),
            downloadHandler = new DownloadHandlerBuffer()
        };
        req.SetRequestHeader("Content-Type", "application/json");
        req.SetRequestHeader("X-Dedicated-Server-Secret", secret);
        return req;
    }

    private static UnityWebRequest BuildPatchJson(string url, string secret, string jsonBody)
    {
        byte[] patchBytes = System.Text.Encoding.UTF8.GetBytes(jsonBody);
        UnityWebRequest req = new UnityWebRequest(url, "PATCH")
        {
            uploadHandler = new UploadHandlerRaw(patchBytes),
            downloadHandler = new DownloadHandlerBuffer()
        };
        req.SetRequestHeader("Content-Type", "application/json");
        req.SetRequestHeader("X-Dedicated-Server-Secret", secret);
        return req;
    }

    public static void LogIfFailed(UnityWebRequest req)
    {
        // Unity reports Success only when no connection or HTTP error occurred, so 4xx and 5xx
        // replies land in the else branch.
        if (req.result == UnityWebRequest.Result.Success)
        {
            // The null-conditional avoids a crash when no download handler is attached.
            Logger.Log($"Dedicated match PATCH success: {req.responseCode} {req.downloadHandler?.text}");
        }
        else
        {
            Logger.Log($"Dedicated match PATCH failed: {req.responseCode} {req.error} {req.downloadHandler?.text}");
            Logger.Log($"More details : {req.url} {req.method} {req.uploadHandler.data} {req.downloadHandler.text}");
        }
    }

    /// <summary>Winner PATCH returns { ok, id, winner_id, economy } with rc_prize on success; 409 means already recorded.</summary>
    public static void LogWinnerPatchResult(UnityWebRequest req)
    {
        long code = req.responseCode;
        string bodyText = req.downloadHandler?.text ?? "";
        // Both checks must pass, so any other 2xx status falls through to the failure branch.
        if (code == 200 && req.result == UnityWebRequest.Result.Success)
        {
            try
            {
                DedicatedWinnerPatchResponse econ = JsonUtility.FromJson<DedicatedWinnerPatchResponse>(bodyText);
                // The prize is stored only when ok is true and economy is present. Otherwise
                // MatchRcPrizeCoins keeps its previous value.
                if (econ != null && econ.ok && econ.economy != null)
                {
                    GameManager.MatchRcPrizeCoins = econ.economy.rc_prize;
                }
            }
            catch (System.Exception ex)
            {
                // A parse error is only logged, and the success log below still runs.
                Logger.Log($"Dedicated winner PATCH: could not parse economy: {ex.Message} body={bodyText}");
            }
            Logger.Log($"Dedicated match winner PATCH success: {code} {bodyText}");
        }
        else if (code == 409)
        {
            // A 409 leaves MatchRcPrizeCoins untouched.
            Logger.Log($"Dedicated match winner PATCH: winner already recorded (409 idempotent), no second payout. {bodyText}");
        }
        else
        {
            Logger.Log($"Dedicated match winner PATCH failed: {code} {req.error} {bodyText}");
            Logger.Log($"More details : {req.url} {req.method} {bodyText}");
        }
    }
}

[System.Serializable]
class DedicatedWinnerPatchEconomy
{
    /// <summary>
    /// Field names must match the JSON keys exactly, because JsonUtility maps them by name.
    /// </summary>
    public int entry_fee_rc;
    public int rc_prize;
    public int participant_cc;
}

[System.Serializable]
class DedicatedWinnerPatchResponse
{
    public bool ok;
    public int id;
    public int winner_id;
    public DedicatedWinnerPatchEconomy economy;
}

/// <summary>JSON body for POST /internal/rematch.</summary>
[System.Serializable]
class DedicatedRematchRequestBody
{
    /// <summary>
    /// These names become the JSON keys of the POST body.
    /// </summary>
    public int user_red_id;
    public int user_blue_id;
    public int entry_fee;
}

/// <summary>JSON shape of MATSCH error responses.</summary>
[System.Serializable]
class DedicatedRematchErrorEnvelope
{
    /// <summary>
    /// Keys missing from the reply leave these at false and null.
    /// </summary>
    public bool ok;
    public string error;
}
