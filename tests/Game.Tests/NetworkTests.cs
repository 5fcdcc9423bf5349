/*
 * Tests Mirror networking at three levels. First, hand-built player prefabs hosted by a plain
 * NetworkManager, with server and client in this process. Second, the Game scene started by
 * LoadGame through NetManager. Third, whole matches in which this process signs up through the UI
 * and plays Red while a GameProcess client plays Blue against the same TestBackend. The
 * constructor clears static match state left over from earlier tests, and Field reads private
 * fields by reflection for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using Mirror.SimpleWeb;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>Mirror's callers in this process (server and client) and a match between this process (Red) and a client process (Blue).</summary>
public class NetworkTests : EngineTest
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Looks the field up on o's runtime type with Any, so a private field declared only on a base
    /// class is not found.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);

    /// <summary>
    /// xUnit creates a new instance for each test, so this runs before every test and clears the
    /// player slots, dedicated reporting and stored team that a previous match may have set.
    /// </summary>
    public NetworkTests()
    {
        PlayerPrefs.FilePath = null;
        NetPlayer.RedPlayer = NetPlayer.BluePlayer = null;
        GameManager.ConfigureDedicatedMatchReporting(0);
        LoginManager.ClearMatchYourTeam();
    }

    /// <summary>
    /// Engine.MarkPrefab makes the object usable as a template for spawning rather than as a live
    /// scene object; the components are added in the order given.
    /// </summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        Engine.MarkPrefab(go);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>Mirror's own manager serving and joining on a free port in this process.</summary>
    static void Host(GameObject playerPrefab)
    {
        var go = new GameObject("NetworkManager");
        // Each test gets its own free port, so hosts from different tests never collide.
        go.AddComponent<SimpleWebTransport>().port = (ushort)TestPorts.Free();
        var manager = go.AddComponent<NetworkManager>();
        manager.playerPrefab = playerPrefab;
        // The server starts before the client so the client has something to connect to; both then
        // run in this process and exchange messages over the transport.
        manager.StartServer();
        manager.StartClient();
    }

    /// <summary>
    /// Server and client copies of every networked object live in this process, so the predicate
    /// picks one side, for example p.isServer or p.isLocalPlayer.
    /// </summary>
    static T Copy<T>(Func<T, bool> which) where T : NetworkBehaviour =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(which);

    [Fact]
    public void PlayerTakesServerColourMovesByClientAxisAndCameraFollows()
    {
        var prefab = Prefab("Player", typeof(NetworkIdentity), typeof(MeshRenderer), typeof(NetworkTransform), typeof(Player));
        // Setting the speed on the prefab before hosting means both spawned copies start with 3.
        typeof(Player).GetField("movingSpeed", Any).SetValue(prefab.GetComponent<Player>(), 3f);
        var camera = new GameObject("Camera", typeof(Camera), typeof(CameraFollower));
        camera.transform.position = new Vector3(0, 0, -10);
        Host(prefab);

        Player server = null, client = null;
        // The client's material must match the server's private color field, proving the colour
        // came from the server.
        Assert.True(RunUntil(() => (server = Copy<Player>(p => p.isServer)) != null && (client = Copy<Player>(p => p.isLocalPlayer)) != null
            && client.GetComponent<MeshRenderer>().material.color == (Color)Field(server, "color")));
        // Guards against both copies simply being white.
        Assert.NotEqual(Color.white, client.GetComponent<MeshRenderer>().material.color);
        try
        {
            // Holds the horizontal axis on until the finally block releases it, so later tests do
            // not inherit a held key.
            DeviceConsole.Execute("key Horizontal 1");
            Assert.True(RunUntil(() => client.transform.position.x > 1f && camera.transform.position.x > 0.5f, 5));
            // The client copy never leads the server copy.
            Assert.True(server.transform.position.x >= client.transform.position.x);
            Assert.Equal(-10f, camera.transform.position.z, 3);
            // The same second moves the player as far at 30 frames a second as at 120.
            float x = server.transform.position.x;
            RunFor(1f, 1f / 30f);
            float atThirty = server.transform.position.x - x;
            x = server.transform.position.x;
            RunFor(1f, 1f / 120f);
            Assert.InRange(server.transform.position.x - x, atThirty * 0.9f, atThirty * 1.1f);
        }
        finally
        {
            DeviceConsole.Execute("key Horizontal 0");
        }
    }

    [Fact]
    public void TextEmoteFromClientShowsOnClients()
    {
        var canvas = new GameObject("Canvas").transform;
        // The emote prefab needs a child named txtEmote carrying a TMP text for the message.
        var emote = Prefab("TextEmote");
        new GameObject("txtEmote", typeof(TextMeshProUGUI)).transform.SetParent(emote.transform, false);
        var prefab = Prefab("Player", typeof(NetworkIdentity), typeof(NetEmotes));
        var emotes = prefab.GetComponent<NetEmotes>();
        emotes.textEmotePrefab = emote;
        emotes.textEmotesParent = canvas;
        emotes.textEmoteDuration = 1f;
        Host(prefab);

        NetEmotes client = null;
        // Picks the client copy that is not also the server copy, so the emote is sent as a client
        // command.
        Assert.True(RunUntil(() => (client = Copy<NetEmotes>(e => e.isLocalPlayer)) != null && !client.isServer));
        client.SendTextEmote("Nice shot!");
        Assert.True(RunUntil(() => canvas.childCount > 0));
        // At 0.6 s the emote is still on screen and has grown to full scale; there is a single
        // copy even though server and client share this process.
        RunFor(0.6f);
        var shown = canvas.GetChild(0);
        Assert.Equal(1, canvas.childCount);
        Assert.Equal("Nice shot!", shown.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(1f, shown.localScale.x, 1);
        // With a 1 s duration it has to be removed well within 3 s.
        Assert.True(RunUntil(() => canvas.childCount == 0, 3));
    }

    static void LoadGame(bool join)
    {
        Program.RegisterScenes(false);
        // The room port is a fresh free port, and Red with user id 1 is set as this process's side
        // before the scene loads.
        Cupid.CupidURI = "http://127.0.0.1";
        Cupid.RoomPort = TestPorts.Free();
        GameManager.MyTeam = Team.Red;
        GameManager.RedPlayer = new MatchmadePlayer { UserId = 1, Name = "red" };
        SceneManager.LoadScene("Game");
        ((SimpleWebTransport)Transport.active).port = (ushort)Cupid.RoomPort;
        NetManager.instance.StartServer();
        // Without join only the server runs, which is enough for the dev settings test.
        if (join)
            NetManager.instance.StartClient();
    }

    [Fact]
    public void ServerErrorHandlingClientMessageReachesLogger()
    {
        var logged = new List<string>();
        // Only plain LogType.Log entries are collected; the assertion expects Mirror's error
        // there, carrying its "[Mirror/Error]" prefix.
        Application.LogCallback log = (text, _, type) => { if (type == LogType.Log) logged.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            LoadGame(true);
            Assert.True(RunUntil(() => NetPlayer.RedPlayer != null && NetPlayer.localPlayer != null && NetworkClient.isConnected));
            NetPlayer.localPlayer.AcceptRematch(100);   // on the server: the opponent's player is missing
            // The server drops the client's connection instead of rethrowing.
            Assert.True(RunUntil(() => !NetworkClient.isConnected));
            Assert.Contains(logged, l => l.StartsWith("[Mirror/Error] NetworkServer: Disconnecting connection:")
                && l.Contains("because handling a message") && l.Contains("CmdAcceptRematch") && l.Contains("NullReferenceException"));
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
    }

    [Fact]
    public void DevSettingsSlidersChangeTuning()
    {
        LoadGame(false);
        // Waits 1.5 s for the dev settings items to be built.
        RunFor(1.5f);
        var values = new Dictionary<string, float>
        {
            ["Puck Force"] = 80, ["Puck Launch Max Length"] = 4, ["Puck Launch Min Length"] = 0.5f,
            ["Ball Drag"] = 3, ["Puck Mass"] = 7, ["Puck Drag"] = 4,
        };
        var items = UnityEngine.Object.FindObjectsByType<DevOptionItem>(FindObjectsSortMode.None);
        // Exactly these six titles must exist, compared as sorted lists so that item order does
        // not matter.
        Assert.Equal(values.Keys.OrderBy(k => k), items.Select(i => i.txtTitle.text).OrderBy(k => k));
        foreach (var item in items)
            item.slider.value = values[item.txtTitle.text];
        RunFor(0.1f);

        var gm = GameManager.instance;
        // Title-to-field mapping, in order: Puck Force→puckForce, Launch Max→puckDragClampMax,
        // Launch Min→puckDragMinClamp, Ball Drag→ballMoveTime, Puck Mass→puckMass, Puck
        // Drag→puckDrag.
        Assert.Equal(new[] { 80f, 4f, 0.5f, 3f, 7f, 4f }, new[] { gm.puckForce, gm.puckDragClampMax, gm.puckDragMinClamp, gm.ballMoveTime, gm.puckMass, gm.puckDrag });
        var pucks = UnityEngine.Object.FindObjectsByType<Puck>(FindObjectsSortMode.None);
        Assert.Equal(6, pucks.Length);
        // Mass and drag reach the rigidbodies of all six pucks, and Ball Drag also sets the ball's
        // damping.
        Assert.All(pucks, p => Assert.Equal((7f, 4f), (p.rb.mass, p.rb.linearDamping)));
        Assert.Equal(3f, UnityEngine.Object.FindObjectOfType<Ball>().rb.linearDamping);
    }

    /// <summary>Red signs up, buys 5.0 RC and queues first in this process, through the start's scenes; Blue is a client process.</summary>
    static void PlayMatch(Action<GameProcess> play)
    {
        // The backend and the Blue process are disposed when play returns or throws.
        using var backend = new TestBackend(paid: true);
        using var blue = GameProcess.Client(backend);
        Program.RegisterScenes(false);
        Program.Configure(new[] { "--api", backend.Url, "--cupid", backend.Url, "--cupid-password", "cupid" });
        SceneManager.LoadScene("Intro");
        // frameCount above 2 lets the Intro scene run a few frames before the private register
        // button is checked.
        Assert.True(RunUntil(() => Time.frameCount > 2 && ((UnityEngine.UI.Button)Field(LoginManager.instance, "btnRegister")).interactable));
        foreach (string line in new[] { "click tabRegister", "type usernameInputRegister redplayer",
                     "type emailInputRegister red@example.com", "type passwordInputRegister password1", "click btnRegister" })
            DeviceConsole.Execute(line);
        // The balance text ending in " RC" shows the menu has loaded the profile; up to 15 s is
        // allowed.
        Assert.True(RunUntil(() => MainMenuManager.instance != null && ((TMP_Text)Field(MainMenuManager.instance, "rcText")).text.EndsWith(" RC"), 15));
        DeviceConsole.Execute("click btnBuyRc");
        DeviceConsole.Execute("click btnBuyUsd5");
        Assert.True(RunUntil(() => ((TMP_Text)Field(MainMenuManager.instance, "rcText")).text == "5.0 RC"));
        DeviceConsole.Execute("click btnBackdummyBuyScreen");
        DeviceConsole.Execute("click btnGameModes");
        DeviceConsole.Execute("click btnPlay");
        RunUntil(() => false, 1.5f);   // Red's first poll: first in the queue
        Assert.True(CupidLobby.instance.isMatchmaking);
        // Blue registers and queues only after Red is already matchmaking, so Red is paired first.
        blue.Register("blueplayer");
        blue.Send("click btnGameModes", "click btnPlay");
        // Up to 30 s for pairing, the room server and the match start.
        Assert.True(RunUntil(() => GameManager.instance != null && GameManager.instance.isMatchStarted && NetPlayer.localPlayer != null, 30));
        Assert.Equal(Team.Red, NetPlayer.localPlayer.myTeam);
        play(blue);
    }

    [Fact]
    public void MatchTurnByDraggingAimsStretchesShootsAndPasses() => PlayMatch(blue =>
    {
        var puck = UnityEngine.Object.FindObjectsByType<Puck>(FindObjectsSortMode.None).First(p => p.name == "RedPuck2");
        var camera = Camera.main;
        Vector3 start = puck.transform.position;
        // DeviceConsole.Start runs the drag script across frames, unlike Execute, so the predicate
        // below can sample the drag while the mouse button is held.
        DeviceConsole.Start(new StringReader("drag 1.3 -2.8 2.3 -2.8\n"), Console.Out);
        bool pressed = false;
        float size = 0, worst = 0;
        var pulls = new List<float>();
        // On every frame with the button held, the pointer is taken into the puck's local space
        // and compared with the aim line's end; the predicate only returns true once the button is
        // released after having been pressed.
        Assert.True(RunUntil(() =>
        {
            if (!Mouse.current.leftButton.isPressed)
                return pressed;
            pressed = true;
            if (!puck.isSelected || !puck.lineRenderer.enabled)
                return false;
            Vector3 pointer = puck.transform.InverseTransformPoint(camera.ScreenToWorldPoint(Mouse.current.position.ReadValue()));
            worst = Mathf.Max(worst, ((Vector2)(pointer - puck.lineEnd)).magnitude);
            pulls.Add(puck.lineEnd.magnitude);
            size = Mathf.Max(size, camera.orthographicSize);
            return false;
        }, 5));
        // The pull length has to grow by more than 0.5 over the drag, so the line stretches with
        // the pointer.
        Assert.True(pulls.Count > 3 && pulls.Last() > pulls.First() + 0.5f, string.Join(" ", pulls));
        Assert.True(worst < 0.3f, $"aim line {worst} off the pointer");
        // The camera zooms out past size 5.1 at some point during the drag.
        Assert.True(size > 5.1f, $"camera size {size}");
        Assert.True(RunUntil(() => (puck.transform.position - start).magnitude > 1f, 5));
        // After the shot the turn passes to Blue.
        blue.Until("Your Turn", 8);
    });

    [Fact]
    public void CrowdPlaysInGameCheersEachGoalAndLeavingReturnsToMenuMusic() => PlayMatch(blue =>
    {
        var audio = AudioManager.instance;
        var crowd = new[] { audio.crowdSfxSourceA, audio.crowdSfxSourceB };
        var clips = audio.audioDirectory;
        // A bed counts as playing when either crowd source is playing its first clip.
        bool Playing(AudioClip[] bed) => crowd.Any(s => s.isPlaying && s.clip == bed[0]);
        // In game the ambient crowd plays while the music is silenced.
        Assert.True(RunUntil(() => Playing(clips.crowdAmbientNoise) && audio.musicSource.volume == 0, 5));
        clips.refereeGoal = new[] { AudioClip.Create("refereeGoal", 6 * 8000, 1, 8000, false) };   // a goal's sequence now lasts 8 s
        DeviceConsole.Execute("drag 0 -1.5 0 -4.5");   // Red's straight full pull scores: the goal sequence cheers
        Assert.True(RunUntil(() => Playing(clips.crowdCheering), 8));
        blue.Send("until Your Turn 8", "drag 0 1.5 0 4.5");   // Blue scores while Red's goal is still cheered
        Assert.True(RunUntil(() => GameManager.instance.blueScore == 1, 10));
        // Once both goals are over, the crowd returns to ambient noise with no cheering left.
        Assert.True(RunUntil(() => Playing(clips.crowdAmbientNoise) && !Playing(clips.crowdCheering), 15));
        // Red can only shoot again once it is Red's turn and nothing is moving.
        Assert.True(RunUntil(() => GameManager.instance.SelectedTeam == Team.Red && !GameManager.instance.m_isMoving, 20));
        DeviceConsole.Execute("drag 0 -1.5 0 -4.5");
        Assert.True(RunUntil(() => Playing(clips.crowdCheering), 8));
        DeviceConsole.Execute("click btnLeaveGame");   // while the goal is still cheered
        // Leaving brings back the menu scene, with the music above 0.9 volume.
        Assert.True(RunUntil(() => MainMenuManager.instance != null && audio.musicSource.volume > 0.9f, 10));
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.True(audio.musicSource.isPlaying && audio.musicSource.clip == audio.audioDirectory.menuMusic);
        RunUntil(() => false, 5);
        // Five seconds later both crowd sources have stopped and hold no clip, so leaving during a
        // cheer leaves nothing playing.
        Assert.True(crowd.All(s => !s.isPlaying && s.clip == null));
    });
}
