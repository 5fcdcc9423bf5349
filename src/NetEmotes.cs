/*
 * Shows floating text emotes on every connected client. On the host, SendTextEmote sends the
 * ClientRpc and also draws the emote itself. On a client, it sends a Command that the server
 * relays through the same ClientRpc. Each emote is instantiated under textEmotesParent, pops in,
 * drifts by textEmoteMovement, shrinks and is destroyed.
 */
using Mirror;
using TMPro;
using DG.Tweening;
using UnityEngine;
using System.Collections;

/// <summary>
/// Synchronizes text emotes across all connected clients.
/// </summary>
public class NetEmotes : NetworkBehaviour
{
    public GameObject textEmotePrefab;
    public float textEmoteDuration = 5f;
    public Vector3 textEmoteMovement = new Vector3(0, 100, 0);
    public Transform textEmotesParent;
    
    public static NetEmotes instance;
    void Awake()
    {
        instance = this;
    }
    /// <summary>
    /// Send a text emote to the server, which broadcasts it to all clients.
    /// </summary>
    public void SendTextEmote(string txtName)
    {
        if (isServer)
        {
            // Host shortcut: call directly
            RpcSendTextEmote(txtName);
            ShowTextEmote(txtName);
        }
        else
        {
            CmdSendTextEmote(txtName);
        }
    }
    /// <summary>
    /// Runs on the server when a client calls it, and turns the request into a broadcast to
    /// clients.
    /// </summary>
    [Command]
    private void CmdSendTextEmote(string txtName)
    {
        // Server forwards to all clients
        RpcSendTextEmote(txtName);
    }

    [ClientRpc]
    private void RpcSendTextEmote(string txtName)
    {
        ShowTextEmote(txtName);
        
    }

    // ----------------------------------------------------------------------
    // Visual helpers
    // ----------------------------------------------------------------------
    private void ShowTextEmote(string txtName)
    {
        Debug.Log("Showing text emote: " + txtName);
        var txtEmote = Instantiate(textEmotePrefab, textEmotesParent);
        var emoteLabel = txtEmote.GetComponentInChildren<TMP_Text>();
        // With rich text off, the sent string is displayed literally and markup tags in it are not
        // interpreted.
        emoteLabel.richText = false;
        emoteLabel.text = txtName;
        // Starting from zero scale lets the first tween grow the emote in from nothing.
        txtEmote.transform.localScale = new Vector3(0, 0, 0);
        StartCoroutine(TextEmoteRoutine(txtEmote));
    }

    private IEnumerator TextEmoteRoutine(GameObject textEmote)
    {
        textEmote.transform.DOScale(1, 0.5f).SetEase(Ease.OutBack);
        // The target is computed once from the current world position. The lifetime is
        // textEmoteDuration plus 0.5 seconds, which is 5.5 seconds by default.
        textEmote.transform.DOMove(textEmote.transform.position + textEmoteMovement, textEmoteDuration).SetEase(Ease.OutBack);
        yield return new WaitForSeconds(textEmoteDuration);
        textEmote.transform.DOScale(0, 0.5f).SetEase(Ease.InBack);
        yield return new WaitForSeconds(0.5f);
        Destroy(textEmote);
    }
}
