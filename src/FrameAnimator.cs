/*
 * Adds up game time and steps an index through the sprite array, writing each frame to the Image.
 * Two modes share the timer. Normal playback either loops or stops at the last frame. A one-shot
 * preview, started from the inspector, ends on the last frame.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Swaps sprites on an attached <see cref="Image"/> (UI). Uses game time (Time.deltaTime).
/// Enable <see cref="preview"/> in the inspector to start one preview pass from index 0; out-of-range indices are clamped. At runtime use Play / Stop.
/// </summary>
[ExecuteAlways]
public class FrameAnimator : MonoBehaviour
{
    public Sprite[] sprites;
    public float frameRate = 10f;
    public bool loop = true;
    public bool preview = false;
    public bool isPlaying = false;
    public int currentFrame = 0;

    /// <summary>
    /// Seconds gathered toward the next frame; whatever is left after each step carries over.
    /// </summary>
    float m_frameTimer;
    /// <summary>
    /// Set only by StartPreviewOnce and cleared once the preview reaches the last frame.
    /// </summary>
    bool m_previewPlaying;

    Image m_img;
    /// <summary>
    /// Looked up lazily because no Image is required; ApplyCurrentFrame does nothing while it is
    /// missing.
    /// </summary>
    Image img
    {
        get
        {
            if (m_img == null)
                m_img = GetComponent<Image>();
            return m_img;
        }
    }

    void OnValidate()
    {
        // Clearing the flag at once makes it act as a one-shot button, so each tick of the box
        // starts one preview.
        if (preview)
        {
            preview = false;
            StartPreviewOnce();
        }
    }

    void OnEnable() { }

    void OnDisable() { }

    void Start()
    {
        if (sprites == null || sprites.Length == 0)
            return;

        currentFrame = Mathf.Clamp(currentFrame, 0, sprites.Length - 1);
        ApplyCurrentFrame();
    }

    void Update()
    {
        // ExecuteAlways also runs Update in edit mode, but frames advance only in play mode, so an
        // edit-mode preview just shows frame 0.
        if (!Application.isPlaying)
            return;

        TickAnimation(Time.deltaTime);
    }

    void TickAnimation(float deltaTime)
    {
        if (frameRate <= 0f || sprites == null || sprites.Length == 0)
            return;

        bool animate = m_previewPlaying || isPlaying;
        if (!animate)
            return;

        m_frameTimer += deltaTime;
        float frameDuration = 1f / frameRate;
        // Steps as many frames as the elapsed time covers: frameRate 10 gives 0.1 s frames, so a
        // 0.25 s tick advances two frames and keeps 0.05 s.
        while (m_frameTimer >= frameDuration)
        {
            m_frameTimer -= frameDuration;
            // While both flags are set, preview stepping wins over normal playback.
            if (m_previewPlaying)
                AdvancePreviewFrame();
            else
                AdvanceFrame();
        }
    }

    public void Play(bool restart = false)
    {
        if (sprites == null || sprites.Length == 0)
            return;

        // Without restart, playback resumes from the current frame and the leftover timer.
        if (restart)
        {
            currentFrame = 0;
            m_frameTimer = 0f;
            ApplyCurrentFrame();
        }

        isPlaying = true;
    }

    public void Stop()
    {
        // The shown frame stays; only the timer is reset.
        isPlaying = false;
        m_frameTimer = 0f;
    }

    public void ResetToFirstFrame()
    {
        currentFrame = 0;
        m_frameTimer = 0f;
        ApplyCurrentFrame();
    }

    void StartPreviewOnce()
    {
        if (sprites == null || sprites.Length == 0)
            return;

        // Normal playback is switched off, so animation stops when the preview finishes instead of
        // carrying on.
        isPlaying = false;
        m_previewPlaying = true;
        m_frameTimer = 0f;
        currentFrame = 0;
        ApplyCurrentFrame();
    }

    void AdvancePreviewFrame()
    {
        currentFrame++;
        // Past the end, the preview clamps to the last frame and stops instead of wrapping.
        if (currentFrame >= sprites.Length)
        {
            currentFrame = sprites.Length - 1;
            m_previewPlaying = false;
        }

        ApplyCurrentFrame();
    }

    void AdvanceFrame()
    {
        currentFrame++;
        if (currentFrame >= sprites.Length)
        {
            // With 4 sprites, frame 3 advances to 4, which becomes 0 when looping; otherwise it
            // stays at 3 and playback stops.
            if (loop)
                currentFrame = 0;
            else
            {
                currentFrame = sprites.Length - 1;
                isPlaying = false;
            }
        }

        ApplyCurrentFrame();
    }

    void ApplyCurrentFrame()
    {
        if (img == null || sprites == null || sprites.Length == 0)
            return;

        // Clamping here keeps inspector-edited or stale indices in range: an index of 7 with 5
        // sprites shows frame 4.
        currentFrame = Mathf.Clamp(currentFrame, 0, sprites.Length - 1);
        img.sprite = sprites[currentFrame];
    }
}
