/*
 * Runs the sign-in screen's startup checks and account requests against one web service. Start
 * disables the buttons and fetches table settings. A newer required version or a server error
 * message stops the flow there, and a warning waits until it is dismissed. After that, a stored
 * token is resumed through GET /auth/user, or the buttons are simply re-enabled. Sign-in and
 * registration check fields locally, POST hand-built JSON, store the returned token in PlayerPrefs
 * and the static AuthToken, and load the profile before changing scene. The static token, cached
 * user and team are shared by all callers, and a failed resume clears all three.
 */
using System;
using System.Collections;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Kept alive across scene loads as a single instance, so coroutines started on it (profile
/// refreshes, purchases) keep running after the main menu scene replaces this one.
/// </summary>
public class LoginManager : MonoBehaviour
{
    /// <summary>
    /// Every request URL is this base with an endpoint path appended, such as /auth/login or
    /// /table_settings.
    /// </summary>
    public static string AuthBaseUrl = "https://api.game.example";

    /// <summary>
    /// PlayerPrefs key that keeps the token between launches: read in Awake, written after a
    /// successful sign-in, deleted by InvalidateStoredSession.
    /// </summary>
    private const string PlayerPrefsAuthKey = "WalkInvest.AuthToken";

    /// <summary>
    /// The length limits are inclusive and checked on the raw, untrimmed text: a 2-character
    /// username is rejected, while 3 and 16 characters pass.
    /// </summary>
    private const int MIN_USERNAME_LENGTH = 3;

    private const int MAX_USERNAME_LENGTH = 16;

    /// <summary>
    /// Passwords need 8 to 20 characters, so a 7-character or a 21-character password fails before
    /// any request is sent.
    /// </summary>
    private const int MIN_PASSWORD_LENGTH = 8;

    private const int MAX_PASSWORD_LENGTH = 20;

    [Header("Login")]
    [SerializeField] private TMP_InputField usernameInputLogin;
    [SerializeField] private TMP_InputField passwordInputLogin;
    [SerializeField] private Button btnLogin;

    [Header("Register")]
    [SerializeField] private TMP_InputField usernameInputRegister;
    [SerializeField] private TMP_InputField emailInputRegister;
    [SerializeField] private TMP_InputField passwordInputRegister;
    [SerializeField] private Button btnRegister;

    [Header("UI")]
    [SerializeField] private TMP_Text error_txt;

    [Header("Server messages (GET /table_settings, no auth)")]
    [Header("Update")]
    [SerializeField] private GameObject serverUpdatePanel;
    [SerializeField] private Button btnServerUpdate;
    [Tooltip("Opened when the user taps Update on the forced-update panel (e.g. Telegram channel).")]
    public string telegramUpdateChannelUrl = "";
    [Header("Error")]
    [SerializeField] private GameObject errorPanel;
    [SerializeField] private TMP_Text serverErrorMessageTxt;
    [SerializeField] private Button btnErrorClose;
    [Header("Warning")]
    [SerializeField] private GameObject warningPanel;
    [SerializeField] private TMP_Text serverWarningMessageTxt;
    [SerializeField] private Button btnWarningClose;

    /// <summary>
    /// Set only through SetBusy. OnLogin and OnRegister return early while it is true, so a second
    /// auth request cannot start while one is running, even if a button is reached some other way.
    /// </summary>
    private bool _authInProgress;
    /// <summary>
    /// An empty string means signed out. Every authenticated request reads this value for its
    /// Bearer header at the moment it starts.
    /// </summary>
    public static string AuthToken { get; private set; }

    /// <summary>Optional team from the matchmaker (<c>match_your_team</c>); session-only, cleared when the session is invalidated.</summary>
    public static Team? MatchYourTeam { get; private set; }

    /// <summary>Sets the team from the matchmaker value. Empty or unknown values leave it unset.</summary>
    public static void SetMatchYourTeam(string matchmakerYourTeam)
    {
        MatchYourTeam = ParseMatchmakerTeam(matchmakerYourTeam);
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " Blue " gives Team.Blue. Null, blank
    /// or any other text gives null.
    /// </summary>
    private static Team? ParseMatchmakerTeam(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        switch (s.Trim().ToLowerInvariant())
        {
            case "red":
                return Team.Red;
            case "blue":
                return Team.Blue;
            default:
                return null;
        }
    }

    /// <summary>Call from logout flows.</summary>
    public static void ClearMatchYourTeam()
    {
        MatchYourTeam = null;
    }

    /// <summary>
    /// Latest user snapshot. Each read also schedules
    /// <c>GET /auth/user</c> to keep local/online values in sync with the server.
    /// </summary>
    public static UserData CurrentUser
    {
        // Reading has a side effect: with a live instance and a token, it starts at most one
        // background refresh. The caller still gets the cached value from before that refresh,
        // which is null after sign-out or before the first successful fetch.
        get
        {
            if (instance != null)
                instance.ScheduleUserDataRefreshOnRead();
            return _currentUser;
        }
    }

    /// <summary>Fired after a successful user data fetch (login or GET user).</summary>
    public static Action<UserData> OnUserDataUpdated;

    /// <summary>
    /// Backing cache for CurrentUser. It is replaced only by ApplyUserData and set to null by
    /// ClearLocalUserProfile.
    /// </summary>
    private static UserData _currentUser;
    /// <summary>
    /// True while a read-triggered refresh is running. It keeps many reads within a short time to a
    /// single request.
    /// </summary>
    private bool _userDataReadRefreshPending;

    /// <summary>
    /// Set by the latest LoginManager to wake, which destroys any earlier copy in Awake.
    /// </summary>
    public static LoginManager instance = null;

    private void Awake()
    {
        error_txt.text = "";
        HideServerMessagePanels();
        AuthToken = PlayerPrefs.GetString(PlayerPrefsAuthKey, "");
        // A second LoginManager, for example when the login scene is loaded again, takes over from
        // the first, whose buttons went with its scene, so the singleton drives this scene's buttons.
        if (instance != null)
        {
            // remove the other instance of this script to enforce the singleton pattern
            Destroy(instance.gameObject);
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
        // Without a token, no cached profile may remain from an earlier session.
        if (string.IsNullOrEmpty(AuthToken))
            ClearLocalUserProfile();
    }

    private void Start()
    {
        btnLogin.onClick.AddListener(OnLogin);
        btnRegister.onClick.AddListener(OnRegister);
        // The update and error-close buttons are optional. The warning close button is not wired
        // here, because CoWaitForWarningDismiss attaches its listener only while a warning is
        // shown.
        if (btnServerUpdate != null)
            btnServerUpdate.onClick.AddListener(OnServerUpdateClick);
        if (btnErrorClose != null)
            btnErrorClose.onClick.AddListener(OnServerErrorCloseClick);
        // The buttons stay disabled until the settings check and any session resume finish. Every
        // path through StartupSequenceCoroutine ends in a SetBusy(false).
        SetBusy(true);
        StartCoroutine(StartupSequenceCoroutine());
    }

    /// <summary>
    /// Fetches table settings. (1) If client build is below <c>version</c>, forced update and block auth.
    /// (2) If <c>error_msg</c> is set, error modal only (<c>btnErrorClose</c> quits). (3) If <c>warning_msg</c> is set,
    /// modal until <c>btnWarningClose</c>. Then continue with session resume or login.
    /// </summary>
    private IEnumerator StartupSequenceCoroutine()
    {
        // Coroutines cannot return values, so the gate reports its decision through this callback
        // before its coroutine ends.
        bool mayContinue = false;
        yield return StartCoroutine(
            CoApplyTableSettingsGate(result => mayContinue = result));
        // When the gate blocks, the buttons are re-enabled, but the update or error panel it
        // opened stays shown.
        if (!mayContinue)
        {
            SetBusy(false);
            yield break;
        }

        if (!string.IsNullOrEmpty(AuthToken))
            yield return StartCoroutine(ResumeSessionCoroutine());
        else
            SetBusy(false);
    }

    /// <summary>
    /// Restores the session from <see cref="AuthToken"/> via <c>GET /auth/user</c> (no local profile snapshot).
    /// </summary>
    private IEnumerator ResumeSessionCoroutine()
    {
        // The cached user is dropped first, so nothing from a previous account is visible while
        // the token is checked.
        ClearLocalUserProfile();
        bool ok = false;
        string errMsg = null;
        // With applyToStatic true, a success fills CurrentUser and fires OnUserDataUpdated before
        // the scene change.
        yield return StartCoroutine(FetchUserDataCoroutine(
            (success, err, _) =>
            {
                ok = success;
                errMsg = err;
            },
            true));

        if (ok)
            ProceedToMainMenu();
        else
        {
            // Any failure, a network error included, discards the stored token, so the player must
            // sign in again, and the next launch starts signed out.
            InvalidateStoredSession();
            if (error_txt != null)
                error_txt.text = string.IsNullOrEmpty(errMsg) ? "Session expired. Please sign in again." : errMsg;
        }

        SetBusy(false);
    }

    private static void ClearLocalUserProfile()
    {
        _currentUser = null;
    }

    /// <summary>
    /// Clears every piece of session state: the in-memory token, cached user, team and persisted
    /// key. Save writes PlayerPrefs to disk immediately instead of waiting for the application to
    /// quit.
    /// </summary>
    private static void InvalidateStoredSession()
    {
        AuthToken = "";
        ClearLocalUserProfile();
        ClearMatchYourTeam();
        PlayerPrefs.DeleteKey(PlayerPrefsAuthKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Goes through LevelLoadManager when one exists, and falls back to a direct SceneManager load
    /// otherwise.
    /// </summary>
    private static void ProceedToMainMenu()
    {
        if (LevelLoadManager.instance != null)
            LevelLoadManager.LoadLevel("MainMenu");
        else
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
    }

    /// <summary>
    /// Keeps the guard flag and the button states in step. The null checks let this run even when a
    /// button reference is not assigned.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _authInProgress = busy;
        if (btnLogin != null)
            btnLogin.interactable = !busy;
        if (btnRegister != null)
            btnRegister.interactable = !busy;
    }

    /// <summary>
    /// The checks run in order (empty fields, username length, password length), and the first
    /// failure writes its message and stops. For example, username "ab" with an empty password
    /// shows "Please fill in all fields", not the length message.
    /// </summary>
    private void OnLogin()
    {
        if (_authInProgress)
            return;

        string username = usernameInputLogin.text;
        string password = passwordInputLogin.text;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            error_txt.text = "Please fill in all fields";
            return;
        }

        if (username.Length < MIN_USERNAME_LENGTH || username.Length > MAX_USERNAME_LENGTH)
        {
            error_txt.text = $"Username must be between {MIN_USERNAME_LENGTH} and {MAX_USERNAME_LENGTH} characters";
            return;
        }

        if (password.Length < MIN_PASSWORD_LENGTH || password.Length > MAX_PASSWORD_LENGTH)
        {
            error_txt.text = $"Password must be between {MIN_PASSWORD_LENGTH} and {MAX_PASSWORD_LENGTH} characters";
            return;
        }

        // The JSON is built by concatenation, so each value goes through EscapeJsonString. A
        // password a"b is sent as "a\"b".
        string json = "{\"username\":\"" + EscapeJsonString(username) + "\",\"password\":\"" + EscapeJsonString(password) + "\"}";
        StartCoroutine(AuthPostCoroutine(AuthBaseUrl + "/auth/login", json, "Signed in."));
    }

    private void OnRegister()
    {
        if (_authInProgress)
            return;

        string username = usernameInputRegister.text;
        // A missing email field yields "", which fails the next check, so registration cannot
        // proceed without that field.
        string email = emailInputRegister != null ? emailInputRegister.text : "";
        string password = passwordInputRegister.text;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            error_txt.text = "Please fill in all fields";
            return;
        }

        email = email.Trim().ToLowerInvariant();
        if (!IsValidEmailFormat(email))
        {
            error_txt.text = "Please enter a valid email address";
            return;
        }

        // Unlike login, registration checks the email before the username and password lengths, so
        // a bad email is reported first.
        if (username.Length < MIN_USERNAME_LENGTH || username.Length > MAX_USERNAME_LENGTH)
        {
            error_txt.text = $"Username must be between {MIN_USERNAME_LENGTH} and {MAX_USERNAME_LENGTH} characters";
            return;
        }

        if (password.Length < MIN_PASSWORD_LENGTH || password.Length > MAX_PASSWORD_LENGTH)
        {
            error_txt.text = $"Password must be between {MIN_PASSWORD_LENGTH} and {MAX_PASSWORD_LENGTH} characters";
            return;
        }

        string json = "{\"username\":\"" + EscapeJsonString(username) + "\",\"email\":\"" + EscapeJsonString(email) + "\",\"password\":\"" + EscapeJsonString(password) + "\"}";
        StartCoroutine(AuthPostCoroutine(AuthBaseUrl + "/auth/register", json, "Account created."));
    }

    private static bool IsValidEmailFormat(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;
        int at = email.IndexOf('@');
        if (at <= 0)
            return false;
        if (email.IndexOf('@', at + 1) >= 0)
            return false;
        string domain = email.Substring(at + 1);
        int dot = domain.LastIndexOf('.');
        if (dot <= 0 || dot >= domain.Length - 1)
            return false;
        for (int i = 0; i < email.Length; i++)
        {
            if (char.IsWhiteSpace(email[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Null and empty are returned unchanged. Backslashes are doubled before quotes are escaped, so
    /// the backslash added for a quote is not doubled again: " becomes \" and not \\".
    /// </summary>
    private static string EscapeJsonString(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private IEnumerator AuthPostCoroutine(string url, string jsonBody, string successMessage)
    {
        SetBusy(true);
        error_txt.text = "";
        // The cached profile is cleared before the request, so a failed sign-in leaves no profile
        // from another account.
        ClearLocalUserProfile();

        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonBody);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            // A ProtocolError (HTTP error status) still means a response arrived, so its body is
            // parsed below and the server's own error field can be shown, for example on a
            // rejected password.
            bool networkError = request.result != UnityWebRequest.Result.Success &&
                                request.result != UnityWebRequest.Result.ProtocolError;

            if (networkError)
            {
                error_txt.text = string.IsNullOrEmpty(request.error) ? "Network error" : request.error;
                SetBusy(false);
                yield break;
            }

            if (string.IsNullOrEmpty(text))
            {
                error_txt.text = "Empty response from server";
                SetBusy(false);
                yield break;
            }

            // Success needs both ok and a non-empty token. Any other result, a body that is not
            // JSON included, shows the server's error text, or "Request failed" when there is none.
            AuthApiResponse parsed = null;
            try
            {
                parsed = JsonUtility.FromJson<AuthApiResponse>(text);
            }
            catch (Exception)
            {
            }
            if (parsed != null && parsed.ok && !string.IsNullOrEmpty(parsed.token))
            {
                // The token is stored and persisted before the profile fetch, because
                // FetchUserDataCoroutine reads AuthToken for its header. If that fetch fails, the
                // token stays stored and the player stays on this screen with the error.
                AuthToken = parsed.token;
                PlayerPrefs.SetString(PlayerPrefsAuthKey, parsed.token);
                PlayerPrefs.Save();
                bool profileOk = false;
                string profileErr = null;
                yield return StartCoroutine(FetchUserDataCoroutine(
                    (success, err, _) =>
                    {
                        profileOk = success;
                        profileErr = err;
                    },
                    true));

                if (profileOk)
                    ProceedToMainMenu();
                else if (error_txt != null)
                    error_txt.text = string.IsNullOrEmpty(profileErr)
                        ? "Signed in but could not load your profile. Check your connection and try again."
                        : profileErr;
            }
            else
            {
                error_txt.text = parsed == null || string.IsNullOrEmpty(parsed.error) ? "Request failed" : parsed.error;
            }
        }

        // Reached after success as well, so the buttons are re-enabled even while the scene change
        // is under way.
        SetBusy(false);
    }

    /// <summary>Closes all message panels used at startup (forced update, server error, server warning).</summary>
    private void HideServerMessagePanels()
    {
        if (serverUpdatePanel != null)
            serverUpdatePanel.SetActive(false);
        if (errorPanel != null)
            errorPanel.SetActive(false);
        if (warningPanel != null)
            warningPanel.SetActive(false);
    }

    /// <summary>
    /// Opens the configured link in the system handler. A blank field makes the tap do nothing.
    /// </summary>
    private void OnServerUpdateClick()
    {
        if (!string.IsNullOrWhiteSpace(telegramUpdateChannelUrl))
            Application.OpenURL(telegramUpdateChannelUrl.Trim());
    }

    /// <summary>
    /// Closes the application. Unity ignores Application.Quit in the Editor, so there the error
    /// panel simply stays up.
    /// </summary>
    private void OnServerErrorCloseClick()
    {
        Application.Quit();
    }

    /// <summary>
    /// Returns <c>true</c> if the client may continue to token resume / network auth. Shows forced-update modal
    /// when <c>version</c> is ahead of the app; shows error modal when <c>error_msg</c> is set; shows warning
    /// modal until user taps <c>btnWarningClose</c> when <c>warning_msg</c> is set (version takes precedence over error, error over warning).
    /// </summary>
    private IEnumerator CoApplyTableSettingsGate(Action<bool> onComplete)
    {
        // If no settings could be fetched or parsed, table stays null and startup continues as if
        // no version or message were set.
        CupidTableSettings table = null;
        yield return StartCoroutine(FetchTableSettingsCoroutine(t => table = t));
        if (table == null)
        {
            onComplete?.Invoke(true);
            yield break;
        }

        // The version check runs first, so a required update hides any error or warning text that
        // is also set.
        if (IsClientBelowRequiredVersion(table.version))
        {
            if (serverUpdatePanel != null)
                serverUpdatePanel.SetActive(true);
            onComplete?.Invoke(false);
            yield break;
        }

        // An error message blocks startup. Its panel's close button quits the application instead
        // of letting the player continue.
        if (!string.IsNullOrWhiteSpace(table.error_msg))
        {
            if (serverErrorMessageTxt != null)
                serverErrorMessageTxt.text = table.error_msg.Trim();
            if (errorPanel != null)
                errorPanel.SetActive(true);
            onComplete?.Invoke(false);
            yield break;
        }

        // Startup waits here with no timeout until the warning is dismissed, then continues.
        if (!string.IsNullOrWhiteSpace(table.warning_msg))
            yield return CoWaitForWarningDismiss(table.warning_msg.Trim());

        onComplete?.Invoke(true);
    }

    /// <summary>
    /// The request sends no Authorization header. A network error, a non-2xx status, a blank body
    /// and a JSON parse exception all give null to the callback.
    /// </summary>
    private IEnumerator FetchTableSettingsCoroutine(Action<CupidTableSettings> onResult)
    {
        string url = AuthBaseUrl + "/table_settings";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();

            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            bool networkError = request.result != UnityWebRequest.Result.Success &&
                                request.result != UnityWebRequest.Result.ProtocolError;

            if (networkError)
            {
                onResult?.Invoke(null);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300 || string.IsNullOrWhiteSpace(text))
            {
                onResult?.Invoke(null);
                yield break;
            }

            try
            {
                // JsonUtility throws on malformed JSON. The catch logs the message together with
                // the body, so a broken settings response never stops startup.
                var table = JsonUtility.FromJson<CupidTableSettings>(text);
                onResult?.Invoke(table);
            }
            catch (Exception ex)
            {
                Logger.Log("table_settings JSON error: " + ex.Message + " body=" + text);
                onResult?.Invoke(null);
            }
        }
    }

    /// <summary>
    /// Returns true only when both versions parse as floats and the app's number is smaller. For
    /// example, required "1.5" and app "1.4" give 1.4 &lt; 1.5, so the update panel is shown. A
    /// value such as "1.2.3" does not parse as a float, so no update is forced.
    /// </summary>
    private static bool IsClientBelowRequiredVersion(string requiredVersion)
    {
        if (string.IsNullOrWhiteSpace(requiredVersion))
            return false;
        if (!TryParseVersionFloat(requiredVersion, out float required))
            return false;
        if (!TryParseVersionFloat(Application.version, out float current))
            return false;
        return current < required;
    }

    private static bool TryParseVersionFloat(string version, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(version))
            return false;
        // The invariant culture makes "1.5" parse the same way on devices whose locale uses a
        // comma as the decimal separator.
        return float.TryParse(version.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private IEnumerator CoWaitForWarningDismiss(string message)
    {
        if (serverWarningMessageTxt != null)
            serverWarningMessageTxt.text = message;
        if (warningPanel != null)
            warningPanel.SetActive(true);

        // Captured by the local function, so the button click and the WaitUntil predicate share
        // this flag.
        bool dismissed = false;
        void OnWarningClose()
        {
            dismissed = true;
            if (warningPanel != null)
                warningPanel.SetActive(false);
        }

        // The wait below ends only through OnWarningClose, which runs only when this button is
        // clicked.
        if (btnWarningClose != null)
        {
            btnWarningClose.onClick.RemoveListener(OnWarningClose);
            btnWarningClose.onClick.AddListener(OnWarningClose);
        }

        // WaitUntil checks the flag once per frame.
        yield return new WaitUntil(() => dismissed);

        // The listener is removed afterwards, so later clicks on the button no longer reach this
        // finished wait.
        if (btnWarningClose != null)
            btnWarningClose.onClick.RemoveListener(OnWarningClose);
    }

    /// <summary>
    /// Replaces the cached user from the server (e.g. after <c>GET /auth/user</c> or login).
    /// </summary>
    private static void ApplyUserData(UserData u)
    {
        // Subscribers receive the same instance that is cached, so a change they make to it also
        // shows through CurrentUser.
        _currentUser = u;
        OnUserDataUpdated?.Invoke(u);
    }

    /// <summary>
    /// Schedules a single overlapping <see cref="FetchUserDataCoroutine"/> when the user value is read from UI or gameplay.
    /// </summary>
    private void ScheduleUserDataRefreshOnRead()
    {
        // With no token there is nothing to refresh. The pending flag allows one request at a
        // time, and reads made while it runs only return the cached value.
        if (string.IsNullOrEmpty(AuthToken))
            return;
        if (_userDataReadRefreshPending)
            return;
        _userDataReadRefreshPending = true;
        StartCoroutine(UserDataReadRefreshCoroutine());
    }

    private IEnumerator UserDataReadRefreshCoroutine()
    {
        try
        {
            yield return StartCoroutine(FetchUserDataCoroutine(null, true));
        }
        finally
        {
            // The finally block clears the flag once the fetch coroutine has ended, whether it
            // succeeded or failed, so a later read can schedule a new refresh.
            _userDataReadRefreshPending = false;
        }
    }

    /// <summary>
    /// Fetches <c>GET /auth/user</c> with the current session, parses, and updates <see cref="CurrentUser"/>.
    /// On failure, callback receives (false, error, null).
    /// </summary>
    public void GetUserData(Action<bool, string, UserData> onComplete)
    {
        // Always writes the result to the shared cache and fires OnUserDataUpdated on success.
        StartCoroutine(FetchUserDataCoroutine(onComplete, true));
    }

    /// <summary>
    /// <c>GET /auth/rc-packs</c> — RC pack catalog. On success, callback gets (true, null, JSON body text).
    /// </summary>
    public void GetRcPacks(Action<bool, string, string> onComplete)
    {
        StartCoroutine(GetRcPacksCoroutine(onComplete));
    }

    /// <summary>
    /// Sends no Authorization header and returns the body unparsed. A non-2xx status passes the
    /// body as the error text, or "Request failed (404)" when the body is empty. A 2xx with an
    /// empty body is still reported as success with "".
    /// </summary>
    private IEnumerator GetRcPacksCoroutine(Action<bool, string, string> onComplete)
    {
        string url = AuthBaseUrl + "/auth/rc-packs";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();

            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            bool networkError = request.result != UnityWebRequest.Result.Success &&
                                request.result != UnityWebRequest.Result.ProtocolError;

            if (networkError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(text) ? $"Request failed ({request.responseCode})" : text, null);
                yield break;
            }

            onComplete?.Invoke(true, null, text);
        }
    }

    /// <summary>
    /// <c>POST /auth/purchase-rc</c> with JSON <c>{"pack":"usd_5"}</c> (or usd_20 / usd_50). On success, refreshes user via <see cref="FetchUserDataCoroutine"/>.
    /// Callback: (true, null) or (false, errorMessage).
    /// </summary>
    public void PurchaseRcPack(string packId, Action<bool, string> onComplete)
    {
        StartCoroutine(PurchaseRcCoroutine(packId, onComplete));
    }

    private IEnumerator PurchaseRcCoroutine(string packId, Action<bool, string> onComplete)
    {
        // The token and pack id are checked locally before any request, so an invalid call never
        // reaches the server.
        if (string.IsNullOrEmpty(AuthToken))
        {
            onComplete?.Invoke(false, "Not signed in");
            yield break;
        }

        if (!RcPack.IsValid(packId))
        {
            onComplete?.Invoke(false, "Invalid pack (use usd_5, usd_20, or usd_50)");
            yield break;
        }

        string json = "{\"pack\":\"" + EscapeJsonString(packId) + "\"}";
        string url = AuthBaseUrl + "/auth/purchase-rc";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // The purchase is tied to the signed-in account only through this Bearer header.
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);

            yield return request.SendWebRequest();

            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            bool networkError = request.result != UnityWebRequest.Result.Success &&
                                request.result != UnityWebRequest.Result.ProtocolError;

            if (networkError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error);
                yield break;
            }

            // For a non-2xx status, the raw body is passed on as the error text without being
            // parsed.
            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(text) ? $"Request failed ({request.responseCode})" : text);
                yield break;
            }

            if (string.IsNullOrEmpty(text))
            {
                onComplete?.Invoke(false, "Empty response from server");
                yield break;
            }

            var parsed = JsonUtility.FromJson<PurchaseRcApiResponse>(text);
            // A response is a success only when it parses and ok is true. The profile is then
            // refetched so that CurrentUser shows the new balance.
            if (parsed != null && parsed.ok)
            {
                bool refreshOk = false;
                string refreshErr = null;
                yield return StartCoroutine(FetchUserDataCoroutine(
                    (success, e, _) =>
                    {
                        refreshOk = success;
                        refreshErr = e;
                    },
                    true));

                // A purchase the server accepted is still reported as failed when the profile
                // refresh fails, and the caller gets the refresh error text.
                if (refreshOk)
                    onComplete?.Invoke(true, null);
                else
                    onComplete?.Invoke(false, string.IsNullOrEmpty(refreshErr) ? "Purchase ok but profile refresh failed" : refreshErr);
            }
            else
            {
                string errMsg = parsed != null && !string.IsNullOrEmpty(parsed.error) ? parsed.error : "Purchase failed";
                onComplete?.Invoke(false, errMsg);
            }
        }
    }

    /// <summary>
    /// The checks run in order: token, network, HTTP status, empty body, parsed result. Only the
    /// last stage can update the cache, and only when applyToStatic is true. Every caller here
    /// passes true.
    /// </summary>
    private IEnumerator FetchUserDataCoroutine(Action<bool, string, UserData> onComplete, bool applyToStatic)
    {
        if (string.IsNullOrEmpty(AuthToken))
        {
            onComplete?.Invoke(false, "Not signed in", null);
            yield break;
        }

        string url = AuthBaseUrl + "/auth/user";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);

            yield return request.SendWebRequest();

            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            bool networkError = request.result != UnityWebRequest.Result.Success &&
                                request.result != UnityWebRequest.Result.ProtocolError;

            if (networkError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
                yield break;
            }

            // Unlike the sign-in path, a 4xx body is not parsed here. An expired token's raw
            // response text becomes the error message that ResumeSessionCoroutine shows.
            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(text) ? $"Request failed ({request.responseCode})" : text, null);
                yield break;
            }

            if (string.IsNullOrEmpty(text))
            {
                onComplete?.Invoke(false, "Empty response from server", null);
                yield break;
            }

            AuthUserApiResponse parsed = JsonUtility.FromJson<AuthUserApiResponse>(text);
            // A success also needs a user object, so a response with ok true but no user is
            // treated as a failure.
            if (parsed != null && parsed.ok && parsed.user != null)
            {
                if (applyToStatic)
                    ApplyUserData(parsed.user);
                onComplete?.Invoke(true, null, parsed.user);
            }
            else
            {
                string errMsg = parsed != null && !string.IsNullOrEmpty(parsed.error)
                    ? parsed.error
                    : "Request failed";
                onComplete?.Invoke(false, errMsg, null);
            }
        }
    }
}
