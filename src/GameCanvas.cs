/*
 * Drives the in-match HUD: the turn timer, the turn banner, the emote picker with its floating
 * emote bubbles, a leave button, and a waiting-for-opponent panel that shows a timeout prompt.
 * Awake publishes the static instance and starts the opponent wait coroutine, and Start wires the
 * buttons and fills in the names and prize. Each frame, Update reads turn state from GameManager
 * and NetPlayer.localPlayer, and calls SwitchTeams when the selected team changes. The wait
 * coroutine shares its elapsed counter and shown flag with the show and hide methods, which reset
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using DG.Tweening;

public class GameCanvas : MonoBehaviour
{
   /// <summary>
   /// Assigned in Awake, so the most recently awakened canvas is the one other code reaches.
   /// </summary>
   public static GameCanvas instance;
   /// <summary>
   /// Counted in one-second ticks of the wait routine, and only while at most one NetPlayer exists.
   /// </summary>
   private const int OpponentWaitTimeoutSeconds = 15;
   private int opponentWaitSecondsElapsed;
   private bool hasShownOpponentTimeout;
   /// <summary>
   /// Handle kept so that a restart or destroy stops the previous loop instead of leaving two
   /// running.
   /// </summary>
   private Coroutine opponentWaitRoutine;
   /// <summary>
   /// Cached so each tick of the wait loop reuses one yield instruction.
   /// </summary>
   private static readonly WaitForSeconds WaitOneSecond = new WaitForSeconds(1f);

   public EventTrigger gameInputPanel;
   public Image turnTimerSliderTransform;
   public TMP_Text blueTurnTimer;
   [FormerlySerializedAs("txtTurnTimer")]
   public TMP_Text redTurnTimer;
   public TMP_Text redName;
   public TMP_Text blueName;
   public TMP_Text txtRcPrize;
   public TMP_Text txtWhosTurn;
   public Color redColor = Color.red;
   public Color blueColor = Color.blue;
   public Image blueTurnTimerRound;
   [FormerlySerializedAs("turnTimerRound")]
   public Image redTurnTimerRound;
   public GameObject waitingForOpponentPanel;
   public GameObject timeoutForOpponentPanel;
   public Button btnLeaveGame;

   [Header("Emotes")]
   public Button btnEmote;
   public Transform emotesPanel;
   public Transform textEmotesParent;
   public Transform emojiEmotesParent;
   public GameObject textEmotePrefab;
   public Transform EmoteSpawnRed;
   public Transform EmoteSpawnBlue;
   public Vector3 textEmoteMovement = new Vector3(0f, 100f, 0f);
   public Vector3 emojiEmoteMovement = new Vector3(0f, 100f, 0f);
   public float textEmoteDuration = 5f;
   public float emojiEmoteDuration = 5f;
   /// <summary>
   /// Starts at Team's default value, so the init flag in UpdateTurnTimer forces one SwitchTeams
   /// even when the selected team already equals that default.
   /// </summary>
   private Team prevTeam;
   private bool init = false;

   void Awake()
   {
      instance = this;

      // Awake runs before Start, so the panel and its timeout counting are active from the first
      // frame; both panels must be assigned, since the reset touches timeoutForOpponentPanel.
      ShowWaitingForOpponentPanel();
      // Tweens the scale to zero and deactivates on completion, so the picker starts closed.
      HideEmotesPanel();
   }

   private void OnDestroy()
   {
      StopOpponentWaitRoutine();
   }

   /// <summary>
   /// The panel stays active until the 0.25 s hide tween completes, so a press during that tween
   /// still counts as showing and hides again.
   /// </summary>
   private bool isShowingEmotes => emotesPanel.gameObject.activeSelf;

   private void Start()
   {


      if (btnLeaveGame != null)
      {
         btnLeaveGame.onClick.AddListener(OnLeaveGamePressed);
      }

      if (btnEmote != null)
      {
         btnEmote.onClick.AddListener(OnEmotePressed);
      }

      if (textEmotesParent != null)
      {
         for (int i = 0; i < textEmotesParent.childCount; i++)
         {
            // The emote sent is the label text of each child button, and txtName is declared
            // inside the loop, so each listener keeps its own string.
            string txtName = textEmotesParent.GetChild(i).GetComponentInChildren<TMP_Text>().text;
            textEmotesParent.GetChild(i).GetComponent<Button>().onClick
                .AddListener(() => OnEmoteTextPressed(txtName));
         }
      }

      if (emojiEmotesParent != null)
      {
         for (int i = 0; i < emojiEmotesParent.childCount; i++)
         {
            // The for variable is shared by all iterations, so without this copy every listener
            // would send childCount.
            int index = i;
            emojiEmotesParent.GetChild(i).GetComponent<Button>().onClick
                .AddListener(() => OnEmojiPressed(index));
         }
      }


      // Any exception is swallowed and logged, leaving the name labels unchanged.
      try
      {
         redName.text = GameManager.RedPlayer.Name;
         blueName.text = GameManager.BluePlayer.Name;
      }
      catch
      {
         Logger.Log("Failed to fetch red and blue names, isServer?");
      }

      if (txtRcPrize != null)
      {
         txtRcPrize.text = $"{CoinHelper.FormatString(GameManager.MatchRcPrizeCoins)} RC";
      }
   }

   private void OnEmoteTextPressed(string txtName)
   {
      Debug.Log("OnEmoteTextPressed: " + txtName);
      HideEmotesPanel();

      NetPlayer.localPlayer.SendTextEmote(txtName);
   }

   private void OnEmojiPressed(int id)
   {
      Debug.Log("OnEmojiPressed: " + id);
      HideEmotesPanel();

      NetPlayer.localPlayer.SendEmojiEmote(id);
   }

   public void ShowTextEmote(string txtName, Team team)
   {
      Debug.Log($"Showing text emote: {txtName} from {team}");
      GameObject txtEmote = Instantiate(textEmotePrefab, team == Team.Red ? EmoteSpawnRed : EmoteSpawnBlue);
      // The prefab doubles as a picker button, and removing the Button leaves the spawned copy
      // unclickable.
      Destroy(txtEmote.GetComponent<Button>());
      txtEmote.transform.localPosition = Vector3.zero;
      txtEmote.GetComponentInChildren<TMP_Text>().text = txtName;
      // Starting at zero scale lets the OutBack tween pop it in.
      txtEmote.transform.localScale = new Vector3(0f, 0f, 0f);
      StartCoroutine(TextEmoteRoutine(txtEmote));
   }

   /// <summary>
   /// The 0.5 s scale-in runs alongside a move lasting textEmoteDuration, then a 0.5 s shrink
   /// precedes destruction, so with the default of 5 the bubble lives 5.5 s.
   /// </summary>
   IEnumerator TextEmoteRoutine(GameObject textEmote)
   {
      textEmote.transform.DOScale(1f, 0.5f).SetEase(Ease.OutBack);
      // The target is computed once from the world position at spawn, so the offset is applied in
      // world space.
      textEmote.transform.DOMove(textEmote.transform.position + textEmoteMovement, textEmoteDuration).SetEase(Ease.OutBack);

      yield return new WaitForSeconds(textEmoteDuration);

      textEmote.transform.DOScale(0f, 0.5f).SetEase(Ease.InBack);

      yield return new WaitForSeconds(0.5f);

      Destroy(textEmote);
   }

   public void ShowEmojiEmote(int id, Team team)
   {
      Debug.Log($"Showing emoji emote: {id}");
      // The id is a child index into emojiEmotesParent, the same index OnEmojiPressed sends, so
      // child order decides which emoji is copied; an index outside the child count makes GetChild
      // throw.
      GameObject emojiEmote = Instantiate(emojiEmotesParent.GetChild(id).gameObject, team == Team.Red ? EmoteSpawnRed : EmoteSpawnBlue);
      Destroy(emojiEmote.GetComponent<Button>());
      emojiEmote.transform.localPosition = Vector3.zero;
      emojiEmote.transform.localScale = new Vector3(0f, 0f, 0f);
      StartCoroutine(EmojiEmoteRoutine(emojiEmote));
   }

   /// <summary>
   /// Follows the same timeline as TextEmoteRoutine, using emojiEmoteDuration and
   /// emojiEmoteMovement.
   /// </summary>
   IEnumerator EmojiEmoteRoutine(GameObject emojiEmote)
   {
      emojiEmote.transform.DOScale(1f, 0.5f).SetEase(Ease.OutBack);
      emojiEmote.transform.DOMove(emojiEmote.transform.position + emojiEmoteMovement, emojiEmoteDuration).SetEase(Ease.OutBack);

      yield return new WaitForSeconds(emojiEmoteDuration);

      emojiEmote.transform.DOScale(0f, 0.5f).SetEase(Ease.InBack);

      yield return new WaitForSeconds(0.5f);

      Destroy(emojiEmote);
   }

   private void OnEmotePressed()
   {
      if (isShowingEmotes)
      {
         HideEmotesPanel();
         return;
      }
      ShowEmotesPanel();
   }

   public void ShowEmotesPanel()
   {
      emotesPanel.gameObject.SetActive(true);
      // Resetting to zero before scaling up makes every open replay the full pop-in.
      emotesPanel.localScale = new Vector3(0f, 0f, 0f);
      emotesPanel.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
   }

   public void HideEmotesPanel()
   {
      emotesPanel.DOScale(0f, 0.25f).SetEase(Ease.InBack).OnComplete(() =>
      {
         emotesPanel.gameObject.SetActive(false);
      });
   }

   /// <summary>
   /// Cancels the lobby, clears the stored team, stops an active client, then loads MainMenu.
   /// </summary>
   private void OnLeaveGamePressed()
   {
      if (CupidLobby.instance != null)
      {
         CupidLobby.instance.Cancel();
      }

      LoginManager.ClearMatchYourTeam();

      if (NetworkManager.singleton != null && NetworkClient.active)
      {
         // Marked before StopClient so the disconnect that follows is seen as intentional.
         NetManager.MarkIntentionalClientDisconnect();
         NetworkManager.singleton.StopClient();
      }

      LevelLoadManager.LoadLevel("MainMenu");
   }

   public void ShowWaitingForOpponentPanel()
   {
      waitingForOpponentPanel.SetActive(true);
      // Clears the counter and hides the timeout prompt so counting restarts from zero.
      ResetOpponentTimeoutState();
      // Stopping the old loop before starting a new one keeps exactly one routine counting.
      StopOpponentWaitRoutine();
      opponentWaitRoutine = StartCoroutine(OpponentWaitingTimeoutRoutine());
   }

   public void HideWaitingForOpponentPanel()
   {
      // Stopped first so the loop cannot reshow the timeout between these steps.
      StopOpponentWaitRoutine();
      waitingForOpponentPanel.SetActive(false);
      timeoutForOpponentPanel.SetActive(false);
      ResetOpponentTimeoutState();
   }

   private void StopOpponentWaitRoutine()
   {
      if (opponentWaitRoutine != null)
      {
         StopCoroutine(opponentWaitRoutine);
         opponentWaitRoutine = null;
      }
   }

   void Update()
   {
      UpdateTurnTimer();
   }

   private void UpdateTurnTimer()
   {
      // Get the local player (you)
      var player = NetPlayer.localPlayer;

      // If the player is not initialized, return early
      if (player == null) return;

      // Set the team to local player
      if (!init)
      {
         init = true;
         SwitchTeams();
      }

      // Calculate the timer fill percentage
      float fillPercentage = 1 - (GameManager.instance.turnTimerCounter / GameManager.instance.turnTimer);

      // Check if the team has changed
      if (prevTeam != GameManager.instance.SelectedTeam)
      {
         // prevTeam is updated right after, so each turn change triggers SwitchTeams once.
         SwitchTeams();
         prevTeam = GameManager.instance.SelectedTeam;
      }

      // Update the turn timer slider fill
      turnTimerSliderTransform.transform.localScale = new Vector3(fillPercentage, 1, 1);

      // Update the turn time display
      string displayTime = (GameManager.instance.turnTimer - GameManager.instance.turnTimerCounter).ToString("F0");
      // With turnTimer 30 and counter 12, fill is 1 - 12/30 = 0.6 and the label reads ":18"; F0
      // rounds to whole seconds, and only the side whose turn it is shows a countdown.
      if (GameManager.instance.SelectedTeam == Team.Red)
      {
         if (redTurnTimer != null) redTurnTimer.text = ":" + displayTime;
         if (blueTurnTimer != null) blueTurnTimer.text = string.Empty;
      }
      else
      {
         if (blueTurnTimer != null) blueTurnTimer.text = ":" + displayTime;
         if (redTurnTimer != null) redTurnTimer.text = string.Empty;
      }

      // Update the timer fill amounts
      if (GameManager.instance.SelectedTeam == Team.Red)
      {
         if (redTurnTimerRound != null) redTurnTimerRound.fillAmount = fillPercentage;
         // The inactive side's ring is emptied rather than left at its last value.
         if (blueTurnTimerRound != null) blueTurnTimerRound.fillAmount = 0;
      }
      else
      {
         if (blueTurnTimerRound != null) blueTurnTimerRound.fillAmount = fillPercentage;
         if (redTurnTimerRound != null) redTurnTimerRound.fillAmount = 0;
      }
   }

   private void SwitchTeams()
   {
      // isMyTurn means the current selected team is my team
      bool isMyTurn = GameManager.instance.SelectedTeam == NetPlayer.localPlayer.myTeam;

      // Update the turn timer fill based on the selected team
      var toColor = GameManager.instance.SelectedTeam == Team.Red ? redColor : blueColor;
      // The slider color tweens over 0.5 s to the color of the team whose turn it is.
      turnTimerSliderTransform.DOColor(toColor, 0.5f);


      if (txtWhosTurn != null)
      {
         // fade out txtWhosTurn, then change text, then fade in
         txtWhosTurn.DOFade(0f, 0.25f).OnComplete(() =>
         {
            // isMyTurn is captured when SwitchTeams runs, not when the fade finishes.
            txtWhosTurn.text = isMyTurn ? "Your Turn" : "Opponent's Turn";
            txtWhosTurn.DOFade(1f, 0.25f);
         });
      }
   }

   /// <summary>
   /// Each second it exits if either panel is gone or the waiting panel is hidden, clears the state
   /// while an opponent is present, and otherwise counts up to show the timeout prompt once; an
   /// opponent who joins and leaves restarts the count.
   /// </summary>
   private IEnumerator OpponentWaitingTimeoutRoutine()
   {
      while (true)
      {
         yield return WaitOneSecond;

         if (waitingForOpponentPanel == null || timeoutForOpponentPanel == null)
         {
            yield break;
         }

         if (!waitingForOpponentPanel.activeSelf)
         {
            timeoutForOpponentPanel.SetActive(false);
            ResetOpponentTimeoutState();
            yield break;
         }

         // Counts every NetPlayer in the scene, and more than one is taken as the opponent having
         // joined.
         var players = FindObjectsByType<NetPlayer>(FindObjectsSortMode.None);

         // If opponent joined, stop tracking and hide timeout UI.
         if (players.Length > 1)
         {
            timeoutForOpponentPanel.SetActive(false);
            ResetOpponentTimeoutState();
            continue;
         }

         if (hasShownOpponentTimeout)
         {
            continue;
         }

         opponentWaitSecondsElapsed++;

         if (opponentWaitSecondsElapsed >= OpponentWaitTimeoutSeconds)
         {
            // Starts flat in Y and grows to full height over 0.1 s.
            timeoutForOpponentPanel.transform.localScale = new Vector3(1f, 0f, 1f);
            timeoutForOpponentPanel.transform.DOScaleY(1f, 0.1f).SetEase(Ease.InOutBounce);
            timeoutForOpponentPanel.SetActive(true);
            hasShownOpponentTimeout = true;
         }
      }
   }

   private void ResetOpponentTimeoutState()
   {
      opponentWaitSecondsElapsed = 0;
      hasShownOpponentTimeout = false;
      // Also hides the timeout prompt, so every reset leaves it closed.
      timeoutForOpponentPanel.SetActive(false);
   }
}
