/*
 * Drives the main menu scene: it fills the balance labels from the signed-in profile, enables Play
 * only when RC covers the match entry fee, runs coin-pack purchases, shows the withdrawal status
 * text and switches between menu panels. Start subscribes to LoginManager's user-data event,
 * requests the profile, wires the buttons and audio toggles, and can start a coroutine that waits
 * for the Cupid endpoint, refreshes settings and applies the entry fee. Profile loads, purchases
 * and settings refreshes all end in OnUserUpdated, so the labels, the Play state and the
 * withdrawal text are recomputed together against _matchEntryFeeCoins. Without a LoginManager,
 * Awake loads scene 0 and Start returns early.
 */
using System.Collections;
using DG.Tweening;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour
{
 public const string MainMenuSceneName = "MainMenu";
 private const string CryptoAddressPrefsKey = "MainMenu.CryptoAddress";
 private const int WithdrawalFeeCc = 500;
 private const int MinimumWithdrawalRcCoins = 80;
 private const int FallbackEntryFeeCoins = 21;
 /// <summary>
 /// Read by OnPlay and OnUserUpdated. ApplyMatchmakerFeeUi sets it to the settings entry_fee when
 /// that is positive and resets it to 21 otherwise.
 /// </summary>
 private int _matchEntryFeeCoins = FallbackEntryFeeCoins; // conservative fallback; overridden by /settings when ready

 [Header("Stats")]
 [SerializeField] private GameObject statsPanel;
 [SerializeField] TMP_Text usernameText;
 [SerializeField] TMP_Text ccText;
 [SerializeField] TMP_Text rcText;

 [Header("Screens")]
 public GameObject mainMenuScreen;
 public GameObject gameModesScreen;
 public GameObject dummyBuyScreen;
 public GameObject withdrawalScreen;

 [Header("Play")]
 public Button btnPlay;
 public TMP_Text rcPlayText;
 public TMP_Text entryFeeTxt;
 public TMP_Text rcPrizeTxt;

 [Header("Dummy Buy")]
 public Button btnBuyUsd5;
 public Button btnBuyUsd20;
 public Button btnBuyUsd50;

 [Header("Withdrawal")]
 public Button btnWithdrawal;
 public Button btnPaste;
 public TMP_InputField inputCryptoAddress;
 public TMP_Text txtWithdrawStatus;
 private bool isCoinBuyInProgress;

 [Header("Audio")]
 public ToggleButton toggleSfx;
 public ToggleButton toggleMusic;

 public static MainMenuManager instance;

 void Awake()
 {
 // Opening this scene without the sign-in singleton loads build index 0. The static instance is
 // still assigned below.
 if (LoginManager.instance == null)
 {
 SceneManager.LoadScene(0);
 }

 instance = this;
 }

 void Start()
 {
 if (LoginManager.instance == null)
 return; // Awake is already loading the sign-in scene
 LoginManager.OnUserDataUpdated += OnUserUpdated;
 // The labels stay blank until the profile callback fills them, so values from an earlier user are
 // not shown.
 usernameText.text = "";
 ccText.text = "";
 rcText.text = "";

 // Authoritative profile load. Do not trust PlayerPrefs.username for display.
 LoginManager.instance.GetUserData((success, error, user) =>
 {
 if (success)
 OnUserUpdated(user);
 else
 {
 // When the profile fails to load, Play is disabled and the error is shown. Only a later
 // OnUserUpdated enables it again.
 if (btnPlay != null)
 btnPlay.interactable = false;
 if (rcPlayText != null)
 rcPlayText.text = string.IsNullOrEmpty(error) ? "Could not load profile. Try again." : error;
 }
 });

 // Each button passes its own pack id. OnBuy ignores clicks while a purchase is pending.
 btnBuyUsd5.onClick.AddListener(() => OnBuy(RcPack.Usd5));
 btnBuyUsd20.onClick.AddListener(() => OnBuy(RcPack.Usd20));
 btnBuyUsd50.onClick.AddListener(() => OnBuy(RcPack.Usd50));

 if (inputCryptoAddress != null)
 {
 // Restores the last saved address before the listener is attached, so restoring it does not save
 // it again.
 inputCryptoAddress.text = PlayerPrefs.GetString(CryptoAddressPrefsKey, string.Empty);
 inputCryptoAddress.onValueChanged.AddListener(OnCryptoAddressChanged);
 }
 // CurrentUser can still be null here, in which case nothing is written. OnUserUpdated calls this
 // again once the profile arrives.
 UpdateWithdrawalStatus();
 if (btnPaste != null)
 btnPaste.onClick.AddListener(OnPasteFromClipboard);

 btnPlay.onClick.AddListener(OnPlay);
 toggleSfx.onToggleValueChanged.AddListener(OnToggleSfx);
 toggleMusic.onToggleValueChanged.AddListener(OnToggleMusic);
 toggleSfx.SetIsOn(AudioManager.instance.IsSFXOn());
 toggleMusic.SetIsOn(AudioManager.instance.IsMusicOn());

 // The settings fetch starts here only when LevelLoadManager does not block it. Otherwise the
 // public FinishLoadingScreenAndApplySettings runs the same sequence.
 if (!LevelLoadManager.BlocksMainMenuSettingsBootstrap)
 StartCoroutine(CoBootstrapSettingsWithoutLoader());
 }

 void OnDestroy()
 {
 LoginManager.OnUserDataUpdated -= OnUserUpdated;
 toggleSfx.onToggleValueChanged.RemoveListener(OnToggleSfx);
 toggleMusic.onToggleValueChanged.RemoveListener(OnToggleMusic);
 }

 private void OnToggleSfx(bool isOn)
 {
 AudioManager.instance.SetSfxVolume(isOn ? 1f : 0f);
 }
 private void OnToggleMusic(bool isOn)
 {
 AudioManager.instance.SetMusicVolume(isOn ? 1f : 0f);
 }

 void OnPlay()
 {       
 if (LoginManager.CurrentUser == null)
 {
 Debug.LogError("Play blocked: user profile not loaded.");
 return;
 }
 // For example, with rc 20 and the fallback fee of 21, matchmaking is not started.
 if (LoginManager.CurrentUser.rc < _matchEntryFeeCoins)
 {
 Debug.LogError("Not enough RC to play");
 return;
 }

 if (CupidLobby.instance == null)
 {
 Debug.LogError("Play blocked: CupidLobby is missing from this scene.");
 return;
 }
 CupidLobby.instance.Matchmake();
 }

 private void OnCryptoAddressChanged(string value)
 {
 // A null value is stored as an empty string. Saving right away keeps the address across restarts.
 PlayerPrefs.SetString(CryptoAddressPrefsKey, value ?? string.Empty);
 PlayerPrefs.Save();
 UpdateWithdrawalStatus();
 }

 private void UpdateWithdrawalStatus(UserData user = null)
 {
 if (txtWithdrawStatus == null)
 return;

 // An explicit user takes precedence over CurrentUser. With neither, the status text is left
 // unchanged.
 UserData effectiveUser = user ?? LoginManager.CurrentUser;
 if (effectiveUser == null)
 return;
 // The checks run in order: address, then the 80 RC minimum, then the 500 CC fee. The first
 // failure sets the message, and passing all three clears it. For example, with an address
 // entered, rc 100 and cc 300, the CC message is shown.
 if (inputCryptoAddress != null && string.IsNullOrWhiteSpace(inputCryptoAddress.text))
 {
 txtWithdrawStatus.text = "Enter a valid wallet address to withdraw safely.";
 return;
 }
 if (effectiveUser.rc < MinimumWithdrawalRcCoins)
 {
 txtWithdrawStatus.text = "Your RC balance is below the minimum withdrawal amount ($20 USD / 20.0 RC).";
 return;
 }
 if (effectiveUser.cc < WithdrawalFeeCc)
 {
 txtWithdrawStatus.text = "Withdrawal costs 500 CC. Your CC balance is below 500 CC.";
 return;
 }
 txtWithdrawStatus.text = string.Empty;
 }

 private void OnPasteFromClipboard()
 {
 if (inputCryptoAddress == null)
 return;

 string clipboard = GUIUtility.systemCopyBuffer;
 // Setting the text fires onValueChanged, which saves the address and refreshes the status. An
 // empty clipboard leaves the field untouched.
 if (!string.IsNullOrEmpty(clipboard))
 inputCryptoAddress.text = clipboard;
 }

 void OnBuy(string packId)
 {
 if (isCoinBuyInProgress)
 return;

 // The flag and the disabled buttons together keep a second purchase from starting before the
 // callback returns.
 isCoinBuyInProgress = true;
 SetCoinBuyButtonsInteractable(false);

 LoginManager.instance.PurchaseRcPack(packId, (success, error) =>
 {
 if (success)
 {
 // The labels are redrawn from LoginManager.CurrentUser, not from a value passed to the callback.
 OnUserUpdated(LoginManager.CurrentUser);
 AudioManager.instance.PlayCoinsSfx();
 }

 // The flag is reset on success and on failure alike, so the buttons always become usable again
 // once the callback runs.
 isCoinBuyInProgress = false;
 SetCoinBuyButtonsInteractable(true);
 });
 }

 private void SetCoinBuyButtonsInteractable(bool interactable)
 {
 if (btnBuyUsd5 != null)
 btnBuyUsd5.interactable = interactable;
 if (btnBuyUsd20 != null)
 btnBuyUsd20.interactable = interactable;
 if (btnBuyUsd50 != null)
 btnBuyUsd50.interactable = interactable;
 }

 void Update()
 {
 }

 private void OnUserUpdated(UserData user)
 {
 usernameText.text = user.username;
 // N0 adds group separators, for example 12345 becomes "12,345" under an en-US culture.
 ccText.text = user.cc.ToString("N0") + " CC";
 rcText.text = CoinHelper.FormatString(user.rc) + " RC";

 // Play is enabled exactly when rc is at least the current fee, for example rc 21 against a fee of
 // 21.
 if (LoginManager.CurrentUser.rc < _matchEntryFeeCoins)
 {
 rcPlayText.text = "Not enough RC to play";
 btnPlay.interactable = false;
 }
 else
 {
 rcPlayText.text = "";
 btnPlay.interactable = true;
 }

 UpdateWithdrawalStatus(user);
 }

 // Allow LevelLoadManager to finish its loading screen and then apply settings.
 public IEnumerator FinishLoadingScreenAndApplySettings()
 {
 yield return CoReadyMatchmakerSettingsThenApply();
 }

 // Without LevelLoadManager (e.g. normal scene load to MainMenu), still fetch Cupid /settings.
 private IEnumerator CoBootstrapSettingsWithoutLoader()
 {
 // The fetch is deferred by one frame, so it begins after Start has returned.
 yield return null;
 yield return CoReadyMatchmakerSettingsThenApply();
 }

 private IEnumerator CoReadyMatchmakerSettingsThenApply()
 {
 // Waits at most 30 seconds of real time, which timeScale does not affect. Once the deadline
 // passes, the refresh runs anyway.
 float deadline = Time.realtimeSinceStartup + 30f;
 while (!Cupid.IsEndpointReady && Time.realtimeSinceStartup < deadline)
 yield return null;

 yield return Cupid.CoRefreshSettings();
 ApplyMatchmakerFeeUi();

 // Reapplies the Play gate and the labels against the fee that was just set.
 if (LoginManager.CurrentUser != null) OnUserUpdated(LoginManager.CurrentUser);
 }

 private void ApplyMatchmakerFeeUi()
 {
 if (Cupid.Settings == null)
 {
 _matchEntryFeeCoins = FallbackEntryFeeCoins;
 if (entryFeeTxt != null)
 entryFeeTxt.text = "—";
 if (rcPrizeTxt != null)
 rcPrizeTxt.text = "—";
 return;
 }

 CupidSettings s = Cupid.Settings;
 // A zero or negative entry_fee keeps the 21 fallback and shows a dash in the label.
 _matchEntryFeeCoins = s.entry_fee > 0 ? s.entry_fee : FallbackEntryFeeCoins;

 if (entryFeeTxt != null) entryFeeTxt.text = s.entry_fee > 0 ? CoinHelper.FormatString(s.entry_fee) + " RC" : "—";
 if (rcPrizeTxt != null) rcPrizeTxt.text = s.rc_prize > 0 ? CoinHelper.FormatString(s.rc_prize) + " RC" : "—";
 }

 /// <summary>
 /// Each Show method activates exactly one screen. The stats panel is visible only on the main and
 /// game-mode screens.
 /// </summary>
 public void ShowMainMenuScreen()
 {
 statsPanel.SetActive(true);
 mainMenuScreen.SetActive(true);
 gameModesScreen.SetActive(false);
 dummyBuyScreen.SetActive(false);
 withdrawalScreen.SetActive(false);
 }
 public void ShowGameModesScreen()
 {
 statsPanel.SetActive(true);
 mainMenuScreen.SetActive(false);
 gameModesScreen.SetActive(true);
 dummyBuyScreen.SetActive(false);
 withdrawalScreen.SetActive(false);
 }
 public void ShowDummyBuyScreen()
 {
 statsPanel.SetActive(false);
 mainMenuScreen.SetActive(false);
 gameModesScreen.SetActive(false);
 dummyBuyScreen.SetActive(true);
 withdrawalScreen.SetActive(false);
 }
 public void ShowWithdrawalScreen()
 {
 statsPanel.SetActive(false);
 mainMenuScreen.SetActive(false);
 gameModesScreen.SetActive(false);
 dummyBuyScreen.SetActive(false);
 withdrawalScreen.SetActive(true);
 // Recomputes the message each time the screen opens, because balances or the address may have
 // changed.
 UpdateWithdrawalStatus();
 }
}
