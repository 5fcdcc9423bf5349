using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Shown on both clients after a match ends. Two jobs:
///  1. Play the winner/loser scoreboard animation.
///  2. Show the shared RC balance panel, the RC stake picker for the
///     rematch offer, the rematch request button, and the timeout countdown.
/// </summary>
public class GameOverCanvas : MonoBehaviour
{
    public bool showOnLoad;

    private CanvasGroup canvasGroup;

    [Header("Intro items")]
    public RectTransform[] middleScalingItems;
    public RectTransform[] comingFromMiddle;
    public RectTransform[] prizeFrames;
    public RectTransform[] comingDown;

    Dictionary<RectTransform, Vector3> OriginalPositions;
    Dictionary<RectTransform, Vector3> OriginalScales;

    [Header("Values")]
    public TMP_Text p1_name;
    public TMP_Text p1_l10;
    public TMP_Text p2_name;
    public TMP_Text p2_l10;
    public GameObject p1_red;
    public GameObject p2_red;
    public GameObject p1_blue;
    public GameObject p2_blue;
    public Image p1_icon;
    public Image p2_icon;
    public Sprite redIcon;
    public Sprite blueIcon;
    public RectTransform p1_winner;
    public RectTransform p2_winner;

    [Header("Game Over Data")]
    public Button btnRematch;
    public Button btnLeave;
    public TMP_Text rematchWarningLoser;
    public TMP_Text txtBetRC;
    public TMP_Text txtRewardRC;
    public TMP_Text txtRewardCC;
    public TMP_Text countdownTxt;
    string returningToMenuText;

    /// <summary>
    /// Number of seconds players have to decide on rematch before returning to the menu.
    /// </summary>
    public float returnToMenuCountdown = 15f;

    /// <summary>
    /// Minimum RC (current balance) to challenge or accept a 1 vs 1 rematch.
    /// </summary>
    const int MinimumRematchRcCoins = 20;

    /// <summary>
    /// Opponent's personal bet limit from the most recent rematch request.
    /// Defaults to unlimited until the opponent's value arrives.
    /// </summary>
    int rematchOpponentBetLimitCoins = BetLimitUnlimited;

    [Header("Bet Limit")]
    public TMP_Text txtRcBalance;
    public TMP_Text txtBetLimitWarning;

    public CanvasGroup betLimitAdjustPanel;
    public Slider betLimitSlider;
    public TMP_Text txtBetLimitSliderValue;
    public Button btnBetLimitAdjustAccept;
    public Button btnBetLimitAdjustCancel;

    const string PersonalBetLimitPrefsKey = "LorlaLio.PersonalBetLimit";
    /// <summary>Slider minimum.</summary>
    const int BetLimitMin = 2;
    /// <summary>Slider max / threshold for infinite max bet.</summary>
    const int BetLimitMax = 500;
    /// <summary>Value that means no cap on the rematch stake slider (see bet limit ∞).</summary>
    const int BetLimitUnlimited = 500;

    [Header("Rematch panel")]
    public CanvasGroup rematchPanel;
    public RectTransform rematchPopup;
    public TMP_Text txtMyRCBalance;
    public TMP_Text txtOpponentRCBalance;
    public TMP_Text txtSelectedBet;
    public Slider betSlider;
    public Button btnConfirmBet;
    public Button btnCancelBet;

    public static GameOverCanvas instance;

    // Cached so Show() can show the correct icon/names without re-passing them.
    Team winningTeam;
    Team myTeam;
    float rcPrize;
    Coroutine countdownCoroutine;
    // Set once a rematch is asked for; from then on only its answer changes the rematch button and countdown.
    bool rematchAsked;

    void Awake()
    {
        instance = this;
        canvasGroup = GetComponent<CanvasGroup>();
        Hide();
        CollectOriginalPositionsAndScales();
        returningToMenuText = countdownTxt.text;
    }

    void Start()
    {
        if (showOnLoad)
        {
            if (LevelLoadManager.instance == null)
            {
                // Design-time preview data so the canvas shows something meaningful.
                LevelLoadManager.myPlayer      = new MatchmadePlayer { Name = "test p1", l10_wins = 3, l10_losses = 1 };
                LevelLoadManager.opponentPlayer = new MatchmadePlayer { Name = "test p2", l10_wins = 1, l10_losses = 3 };
            }
            Show(winningTeam: Team.Red, myTeam: Team.Red, redScore: 3, blueScore: 1);
        }

        btnRematch.onClick.AddListener(OnBtnRematchClicked);
        btnLeave.onClick.AddListener(OnBtnLeaveGameClicked);

        // Bet panel
        betSlider.onValueChanged.AddListener(OnBetSliderValueChanged);
        btnConfirmBet.onClick.AddListener(OnBetAccepted);
        btnCancelBet.onClick.AddListener(OnBetCancelled);

        SetupBetLimitUi();
    }

    void SetupBetLimitUi()
    {
        if (betLimitSlider != null)
        {
            betLimitSlider.minValue = BetLimitMin;
            betLimitSlider.maxValue = BetLimitMax;
            betLimitSlider.wholeNumbers = true;
            betLimitSlider.onValueChanged.AddListener(OnBetLimitSliderValueChanged);
        }
        if (btnBetLimitAdjustAccept != null)
        {
            btnBetLimitAdjustAccept.onClick.AddListener(OnBetLimitAdjustAccepted);
        }
        if (btnBetLimitAdjustCancel != null)
        {
            btnBetLimitAdjustCancel.onClick.AddListener(CloseBetLimitAdjuster);
        }
        var warningBtn = txtBetLimitWarning != null
            ? txtBetLimitWarning.GetComponentInChildren<Button>()
            : null;
        if (warningBtn != null)
        {
            warningBtn.onClick.AddListener(OpenBetLimitAdjuster);
        }
    }

    /// <summary>
    /// Persisted personal cap: 2–500 RC fixed cap, or 500 = unlimited.
    /// Factory default = unlimited (500), no prefs entry yet.
    /// </summary>
    public static int GetPersonalBetLimit()
    {
        return PlayerPrefs.GetInt(PersonalBetLimitPrefsKey, BetLimitUnlimited);
    }

    /// <summary>
    /// For comparing / capping the rematch stake with the other player.
    /// Unlimited sentinel (500) becomes int.MaxValue so Mathf.Min picks the smaller balance cap.
    /// </summary>
    static int EffectiveBetLimitCap(int limitCoins)
    {
        return limitCoins >= BetLimitMax ? int.MaxValue : limitCoins;
    }

    /// <summary>
    /// Ceiling for the rematch slider: smallest of my rc, opponent's rc, and the
    /// opponent's personal bet limit.
    /// </summary>
    int GetRematchMaxBetCoins()
    {
        int maxStake = Mathf.Min(
            EffectiveBetLimitCap(rematchOpponentBetLimitCoins),
            GetRcCoins(LevelLoadManager.myPlayer),
            GetRcCoins(LevelLoadManager.opponentPlayer));
        return Mathf.Max(0, maxStake);
    }

    /// <summary>
    /// Rematch wager slider is always built from current balances + bet limits.
    /// 10% minimum (at least 5, unless the ceiling is lower), 50% default.
    /// </summary>
    void ApplyRematchBetSliderLimits()
    {
        if (betSlider == null) return;

        int maxStake = GetRematchMaxBetCoins();
        betSlider.maxValue = maxStake;

        if (maxStake <= 0)
        {
            betSlider.minValue = 0f;
            betSlider.value = 0f;
        }
        else
        {
            betSlider.minValue = Mathf.Clamp(maxStake / 10f, Mathf.Min(5f, maxStake), 10000f);
            betSlider.value = Mathf.Clamp(maxStake / 2, betSlider.minValue, maxStake);
        }

        OnBetSliderValueChanged(betSlider.value);
    }

    static void SetPersonalBetLimit(int limitCoins)
    {
        limitCoins = Mathf.Clamp(limitCoins, BetLimitMin, BetLimitMax);
        PlayerPrefs.SetInt(PersonalBetLimitPrefsKey, limitCoins);
        PlayerPrefs.Save();
    }

    static string FormatBetLimitLabel(int limitCoins)
    {
        if (limitCoins >= BetLimitMax)
        {
            return "∞";
        }
        return CoinHelper.FormatString(limitCoins) + " RC";
    }

    /// <summary>
    /// Exact string used for this row's warning label — "Max Bet : " + the limit label.
    /// </summary>
    static string FormatBetLimitWarningText(int limitCoins)
    {
        return "Max Bet : " + FormatBetLimitLabel(limitCoins);
    }

    void UpdateBetLimitWarningText()
    {
        if (txtBetLimitWarning == null) return;
        txtBetLimitWarning.text = FormatBetLimitWarningText(GetPersonalBetLimit());
    }

    void OnBetLimitSliderValueChanged(float value)
    {
        if (txtBetLimitSliderValue == null) return;
        int limit = Mathf.RoundToInt(value);
        txtBetLimitSliderValue.text = FormatBetLimitLabel(limit);
    }

    /// <summary>
    /// Hide the bet limit warning row for the winner; show it for the loser.
    /// </summary>
    void ApplyBetLimitVisibility()
    {
        bool showForLoser = myTeam != winningTeam;
        if (txtBetLimitWarning != null)
        {
            txtBetLimitWarning.gameObject.SetActive(showForLoser);
        }
        if (!showForLoser) return;
        UpdateBetLimitWarningText();
    }

    /// <summary>
    /// Open the popover panel and sync the slider/label to the saved cap.
    /// Called from the warning row's button.
    /// </summary>
    public void OpenBetLimitAdjuster()
    {
        if (betLimitAdjustPanel == null) return;
        int currentLimit = GetPersonalBetLimit();
        if (betLimitSlider != null)
        {
            betLimitSlider.SetValueWithoutNotify(currentLimit);
        }
        OnBetLimitSliderValueChanged(currentLimit);
        betLimitAdjustPanel.DOFade(1f, 0.25f);
        betLimitAdjustPanel.blocksRaycasts = true;
        betLimitAdjustPanel.interactable = true;
    }

    public void CloseBetLimitAdjuster()
    {
        if (betLimitAdjustPanel == null) return;
        betLimitAdjustPanel.DOFade(0f, 0.25f);
        betLimitAdjustPanel.blocksRaycasts = false;
        betLimitAdjustPanel.interactable = false;
    }

    void OnBetLimitAdjustAccepted()
    {
        if (betLimitSlider != null)
        {
            SetPersonalBetLimit(Mathf.RoundToInt(betLimitSlider.value));
        }
        UpdateBetLimitWarningText();
        CloseBetLimitAdjuster();
    }

    void OnBetAccepted()
    {
        NetPlayer.localPlayer.AcceptRematch((int)betSlider.value);
        rematchPanel.interactable = false;
    }

    void OnBetCancelled()
    {
        NetPlayer.localPlayer.AcceptRematch(0);
        rematchPanel.interactable = false;
        rematchPanel.blocksRaycasts = false;
        rematchPanel.DOFade(0, 0.3f).SetEase(Ease.InOutBack);
    }

    void OnBetSliderValueChanged(float value)
    {
        txtSelectedBet.text = CoinHelper.FormatString((int)value);
    }

    void OnBtnRematchClicked()
    {
        if (!BothPlayersHaveMinimumRematchRc())
        {
            return;
        }
        NetPlayer.localPlayer.RequestRematch();
        SetRematchPendingState(true);
    }

    /// <summary>
    /// Called when the loser has requested a 1v1 rematch.
    /// For the winner: open the RC bet slider immediately.
    /// For the loser: show that the opponent's answer is pending.
    /// </summary>
    public void OnRematchRequested(int opponentMaxBetLimitCoins)
    {
        rematchOpponentBetLimitCoins = opponentMaxBetLimitCoins;
        if (winningTeam == myTeam)
        {
            ShowRematchPanel();
        }
        else
        {
            rematchWarningLoser.text = "Waiting for opponent to accept";
        }
    }

    /// <summary>
    /// pending = true  → rematch is pending; countdown stops and leave is disabled
    /// pending = false → no rematch; the return-to-menu countdown starts again
    /// </summary>
    void SetRematchPendingState(bool pending)
    {
        btnRematch.interactable = false;
        btnLeave.interactable = !pending;

        if (pending)
        {
            rematchAsked = true;
            if (countdownCoroutine != null)
            {
                StopCoroutine(countdownCoroutine);
            }
            countdownTxt.text = ""; // remove text from panel
        }
        else
        {
            countdownCoroutine = StartCoroutine(CoroutineCountdown());
        }
    }

    void OnBtnLeaveGameClicked()
    {
        LevelLoadManager.instance.Leave("MainMenu");
    }

    void CollectOriginalPositionsAndScales()
    {
        OriginalPositions = new Dictionary<RectTransform, Vector3>();
        OriginalScales = new Dictionary<RectTransform, Vector3>();

        foreach (var o in comingFromMiddle) {
            OriginalPositions.Add(o, o.position);
            OriginalScales.Add(o, o.localScale);
        }
        foreach (var o in middleScalingItems)
        {
            if(!OriginalPositions.ContainsKey(o))
                OriginalPositions.Add(o, o.position);
            if (!OriginalScales.ContainsKey(o))
                OriginalScales.Add(o, o.localScale);
        }
        foreach (var o in comingDown)
        {
            if (!OriginalPositions.ContainsKey(o))
                OriginalPositions.Add(o, o.position);
            if (!OriginalScales.ContainsKey(o))
                OriginalScales.Add(o, o.localScale);
        }
        foreach (var o in prizeFrames) {
            if (!OriginalPositions.ContainsKey(o))
                OriginalPositions.Add(o, o.position);
            if (!OriginalScales.ContainsKey(o))
                OriginalScales.Add(o, o.localScale);
        }
    }


    void Hide()
    {
        canvasGroup.alpha = 0;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        rematchPanel.alpha = 0;
        rematchPanel.blocksRaycasts = false;
        rematchPanel.interactable = false;

        if (betLimitAdjustPanel != null)
        {
            betLimitAdjustPanel.alpha = 0;
            betLimitAdjustPanel.blocksRaycasts = false;
            betLimitAdjustPanel.interactable = false;
        }
    }

    /// <summary>
    /// Apply team colors, player names and L10 records to the canvas without animating.
    /// Called separately from <see cref="Show"/> so the winner's component can be configured
    /// before the animation starts.
    /// </summary>
    public void Setup(Team winningTeam, Team myTeam, int redScore, int blueScore)
    {
        this.winningTeam = winningTeam;
        this.myTeam = myTeam;

        p1_winner.gameObject.SetActive(false);
        p2_winner.gameObject.SetActive(false);

        if (myTeam == Team.Red)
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
        p1_name.text = LevelLoadManager.myPlayer.Name;
        p2_name.text = LevelLoadManager.opponentPlayer.Name;
        p1_l10.text = $"L10  {LevelLoadManager.myPlayer.l10_wins}-{LevelLoadManager.myPlayer.l10_losses}";
        p2_l10.text = $"L10  {LevelLoadManager.opponentPlayer.l10_wins}-{LevelLoadManager.opponentPlayer.l10_losses}";

        if (myTeam == winningTeam)
        {
            // Winner
            p1_winner.gameObject.SetActive(true);
            p2_winner.gameObject.SetActive(false);
        }
        else
        {
            // Loser
            p1_winner.gameObject.SetActive(false);
            p2_winner.gameObject.SetActive(true);
        }

        ApplyBetLimitVisibility();
    }

    /// <summary>
    /// Show the game-over canvas and run the intro animation.
    /// Rematch availability and the balance panel are set up before the
    /// coroutine so they are visible while items are still scaling/moving in.
    /// </summary>
    public void Show(Team winningTeam, Team myTeam, int redScore, int blueScore)
    {
        Setup(winningTeam, myTeam, redScore, blueScore);

        canvasGroup.blocksRaycasts = true;
        canvasGroup.interactable = true;

        foreach (var o in middleScalingItems)
        {
            o.localScale = new Vector3(0, o.localScale.y, o.localScale.z);
        }
        foreach (var o in comingFromMiddle) {
            o.position = new Vector3(Screen.width / 2f, OriginalPositions[o].y);
            o.localScale = new Vector3(0, OriginalScales[o].y, OriginalScales[o].z);
        }
        foreach (var o in comingDown)
        {
            o.position = new Vector3(OriginalPositions[o].x, 0.3f);
            o.localScale = new Vector3(OriginalScales[o].x, 0, OriginalScales[o].z);
        }
        foreach (var o in prizeFrames)
        {
            o.localScale = new Vector3(0, 0, 0);
        }

        if (winningTeam == myTeam)
        {
            rcPrize = CoinHelper.Format(GameManager.MatchRcPrizeCoins);
        }

        UpdateRematchAvailability();
        ApplyRcBalancesToUi(null);

        StartCoroutine(CoroutineShow());

        // Fetch real balances from the server and update the text when ready.
        StartCoroutine(CoroutineFetchAndUpdateBalances());
    }


    IEnumerator CoroutineShow()
    {
        float delay = 0.5f, time = 0.2f, time2 = 0.3f;

        // Fade whole canvas group in over 'delay' seconds
        canvasGroup.DOFade(1, delay).SetEase(Ease.InOutBack);
        yield return new WaitForSeconds(delay);

        // Scale middleScalingItems for 'time' seconds
        foreach (var o in middleScalingItems)
        {
            o.DOScale(OriginalScales[o], time).SetEase(Ease.InOutBack);
        }
        yield return new WaitForSeconds(time * 0.5f);

        // Move comingFromMiddle to their original positions scale from 0 for 'time' seconds
        foreach (var o in comingFromMiddle)
        {
            o.DOMove(OriginalPositions[o], time2).SetEase(Ease.InOutBack);
            o.DOScale(OriginalScales[o], time).SetEase(Ease.InOutBack);
        }
        yield return new WaitForSeconds(time * 0.5f);

        // Scale prizeFrames from 0 to 1 after coming from the middle
        foreach (var o in prizeFrames)
        {
            o.DOScale(Vector3.one, time).SetEase(Ease.InOutBack);
        }
        yield return new WaitForSeconds(time * 0.5f);

        StartCoroutine(CoroutineSetTextNumber(rcPrize, txtRewardRC, 10f, "N1", "+", " RC"));
        StartCoroutine(CoroutineSetTextNumber(100f, txtRewardCC, 100f, "N0", "+", " CC"));

        // Set bet text
        txtBetRC.text = CoinHelper.FormatString(GameManager.MatchRcPrizeCoins) + " RC";

        yield return new WaitForSeconds(1);

        // Scale comingDown into their original positions
        foreach (var o in comingDown)
        {
            o.DOMove(OriginalPositions[o], time2).SetEase(Ease.InOutBack);
            o.DOScale(OriginalScales[o], time2).SetEase(Ease.InOutBack);
        }

        // Start the return-to-menu countdown, unless a rematch was asked for meanwhile
        if (!rematchAsked)
            countdownCoroutine = StartCoroutine(CoroutineCountdown());
    }

    IEnumerator CoroutineSetTextNumber(float number, TMP_Text text, float speed = 100f, string formatting = "N0", string prefix = "", string suffix = "")
    {
        float t = 0;

        while (t < number)
        {
            t += Time.deltaTime * speed;
            text.text = prefix + t.ToString(formatting) + suffix;
            yield return null;
        }

        text.text = prefix + number.ToString(formatting) + suffix;
    }

    IEnumerator CoroutineCountdown()
    {
        var txtFlashesColors = countdownTxt.GetComponent<TextColorFlash>();

        while (returnToMenuCountdown > 0)
        {
            returnToMenuCountdown -= 1;
            countdownTxt.text = returningToMenuText.Replace("{t}", returnToMenuCountdown.ToString("N0"));

            if (returnToMenuCountdown < 5)
            {
                txtFlashesColors.duration = 5;
            }

            yield return new WaitForSecondsRealtime(1f);
        }

        LevelLoadManager.instance.Leave("MainMenu");
    }

    public void ShowRematchPanel()
    {
        SetRematchPendingState(true);
        ApplyRematchBetSliderLimits();
        StartCoroutine(CoroutineShowRematchPanel());
    }

    IEnumerator CoroutineShowRematchPanel()
    {
        rematchPopup.localScale = new Vector3(0f, 0f, 0f);
        rematchPanel.blocksRaycasts = true;
        rematchPanel.interactable = true;
        rematchPanel.DOFade(1, 0.3f).SetEase(Ease.InOutBack);
        yield return new WaitForSeconds(0.1f);
        rematchPopup.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
        yield return new WaitForSeconds(0.2f);
    }

    public void OnRematchCancelled()
    {
        btnRematch.interactable = false;
        btnLeave.interactable = true;

        rematchWarningLoser.text = "Rematch declined.";

        StartCoroutine(CoroutineHideRematchPanel());
        countdownCoroutine = StartCoroutine(CoroutineCountdown());
    }

    IEnumerator CoroutineHideRematchPanel()
    {
        rematchPopup.DOScale(0f, 0.2f).SetEase(Ease.InBack);
        yield return new WaitForSeconds(0.2f);
        rematchPanel.DOFade(0, 0.3f).SetEase(Ease.InOutBack);
        yield return new WaitForSeconds(0.3f);
    }

    // -------------------------------------------------------------
    // RC balance fetch & display
    // -------------------------------------------------------------

    /// <summary>
    /// Fetches current RC balances from the API for both players
    /// and refreshes the balance panel once both responses arrive.
    /// Falls back to cached MatchmadePlayer.rc on network error.
    /// </summary>
    IEnumerator CoroutineFetchAndUpdateBalances()
    {
        var myPlayer = LevelLoadManager.myPlayer;
        var oppPlayer = LevelLoadManager.opponentPlayer;

        string baseUrl = (GameManager.DedicatedInternalApiBase ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl) || myPlayer == null || oppPlayer == null)
        {
            ApplyRcBalancesToUi(null);
            yield break;
        }

        if (myPlayer.UserId > 0)
            yield return FetchPlayerRcAndApply(baseUrl, myPlayer);
        if (oppPlayer.UserId > 0 && oppPlayer.UserId != myPlayer.UserId)
            yield return FetchPlayerRcAndApply(baseUrl, oppPlayer);

        ApplyRcBalancesToUi(null);
    }

    /// <summary>
    /// Writes the current player rc values to the balance panel texts,
    /// or the given placeholder instead when it is not null.
    /// Without a placeholder, rematch availability (until a rematch is asked for) and
    /// the open rematch panel's slider limits are refreshed.
    /// </summary>
    void ApplyRcBalancesToUi(string loadingPlaceholder)
    {
        var myPlayer = LevelLoadManager.myPlayer;
        var oppPlayer = LevelLoadManager.opponentPlayer;

        string myText = loadingPlaceholder ?? (myPlayer != null ? CoinHelper.FormatString((int)myPlayer.rc) : "0.0 RC");
        string oppText = loadingPlaceholder ?? (oppPlayer != null ? CoinHelper.FormatString((int)oppPlayer.rc) : "0.0 RC");

        if (txtMyRCBalance != null) txtMyRCBalance.text = myText;
        if (txtOpponentRCBalance != null) txtOpponentRCBalance.text = oppText;

        if (txtRcBalance != null)
        {
            txtRcBalance.text = loadingPlaceholder ?? (myPlayer != null
                ? CoinHelper.FormatString((int)myPlayer.rc) + " RC"
                : "0.0 RC");
        }

        if (loadingPlaceholder == null)
        {
            if (!rematchAsked)
                UpdateRematchAvailability();
            if (rematchPanel != null && rematchPanel.alpha > 0.01f)
            {
                ApplyRematchBetSliderLimits();
            }
        }
    }

    [Serializable]
    class PlayerRcApiResponse
    {
        public bool ok;
        public int player_id;
        public float rc;
        public string error;
    }

    static int GetRcCoins(MatchmadePlayer player)
    {
        if (player == null) return 0;
        return Mathf.Max(0, Mathf.FloorToInt(player.rc));
    }

    /// <summary>
    /// Rematch is allowed only when both current RC balances are at least
    /// <see cref="MinimumRematchRcCoins"/>.
    /// </summary>
    bool BothPlayersHaveMinimumRematchRc()
    {
        int myRc = GetRcCoins(LevelLoadManager.myPlayer);
        int oppRc = GetRcCoins(LevelLoadManager.opponentPlayer);
        return myRc >= MinimumRematchRcCoins && oppRc >= MinimumRematchRcCoins;
    }

    /// <summary>
    /// Winner cannot request a rematch of their own win; loser may request one only
    /// when both balances meet the minimum RC threshold.
    /// </summary>
    void UpdateRematchAvailability()
    {
        if (winningTeam == myTeam)
        {
            btnRematch.interactable = false;
            if (rematchWarningLoser != null)
            {
                rematchWarningLoser.text = "Only the loser can request a rematch";
            }
            return;
        }

        if (!BothPlayersHaveMinimumRematchRc())
        {
            btnRematch.interactable = false;
            if (rematchWarningLoser != null)
            {
                rematchWarningLoser.text = "Not enough RC";
            }
            return;
        }

        btnRematch.interactable = true;
        if (rematchWarningLoser != null)
        {
            rematchWarningLoser.text = "";
        }
    }

    IEnumerator FetchPlayerRcAndApply(string baseUrl, MatchmadePlayer player)
    {
        string url = $"{baseUrl}/players/{player.UserId}/rc";
        using (var req = UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();

            if (req.responseCode != 200)
            {
                Logger.Log($"Player RC fetch HTTP {req.responseCode}: {req.error} {url}");
                yield break;
            }

            string json = req.downloadHandler != null ? req.downloadHandler.text : "";
            if (string.IsNullOrEmpty(json)) yield break;

            var response = JsonUtility.FromJson<PlayerRcApiResponse>(json);
            if (response != null && response.ok)
            {
                player.rc = response.rc;
            }
            else if (response != null && !string.IsNullOrEmpty(response.error))
            {
                Logger.Log($"Player RC fetch: {response.error} ({url})");
            }
        }
    }
}
