/*
 * Singleton that plays scene-based music, a crossfaded crowd bed and one-shot effects, taking
 * every clip from an AudioDirectory. Scene loads, and Start for the first scene, go through
 * ApplyMusicForScene. The game scene fades the music out and starts the crowd bed. The menu scene
 * either fades menu music in or lets a non-looping intro finish before switching, and the intro
 * scene starts the intro. Crowd noise alternates between two sources, fading one out while the
 * other fades in, and the goal sequence switches the crowd to cheering before restoring the
 * earlier type. Mute states are loaded from PlayerPrefs in Awake and saved when toggled from
 * outside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Seconds for the music fade-out on entering the game scene and the menu fade-in on leaving
    /// it.
    /// </summary>
    [SerializeField] private float musicFadeDuration = 1f;

    [Header("Crowd bed")]
    [SerializeField] private float crowdFadeDuration = 1f;

    /// <summary>
    /// Volume the incoming crowd source fades up to on each crowd switch.
    /// </summary>
    [SerializeField] private float maxCrowdVolume = 1f;
    /// <summary>
    /// True while source A is the audible crowd source, so the next switch fades A out and B in. It
    /// flips on every crossfade and goes back to true whenever the bed is faded out.
    /// </summary>
    private bool _crowdPrimaryIsA = true;

    /// <summary>
    /// Stored as 1 for on and 0 for off. A missing key reads as on.
    /// </summary>
    private const string SfxEnabledPrefsKey = "Audio.SfxEnabled";
    private const string MusicEnabledPrefsKey = "Audio.MusicEnabled";

    [Header("Sources")]
    public AudioSource musicSource;
    public AudioSource uiSfxSource;
    public AudioSource gameSfxSource;
    public AudioSource crowdSfxSourceA;
    public AudioSource crowdSfxSourceB;

    [Header("Music")]
    public AudioDirectory audioDirectory;

    /// <summary>
    /// The first instance to wake keeps this slot, and any later copy destroys its own GameObject.
    /// </summary>
    public static AudioManager instance;

    /// <summary>
    /// Full music volume, taken from the music source's inspector volume. Every music play and
    /// fade-in uses it as its target.
    /// </summary>
    float _maxMusicVolume;
    /// <summary>
    /// Read before being overwritten on a scene change, so the menu branch can tell that it came
    /// from the game.
    /// </summary>
    bool _inGame;

    CrowdNoiseType _currentCrowdNoiseType;
    /// <summary>
    /// False until the first crowd switch, so that first call is not skipped when the requested
    /// type equals the field's default value.
    /// </summary>
    bool _crowdBedInitialized;

    /// <summary>
    /// Handle of the coroutine waiting for the intro to end. It is null when nothing is waiting.
    /// </summary>
    Coroutine _introRoutine;
    Coroutine _goalSfxSequenceRoutine;
    /// <summary>
    /// Saved only when no goal sequence is running. With two quick goals it keeps the type from
    /// before the first goal instead of Cheer.
    /// </summary>
    CrowdNoiseType _crowdTypeBeforeGoal;

    void Awake()
    {
        if (instance != null)
        {
            // The object persists across loads, so reloading the scene that holds it would
            // otherwise create a second manager.
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        // Read before LoadAudioPrefs, which changes only mute and never volume.
        _maxMusicVolume = musicSource != null ? musicSource.volume : 1f;

        LoadAudioPrefs();
    }

    void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    // First scene (never receives sceneLoaded)
    void Start()
    {
        Scene s = SceneManager.GetActiveScene();
        if (s.IsValid())
            ApplyMusicForScene(s.name);
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!scene.IsValid())
            return;

        ApplyMusicForScene(scene.name);
    }

    private void ApplyMusicForScene(string sceneName)
    {
        if (audioDirectory == null)
            return;

        // Captured before _inGame is changed below.
        bool leavingGame = _inGame;

        if (sceneName == audioDirectory.gameSceneName)
        {
            _inGame = true;
            EnableCrowdSourcesForGame();
            // Start the crowd bed with the match-start clips. SetIsBallNearGoal ignores calls
            // until something replaces this type.
            SetCrowdNoiseType(CrowdNoiseType.GameStart);


            if (musicSource != null)
                FadeOutMusic();

            return;
        }

        _inGame = false;
        // Stops the goal sequence so it cannot restore a crowd type after the bed has been faded
        // out and disabled.
        if (_goalSfxSequenceRoutine != null)
            StopCoroutine(_goalSfxSequenceRoutine);
        _goalSfxSequenceRoutine = null;
        FadeOutAndDisableCrowdSources();

        if (musicSource == null)
            return;

        // Coming from the game, menu music fades in from silence. Otherwise, on first load or
        // after the intro, the intro may still be playing and is left to finish.
        if (sceneName == audioDirectory.menuSceneName)
        {
            if (leavingGame)
            {
                StopIntroRoutine();
                FadeInMenuMusic();
            }
            else
            {
                HandleMenuSceneMusicWhileIntroMayStillPlay();
            }

            return;
        }

        // Any other scene name leaves the music as it is.
        if (sceneName == audioDirectory.introSceneName)
            StartIntroMusic();
    }

    private void StartIntroMusic()
    {
        // Without an intro clip, menu music starts at once.
        if (audioDirectory.introMusic == null)
        {
            EnsureMenuMusic();
            return;
        }

        // Keeps the intro from restarting when the intro scene loads again while it is still
        // playing.
        if (musicSource.clip == audioDirectory.introMusic && musicSource.isPlaying)
            return;

        StopIntroRoutine();

        // Kills any running fade on the source so it cannot override the volume set below.
        DOTween.Kill(musicSource);
        musicSource.Stop();
        musicSource.clip = audioDirectory.introMusic;
        // Non-looping, so isPlaying turns false at the clip's end, which is what
        // IntroThenMenuWhenDone waits for.
        musicSource.loop = false;
        musicSource.volume = _maxMusicVolume;
        musicSource.Play();

        _introRoutine = StartCoroutine(IntroThenMenuWhenDone());
    }

    private IEnumerator IntroThenMenuWhenDone()
    {
        // The wait ends when the intro finishes, another clip replaces it, or the source is
        // destroyed.
        yield return new WaitWhile(() => musicSource != null && musicSource.isPlaying && musicSource.clip == audioDirectory.introMusic);

        _introRoutine = null;

        if (musicSource == null || instance == null)
            yield break;

        // If the game scene is active by the time the intro ends, the music is left as game entry
        // set it.
        if (SceneManager.GetActiveScene().name == audioDirectory.gameSceneName)
            yield break;

        // Menu music starts at once at full volume, with no fade.
        PlayMenuTrack(_maxMusicVolume);
    }

    /// <summary>
    /// We are on menu: if intro still has the slot, either wait for its end callback,
    /// or add one if this coroutine is missing (scene reload quirks).
    /// </summary>
    private void HandleMenuSceneMusicWhileIntroMayStillPlay()
    {
        if (IsIntroStillPlaying())
        {
            // Restarts the watcher only if none exists, so two coroutines never race to start menu
            // music.
            if (_introRoutine == null)
                _introRoutine = StartCoroutine(IntroThenMenuWhenDone());
            return;
        }

        // When the intro is over, menu music is started unless it is already playing at full
        // volume.
        if (!IsMenuMusicActiveAtFullVolume())
            EnsureMenuMusic();
    }

    private bool IsIntroStillPlaying()
    {
        return audioDirectory.introMusic != null
               && musicSource.clip == audioDirectory.introMusic
               && musicSource.isPlaying;
    }

    private bool IsMenuMusicActiveAtFullVolume()
    {
        return audioDirectory.menuMusic != null
               && musicSource.clip == audioDirectory.menuMusic
               && musicSource.isPlaying
               && Mathf.Approximately(musicSource.volume, _maxMusicVolume);
    }

    private void EnsureMenuMusic()
    {
        if (audioDirectory.menuMusic == null)
            return;

        // Killing first stops a fade-in partway through. Since the volume then differs from full,
        // the check below fails and the track restarts at full volume.
        DOTween.Kill(musicSource);

        if (musicSource.clip == audioDirectory.menuMusic
            && musicSource.isPlaying
            && Mathf.Approximately(musicSource.volume, _maxMusicVolume))
            return;

        PlayMenuTrack(_maxMusicVolume);
    }

    private void PlayMenuTrack(float volume)
    {
        if (audioDirectory.menuMusic == null)
            return;

        // Always restarts the menu track from its beginning.
        musicSource.Stop();
        musicSource.clip = audioDirectory.menuMusic;
        musicSource.loop = true;
        musicSource.volume = volume;
        musicSource.Play();
    }

    private void FadeOutMusic()
    {
        StopIntroRoutine();

        DOTween.Kill(musicSource);
        // Only fades to zero. The source keeps playing silently and is not stopped.
        musicSource
            .DOFade(0f, musicFadeDuration);
    }

    private void FadeInMenuMusic()
    {
        if (audioDirectory.menuMusic == null)
            return;

        StopIntroRoutine();

        DOTween.Kill(musicSource);
        musicSource.Stop();
        musicSource.clip = audioDirectory.menuMusic;
        musicSource.loop = true;
        // Starts silent so the fade below rises from zero to full volume.
        musicSource.volume = 0f;
        musicSource.Play();

        musicSource
            .DOFade(_maxMusicVolume, musicFadeDuration);
    }

    private void StopIntroRoutine()
    {
        if (_introRoutine != null)
        {
            StopCoroutine(_introRoutine);
            _introRoutine = null;
        }
    }

    private void LoadAudioPrefs()
    {
        // Any stored value other than 1 counts as off.
        bool sfxOn = PlayerPrefs.GetInt(SfxEnabledPrefsKey, 1) == 1;
        bool musicOn = PlayerPrefs.GetInt(MusicEnabledPrefsKey, 1) == 1;

        // Loaded values are applied without being saved back.
        ToggleSFX(sfxOn, false);
        ToggleMusic(musicOn, false);
    }

    // ---------------------------------------------------------
    // SFX MUTE
    // ---------------------------------------------------------
    public void ToggleSFX(bool isOn)
    {
        ToggleSFX(isOn, true);
    }

    // ---------------------------------------------------------
    // MUSIC MUTE
    // ---------------------------------------------------------
    public void ToggleMusic(bool isOn)
    {
        ToggleMusic(isOn, true);
    }

    public bool IsSFXOn()
    {
        // All sources are muted together by ToggleSFX, so the first assigned source stands for all
        // of them. PlayerPrefs is used only when none is assigned.
        if (uiSfxSource != null)
            return !uiSfxSource.mute;
        if (gameSfxSource != null)
            return !gameSfxSource.mute;
        if (crowdSfxSourceA != null)
            return !crowdSfxSourceA.mute;
        if (crowdSfxSourceB != null)
            return !crowdSfxSourceB.mute;
        return PlayerPrefs.GetInt(SfxEnabledPrefsKey, 1) == 1;
    }

    public bool IsMusicOn()
    {
        if (musicSource != null)
            return !musicSource.mute;
        return PlayerPrefs.GetInt(MusicEnabledPrefsKey, 1) == 1;
    }

    /// <summary>
    /// Mute when volume is zero, unmute when greater than zero.
    /// </summary>
    public void SetSfxVolume(float volume)
    {
        // Only mute state changes. A positive value unmutes, but the source volume is never set
        // from it.
        ToggleSFX(volume > 0f);
    }

    /// <summary>
    /// Mute when volume is zero, unmute when greater than zero.
    /// </summary>
    public void SetMusicVolume(float volume)
    {
        ToggleMusic(volume > 0f);
    }

    private void ToggleSFX(bool isOn, bool savePreference)
    {
        if (uiSfxSource != null)
            uiSfxSource.mute = !isOn;
        if (gameSfxSource != null)
            gameSfxSource.mute = !isOn;
        if (crowdSfxSourceA != null)
            crowdSfxSourceA.mute = !isOn;
        if (crowdSfxSourceB != null)
            crowdSfxSourceB.mute = !isOn;

        if (!savePreference)
            return;

        PlayerPrefs.SetInt(SfxEnabledPrefsKey, isOn ? 1 : 0);
        // Writes the preference to disk at once instead of waiting for the application to quit.
        PlayerPrefs.Save();
    }

    private void ToggleMusic(bool isOn, bool savePreference)
    {
        if (musicSource != null)
            musicSource.mute = !isOn;

        if (!savePreference)
            return;

        PlayerPrefs.SetInt(MusicEnabledPrefsKey, isOn ? 1 : 0);
        PlayerPrefs.Save();
    }



    public void PlayWallHit(float vol = 1f)
    {
        // Random.Range with int arguments excludes the upper bound, so the index stays within 0 to
        // Length-1.
        int r = UnityEngine.Random.Range(0, audioDirectory.wallHits.Length);
        gameSfxSource.PlayOneShot(audioDirectory.wallHits[r], vol);
    }

    public void PlayBallHit(float vol = 1f)
    {
        if (audioDirectory.ballHits == null || audioDirectory.ballHits.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.ballHits.Length);
        gameSfxSource.PlayOneShot(audioDirectory.ballHits[r], vol);
    }

    public void PlayPuckHit(float vol = 1f)
    {
        if (audioDirectory.puckHits == null || audioDirectory.puckHits.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.puckHits.Length);
        gameSfxSource.PlayOneShot(audioDirectory.puckHits[r], vol);
    }

    public void PlayBallHitNet()
    {
        if (audioDirectory.ballHitNet == null || audioDirectory.ballHitNet.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.ballHitNet.Length);
        gameSfxSource.PlayOneShot(audioDirectory.ballHitNet[r]);
    }

    public void PlayGoalScoredSfxSequence()
    {
        if (gameSfxSource == null || audioDirectory == null)
            return;

        // A second goal stops the running sequence and starts it again. The crowd type saved by
        // the first goal is kept.
        if (_goalSfxSequenceRoutine != null)
            StopCoroutine(_goalSfxSequenceRoutine);
        else
            _crowdTypeBeforeGoal = _currentCrowdNoiseType;

        _goalSfxSequenceRoutine = StartCoroutine(GoalScoredSfxSequenceRoutine());
    }

    IEnumerator GoalScoredSfxSequenceRoutine()
    {
        // Local copy, so the type restored at the end is the one saved when the sequence started.
        CrowdNoiseType typeBefore = _crowdTypeBeforeGoal;
        instance.SetCrowdNoiseType(CrowdNoiseType.Cheer);

        AudioClip netClip = PickRandomClip(audioDirectory.ballHitNet);
        if (netClip != null)
        {
            gameSfxSource.PlayOneShot(netClip);
            // Each clip is waited out for its full length so the net, whistle and referee clips
            // play one after another. A group with no clips is skipped with no wait.
            yield return new WaitForSeconds(netClip.length);
        }

        AudioClip whistleClip = PickRandomClip(audioDirectory.refereeWhistle);
        if (whistleClip != null)
        {
            gameSfxSource.PlayOneShot(whistleClip);
            yield return new WaitForSeconds(whistleClip.length);
        }

        AudioClip goalClip = PickRandomClip(audioDirectory.refereeGoal);
        if (goalClip != null)
        {
            gameSfxSource.PlayOneShot(goalClip);
            yield return new WaitForSeconds(goalClip.length);
        }

        // Cleared before restoring, so a later goal treats the sequence as finished and saves a
        // fresh type.
        _goalSfxSequenceRoutine = null;
        instance.SetCrowdNoiseType(typeBefore);
    }

    static AudioClip PickRandomClip(AudioClip[] clips)
    {
        if (clips == null || clips.Length == 0)
            return null;
        int r = UnityEngine.Random.Range(0, clips.Length);
        return clips[r];
    }

    public void PlayCoinsSfx()
    {
        if (audioDirectory.coinsSfx == null || audioDirectory.coinsSfx.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.coinsSfx.Length);
        uiSfxSource.PlayOneShot(audioDirectory.coinsSfx[r]);
    }

    public void PlayTimerBeep()
    {
        if (audioDirectory.timerBeep == null || audioDirectory.timerBeep.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.timerBeep.Length);
        uiSfxSource.PlayOneShot(audioDirectory.timerBeep[r]);
    }

    public void PlayMatchMakingBeep()
    {
        if (audioDirectory.matchMakingBeep == null || audioDirectory.matchMakingBeep.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.matchMakingBeep.Length);
        uiSfxSource.PlayOneShot(audioDirectory.matchMakingBeep[r]);
    }

    public void PlayMatchFound()
    {
        if (audioDirectory.matchFound == null || audioDirectory.matchFound.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.matchFound.Length);
        uiSfxSource.PlayOneShot(audioDirectory.matchFound[r]);
    }

    public void PlayRefereeGoal()
    {
        if (audioDirectory.refereeGoal == null || audioDirectory.refereeGoal.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.refereeGoal.Length);
        gameSfxSource.PlayOneShot(audioDirectory.refereeGoal[r]);
    }

    public void PlayRefereeWhistle()
    {
        if (audioDirectory.refereeWhistle == null || audioDirectory.refereeWhistle.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.refereeWhistle.Length);
        gameSfxSource.PlayOneShot(audioDirectory.refereeWhistle[r]);
    }

    public void PlayCrowdAmbientNoise()
    {
        if (audioDirectory.crowdAmbientNoise == null || audioDirectory.crowdAmbientNoise.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.crowdAmbientNoise.Length);
        gameSfxSource.PlayOneShot(audioDirectory.crowdAmbientNoise[r]);
    }

    public void PlayCrowdAmbientNoiseNearGoal()
    {
        if (audioDirectory.crowdAmbientNoiseNearGoal == null || audioDirectory.crowdAmbientNoiseNearGoal.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.crowdAmbientNoiseNearGoal.Length);
        gameSfxSource.PlayOneShot(audioDirectory.crowdAmbientNoiseNearGoal[r]);
    }

    public void PlayCrowdCheering()
    {
        if (audioDirectory.crowdCheering == null || audioDirectory.crowdCheering.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.crowdCheering.Length);
        gameSfxSource.PlayOneShot(audioDirectory.crowdCheering[r]);
    }

    public void PlayCrowdNoiseMatchStart()
    {
        if (audioDirectory.crowdNoiseMatchStart == null || audioDirectory.crowdNoiseMatchStart.Length == 0)
            return;
        int r = UnityEngine.Random.Range(0, audioDirectory.crowdNoiseMatchStart.Length);
        gameSfxSource.PlayOneShot(audioDirectory.crowdNoiseMatchStart[r]);
    }

    /// <summary>
    /// Sets whether the ball is near a goal, switching the crowd bed accordingly.
    /// Ignored outside a match and while the crowd is on <see cref="CrowdNoiseType.GameStart"/> or cheering.
    /// </summary>
    public void SetIsBallNearGoal(bool nearGoal)
    {
        if (!_inGame)
            return;
        // Match start and cheering must not be cut short by ball-position updates.
        if (_currentCrowdNoiseType == CrowdNoiseType.Cheer || _currentCrowdNoiseType == CrowdNoiseType.GameStart)
            return;
        SetCrowdNoiseType(nearGoal ? CrowdNoiseType.NearGoal : CrowdNoiseType.Normal);
    }

    public void SetCrowdNoiseType(CrowdNoiseType type)
    {
        SetCrowdNoiseType(type, crowdFadeDuration);
    }

    public void SetCrowdNoiseType(CrowdNoiseType type, float fadeDuration)
    {
        if (audioDirectory == null || crowdSfxSourceA == null || crowdSfxSourceB == null)
            return;
        // Asking for the current type again changes nothing, so SetIsBallNearGoal can be called
        // every frame without restarting crowd clips.
        if (_crowdBedInitialized && _currentCrowdNoiseType == type)
            return;

        // A negative duration falls back to the inspector default.
        float dur = fadeDuration >= 0f ? fadeDuration : crowdFadeDuration;
        AudioClip[] clips = GetCrowdClipsForType(audioDirectory, type);
        // With no clips for the type, both sources fade out. The type is still recorded, so
        // repeated calls for it are skipped.
        if (clips == null || clips.Length == 0)
        {
            FadeOutCrowdBed(dur);
            _currentCrowdNoiseType = type;
            _crowdBedInitialized = true;
            return;
        }

        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip == null)
        {
            FadeOutCrowdBed(dur);
            _currentCrowdNoiseType = type;
            _crowdBedInitialized = true;
            return;
        }

        // Outgoing is the audible source. Incoming is the idle one, started silent and faded up.
        AudioSource outgoing = _crowdPrimaryIsA ? crowdSfxSourceA : crowdSfxSourceB;
        AudioSource incoming = _crowdPrimaryIsA ? crowdSfxSourceB : crowdSfxSourceA;

        // Killing tweens without completing them keeps an earlier fade's OnComplete from stopping
        // and clearing the source that is now being started.
        DOTween.Kill(outgoing);
        DOTween.Kill(incoming);

        incoming.clip = clip;
        incoming.loop = true;
        incoming.volume = 0f;
        incoming.Play();

        outgoing
            .DOFade(0f, dur)
            .OnComplete(() =>
            {
                outgoing.Stop();
                outgoing.clip = null;
            });

        incoming.DOFade(maxCrowdVolume, dur);

        // Marks the incoming source as audible for the next switch.
        _crowdPrimaryIsA = !_crowdPrimaryIsA;
        _currentCrowdNoiseType = type;
        _crowdBedInitialized = true;
    }

    /// <summary>
    /// Maps each crowd type to its clip group. A null result makes the caller fade the bed out.
    /// </summary>
    static AudioClip[] GetCrowdClipsForType(AudioDirectory dir, CrowdNoiseType type)
    {
        if (dir == null)
            return null;
        switch (type)
        {
            case CrowdNoiseType.GameStart:
                return dir.crowdNoiseMatchStart;
            case CrowdNoiseType.Normal:
                return dir.crowdAmbientNoise;
            case CrowdNoiseType.NearGoal:
                return dir.crowdAmbientNoiseNearGoal;
            case CrowdNoiseType.Cheer:
                return dir.crowdCheering;
            default:
                return null;
        }
    }

    private void EnableCrowdSourcesForGame()
    {
        // Needed on every game entry, because leaving the game disables both sources.
        if (crowdSfxSourceA != null)
            crowdSfxSourceA.enabled = true;
        if (crowdSfxSourceB != null)
            crowdSfxSourceB.enabled = true;
    }

    /// <summary>
    /// Leaving gameplay: fade every crowd source to silence, stop clips, then disable components.
    /// </summary>
    private void FadeOutAndDisableCrowdSources()
    {
        DOTween.Kill(crowdSfxSourceA);
        DOTween.Kill(crowdSfxSourceB);

        // Counts the assigned sources. Both are disabled only after the last one finishes fading.
        // With both assigned, pending starts at 2, the first completion lowers it to 1 and
        // returns, and the second lowers it to 0 and disables them.
        int pending = 0;
        if (crowdSfxSourceA != null)
            pending++;
        if (crowdSfxSourceB != null)
            pending++;

        if (pending == 0)
            return;

        void DecrementAndMaybeDisable()
        {
            pending--;
            if (pending > 0)
                return;

            if (crowdSfxSourceA != null)
                crowdSfxSourceA.enabled = false;
            if (crowdSfxSourceB != null)
                crowdSfxSourceB.enabled = false;

            // Reset so the next game entry's crowd switch is not skipped by the same-type check
            // and starts again with A as primary.
            _crowdBedInitialized = false;
            _crowdPrimaryIsA = true;
        }

        FadeCrowdSourceOutOrImmediate(crowdSfxSourceA, crowdFadeDuration, DecrementAndMaybeDisable);
        FadeCrowdSourceOutOrImmediate(crowdSfxSourceB, crowdFadeDuration, DecrementAndMaybeDisable);
    }

    private void FadeOutCrowdBed(float dur)
    {
        DOTween.Kill(crowdSfxSourceA);
        DOTween.Kill(crowdSfxSourceB);

        FadeCrowdSourceOut(crowdSfxSourceA, dur);
        FadeCrowdSourceOut(crowdSfxSourceB, dur);

        // Both sources are silent after this, so the next switch fades A out and B in.
        _crowdPrimaryIsA = true;
    }

    private static void FadeCrowdSourceOutOrImmediate(AudioSource source, float dur, Action onComplete)
    {
        if (source == null)
        {
            // A missing source still counts down, so the shared counter can reach zero.
            onComplete?.Invoke();
            return;
        }

        // A disabled source, or one already stopped at zero volume, is cleared at once so the
        // completion callback still runs.
        if (!source.enabled || (!source.isPlaying && Mathf.Approximately(source.volume, 0f)))
        {
            source.Stop();
            source.clip = null;
            onComplete?.Invoke();
            return;
        }

        source
            .DOFade(0f, dur)
            .OnComplete(() =>
            {
                source.Stop();
                source.clip = null;
                onComplete?.Invoke();
            });
    }

    private static void FadeCrowdSourceOut(AudioSource source, float dur)
    {
        if (source == null)
            return;

        // A source that is not playing has its clip cleared with no fade.
        if (!source.isPlaying)
        {
            source.clip = null;
            return;
        }

        source
            .DOFade(0f, dur)
            .OnComplete(() =>
            {
                source.Stop();
                source.clip = null;
            });
    }
}
