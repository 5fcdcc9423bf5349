/*
 * Runs a six-screen main-menu tutorial. It is shown when forceShow is set, and otherwise only if
 * it was never completed and the user's rc is not above zero. Screens one and two advance by
 * buttons. Later screens advance in Update once the player reaches the watched state elsewhere in
 * the menu. Completing or skipping stores a flag in PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialManagerMainMenu : MonoBehaviour
{
    public const string TUTORIAL_PREF_KEY = "tutorial_main_menu_completed";

    public bool forceShow = false;

    public GameObject tutorialPanel;

    [Header("Screen 1")]
    public GameObject screen1;
    public Button btnNext1;
    public Button btnSkip;

    [Header("Screen 2")]
    public GameObject screen2;
    public Button btnNext2;

    [Header("Screen 3")]
    public GameObject screen3;
    public GameObject buyScreen;

    [Header("Screen 4")]
    public GameObject screen4;

    [Header("Screen 5")]
    public GameObject screen5;

    [Header("Screen 6")]
    public GameObject screen6;
    public Button btnFinish;


    /// <summary>
    /// Screen tracked by Update; values below 2 leave Update idle.
    /// </summary>
    public int curScreen = 1;

    void Start()
    {
        btnNext1.onClick.AddListener(OnNext1);
        btnSkip.onClick.AddListener(OnSkip);
        btnNext2.onClick.AddListener(OnNext2);
        btnFinish.onClick.AddListener(OnTutorialCompleted);

        if (!forceShow)
        {
            if (PlayerPrefs.HasKey(TUTORIAL_PREF_KEY))
            {
                tutorialPanel.SetActive(false);
                return;
            }

            // Users whose rc is above zero skip the tutorial even without the saved key.
            if(LoginManager.CurrentUser.rc > 0)
            {
                tutorialPanel.SetActive(false);
                return;
            }
        }

        tutorialPanel.SetActive(true);

        screen1.SetActive(true);
    }

    void OnNext1()
    {
        screen1.SetActive(false);
        screen2.SetActive(true);
        curScreen = 2;
    }

    void OnSkip()
    {
        tutorialPanel.SetActive(false);
        OnTutorialCompleted();
    }

    void OnNext2()
    {
        screen2.SetActive(false);
        screen3.SetActive(true);
        curScreen = 3;
    }

    void OnNext3()
    {
        screen3.SetActive(false);
        screen4.SetActive(true);
        curScreen = 4;
    }

    void OnNext4()
    {
        MainMenuManager.instance.ShowMainMenuScreen();
        screen4.SetActive(false);
        screen5.SetActive(true);
        curScreen = 5;
    }

    void OnNext5()
    {
        screen5.SetActive(false);
        screen6.SetActive(true);
        curScreen = 6;
    }

    public void OnTutorialCompleted()
    {
        // Start only checks that the key exists, so the stored value itself does not matter.
        PlayerPrefs.SetInt(TUTORIAL_PREF_KEY, 1);
        PlayerPrefs.Save();

        tutorialPanel.SetActive(false);
    }

    private void Update()
    {
        if(curScreen < 2)
        {
            return;
        }

        // Each step moves curScreen on, and the checks run in order, so several steps can chain
        // within one frame when their conditions already hold.
        if(curScreen == 3 && buyScreen.activeSelf)
        {
            OnNext3();
        }

        if(curScreen == 4 && LoginManager.CurrentUser.rc > 0)
        {
            OnNext4();
        }

        if (curScreen == 5 && MainMenuManager.instance.gameModesScreen.activeSelf)
        {
            OnNext5();
        }

        // Starting matchmaking on the last screen completes the tutorial.
        if (curScreen == 6 && CupidLobby.instance.isMatchmaking)
        {
            OnTutorialCompleted();
        }
    }
}
