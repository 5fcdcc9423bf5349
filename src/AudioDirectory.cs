/*
 * Holds, as a project asset made from the editor's create menu, the audio clips grouped for music,
 * effects, ball and puck hits, game beeps, referee and crowd, plus the names of three scenes. Most
 * sound entries are arrays, so a caller can pick among several variants of one sound.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "AudioDirectory", menuName = "Scriptable Objects/AudioDirectory")]
public class AudioDirectory : ScriptableObject
{
    [Header("Music")]
    public AudioClip introMusic;
    public AudioClip menuMusic;
    public AudioClip gameMusic;

    [Header("SFX")]
    public AudioClip[] coinsSfx;

    [Header("Ball")]
    public AudioClip[] ballHits;
    public AudioClip[] puckHits;
    public AudioClip[] wallHits;
    public AudioClip[] ballHitNet;

    [Header("Game")]
    public AudioClip[] timerBeep;
    public AudioClip[] matchMakingBeep;
    public AudioClip[] matchFound;

    [Header("Referee")]
    public AudioClip[] refereeGoal;
    public AudioClip[] refereeWhistle;

    [Header("Crowd")]
    public AudioClip[] crowdAmbientNoise;
    public AudioClip[] crowdAmbientNoiseNearGoal;
    public AudioClip[] crowdCheering;
    public AudioClip[] crowdNoiseMatchStart;

    [Header("Scenes")]
    public string introSceneName = "Intro";
    public string menuSceneName = "MainMenu";
    public string gameSceneName = "Game";
}
