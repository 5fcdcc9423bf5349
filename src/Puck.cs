/*
 * Drives one networked puck. It shows its team marker, and while selected it draws a drag line
 * toward the pointer with a capped length. For the local player's team it also feeds the camera a
 * stretch factor. A shared selection event decides which puck is selected, and the selection
 * marker spins and pulses during that team's turn. Puck-on-puck hits play a sound scaled by impact
 * speed, which the server also sends to clients. Resets glide the puck to a target, and a
 * scheduled reset first waits for motion to stop.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Mirror;

public class Puck : NetworkBehaviour
{
    [HideInInspector] public Rigidbody2D rb;
    [SyncVar] public bool isSelected = false;
    public LineRenderer lineRenderer;
    [SyncVar] public Team team;
    public GameObject redTeamMarker;
    public GameObject blueTeamMarker;
    public Transform selectedMarker;
    public float markerRotateSpeed;
    public float markerBounceIntensity;
    public float markerBounceSpeed;
    Vector3 markerStartScale;
    Vector3 startPosition;
    float bounceSinA;

    public Vector3 lineEnd;
    private Coroutine coroutineScheduleReset;


    /// <summary>
    /// Runs in the editor when values change, so the team marker matches the team field without
    /// entering play mode.
    /// </summary>
    void OnValidate()
    {
        UpdateTeam();
    }

    private void Awake()
    {
        UpdateTeam();

        // Base scale for the pulse in Update, which adds a sine offset to it each frame.
        markerStartScale = selectedMarker.localScale;

        rb = GetComponent<Rigidbody2D>();
        // Default target when Reset is called without a position.
        startPosition = transform.position;
    }

    private void UpdateTeam()
    {
        redTeamMarker.SetActive(team == Team.Red);
        blueTeamMarker.SetActive(team == Team.Blue);
    }

    private void Start()
    {
        GameEvents.OnSelectedPuckChanged += OnSelectedPuckChanged;
        GameManager.OnTeamChanged += OnTeamChanged;

        // Undone in OnDestroy; GameManager.instance has to exist at both points or these calls
        // throw.
        GameManager.instance.RegisterPuck(this);
    }

    private void OnDestroy()
    {
        GameEvents.OnSelectedPuckChanged -= OnSelectedPuckChanged;
        GameManager.OnTeamChanged -= OnTeamChanged;

        GameManager.instance.DisposePuck(this);
    }

    private void Update()
    {
        if (isSelected && lineRenderer != null)
        {
            Vector3 mCur = Camera.main.ScreenToWorldPoint(new Vector3(NetPlayer.curPosition.x, NetPlayer.curPosition.y, Camera.main.nearClipPlane));

            // The pointer is converted into the puck's local space and capped at puckDragClampMax;
            // e.g. with a max of 2, a pointer 5 units away yields a 2-unit line.
            lineEnd = transform.InverseTransformPoint(mCur);
            float clampMax = GameManager.instance.puckDragClampMax;
            lineEnd = Vector2.ClampMagnitude(lineEnd, clampMax);

            if (NetPlayer.localPlayer != null && team == NetPlayer.localPlayer.myTeam
                && GameManager.instance.SelectedTeam == team)
            {
                // Fraction of the maximum drag, from 0 to 1; e.g. a 1-unit line with a max of 2
                // gives 0.5 before the distance multiplier is applied.
                float baseStretchPercent = lineEnd.magnitude / clampMax;
                float distMultiplier = GameManager.instance.GetCameraStretchDistanceMultiplier(transform.position, 0.3f, 1f); //Compute fov multiplier for distant hits, to compensate camera-player distance when to zoom out.
                CameraEffects.instance.SetStretchFactor(baseStretchPercent * distMultiplier);
            }
          
            lineRenderer.positionCount = 2;
            lineRenderer.SetPosition(0, Vector3.zero);
            lineRenderer.SetPosition(1, new Vector3(lineEnd.x, lineEnd.y, 0));
        }

        selectedMarker.gameObject.SetActive(GetMarkerVisibility());
        
        if (GameManager.instance.SelectedTeam == team)
        {
            selectedMarker.Rotate(new Vector3(0, 0, 1), markerRotateSpeed * Time.deltaTime);
            // The phase grows with time, so the scale swings by up to markerBounceIntensity on
            // either side of the start scale.
            bounceSinA += Time.deltaTime * markerBounceSpeed;
            float bounce = Mathf.Sin(bounceSinA) * markerBounceIntensity;
            selectedMarker.localScale = markerStartScale + Vector3.one * bounce;
        }
    }

    /// <summary>
    /// The marker is shown only to the local player's team, while nothing is moving and on that
    /// team's turn: on every puck when none is selected, otherwise only on the selected one.
    /// </summary>
    bool GetMarkerVisibility()
    {
        if (GameManager.instance.m_isMoving)
        {
            return false;
        }
        
        if (NetPlayer.localPlayer == null)
        {
            return false;
        }

        if(NetPlayer.localPlayer.myTeam != team)
        {
            return false;
        }

        if (GameManager.instance.SelectedTeam == team)
        {
            if(GameManager.NoPuckSelected)
            {
                return true;
            }

            return isSelected;
        }

        return false;
    }

    private void OnSelectedPuckChanged(Puck puck)
    {
        // Every puck receives each selection change, so all but the chosen one clear their flag
        // and disable their line.
        isSelected = puck == this;
        lineRenderer.enabled = isSelected;

        if(NetPlayer.localPlayer == null)
        {
            return;
        }

        if (team != NetPlayer.localPlayer.myTeam)
        {
            // Zero width hides the other team's drag line on this client while the renderer stays
            // enabled.
            lineRenderer.widthMultiplier = 0;
        }
    }

    private void OnTeamChanged(Team team)
    {
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (!collision.collider.CompareTag("Puck"))
        {
            return;
        }
        
        // Both pucks receive this callback; only the one with the lower instance ID continues, so
        // each pair's hit is handled once.
        if (gameObject.GetInstanceID() >= collision.gameObject.GetInstanceID())
        {
            return;
        }

        float relativeSpeed = collision.relativeVelocity.magnitude;
        Debug.Log("Puck collision speed: " + relativeSpeed);

        float maxRelativeSpeedForClipVolume = 5f; //Above this relative speed, volume of the clips will be maxed.
        // Speed maps to a volume from 0.1 to 1; e.g. 2.5 gives 0.5, 10 gives 1, and 0.2 is raised
        // to 0.1.
        float normalizedRelative = Mathf.Clamp(relativeSpeed / maxRelativeSpeedForClipVolume, 0.1f, 1f);

        if (AudioManager.instance != null)
        {
            AudioManager.instance.PlayPuckHit(normalizedRelative);
            
            // The sound plays where the collision is simulated, and the server also relays the
            // volume to clients.
            if (isServer)
            {
                RpcPuckHitAudio(normalizedRelative);
            }
        }
    }

    [ClientRpc]
    void RpcPuckHitAudio(float vol)
    {
        AudioManager.instance.PlayPuckHit(vol);
    }

    public void Reset(Vector3? position = null, float duration = 0.5f)
    {
        Vector3 pos = position ?? startPosition;
        StartCoroutine(CoroutineReset(pos, duration));
    }

    public void ScheduleReset(Vector3 position, float duration = 0.5f)
    {
        // Only the latest scheduled coroutine is stored, so UnscheduleReset stops just that one.
        coroutineScheduleReset = StartCoroutine(CoroutineScheduleReset(position, duration));
    }

    public void UnscheduleReset()
    {
        if (coroutineScheduleReset != null)
        {
            StopCoroutine(coroutineScheduleReset);
        }
    }

    IEnumerator CoroutineScheduleReset(Vector3 position, float duration)
    {
        while (GameManager.isMoving)
        {
            yield return null;
        }

        Debug.Log("Resetting puck", gameObject);

        // The push runs from the puck toward the target but is kept within 30 degrees of the
        // puck-to-origin direction; at 90 degrees apart the slerp factor is 30/90, which lands 30
        // degrees from the origin direction. The target then moves 1.25 units along it.
        Vector3 posNorm = (position - transform.position);
        Vector3 goalPosNorm = Vector3.zero - transform.position;
        posNorm = posNorm.normalized;
        goalPosNorm = goalPosNorm.normalized;

        float slerpFactor = 30.0f;
        float angle = Vector3.Angle(posNorm, goalPosNorm);
        if (angle > slerpFactor)
        {
            posNorm = Vector3.Slerp(goalPosNorm, posNorm, slerpFactor / angle).normalized;
        }

        position += posNorm * 1.25f;

        Reset(position, duration);
    }

    IEnumerator CoroutineReset(Vector3 pos, float duration)
    {
        float t = 0;
        Vector3 pos1 = transform.position;
        Quaternion rot1 = transform.rotation;

        // Position and rotation ease linearly to the target and to upright. On the last step
        // t/duration may exceed 1, and Lerp clamps it, so the puck ends exactly on the target.
        while (t < duration)
        {
            t += Time.deltaTime;
            transform.position = Vector3.Lerp(pos1, pos, t / duration);
            transform.rotation = Quaternion.Lerp(rot1, Quaternion.identity, t / duration);
            yield return null;
        }
    }
}
