// The scenes that the engine would load from its scene files: each builder makes the objects that
// the game's code looks up, with every reference field filled. Missing art and sound are blank
// placeholders.
using System;
using System.Reflection;
using Mirror;
using Mirror.SimpleWeb;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Each Build method creates one scene's objects by hand. Fill then makes a child object for every
/// reference field still unset, named after the field, so the game code finds its references. Move
/// afterwards re-parents those generated children by name into the panels where they belong, so it
/// has to run after the Fill that made them.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Walls go on this layer, and the ball's wallLayerMask is 1 &lt;&lt; 8, which is 256.
    /// </summary>
    public const int WallLayer = 8;

    // -------------------- Intro --------------------

    public static void BuildIntro()
    {
        var login = new GameObject("LoginManager").AddComponent<LoginManager>();
        Transform root = new GameObject("LoginCanvas").transform;
        // Fill creates children named after the login manager's fields. The Move calls below find
        // them by those names under root.
        Fill(login, root);
        Transform loginPanel = Child(root, "LoginPanel").transform;
        Transform registerPanel = Child(root, "RegisterPanel").transform;
        Move(root, loginPanel, "usernameInputLogin", "passwordInputLogin", "btnLogin");
        Move(root, registerPanel, "usernameInputRegister", "emailInputRegister", "passwordInputRegister", "btnRegister");
        // Find returns null for a name that is not a child, so Move fails with a null reference if
        // Fill did not create that panel or field child.
        Move(root, root.Find("serverUpdatePanel"), "btnServerUpdate");
        Move(root, root.Find("errorPanel"), "serverErrorMessageTxt", "btnErrorClose");
        Move(root, root.Find("warningPanel"), "serverWarningMessageTxt", "btnWarningClose");
        var tabs = Child(root, "Tabs").AddComponent<TabGroup>();
        // Buttons and contents pair up by index: tab 0 shows the login panel and tab 1 the
        // register panel.
        tabs.buttons = new[] { Btn(tabs.transform, "tabLogin", "Sign in"), Btn(tabs.transform, "tabRegister", "Register") };
        tabs.contents = new[] { loginPanel.gameObject, registerPanel.gameObject };

        var loader = new GameObject("LevelLoadManager");
        loader.AddComponent<CanvasGroup>();
        var levelLoad = loader.AddComponent<LevelLoadManager>();
        Fill(levelLoad, loader.transform);
        // matchmadeUI and these children all come from Fill, so they can only be moved after it.
        Move(loader.transform, levelLoad.matchmadeUI.transform, "p1_red", "p2_red", "p1_blue", "p2_blue", "p1_icon", "p2_icon",
            "p1_name", "p2_name", "p1_l10", "p2_l10", "txtMiddle", "txtRcPrize", "p1_winner", "p2_winner");

        MakeAudioManager();
        Make<StatCanvas>("StatCanvas");
    }

    public static AudioManager MakeAudioManager()
    {
        var audio = Make<AudioManager>("AudioManager");
        // Silent mono clips at 8000 Hz. For example, 3 seconds gives 24000 samples.
        audio.audioDirectory.introMusic = Clip("introMusic", 3f);
        audio.audioDirectory.menuMusic = Clip("menuMusic", 60f);
        audio.audioDirectory.gameMusic = Clip("gameMusic", 60f);
        // Both crowd sources exist only after Make's Fill, and they are set to loop.
        foreach (AudioSource source in new[] { audio.crowdSfxSourceA, audio.crowdSfxSourceB })
            source.loop = true;
        return audio;
    }

    // -------------------- MainMenu --------------------

    public static void BuildMainMenu()
    {
        var menu = Make<MainMenuManager>("MainMenuManager");
        Transform root = menu.transform;
        Move(root, root.Find("statsPanel"), "usernameText", "ccText", "rcText");
        Move(root, menu.gameModesScreen.transform, "btnPlay", "rcPlayText", "entryFeeTxt", "rcPrizeTxt");
        Move(root, menu.dummyBuyScreen.transform, "btnBuyUsd5", "btnBuyUsd20", "btnBuyUsd50");
        Move(root, menu.withdrawalScreen.transform, "btnWithdrawal", "btnPaste", "inputCryptoAddress", "txtWithdrawStatus");
        Move(root, menu.mainMenuScreen.transform, "toggleSfx", "toggleMusic");
        Btn(menu.mainMenuScreen.transform, "btnGameModes", "Play", menu.ShowGameModesScreen);
        Btn(menu.mainMenuScreen.transform, "btnBuyRc", "Buy RC", menu.ShowDummyBuyScreen);
        Btn(menu.mainMenuScreen.transform, "btnWithdrawalScreen", "Withdraw", menu.ShowWithdrawalScreen);
        // Each sub-screen gets a Back button named after the screen, for example
        // "btnBackgameModesScreen", and starts hidden, so the main menu screen shows first.
        foreach (GameObject screen in new[] { menu.gameModesScreen, menu.dummyBuyScreen, menu.withdrawalScreen })
        {
            Btn(screen.transform, "btnBack" + screen.name, "Back", menu.ShowMainMenuScreen);
            screen.SetActive(false);
        }
        foreach (ToggleButton toggle in new[] { menu.toggleSfx, menu.toggleMusic })
        {
            // Reuses the toggle's Image when it has one, otherwise adds one, and gives it blank on
            // and off sprites.
            var image = toggle.GetComponent<Image>() ?? toggle.gameObject.AddComponent<Image>();
            toggle.toggleSpriteData = new[] { new ToggleSpriteData { target = image, onSprite = Blank("on"), offSprite = Blank("off") } };
        }

        var tutorial = new GameObject("TutorialManagerMainMenu").AddComponent<TutorialManagerMainMenu>();
        // Assigned before Fill, which skips fields that are already set, so the tutorial points at
        // the menu's buy screen rather than a new child.
        tutorial.buyScreen = menu.dummyBuyScreen;
        Fill(tutorial, tutorial.transform);
        Transform tutorialPanel = tutorial.tutorialPanel.transform;
        Move(tutorial.transform, tutorialPanel, "screen1", "screen2", "screen3", "screen4", "screen5", "screen6");
        Move(tutorial.transform, tutorial.screen1.transform, "btnNext1", "btnSkip");
        Move(tutorial.transform, tutorial.screen2.transform, "btnNext2");
        Move(tutorial.transform, tutorial.screen6.transform, "btnFinish");
        string[] steps = { "Welcome", "Buy RC to play", "Open the shop", "Get your RC", "Choose a game mode", "Press Play" };
        GameObject[] screens = { tutorial.screen1, tutorial.screen2, tutorial.screen3, tutorial.screen4, tutorial.screen5, tutorial.screen6 };
        // Step text i goes on screen i, and every screen starts hidden.
        for (int i = 0; i < screens.Length; i++)
        {
            Text(screens[i].transform, "txtStep", steps[i]);
            screens[i].SetActive(false);
        }

        var lobby = Make<CupidLobby>("CupidLobby");
        // The cancel button sits on the game modes screen and calls the lobby's Cancel.
        Btn(menu.gameModesScreen.transform, "btnCancelMatchmaking", "Cancel", lobby.Cancel);
    }

    // -------------------- Game --------------------

    public static void BuildGame(bool server)
    {
        // Only the server build makes an AudioManager in this scene.
        if (server)
            MakeAudioManager();

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 0f, -10f);
        var cam = camera.AddComponent<Camera>();
        cam.orthographic = true;
        // The camera looks from z -10 and shows 5 units each way vertically. GameManager's stretch
        // multiplier divides by this size.
        cam.orthographicSize = 5f;
        camera.AddComponent<CameraEffects>();

        var netObject = new GameObject("NetManager");
        netObject.AddComponent<SimpleWebTransport>();
        var net = netObject.AddComponent<NetManager>();
        // Marked as a prefab so it stays out of the scene, and the network manager spawns copies
        // of it.
        var playerPrefab = Prefab("NetPlayer");
        playerPrefab.AddComponent<NetworkIdentity>();
        playerPrefab.AddComponent<NetPlayer>();
        net.playerPrefab = playerPrefab;
        Fill(net, netObject.transform);
        // Reads a private field by name after Fill has created it, so the string must match the
        // field's name.
        var reconnect = (CanvasGroup)typeof(NetManager).GetField("reconnectCanvasGroup", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net);
        reconnect.alpha = 0f;
        Text(reconnect.transform, "txtReconnecting", "Connection lost. Reconnecting...");

        new GameObject("GameManager", typeof(NetworkIdentity), typeof(GameManager));
        new GameObject("CupidConnector").AddComponent<CupidConnector>();

        BuildGameCanvas();
        BuildGameOverCanvas();

        // A null parent makes it a root object.
        var field = Child(null, "FieldMarkings");
        var effects = Make<TeamSpecificEffects>("TeamSpecificEffects");
        effects.flipY = new[] { field.transform };

        var dev = new GameObject("DevSettingsPanel").AddComponent<DevSettingsPanel>();
        // The item prefab is filled on its own, because Fill on the panel only makes fields that
        // are unset.
        dev.devOptionItemPrefab = Prefab("DevOptionItem").AddComponent<DevOptionItem>();
        Fill(dev.devOptionItemPrefab, dev.devOptionItemPrefab.transform);
        Fill(dev, dev.transform);

        BuildPitch();
    }

    static void BuildGameCanvas()
    {
        var canvas = new GameObject("GameCanvas").AddComponent<GameCanvas>();
        var input = Child(canvas.transform, "gameInputPanel");
        input.AddComponent<Image>();
        // Set before Fill so the panel that carries the Image is kept.
        canvas.gameInputPanel = input.AddComponent<EventTrigger>();
        Fill(canvas, canvas.transform);
        Text(canvas.waitingForOpponentPanel.transform, "txtWaiting", "Waiting for opponent...");
        Text(canvas.timeoutForOpponentPanel.transform, "txtTimeout", "Your opponent has not joined yet.");
        Move(canvas.transform, canvas.emotesPanel, "textEmotesParent", "emojiEmotesParent");
        foreach (string emote in new[] { "GG", "Nice shot!", "Oops!" })
            Btn(canvas.textEmotesParent, "emote " + emote, emote);
        for (int i = 0; i < 3; i++)
            Btn(canvas.emojiEmotesParent, "emoji" + i, "emoji " + i);
        var textEmote = Prefab("TextEmote");
        textEmote.AddComponent<Image>();
        textEmote.AddComponent<Button>();
        Text(textEmote.transform, "txtEmote", "");
        canvas.textEmotePrefab = textEmote;
    }

    static void BuildGameOverCanvas()
    {
        var root = new GameObject("GameOverCanvas");
        root.AddComponent<CanvasGroup>();
        var over = root.AddComponent<GameOverCanvas>();
        // The countdown text is assigned before Fill so Fill keeps this label and its flash
        // component.
        var countdown = Text(root.transform, "countdownTxt", "Returning to menu in {t}");
        countdown.gameObject.AddComponent<TextColorFlash>();
        over.countdownTxt = countdown;
        Fill(over, root.transform);
        Btn(over.txtBetLimitWarning.transform, "btnBetLimit", "Change");
        Move(root.transform, over.rematchPanel.transform, "rematchPopup");
        Move(root.transform, over.rematchPopup, "txtMyRCBalance", "txtOpponentRCBalance", "txtSelectedBet", "betSlider", "btnConfirmBet", "btnCancelBet");
        Move(root.transform, over.betLimitAdjustPanel.transform, "betLimitSlider", "txtBetLimitSliderValue", "btnBetLimitAdjustAccept", "btnBetLimitAdjustCancel");
        // Alpha 0 starts both panels invisible.
        over.rematchPanel.alpha = 0f;
        over.betLimitAdjustPanel.alpha = 0f;
    }

    /// <summary>
    /// A 5 x 9 pitch: Red's pucks in the lower half attack the upper goal, which scores for Red;
    /// Blue's pucks in the upper half attack the lower goal.
    /// </summary>
    static void BuildPitch()
    {
        // The side walls are 0.5 wide at x ±2.75, so their inner faces sit at ±2.5, giving a width
        // of 5.
        Wall("WallLeft", new Vector2(-2.75f, 0f), new Vector2(0.5f, 12f));
        Wall("WallRight", new Vector2(2.75f, 0f), new Vector2(0.5f, 12f));
        foreach (float side in new[] { 1f, -1f })
        {
            // The end walls span x 1.0 to 2.75 on each side, leaving a mouth from -1 to 1. Their
            // inner faces at y ±4.5 give a length of 9.
            Wall("WallEnd", new Vector2(-1.875f, 4.75f * side), new Vector2(1.75f, 0.5f));
            Wall("WallEnd", new Vector2(1.875f, 4.75f * side), new Vector2(1.75f, 0.5f));
            Wall("WallGoalBack", new Vector2(0f, 6f * side), new Vector2(3f, 0.5f));
            // The side posts' inner faces at x ±1, together with the back wall at y ±6, form a
            // pocket behind each mouth.
            Wall("WallGoalSide", new Vector2(-1.25f, 5.25f * side), new Vector2(0.5f, 1.5f));
            Wall("WallGoalSide", new Vector2(1.25f, 5.25f * side), new Vector2(0.5f, 1.5f));

            var goalObject = new GameObject(side > 0 ? "GoalTop" : "GoalBottom", typeof(NetworkIdentity));
            goalObject.transform.position = new Vector3(0f, 5.3f * side, 0f);
            var trigger = goalObject.AddComponent<BoxCollider2D>();
            // The trigger spans y 4.85 to 5.75 and x -1 to 1, inside the pocket.
            trigger.size = new Vector2(2f, 0.9f);
            trigger.isTrigger = true;
            // The top goal credits Red and the bottom goal credits Blue.
            goalObject.AddComponent<Goal>().team = side > 0 ? Team.Red : Team.Blue;
        }

        // Spots lie in the lower half. Blue's side of -1 mirrors them, so (1.3, -2.8) becomes
        // (-1.3, 2.8).
        Vector2[] spots = { new Vector2(0f, -1.5f), new Vector2(-1.3f, -2.8f), new Vector2(1.3f, -2.8f) };
        foreach (Team team in new[] { Team.Red, Team.Blue })
        {
            float side = team == Team.Red ? 1f : -1f;
            for (int i = 0; i < spots.Length; i++)
                MakePuck(team, $"{team}Puck{i}", spots[i] * side);
        }

        var ballObject = Body("Ball", Vector2.zero, 0.3f, 1f);
        ballObject.tag = "Player";
        // Gives the ball the mask for the wall layer only.
        ballObject.AddComponent<Ball>().wallLayerMask = 1 << WallLayer;
    }

    static void Wall(string name, Vector2 position, Vector2 size)
    {
        var wall = new GameObject(name) { tag = "wall", layer = WallLayer };
        wall.transform.position = position;
        wall.AddComponent<BoxCollider2D>().size = size;
    }

    static GameObject Body(string name, Vector2 position, float radius, float mass)
    {
        // NetworkIdentity is added with the object, before NetworkTransform is added below.
        var go = new GameObject(name, typeof(NetworkIdentity));
        go.transform.position = position;
        var rb = go.AddComponent<Rigidbody2D>();
        rb.mass = mass;
        rb.gravityScale = 0f;
        go.AddComponent<CircleCollider2D>().radius = radius;
        go.AddComponent<NetworkTransform>();
        return go;
    }

    static void MakePuck(Team team, string name, Vector2 position)
    {
        var go = Body(name, position, 0.35f, 5f);
        go.tag = "Puck";
        // Pucks do not spin.
        go.GetComponent<Rigidbody2D>().freezeRotation = true;
        var line = Child(go.transform, "lineRenderer").AddComponent<LineRenderer>();
        line.enabled = false;
        var puck = go.AddComponent<Puck>();
        puck.team = team;
        puck.lineRenderer = line;
        // Runs after lineRenderer is assigned, so Fill keeps it. The marker values are set after
        // Fill.
        Fill(puck, go.transform);
        puck.markerRotateSpeed = 90f;
        puck.markerBounceIntensity = 0.05f;
        puck.markerBounceSpeed = 4f;
    }

    // -------------------- Helpers --------------------

    static T Make<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        var component = go.AddComponent<T>();
        Fill(component, go.transform);
        return component;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        // Without a parent, the object stays at the scene root.
        if (parent != null)
            go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>An object kept out of every scene that Instantiate copies.</summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        Engine.MarkPrefab(go);
        return go;
    }

    static void Move(Transform from, Transform to, params string[] names)
    {
        // Transform.Find looks among direct children, so every name must be a direct child of
        // from.
        foreach (string name in names)
            from.Find(name).SetParent(to, false);
    }

    static TMP_Text Text(Transform parent, string name, string text)
    {
        var label = Child(parent, name).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Button Btn(Transform parent, string name, string label, UnityAction onClick = null)
    {
        var go = Child(parent, name);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        // The caption is a child named "label".
        Text(go.transform, "label", label);
        if (onClick != null)
            button.onClick.AddListener(onClick);
        return button;
    }

    static Sprite Blank(string name) => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

    /// <summary>
    /// Mono at 8000 Hz, with seconds × 8000 samples truncated. For example, 1 second gives 8000.
    /// </summary>
    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 8000), 1, 8000, false);

    /// <summary>
    /// Fills the unset reference fields that the scene file would have set: a child object named
    /// after the field, holding the component the field wants; blank art and sound.
    /// </summary>
    public static void Fill(object target, Transform owner)
    {
        // Walks from the type up through its base types while they are declared in this assembly,
        // stopping at engine types. DeclaredOnly visits each level's fields once.
        for (Type type = target.GetType(); type != null && type.Assembly == typeof(Scenes).Assembly; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Uses the same rule as inspector serialization: public or [SerializeField], and
                // neither HideInInspector nor NonSerialized.
                if (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.IsDefined(typeof(HideInInspector)) || field.IsDefined(typeof(NonSerializedAttribute)))
                    continue;
                object value = field.GetValue(target);
                // Unity objects use their overloaded != so a destroyed reference counts as unset.
                // Boxed value types are never null and are skipped.
                if (value is UnityEngine.Object obj ? obj != null : value != null)
                    continue;
                // When MakeValue returns null, the field keeps its current value.
                object made = MakeValue(field.FieldType, field.Name, owner);
                if (made != null)
                    field.SetValue(target, made);
            }
        }
    }

    static object MakeValue(Type type, string name, Transform owner)
    {
        if (type == typeof(Sprite))
            return Blank(name);
        if (type == typeof(AudioClip))
            return Clip(name, 1f);
        // AudioClip arrays get one clip. Every other array becomes empty rather than null.
        if (type.IsArray)
            return type.GetElementType() == typeof(AudioClip) ? new[] { Clip(name, 1f) } : Array.CreateInstance(type.GetElementType(), 0);
        if (typeof(ScriptableObject).IsAssignableFrom(type))
        {
            var asset = ScriptableObject.CreateInstance(type);
            // The asset's own fields are filled too, with their children under the same owner.
            Fill(asset, owner);
            return asset;
        }
        if (type == typeof(GameObject))
            return Child(owner, name);
        // Strings, lists and other non-component types are left unset.
        if (!typeof(Component).IsAssignableFrom(type))
            return null;

        // Buttons go through Btn, which adds an Image and a caption with the field's name.
        if (type == typeof(Button))
            return Btn(owner, name, name);
        var go = Child(owner, name);
        if (type == typeof(Transform))
            return go.transform;
        // TMP_Text and Graphic cannot be added as such, so they are mapped to TextMeshProUGUI and
        // Image.
        Type concrete = type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type == typeof(Graphic) ? typeof(Image) : type;
        Component component = go.GetComponent(concrete) ?? go.AddComponent(concrete);
        // Project components are filled in turn, and their references become children of the new
        // object.
        if (concrete.Assembly == typeof(Scenes).Assembly)
            Fill(component, go.transform);
        return component;
    }
}
