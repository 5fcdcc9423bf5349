/*
 * Plays a networked ball's collision sounds and tracks how close it is to the nearest goal, which
 * drives the near-goal audio state on every instance each frame. On the server only, four short
 * linecasts in Update set the touching flags. OnCollisionEnter2D reads those flags to push the
 * ball off walls it is pressed against. It plays hit sounds locally and sends them to clients
 * through RPCs. Reset glides the ball's transform back to where it stood at Awake.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public class Ball : NetworkBehaviour
{
    [HideInInspector] public Rigidbody2D rb;

    /// <summary>
    /// Captured once in Awake, so the position the ball held at that moment is the target of every
    /// Reset.
    /// </summary>
    private Vector3 startPosition;

    public LayerMask wallLayerMask;
    public float wallDetectionLength = 0.5f;

    public float wallStuckFixForce = 1;
    public float maxWallStuckVelocity = 5;

    public float nearGoalThreshold = 2.5f;

    public float distToGoal;

    public bool touchingB;
    public bool touchingL;
    public bool touchingR;
    public bool touchingT;

    /// <summary>
    /// Caches the body and the spawn pose before any Reset can run.
    /// </summary>
    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();

        startPosition = transform.position;
    }

    public void Reset(float duration)
    {
        StartCoroutine(CoroutineReset(duration));
    }

    /// <summary>
    /// Lerp clamps its factor, so the frame where t passes duration lands exactly on the start
    /// pose; a duration of zero or less never enters the loop and moves nothing.
    /// </summary>
    private IEnumerator CoroutineReset(float duration)
    {
        var t = 0f;
        var pos1 = transform.position;
        var rot1 = transform.rotation;
        while (t < duration)
        {
            t += Time.deltaTime;
            transform.position = Vector3.Lerp(pos1, startPosition, t / duration);
            transform.rotation = Quaternion.Lerp(rot1, Quaternion.identity, t / duration);

            yield return null;
        }
    }

    /// <summary>
    /// The near-goal check runs everywhere, but the touching flags are refreshed only on the
    /// server.
    /// </summary>
    private void Update()
    {
        CheckNearGoal();

        if (!isServer)
            return;
        WallDetection();
    }

    /// <summary>
    /// Measures straight-line distance to every Goal in the scene and keeps the smallest; with no
    /// goals it stays float.MaxValue and the ball never counts as near.
    /// </summary>
    private void CheckNearGoal()
    {
        var allGoals = FindObjectsByType<Goal>(FindObjectsSortMode.None);
        var closestDistance = float.MaxValue;
        foreach (var goal in allGoals)
        {
            var flatDist = Vector3.Distance(transform.position, goal.transform.position);
            if (flatDist < closestDistance) closestDistance = flatDist;
        }

        distToGoal = closestDistance;
        AudioManager.instance.SetIsBallNearGoal(distToGoal < nearGoalThreshold);
    }


    private void OnCollisionEnter2D(Collision2D collision)
    {
        // Pushback shrinks as the ball speeds up and grows with each side touched: at speed 2 with
        // max 5 the factor is 0.6, and touching two walls makes it 1.2. With a relative speed of 4
        // and a fix force of 1, each touched side then gets a push of 4.8. Opposite sides touched
        // together cancel out.
        var force = collision.relativeVelocity.magnitude;
        var percToMaxVelocity = 1 - Mathf.Clamp01(rb.linearVelocity.magnitude / maxWallStuckVelocity);

        var touchingWallCount = 0;
        if (touchingB) touchingWallCount++;
        if (touchingT) touchingWallCount++;
        if (touchingL) touchingWallCount++;
        if (touchingR) touchingWallCount++;
        percToMaxVelocity *= touchingWallCount;

        if (touchingR)
            rb.AddForce(Vector2.left * force * wallStuckFixForce * percToMaxVelocity);
        if (touchingL)
            rb.AddForce(Vector2.right * force * wallStuckFixForce * percToMaxVelocity);
        if (touchingT)
            rb.AddForce(Vector2.down * force * wallStuckFixForce * percToMaxVelocity);
        if (touchingB)
            rb.AddForce(Vector2.up * force * wallStuckFixForce * percToMaxVelocity);

        // Hit loudness scales with impact speed up to 5: a relative speed of 2.5 gives volume 0.5.
        var maxHitVelocity = 5f;
        var t = Mathf.Clamp01(force / maxHitVelocity);
        if (collision.collider.CompareTag("wall"))
        {
            AudioManager.instance.PlayWallHit(t);
            RpcWallHitAudio(t);
        }

        if (collision.collider.CompareTag("Puck"))
        {
            AudioManager.instance.PlayBallHit(t);
            RpcBallHitAudio(t);
        }
    }

    [ClientRpc]
    private void RpcWallHitAudio(float vol)
    {
        AudioManager.instance.PlayWallHit(vol);
    }

    [ClientRpc]
    private void RpcBallHitAudio(float vol)
    {
        AudioManager.instance.PlayBallHit(vol);
    }

    /// <summary>
    /// Casts from the ball's centre left, right, up and down for wallDetectionLength against
    /// wallLayerMask only.
    /// </summary>
    private void WallDetection()
    {
        var p = transform.position;

        var hitL = Physics2D.Linecast(p, p + Vector3.left * wallDetectionLength, wallLayerMask);
        touchingL = hitL.collider != null;
        var hitR = Physics2D.Linecast(p, p + Vector3.right * wallDetectionLength, wallLayerMask);
        touchingR = hitR.collider != null;
        var hitT = Physics2D.Linecast(p, p + Vector3.up * wallDetectionLength, wallLayerMask);
        touchingT = hitT.collider != null;
        var hitB = Physics2D.Linecast(p, p + Vector3.down * wallDetectionLength, wallLayerMask);
        touchingB = hitB.collider != null;
    }

    /// <summary>
    /// Red marks a direction that reported a wall, green one that did not.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = touchingL ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.left * wallDetectionLength);
        Gizmos.color = touchingR ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.right * wallDetectionLength);
        Gizmos.color = touchingT ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.up * wallDetectionLength);
        Gizmos.color = touchingB ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.down * wallDetectionLength);
    }
}
