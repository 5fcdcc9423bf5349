/*
 * Runs a persistent full-screen overlay that fades and fills in, loads a scene asynchronously
 * behind it, then fades out. One instance survives scene loads, and LoadLevel and Leave reach it
 * through the static instance. It also drives a versus panel. SetupMatchMade fills in names,
 * colors and records, and SetupGameOver adds the score and winner. The first Hide after a game
 * over closes the panel.
 */
using System.Collections;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class LevelLoadManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; later copies destroy themselves, and the static entry points use
    /// this one.
    /// </summary>
    public static LevelLoadManager instance;

    public Image contentImage;
    public float transitionDuration = 0.5f;
    
    CanvasGroup canvasGroup;
    
    /// <summary>
    /// An exact comparison, true only once the fade-in has fully finished, so calling Show mid-fade
    /// still starts new tweens.
    /// </summary>
    public bool isShowing => canvasGroup.alpha == 1f;

    [Header("Matchmade UI")]
    public GameObject matchmadeUI;
    public GameObject p1_red;
    public GameObject p2_red;
    public GameObject p1_blue;
    public GameObject p2_blue;
    public Image  p1_icon;
    public Image  p2_icon;
    public TMP_Text p1_name;
    public TMP_Text p2_name;

    public TMP_Text p1_l10;
    public TMP_Text p2_l10;

    public Sprite redIcon;
    public Sprite blueIcon;

    public TMP_Text txtMiddle;
    public TMP_Text txtRcPrize;

    [Header("Game Over UI")]
    public GameObject p1_winner;
    public GameObject p2_winner;

    /// <summary>
    /// The local player's team, which decides which score is shown first at game over.
    /// </summary>
    private Team myTeam;

    /// <summary>
    /// Static so they outlive scene loads; SetupGameOver reads them, so the MatchmadePlayer
    /// overload of SetupMatchMade must run before it.
    /// </summary>
    public static MatchmadePlayer myPlayer;
    public static MatchmadePlayer opponentPlayer;

    // Set by SetupGameOver; the matchmade UI is only hidden after a game over.
    bool gameOver;

    // True while the overlay loads the main menu, until its settings have been applied.
    public static bool BlocksMainMenuSettingsBootstrap { get; private set; }

    void Awake()
    {
        // A duplicate, such as one from a reloaded scene, removes its whole GameObject and skips
        // setup.
        if(instance != null)
        {
            Destroy(gameObject);
            return;
        }

        canvasGroup = GetComponent<CanvasGroup>();

        instance = this;
        DontDestroyOnLoad(gameObject);
        // Starts hidden with raycasts off; the hide tween runs from whatever alpha the CanvasGroup
        // starts with.
        Hide();

        matchmadeUI.SetActive(false);
    }

    public static void LoadLevel(string levelName)
    {
        instance.loadLevel(levelName);
    }

    void loadLevel(string levelName)
    {
        StartCoroutine(CoroutineLoadLevel(levelName));
    }

    IEnumerator CoroutineLoadLevel(string levelName)
    {
        instance.Show();

        // Waits for the fade-in to finish so the scene switch happens behind a full overlay.
        yield return new WaitForSeconds(transitionDuration);

        // An active versus panel stays readable for three more seconds.
        if(matchmadeUI.activeSelf)
            yield return new WaitForSeconds(3f);

        bool mainMenuDestination = levelName == "MainMenu";

        // The flag is raised before the load starts so menu code that starts during the load
        // already sees it.
        if (mainMenuDestination)
            BlocksMainMenuSettingsBootstrap = true;

        var async = SceneManager.LoadSceneAsync(levelName);

        yield return async;

        // Apply menu settings while the overlay is still up, then reveal once.
        if (mainMenuDestination)
        {
            // The settings coroutine runs while the overlay still covers the screen, and the
            // finally clears the flag whenever this block exits.
            try
            {
                var mainMenu = FindObjectOfType<MainMenuManager>();
                if (mainMenu != null)
                    yield return mainMenu.FinishLoadingScreenAndApplySettings();
            }
            finally
            {
                BlocksMainMenuSettingsBootstrap = false;
            }
        }

        instance.Hide();
    }

    public void Show()
    {   
        if(isShowing)
            return;

        // Clicks to the scene below are blocked while the overlay fades in.
        canvasGroup.blocksRaycasts = true;
        canvasGroup.interactable = true;

        contentImage.fillOrigin = 0; // bottom -> up
        canvasGroup.DOFade( 1f, transitionDuration )
            .SetEase( Ease.OutSine );

        contentImage.DOFillAmount( 1f, transitionDuration )
            .SetEase( Ease.OutSine );
    }

    public void Hide()
    {
        // Input is released at the start of the fade-out, not after it.
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        contentImage.fillOrigin = 1; // up -> bottom
        canvasGroup.DOFade( 0f, transitionDuration )
            .SetEase( Ease.InSine );

        contentImage.DOFillAmount( 0f, transitionDuration )
            .SetEase( Ease.InSine )
            .OnComplete(() => {
                // The panel closes only on the first hide after a game over, so the versus screen
                // stays up through the matchmaking load.
                if(gameOver)
                {
                    gameOver = false;
                    matchmadeUI.SetActive(false);
                }
            });
    }

    /// <summary>
    /// Only the prize label changes, formatted by CoinHelper and given an RC suffix.
    /// </summary>
    public void SetupRematch(int rc_prize, int port, int gameId)
    {
        txtRcPrize.text = CoinHelper.FormatString(rc_prize) + " RC";
    }

    public void SetupMatchMade(Team myTeam_, string myName, string opponentName, string myL10, string opponentL10, string rcPrize)
    {
        myTeam = myTeam_;

        // Player one is always the local player and player two the opponent; only the colors and
        // icons swap by team.
        matchmadeUI.SetActive(true);
        p1_winner.SetActive(false);
        p2_winner.SetActive(false);

        txtMiddle.text = "VS";

        // Any team other than Red gets the blue layout.
        if(myTeam == Team.Red)
        {
            p1_red.SetActive(true);
            p1_blue.SetActive(false);
            p2_red.SetActive(false);
            p2_blue.SetActive(true);

            p1_icon.sprite = redIcon;
            p2_icon.sprite = blueIcon;
        }
        else
        {
            p1_red.SetActive(false);
            p1_blue.SetActive(true);
            p2_red.SetActive(true);
            p2_blue.SetActive(false);

            p1_icon.sprite = blueIcon;
            p2_icon.sprite = redIcon;
        }

        p1_name.text = myName;
        p2_name.text = opponentName;

        p1_l10.text = myL10;
        p2_l10.text = opponentL10;

        txtRcPrize.text = rcPrize;
    }

    public void SetupMatchMade(Team myTeam_, MatchmadePlayer myPlayer_, MatchmadePlayer opponentPlayer_, string rcPrize)
    {
        myTeam = myTeam_;

        LevelLoadManager.myPlayer = myPlayer_;
        LevelLoadManager.opponentPlayer = opponentPlayer_;
        var myName = myPlayer_.Name;
        var opponentName = opponentPlayer_.Name;

        // For example, 7 wins and 3 losses give "L10  7 -3".
        var myL10 = $"L10  {myPlayer.l10_wins} -{myPlayer.l10_losses}";
        var opponentL10 = $"L10  {opponentPlayer.l10_wins} -{opponentPlayer.l10_losses}";

        SetupMatchMade(
            myTeam_,
            myName,
            opponentName,
            myL10,
            opponentL10,
            rcPrize
        );
    }

    public void SetupGameOver(Team winningTeam, int redScore, int blueScore)
    {
        gameOver = true;

        // The local score comes first: on team Blue, with red at 3 and blue at 1, it shows "1
        // FINAL 3".
        txtMiddle.text = $"{((myTeam == Team.Red) ? redScore : blueScore)} FINAL {((myTeam == Team.Red) ? blueScore : redScore)}";
        
        // Any winningTeam other than myTeam marks player two as the winner.
        if(myTeam == winningTeam)
        {
            p1_winner.SetActive(true);
            p2_winner.SetActive(false);
        }
        else
        {
            p1_winner.SetActive(false);
            p2_winner.SetActive(true);
        }

        // Records are refreshed from the stored player objects, here with no space before the
        // dash, as in "L10  7-3".
        p1_l10.text = $"L10  {myPlayer.l10_wins}-{myPlayer.l10_losses}";
        p2_l10.text = $"L10  {opponentPlayer.l10_wins}-{opponentPlayer.l10_losses}";
    }

    public void Leave(string levelName = "MainMenu")
    {
        // Client-initiated disconnect: mark it as intentional before stopping the client.
        NetManager.MarkIntentionalClientDisconnect();
        GameManager.instance.StopClient();
        StartCoroutine(CoroutineWaitTillDisconnection(levelName));
    }

    IEnumerator CoroutineWaitTillDisconnection(string levelName)
    {
        Show();
        
        // Polls once per frame until Mirror reports the client disconnected, then waits one more
        // second before loading.
        while (NetworkClient.isConnected)
            yield return null;

        yield return new WaitForSeconds(1f);

        // LoadLevel calls Show again, which returns early once the overlay is fully opaque.
        LoadLevel(levelName);
    }
}
