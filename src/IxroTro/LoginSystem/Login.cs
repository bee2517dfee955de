/*
 * Runs an account screen with four panels (login, register, 2FA and password reset), sending each
 * form to its endpoint as a form POST from a coroutine and showing timed status text on each
 * panel. Login takes two steps: the first POST returns a userId, which is kept in a field, and the
 * 2FA POST returns the token. The token is saved to PlayerPrefs and sent as a Bearer header to
 * fetch the user details, after which the Main Menu scene loads. On Start, if a token, userId and
 * email are all found in PlayerPrefs, the forms are skipped and the details request is sent at
 * once. One captcha question is fetched for all three forms and is refreshed whenever a panel
 * other than 2FA is shown or a request fails.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;

namespace IxroTro.LoginSystem
{
    /// <summary>
    /// The buttons, the four panels and the four message texts are used without null checks in
    /// Start, ShowPanel and ClearInputFields, so they must be assigned in the Inspector; the three
    /// captcha labels may be left empty.
    /// </summary>
    public class Login : MonoBehaviour
    {
        [Header("Panels")]
        public GameObject loginPanel;
        public GameObject registerPanel;       // Panel for account creation
        public GameObject twoFactorPanel;      // Panel for 2FA entry
        public GameObject forgotPasswordPanel;

        [Header("UI Messages")]
        public TextMeshProUGUI loginMessageText;
        public TextMeshProUGUI registerMessageText;
        public TextMeshProUGUI twoFactorMessageText;
        public TextMeshProUGUI forgotPasswordMessageText;

        /// <summary>
        /// One handle per panel, so ShowMessage can stop the earlier timer on the same panel;
        /// StopCoroutines reads all four.
        /// </summary>
        private Coroutine loginMessageCoroutine;
        private Coroutine registerMessageCoroutine;
        private Coroutine twoFactorMessageCoroutine;
        private Coroutine forgotPasswordMessageCoroutine;

        [Header("Login Fields")]
        public TMP_InputField accountUserName;
        public TMP_InputField accountPassword;
        public TMP_InputField captchaAnswer;
        public TMP_InputField twoFactorCode;
        public TextMeshProUGUI captchaQuestion;
        public Button loginButton;

        [Header("Register Fields")]
        public TMP_InputField registerUsername;    // Username input field in Register Panel
        public TMP_InputField registerEmail;
        public TMP_InputField registerPassword;
        public TMP_InputField registerConfirmPassword;
        public TMP_InputField registerCaptcha;
        public TextMeshProUGUI registerCaptchaQuestion;

        [Header("2FA Fields")]
        public Button confirmTwoFactorButton;  // Button to confirm 2FA code
        public Button cancelTwoFactorButton;

        [Header("Forgot Password Fields")]
        public TMP_InputField forgotPasswordEmail;
        public TMP_InputField forgotPasswordCaptcha;
        public TextMeshProUGUI forgotPasswordCaptchaQuestion;

        [Header("Navigation Buttons")]
        public Button createAccountPanelButton;
        public Button forgotPasswordPanelButton;
        public Button cancelRegisterButton;
        public Button registerButton;
        public Button cancelForgotPasswordButton;
        public Button forgotPasswordButton;

        [Header("API Endpoints")]
        public string loginUrl = "https://login.example/auth/login";
        public string captchaUrl = "https://login.example/auth/captcha";
        public string twoFactorUrl = "https://login.example/auth/confirm-2fa"; // 2FA endpoint
        public string registerUrl = "https://login.example/auth/register";
        public string forgotPasswordUrl = "https://login.example/auth/forgot-password";
        public string userDetailsUrl = "https://login.example/api/user/details";
        /// <summary>
        /// Seconds a status message stays visible before ShowMessageCoroutine clears it.
        /// </summary>
        public float messageDuration = 3f;

        /// <summary>
        /// token is set by the 2FA answer or from PlayerPrefs, and FetchUserDetails sends it as the
        /// Bearer header; userId comes from the first login step and is what SubmitTwoFactorCode
        /// sends.
        /// </summary>
        private string token;
        private int userId;
        private string email;
        /// <summary>
        /// OAuthManager writes PlayerPrefs under the same literal strings, so a session saved there
        /// is restored by CheckExistingSession.
        /// </summary>
        private const string TokenKey = "UserToken";
        private const string UserIdKey = "UserId";
        private const string EmailKey = "UserEmail";

        /// <summary>
        /// Listeners are attached first. ShowPanel then hides the other panels and fetches a
        /// captcha, and the session check may start FetchUserDetails, which loads the next scene if
        /// it succeeds.
        /// </summary>
        void Start()
        {
            SetupButtonListeners();
            InitializePanels();

            // Check for existing session
            CheckExistingSession();
        }

        private void SetupButtonListeners()
        {
            loginButton.onClick.AddListener(AccountLogin);
            confirmTwoFactorButton.onClick.AddListener(ConfirmTwoFactor);
            Debug.Log("ConfirmTwoFactor button listener added.");
            
            registerButton.onClick.AddListener(RegisterAccount);
            forgotPasswordButton.onClick.AddListener(ForgotPassword);

            // These buttons only switch panels; ShowPanel also clears the inputs and fetches a new
            // captcha for any target except the 2FA panel.
            createAccountPanelButton.onClick.AddListener(() => ShowPanel(registerPanel));
            forgotPasswordPanelButton.onClick.AddListener(() => ShowPanel(forgotPasswordPanel));
            cancelRegisterButton.onClick.AddListener(() => ShowPanel(loginPanel));
            cancelForgotPasswordButton.onClick.AddListener(() => ShowPanel(loginPanel));
            // Leaving 2FA this way keeps the userId field from the first step until the next
            // successful login overwrites it.
            cancelTwoFactorButton.onClick.AddListener(() => ShowPanel(loginPanel));
        }

        private void InitializePanels()
        {
            ShowPanel(loginPanel);
            StartCoroutine(FetchCaptcha());
        }

        private void CheckExistingSession()
        {
            // All three keys are needed. OAuthManager saves the token before the other two, so a
            // token saved on its own does not restore a session.
            if (PlayerPrefs.HasKey(TokenKey) && PlayerPrefs.HasKey(UserIdKey) && PlayerPrefs.HasKey(EmailKey))
            {
                token = PlayerPrefs.GetString(TokenKey);
                userId = PlayerPrefs.GetInt(UserIdKey);
                email = PlayerPrefs.GetString(EmailKey);
                // UserManager gets the token and userId before the details request, and that
                // request calls SetUserInfo with the server's record later.
                UserManager.Instance.SetTokenAndUserId(token, userId);
                
                // Fetch user details with the stored token
                StartCoroutine(FetchUserDetails());
            }
        }

        /// <summary>
        /// Sends a message to the text of the given panel. Any earlier timer on that panel is
        /// stopped first so it cannot blank the new text early: with the default 3 seconds, a
        /// message at t=0 followed by one at t=2 keeps the second visible until t=5. A panel that
        /// matches none of the four shows nothing.
        /// </summary>
        private void ShowMessage(GameObject panel, string message)
        {
            if (panel == loginPanel)
            {
                if (loginMessageCoroutine != null)
                {
                    StopCoroutine(loginMessageCoroutine);
                }
                loginMessageCoroutine = StartCoroutine(ShowMessageCoroutine(loginMessageText, message));
            }
            else if (panel == registerPanel)
            {
                if (registerMessageCoroutine != null)
                {
                    StopCoroutine(registerMessageCoroutine);
                }
                registerMessageCoroutine = StartCoroutine(ShowMessageCoroutine(registerMessageText, message));
            }
            else if (panel == twoFactorPanel)
            {
                if (twoFactorMessageCoroutine != null)
                {
                    StopCoroutine(twoFactorMessageCoroutine);
                }
                twoFactorMessageCoroutine = StartCoroutine(ShowMessageCoroutine(twoFactorMessageText, message));
            }
            else if (panel == forgotPasswordPanel)
            {
                if (forgotPasswordMessageCoroutine != null)
                {
                    StopCoroutine(forgotPasswordMessageCoroutine);
                }
                forgotPasswordMessageCoroutine = StartCoroutine(ShowMessageCoroutine(forgotPasswordMessageText, message));
            }
        }

        /// <summary>
        /// Sets and shows the text, waits messageDuration seconds, then empties and hides it; if
        /// the coroutine is stopped during the wait, the clearing steps do not run.
        /// </summary>
        IEnumerator ShowMessageCoroutine(TextMeshProUGUI textComponent, string message)
        {
            textComponent.text = message;
            textComponent.gameObject.SetActive(true);
            yield return new WaitForSeconds(messageDuration);
            textComponent.text = "";
            textComponent.gameObject.SetActive(false);
        }

        // Login Function with Error/Success Messages
        private void AccountLogin()
        {
            // The checks run in this order and stop at the first gap, so only one message shows;
            // IsNullOrEmpty lets text made only of spaces through to the server.
            if (string.IsNullOrEmpty(accountUserName.text))
            {
                ShowMessage(loginPanel, "Username or Email is required");
                return;
            }
            if (string.IsNullOrEmpty(accountPassword.text))
            {
                ShowMessage(loginPanel, "Password is required");
                return;
            }
            if (string.IsNullOrEmpty(captchaAnswer.text))
            {
                ShowMessage(loginPanel, "Captcha is required");
                return;
            }

            // The field texts are read once here and passed as strings, so editing the fields
            // later does not change the request.
            StartCoroutine(LogInAccount(accountUserName.text, accountPassword.text, captchaAnswer.text));
        }

        /// <summary>
        /// Posts the three values as form fields. A transport or HTTP failure, and a JSON answer
        /// with success false, both show a message and refresh the captcha; only success true moves
        /// on to 2FA.
        /// </summary>
        IEnumerator LogInAccount(string usernameOrEmail, string password, string captcha)
        {
            WWWForm form = new WWWForm();
            form.AddField("usernameOrEmail", usernameOrEmail);
            form.AddField("password", password);
            form.AddField("captchaAnswer", captcha);

            using (UnityWebRequest www = UnityWebRequest.Post(loginUrl, form))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    ShowMessage(loginPanel, "Login Failed: " + www.error);
                    StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                }
                else
                {
                    // JsonUtility leaves keys that are missing at their default values, so an
                    // answer without a success key reads as false and takes the failure branch.
                    var response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);

                    if (response != null && response.success)
                    {
                        // Kept for SubmitTwoFactorCode; this answer's token is not used.
                        userId = response.userId;
                        ShowPanel(twoFactorPanel);
                        // Clears the login fields but keeps the panels and every button
                        // listener, so Cancel on the 2FA panel returns to a working screen.
                        CleanupMemory(false);
                    }
                    else
                    {
                        // Shows the server's error text if there is one, otherwise a fixed
                        // message; the ?. covers a null response.
                        ShowMessage(loginPanel, response?.error ?? "Login Failed");
                        StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                    }
                }
            }
        }

        /// <summary>
        /// Sends the code together with the userId from the first login step. This panel has no
        /// captcha, so none is refreshed when 2FA fails.
        /// </summary>
        private void ConfirmTwoFactor()
        {
            Debug.Log("ConfirmTwoFactor method called");
            if (string.IsNullOrEmpty(twoFactorCode.text))
            {
                Debug.LogError("2FA Code is empty");
                ShowMessage(twoFactorPanel, "2FA Code is required");
                return;
            }

            Debug.Log("TwoFactor code entered.");
            StartCoroutine(SubmitTwoFactorCode(userId, twoFactorCode.text));
        }

        /// <summary>
        /// The userId parameter hides the field of the same name; ConfirmTwoFactor passes in the
        /// field's value.
        /// </summary>
        IEnumerator SubmitTwoFactorCode(int userId, string twoFactorCode)
        {
            Debug.Log($"Submitting 2FA code for userId: {userId}");
            WWWForm form = new WWWForm();
            form.AddField("userId", userId);
            form.AddField("code", twoFactorCode);

            using (UnityWebRequest www = UnityWebRequest.Post(twoFactorUrl, form))
            {
                Debug.Log("Sending 2FA request...");
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("2FA Failed: " + www.error);
                    ShowMessage(twoFactorPanel, "2FA Failed: " + www.error);
                }
                else
                {
                    Debug.Log("2FA Response received.");
                    var response = JsonUtility.FromJson<TwoFactorResponse>(www.downloadHandler.text);

                    if (response != null && response.success)
                    {
                        Debug.Log("2FA Successful");
                        // token and email are stored in the fields before the username check, so
                        // they stay set even when that check stops the coroutine.
                        token = response.token;
                        string username = response.username;   
                        email = response.email;

                        // An empty username ends here: nothing is saved to UserManager or
                        // PlayerPrefs, and the 2FA panel stays up.
                        if (string.IsNullOrEmpty(username))
                        {
                            ShowMessage(twoFactorPanel, "Invalid user data received");
                            yield break;
                        }

                        // Set user info in UserManager
                        UserManager.Instance.SetUserInfo(response.userId, username, email, token, response.coins);

                        // Save token and userId to PlayerPrefs
                        SaveTokenUserIdAndEmail(token, response.userId, email);

                        // Fetch player data and user details
                        StartCoroutine(FetchPlayerData());
                    }
                    else
                    {
                        Debug.LogError("2FA Failed: Invalid response");
                        ShowMessage(twoFactorPanel, "2FA Failed: Invalid response");
                    }
                }
            }
        }

        // Registration Function with Error/Success Messages
        private void RegisterAccount()
        {
            // Checks run in the order username, email, password, match, captcha. The match
            // compares exact strings, so an empty confirmation next to a filled password reports a
            // mismatch before the captcha is checked.
            if (string.IsNullOrEmpty(registerUsername.text))
            {
                ShowMessage(registerPanel, "Username is required");
                return;
            }
            if (string.IsNullOrEmpty(registerEmail.text))
            {
                ShowMessage(registerPanel, "Email is required");
                return;
            }
            if (string.IsNullOrEmpty(registerPassword.text))
            {
                ShowMessage(registerPanel, "Password is required");
                return;
            }
            if (registerPassword.text != registerConfirmPassword.text)
            {
                ShowMessage(registerPanel, "Passwords don't match");
                return;
            }
            if (string.IsNullOrEmpty(registerCaptcha.text))
            {
                ShowMessage(registerPanel, "Captcha is required");
                return;
            }

            StartCoroutine(RegisterNewAccount(
                registerUsername.text,
                registerEmail.text,
                registerPassword.text,
                registerConfirmPassword.text,
                registerCaptcha.text
            ));
        }

        /// <summary>
        /// confirmPassword is sent as its own field, next to the password.
        /// </summary>
        IEnumerator RegisterNewAccount(string username, string email, string password, string confirmPassword, string captcha)
        {
            WWWForm form = new WWWForm();
            form.AddField("username", username);
            form.AddField("email", email);
            form.AddField("password", password);
            form.AddField("confirmPassword", confirmPassword);
            form.AddField("captchaAnswer", captcha);

            using (UnityWebRequest www = UnityWebRequest.Post(registerUrl, form))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    ShowMessage(registerPanel, "Registration Failed: " + www.error);
                    StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                }
                else
                {
                    var response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);

                    if (response != null && response.success)
                    {
                        // ShowPanel must run first because ClearInputFields empties every message
                        // text; if ShowMessage came first, the success text would be wiped at
                        // once.
                        ShowPanel(loginPanel);
                        ShowMessage(loginPanel, "Registration successful! Please check your email to confirm your account.");
                    }
                    else
                    {
                        ShowMessage(registerPanel, response?.error ?? "Registration Failed");
                        StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                    }
                }
            }
        }

        // Forgot Password Function with Error/Success Messages
        private void ForgotPassword()
        {
            if (string.IsNullOrEmpty(forgotPasswordEmail.text))
            {
                ShowMessage(forgotPasswordPanel, "Email is required");
                return;
            }
            if (string.IsNullOrEmpty(forgotPasswordCaptcha.text))
            {
                ShowMessage(forgotPasswordPanel, "Captcha is required");
                return;
            }

            StartCoroutine(SendForgotPasswordRequest(
                forgotPasswordEmail.text,
                forgotPasswordCaptcha.text
            ));
        }

        /// <summary>
        /// The email value goes in the usernameOrEmail field, the same key the login form uses.
        /// </summary>
        IEnumerator SendForgotPasswordRequest(string email, string captcha)
        {
            WWWForm form = new WWWForm();
            form.AddField("usernameOrEmail", email);
            form.AddField("captchaAnswer", captcha);

            using (UnityWebRequest www = UnityWebRequest.Post(forgotPasswordUrl, form))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    ShowMessage(forgotPasswordPanel, "Password Reset Failed: " + www.error);
                    StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                }
                else
                {
                    var response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);

                    if (response != null && response.success)
                    {
                        // Switches the panel before showing the notice, so clearing the fields
                        // does not erase it.
                        ShowPanel(loginPanel);
                        ShowMessage(loginPanel, "Password reset email sent! Please check your inbox.");
                    }
                    else
                    {
                        ShowMessage(forgotPasswordPanel, response?.error ?? "Password Reset Failed");
                        StartCoroutine(FetchCaptcha()); // Refresh CAPTCHA on failure
                    }
                }
            }
        }

        /// <summary>
        /// Writes the three keys that CheckExistingSession needs; Save writes them to disk right
        /// away instead of waiting for a normal quit.
        /// </summary>
        private void SaveTokenUserIdAndEmail(string token, int userId, string email)
        {
            PlayerPrefs.SetString(TokenKey, token);
            PlayerPrefs.SetInt(UserIdKey, userId);
            PlayerPrefs.SetString(EmailKey, email); // Save the email
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Starts PlayerDataManager's fetch, then checks IsDataFetched once per frame with no
        /// timeout; if the flag never turns true, the details request never starts.
        /// </summary>
        IEnumerator FetchPlayerData()
        {
            Debug.Log("FetchPlayerData coroutine started");
            PlayerDataManager.Instance.FetchPlayerData(); // Call the PlayerDataManager to fetch player data
            
            // Wait for the data to be fetched
            while (!PlayerDataManager.Instance.IsDataFetched)
            {
                yield return null;
            }

            // Now fetch user details to verify identity
            StartCoroutine(FetchUserDetails());
        }

        /// <summary>
        /// On success, the server's user record replaces the UserManager info and the next scene
        /// loads. On failure the current panel stays up and the error goes to the login panel's
        /// text.
        /// </summary>
        IEnumerator FetchUserDetails()
        {
            Debug.Log("Fetching user details...");
            using (UnityWebRequest www = UnityWebRequest.Get(userDetailsUrl))
            {
                www.SetRequestHeader("Authorization", "Bearer " + token);
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    ShowMessage(loginPanel, "Failed to fetch user details: " + www.error);
                    Debug.LogError("Failed to fetch user details: " + www.error);
                }
                else
                {
                    var response = JsonUtility.FromJson<UserDetailsResponse>(www.downloadHandler.text);
                    if (response != null && response.success)
                    {
                        UserManager.Instance.SetUserInfo(response.user.id, response.user.username, response.user.email, token, response.user.coins);
                        LoadNextScene(); // Load next scene after successful login
                    }
                    else
                    {
                        ShowMessage(loginPanel, "Failed to fetch user details");
                        Debug.LogError("Failed to fetch user details: Invalid response");
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: stop the message timers, destroy the panels and listeners, then load Main
        /// Menu by name, which must be in the build's scene list.
        /// </summary>
        private void LoadNextScene()
        {
            StopCoroutines();
            CleanupMemory(true); // Ensure memory is cleaned up before loading the next scene
            SceneManager.LoadScene("Main Menu"); // Load the main game scene
        }

        /// <summary>
        /// clearAll false keeps the panels and listeners and is used on the way to 2FA. clearAll
        /// true destroys the login, register and reset panels and detaches their buttons'
        /// listeners; the 2FA panel is never destroyed here. Garbage
        /// collection and asset unloading run on every call, and UnloadUnusedAssets is started but
        /// not waited for.
        /// </summary>
        private void CleanupMemory(bool clearAll = true)
        {
            Debug.Log("Cleaning up memory...");
            // Clear input fields
            accountUserName.text = string.Empty;
            accountPassword.text = string.Empty;
            captchaAnswer.text = string.Empty;

            if (clearAll)
            {
                // Clear references to UI elements
                if (loginPanel != null) Destroy(loginPanel);
                if (registerPanel != null) Destroy(registerPanel);
                if (forgotPasswordPanel != null) Destroy(forgotPasswordPanel);
                
                loginPanel = null;
                registerPanel = null;
                forgotPasswordPanel = null;

                // Clear event handlers
                loginButton?.onClick.RemoveAllListeners();
                registerButton?.onClick.RemoveAllListeners();
                forgotPasswordButton?.onClick.RemoveAllListeners();
            }

            // Clear any references
            loginMessageCoroutine = null;
            registerMessageCoroutine = null;
            forgotPasswordMessageCoroutine = null;

            // Force garbage collection
            System.GC.Collect();
            Resources.UnloadUnusedAssets();

            Debug.Log("Resources have been cleared from memory.");
        }

        /// <summary>
        /// Only the four message timers are stopped; request coroutines such as FetchCaptcha keep
        /// running.
        /// </summary>
        private void StopCoroutines()
        {
            if (loginMessageCoroutine != null)
            {
                StopCoroutine(loginMessageCoroutine);
            }
            if (registerMessageCoroutine != null)
            {
                StopCoroutine(registerMessageCoroutine);
            }
            if (twoFactorMessageCoroutine != null)
            {
                StopCoroutine(twoFactorMessageCoroutine);
            }
            if (forgotPasswordMessageCoroutine != null)
            {
                StopCoroutine(forgotPasswordMessageCoroutine);
            }
            loginMessageCoroutine = null;
            registerMessageCoroutine = null;
            twoFactorMessageCoroutine = null;
            forgotPasswordMessageCoroutine = null;
        }

        /// <summary>
        /// One question fills the labels of all three forms, so after a successful fetch every
        /// panel shows the same question. Each label is checked for null and skipped if it is not
        /// assigned, and both kinds of failure report on the login panel.
        /// </summary>
        IEnumerator FetchCaptcha()
        {
            using (UnityWebRequest www = UnityWebRequest.Get(captchaUrl))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    CaptchaJson json = JsonUtility.FromJson<CaptchaJson>(www.downloadHandler.text);
                    // A null json.captcha covers an answer that has no captcha object.
                    if (json != null && json.captcha != null)
                    {
                        if (captchaQuestion != null)
                        {
                            captchaQuestion.text = json.captcha.question;
                        }
                        if (registerCaptchaQuestion != null)
                        {
                            registerCaptchaQuestion.text = json.captcha.question;
                        }
                        if (forgotPasswordCaptchaQuestion != null)
                        {
                            forgotPasswordCaptchaQuestion.text = json.captcha.question;
                        }
                    }
                    else
                    {
                        ShowMessage(loginPanel, "Failed to fetch CAPTCHA"); // Inform the user
                    }
                }
                else
                {
                    ShowMessage(loginPanel, "Failed to fetch CAPTCHA: " + www.error); // Inform the user
                    Debug.LogError("Failed to fetch CAPTCHA: " + www.error);
                }
            }
        }

        /// <summary>
        /// Activates the matching panel and deactivates the other three, so all four panel fields
        /// must be non-null. Any target other than 2FA also starts a captcha fetch and empties
        /// every input and message text: Cancel on register, for example, returns to a blank login
        /// form with a new question. Going to 2FA keeps the fields, which is why LogInAccount
        /// clears the login ones itself.
        /// </summary>
        private void ShowPanel(GameObject panelToShow)
        {
            loginPanel.SetActive(panelToShow == loginPanel);
            registerPanel.SetActive(panelToShow == registerPanel);
            twoFactorPanel.SetActive(panelToShow == twoFactorPanel);
            forgotPasswordPanel.SetActive(panelToShow == forgotPasswordPanel);
            // Fetch new CAPTCHA when switching away from 2FA panel
            if (panelToShow != twoFactorPanel)
            {
                StartCoroutine(FetchCaptcha());
                ClearInputFields();
            }
        }

        /// <summary>
        /// Each input is checked for null, but the four message texts are not, so those must be
        /// assigned. twoFactorCode is cleared too, so leaving the 2FA panel drops any code typed
        /// there.
        /// </summary>
        private void ClearInputFields()
        {
            if (accountUserName != null)
            {
                accountUserName.text = "";
            }
            if (accountPassword != null)
            {
                accountPassword.text = "";
            }
            if (captchaAnswer != null)
            {
                captchaAnswer.text = "";
            }
            if (registerUsername != null)
            {
                registerUsername.text = "";
            }
            if (registerEmail != null)
            {
                registerEmail.text = "";
            }
            if (registerPassword != null)
            {
                registerPassword.text = "";
            }
            if (registerConfirmPassword != null)
            {
                registerConfirmPassword.text = "";
            }
            if (registerCaptcha != null)
            {
                registerCaptcha.text = "";
            }
            if (forgotPasswordEmail != null)
            {
                forgotPasswordEmail.text = "";
            }
            if (forgotPasswordCaptcha != null)
            {
                forgotPasswordCaptcha.text = "";
            }
            if (twoFactorCode != null)
            {
                twoFactorCode.text = "";
            }
            loginMessageText.text = "";   
            registerMessageText.text = "";
            twoFactorMessageText.text = "";
            forgotPasswordMessageText.text = "";
        }
    }

    /// <summary>
    /// JsonUtility matches JSON keys to these public field names exactly, and keys that are absent
    /// leave false, 0 or null.
    /// </summary>
    [System.Serializable]
    public class CaptchaQuestion
    {
        public string question;
        public string answer;
    }

    /// <summary>
    /// Holds the question under a captcha key, which FetchCaptcha reads as json.captcha.question.
    /// </summary>
    [System.Serializable]
    public class CaptchaJson
    {
        public CaptchaQuestion captcha;
    }

    /// <summary>
    /// Used for the login, register and reset answers; all three read success and error, and login
    /// also reads userId.
    /// </summary>
    [System.Serializable]
    public class ServerResponse
    {
        public bool success;
        public int userId;
        public string username;
        public string token;
        public string redirectUrl;
        public string error;
    }

    /// <summary>
    /// The 2FA answer. userId, username, email, token and coins go to UserManager, and token,
    /// userId and email go to PlayerPrefs.
    /// </summary>
    [System.Serializable]
    public class TwoFactorResponse
    {
        public bool success;
        public int userId;
        public string email;
        public string token;
        public string username;
        public int coins;          // Optional: if you want to store coins initially
    }

    /// <summary>
    /// The answer from the user details endpoint, read by both Login and OAuthManager; the record
    /// sits under a user key.
    /// </summary>
    [System.Serializable]
    public class UserDetailsResponse
    {
        public bool success;
        public User user;
    }

    [System.Serializable]
    public class User
    {
        /// <summary>
        /// Maps to the keys of the user object; coins is 0 when the key is absent.
        /// </summary>
        public int id;
        public string username;
        public string email;
        public int coins;
    }
}
