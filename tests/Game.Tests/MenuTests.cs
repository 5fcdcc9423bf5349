/*
 * End-to-end tests of the sign-in screen and main menu, run in this process against a TestBackend.
 * Backend() builds a backend and records it for disposal. Start resets the engine and Cupid
 * settings, configures the program with that backend's URL, an optional separate Cupid URL and the
 * test's prefs file, then loads the Intro scene. Tests act through DeviceConsole lines such as
 * click, type and clipboard, and poll objects by name with Until, which fails the test on timeout.
 * Within one test the prefs path carries over between Start calls, so a second Start resumes the
 * stored session and settings, while assigning NewPrefs() begins as a new install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Approves every charge with a success result and no message, whatever the user, pack or amounts.
/// </summary>
sealed class PaidBilling : IRcBilling
{
    public Task<RcBillingResult> ChargeAsync(int userId, string packId, int usd, int rcCoins) => Task.FromResult(new RcBillingResult(true, null));
}

/// <summary>The sign-in screen and the main menu, in this process, through the start's scenes and the web services stand-in.</summary>
public class MenuTests : EngineTest
{
    /// <summary>
    /// Runs once, before any test in the class, so that Intro and the later scenes can be loaded by
    /// name.
    /// </summary>
    static MenuTests() => Program.RegisterScenes(false);
    /// <summary>
    /// Backends and web apps a test creates; Dispose releases them after base.Dispose has run.
    /// </summary>
    readonly List<IDisposable> owned = new();
    /// <summary>
    /// Passed to every Start with --prefs, so whatever one run stores is seen by the next Start in
    /// the same test; tests reassign it to begin again with nothing stored.
    /// </summary>
    string prefs = NewPrefs();

    /// <summary>
    /// Each call creates a new temp directory and names p.json inside it without creating the file;
    /// the startup-gate test puts its table.json in the same directory.
    /// </summary>
    static string NewPrefs() => Path.Combine(Directory.CreateTempSubdirectory("prefs").FullName, "p.json");

    public override void Dispose()
    {
        base.Dispose();
        owned.ForEach(d => d.Dispose());
    }

    /// <summary>
    /// Forwards paid and extra to TestBackend and records the backend in owned, so it is disposed
    /// even when an assertion fails.
    /// </summary>
    TestBackend Backend(bool paid = false, params string[] extra)
    {
        var b = new TestBackend(paid, extra);
        owned.Add(b);
        return b;
    }

    /// <summary>
    /// Restarts the game from scratch while keeping the prefs file. With no cupid argument the
    /// backend's own URL answers the Cupid calls as well; one Engine.Step lets the Intro scene
    /// start before tests poll it.
    /// </summary>
    void Start(TestBackend b, string cupid = null)
    {
        Engine.Reset();
        Cupid.Settings = null;
        Program.Configure(new[] { "--api", b.Url, "--cupid", cupid ?? b.Url, "--cupid-password", "cupid", "--prefs", prefs });
        SceneManager.LoadScene("Intro");
        Engine.Step();
    }

    /// <summary>
    /// Executes the lines in order and synchronously, with no frames stepped in between beyond
    /// whatever the commands themselves run.
    /// </summary>
    static void Do(params string[] lines) { foreach (string line in lines) DeviceConsole.Execute(line); }
    /// <summary>
    /// Returns the first component of type T on an object with exactly that name, or null. The
    /// search skips inactive objects and has no defined order, so names are expected to be unique
    /// among active objects.
    /// </summary>
    static T Find<T>(string name) where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);
    static bool Shown(string name) => Find<Transform>(name) != null;
    static string Text(string name) => Find<TMP_Text>(name)?.text;
    static void Until(Func<bool> condition, float seconds = 10) => Assert.True(RunUntil(condition, seconds));
    static void SignInReady() => Until(() => Find<Button>("btnLogin")?.interactable == true);
    static MainMenuManager Menu => MainMenuManager.instance;
    /// <summary>
    /// The menu counts as ready once its username text shows the expected name and rcText is no
    /// longer the empty string, meaning the balance has been filled in.
    /// </summary>
    static void InMenu(string name) => Until(() => Menu != null && Text("usernameText") == name && Text("rcText") != "");

    static void Register(string name)
    {
        SignInReady();
        Do("click tabRegister", $"type usernameInputRegister {name}", $"type emailInputRegister {name}@example.com",
            "type passwordInputRegister password1", "click btnRegister");
        InMenu(name);
    }

    [Fact]
    public void StartupGateShowsUpdateErrorAndWaitsForWarning()
    {
        // The settings file lives in the prefs directory, so it is cleaned up with it and never
        // shared between tests.
        string file = Path.Combine(Path.GetDirectoryName(prefs), "table.json");
        var b = Backend(extra: new[] { "--table-settings", file });
        // With version 2.0 the update button wins over the error message.
        File.WriteAllText(file, "{\"version\":\"2.0\",\"error_msg\":\"Down\"}");
        Start(b);
        Until(() => Shown("btnServerUpdate"));
        Assert.False(Shown("serverErrorMessageTxt"));

        // Each Start re-runs the gate against the rewritten file. A version that needs no update
        // shows the error alone, hiding both the update button and the warning.
        File.WriteAllText(file, "{\"version\":\"1.0\",\"error_msg\":\"Down for maintenance\",\"warning_msg\":\"w\"}");
        Start(b);
        Until(() => Text("serverErrorMessageTxt") == "Down for maintenance");
        Assert.False(Shown("btnServerUpdate") || Shown("serverWarningMessageTxt"));

        File.WriteAllText(file, "{\"version\":\"1.0\",\"warning_msg\":\"Slow today\"}");
        Start(b);
        Until(() => Text("serverWarningMessageTxt") == "Slow today");
        // A full second passing does not enable sign-in by itself; only closing the warning does.
        RunFor(1);
        Assert.False(Find<Button>("btnLogin").interactable);
        Do("click btnWarningClose");
        SignInReady();
        Assert.False(Shown("serverWarningMessageTxt"));
    }

    [Fact]
    public void RegisterChecksFieldsThenOpensTheMenu()
    {
        Start(Backend());
        SignInReady();
        // Each message is asserted straight after the click, with no frames stepped, so validation
        // runs before any request. Fields are checked in this order: empty fields, then email
        // format, then password length ("pass" has 4 characters, outside 8–20; "password1" has 9).
        Do("click tabRegister", "type usernameInputRegister dave", "click btnRegister");
        Assert.Equal("Please fill in all fields", Text("error_txt"));
        Do("type emailInputRegister dave@example", "type passwordInputRegister password1", "click btnRegister");
        Assert.Equal("Please enter a valid email address", Text("error_txt"));
        Do("type emailInputRegister dave@example.com", "type passwordInputRegister pass", "click btnRegister");
        Assert.Equal("Password must be between 8 and 20 characters", Text("error_txt"));
        Do("type passwordInputRegister password1", "click btnRegister");
        InMenu("dave");
    }

    [Fact]
    public void SignInShowsTheServersErrorOrAGatewaysPageAndWorksAgainOnAReloadedSignInScreen()
    {
        var b = Backend();
        using (var http = new HttpClient())
            http.PostAsync(b.Url + "/auth/register", new StringContent("{\"username\":\"carol\",\"email\":\"c@example.com\",\"password\":\"password1\"}")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        // A separate web app on a port picked by the system (port 0) answers every login with an
        // HTML 502 page.
        var gateway = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        gateway.MapPost("/auth/login", () => Results.Content("<html><body>502 Bad Gateway</body></html>", "text/html", statusCode: 502));
        gateway.StartAsync().GetAwaiter().GetResult();
        owned.Add(gateway);
        Start(b);
        SignInReady();
        // Only the sign-in calls are redirected to the gateway; the non-JSON 502 reply appears as
        // the generic "Request failed".
        LoginManager.AuthBaseUrl = gateway.Urls.First();
        Do("type usernameInputLogin carol", "type passwordInputLogin password1", "click btnLogin");
        Until(() => Text("error_txt") == "Request failed");
        SignInReady();
        // Back on the real backend, a wrong password shows the server's own message.
        LoginManager.AuthBaseUrl = b.Url;
        Do("type passwordInputLogin password2", "click btnLogin");
        Until(() => Text("error_txt") == "Invalid username or password");
        Do("type passwordInputLogin password1", "click btnLogin");
        InMenu("carol");
        // Signed out, the sign-in scene is loaded again while the first one's manager lives on.
        typeof(LoginManager).GetMethod("InvalidateStoredSession", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        // The scene is loaded again without Start, so the engine is not reset and the earlier
        // LoginManager stays alive alongside the new screen.
        SceneManager.LoadScene("Intro");
        Engine.Step();
        SignInReady();
        Do("type usernameInputLogin carol", "type passwordInputLogin password1", "click btnLogin");
        InMenu("carol");
    }

    [Fact]
    public void StoredSessionResumesAndARefusedOneAsksToSignIn()
    {
        var b = Backend();
        Start(b);
        Register("erin");
        // Same backend and prefs, so the stored session opens the menu without signing in.
        Start(b);
        InMenu("erin");
        // A new backend has no record of erin's session; the stored one is refused and the sign-in
        // screen returns with no menu.
        Start(Backend());
        Until(() => Text("error_txt")?.Contains("Session expired. Please sign in again.") == true);
        SignInReady();
        Assert.True(Menu == null);
    }

    [Fact]
    public void MenuShowsProfileFeesFromCupidAndBlocksPlayBelowTheFee()
    {
        // Entry fee 40 and prize 72 are configured on the paid backend.
        Start(Backend(true, "--entry-fee", "40", "--rc-prize", "72"));
        Register("frank");
        Assert.Equal("0 CC", Text("ccText"));
        Buy("btnBuyUsd5");
        Assert.Equal("5.0 RC", Text("rcText"));
        // The menu shows a quarter of each configured value: 40 becomes 10.0 RC and 72 becomes
        // 18.0 RC.
        Until(() => Menu.entryFeeTxt.text == "10.0 RC" && Menu.rcPrizeTxt.text == "18.0 RC");
        // A 5.0 RC balance is below the 10.0 RC fee, so Play stays disabled and clicking it does
        // not start matchmaking.
        Until(() => Menu.rcPlayText.text == "Not enough RC to play");
        Do("click btnGameModes", "click btnPlay");
        Assert.False(Menu.btnPlay.interactable || CupidLobby.instance.isMatchmaking);
    }

    [Fact]
    public void MenuShowsDashesWhenCupidCannotBeReached()
    {
        // Nothing listens on a freshly freed port, so every Cupid request fails.
        Start(Backend(), $"http://127.0.0.1:{TestPorts.Free()}");
        Register("gina");
        Until(() => Menu.entryFeeTxt.text == "—" && Menu.rcPrizeTxt.text == "—");
    }

    void Buy(string pack)
    {
        // Whichever pack is clicked, btnBuyUsd5 turns off at once while the purchase is pending
        // and comes back once it completes.
        Do("click btnBuyRc", "click " + pack);
        Assert.False(Menu.btnBuyUsd5.interactable);
        Until(() => Menu.btnBuyUsd5.interactable);
        Do("click btnBackdummyBuyScreen");
    }

    [Fact]
    public void BuyingAPackChangesTheBalanceOnlyWhenPaid()
    {
        // Without paid, TestBackend's purchase does not add RC.
        var unpaid = Backend();
        Start(unpaid);
        Register("hank");
        Buy("btnBuyUsd5");
        Assert.Equal("0.0 RC", Text("rcText"));
        // The balance comes from the backend, so it reads 0.0 RC after a restart too.
        Start(unpaid);
        InMenu("hank");
        Assert.Equal("0.0 RC", Text("rcText"));
        // New prefs and a new paid backend let the same name register again from scratch.
        prefs = NewPrefs();
        Start(Backend(paid: true));
        Register("hank");
        Buy("btnBuyUsd20");
        Assert.Equal("20.0 RC", Text("rcText"));
    }

    [Fact]
    public void WithdrawalStatusAndTheAddressPastedAndKept()
    {
        Start(Backend());
        Register("ivy");
        Do("click btnWithdrawalScreen");
        Assert.Equal("Enter a valid wallet address to withdraw safely.", Menu.txtWithdrawStatus.text);
        // The clipboard command fills the system clipboard, which btnPaste copies into the address
        // field.
        Do("clipboard 0xABC123", "click btnPaste");
        Assert.Equal("0xABC123", Menu.inputCryptoAddress.text);
        Assert.StartsWith("Your RC balance is below the minimum", Menu.txtWithdrawStatus.text);
        // Same prefs but a different backend and user: the pasted address is still there, so it is
        // kept in the prefs rather than per account.
        Start(Backend(true));
        Register("jack");
        Buy("btnBuyUsd20");
        Do("click btnWithdrawalScreen");
        Assert.Equal("0xABC123", Menu.inputCryptoAddress.text);
        // With 20.0 RC the RC minimum is met, so the CC requirement is reported instead.
        Assert.Equal("Withdrawal costs 500 CC. Your CC balance is below 500 CC.", Menu.txtWithdrawStatus.text);
    }

    [Fact]
    public void SoundAndMusicTogglesAreKeptAcrossRestarts()
    {
        var b = Backend();
        Start(b);
        Register("kate");
        // Clicking both toggles turns them off.
        Do("click toggleSfx", "click toggleMusic");
        Assert.True(AudioManager.instance.uiSfxSource.mute && AudioManager.instance.musicSource.mute);
        Start(b);
        InMenu("kate");
        Assert.False(Menu.toggleSfx.isOn || Menu.toggleMusic.isOn);
        // After the restart both toggles load as off, and the sfx setting mutes the game sfx
        // source as well as the UI one.
        Assert.True(AudioManager.instance.gameSfxSource.mute && AudioManager.instance.musicSource.mute);
        Do("click toggleMusic");
        Assert.False(AudioManager.instance.musicSource.mute);
    }

    [Fact]
    public void MenuButtonsSwitchScreens()
    {
        Start(Backend());
        Register("liam");
        (string button, string screen, bool stats)[] switches =
            { ("btnGameModes", "btnPlay", true), ("btnBuyRc", "btnBuyUsd50", false), ("btnWithdrawalScreen", "btnPaste", false) };
        foreach (var (button, screen, stats) in switches)
        {
            Do("click " + button);
            Assert.True(Shown(screen) && !Shown("btnGameModes"));
            Assert.Equal(stats, Shown("rcText"));
            // Each screen's back button is named btnBack plus the name of the screen object, for
            // example btnBackdummyBuyScreen, which Buy clicks.
            Do($"click btnBack{Find<Button>(screen).transform.parent.name}");
            Assert.True(Shown("btnGameModes") && Shown("rcText") && !Shown(screen));
        }
    }

    [Fact]
    public void FirstRunTutorialAdvancesSkipsAndEndsWhenMatchmakingStarts()
    {
        var b = Backend(paid: true);
        Start(b);
        Register("mia");
        Assert.True(Shown("btnSkip"));
        // Skipping is stored in the prefs, so the restart with the same prefs shows no tutorial.
        Do("click btnSkip");
        Assert.False(Shown("tutorialPanel"));
        Start(b);
        InMenu("mia");
        Assert.False(Shown("tutorialPanel"));

        // Fresh prefs start the tutorial again for a new account.
        prefs = NewPrefs();
        Start(b);
        Register("noah");
        var tutorial = UnityEngine.Object.FindObjectOfType<TutorialManagerMainMenu>();
        Do("click btnNext1", "click btnNext2");
        Assert.True(tutorial.screen3.activeSelf && !tutorial.screen2.activeSelf);
        Do("click btnBuyRc");
        // Opening the buy screen moves the tutorial to screen 4, and buying the $5 pack returns to
        // the main menu on screen 5.
        Until(() => tutorial.screen4.activeSelf);
        Do("click btnBuyUsd5");
        Until(() => tutorial.screen5.activeSelf && Menu.mainMenuScreen.activeSelf);
        Do("click btnGameModes");
        Until(() => tutorial.screen6.activeSelf && Menu.btnPlay.interactable);
        Assert.True(tutorial.tutorialPanel.activeSelf);
        Do("click btnPlay");
        // Pressing Play ends the tutorial, starts matchmaking and stores 1 under the tutorial key.
        Until(() => !tutorial.tutorialPanel.activeSelf);
        Assert.True(CupidLobby.instance.isMatchmaking);
        Assert.Equal(1, PlayerPrefs.GetInt(TutorialManagerMainMenu.TUTORIAL_PREF_KEY));
        // Cancelling leaves the matchmaking queue before the test ends.
        Do("click btnCancelMatchmaking");
    }

    [Fact]
    public void MusicPlaysTheIntroClipThenTheMenuMusic()
    {
        Start(Backend());
        Until(() => AudioManager.instance != null && AudioManager.instance.musicSource.isPlaying);
        AudioSource music = AudioManager.instance.musicSource;
        AudioDirectory clips = AudioManager.instance.audioDirectory;
        // Before sign-in the music source plays the intro clip.
        Assert.Same(clips.introMusic, music.clip);
        Register("olga");
        // Reaching the menu switches the same source to the menu music.
        Until(() => music.clip == clips.menuMusic && music.isPlaying);
    }
}
