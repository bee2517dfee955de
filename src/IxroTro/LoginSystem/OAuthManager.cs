/*
 * Signs in through an external browser. A button opens a provider's OAuth page with a callback URL
 * that carries a session id, then a coroutine posts that id to a server every 2 seconds until it
 * returns a token. The token is saved under the same PlayerPrefs key Login uses, then sent as a
 * Bearer header to fetch the user record, which fills UserManager and the UserId and UserEmail
 * keys. Finally it starts PlayerDataManager's fetch and loads Main Menu without waiting for
 * IsDataFetched, unlike the Login path.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace IxroTro.LoginSystem
{
    public class OAuthManager : MonoBehaviour
    {
        [SerializeField] private Button m_googleLoginButton;
        [SerializeField] private Button m_discordLoginButton;
        [SerializeField] private Login m_Login;
        
        private string sessionId;

        void Start()
        {
            Debug.Log("[OAuth] Initializing OAuth Manager");
            // A new GUID each time this component starts. Both providers and repeated clicks use
            // it, and each click starts one more poller on the same id.
            sessionId = Guid.NewGuid().ToString();
            m_googleLoginButton.onClick.AddListener(() => LoginWithGoogle());
            m_discordLoginButton.onClick.AddListener(() => LoginWithDiscord());
        }

        public void LoginWithGoogle()
        {
            Debug.Log("[OAuth] Starting Google login");
            string callbackUrl = "https://games.example/crime-city/php/oauth_callback.php?session=" + sessionId;
            // EscapeURL encodes the callback, including its ? and =, so the session parameter
            // stays inside the single redirect value.
            Application.OpenURL("https://login.example/auth/oauth/google?redirect=" + WWW.EscapeURL(callbackUrl));
            StartCoroutine(PollForToken());
        }

        public void LoginWithDiscord()
        {
            Debug.Log("[OAuth] Starting Discord login");
            string callbackUrl = "https://games.example/crime-city/php/oauth_callback.php?session=" + sessionId;
            Application.OpenURL("https://login.example/auth/oauth/discord?redirect=" + WWW.EscapeURL(callbackUrl));
            StartCoroutine(PollForToken());
        }

        private IEnumerator PollForToken()
        {
            Debug.Log("[OAuth] Starting to poll for auth token");
            // The same form, with action checkOAuthStatus and the session id, is posted on every
            // pass.
            WWWForm form = new WWWForm();
            form.AddField("action", "checkOAuthStatus");
            form.AddField("session", sessionId);

            // Ends only when a token arrives. Failed requests and empty or unreadable answers wait
            // 2 seconds and retry, which is about 30 requests a minute.
            while (true)
            {
                using (UnityWebRequest www = UnityWebRequest.Post("https://games.example/crime-city/php/oauth.php", form))
                {
                    yield return www.SendWebRequest();

                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        string response = www.downloadHandler.text;
                        Debug.Log("[OAuth] Received response.");
                        TokenResponse tokenResponse = null;
                        try
                        {
                            tokenResponse = JsonUtility.FromJson<TokenResponse>(response);
                        }
                        catch (ArgumentException)
                        {
                            // Not JSON: polled again like an empty answer.
                        }
                        
                        // A token counts only when success is true and the token is not empty;
                        // anything else falls through to the 2-second wait.
                        if (tokenResponse != null && tokenResponse.success && !string.IsNullOrEmpty(tokenResponse.token))
                        {
                            Debug.Log("[OAuth] Received valid token");
                            // Saved before the details request, so this key exists even if that
                            // request fails; Login's restore also needs UserId and UserEmail,
                            // which are written only after the details succeed.
                            PlayerPrefs.SetString("UserToken", tokenResponse.token);
                            PlayerPrefs.Save();
                            StartCoroutine(FetchUserDetails(tokenResponse.token));
                            // break ends the polling loop; the details request runs in its own
                            // coroutine.
                            break;
                        }
                    }
                    yield return new WaitForSeconds(2f);
                }
            }
        }

        /// <summary>
        /// If the request fails or the answer is not success with a user, the current scene stays
        /// and no message is shown.
        /// </summary>
        private IEnumerator FetchUserDetails(string token)
        {
            using (UnityWebRequest www = UnityWebRequest.Get("https://login.example/api/user/details"))
            {
                www.SetRequestHeader("Authorization", "Bearer " + token);
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    var response = JsonUtility.FromJson<UserDetailsResponse>(www.downloadHandler.text);
                    if (response.success && response.user != null)
                    {
                        UserManager.Instance.SetUserInfo(
                            response.user.id,
                            response.user.username,
                            response.user.email,
                            token,
                            response.user.coins
                        );
                        // Completes the three keys Login.CheckExistingSession needs to restore
                        // this session on a later start.
                        PlayerPrefs.SetInt("UserId", response.user.id);
                        PlayerPrefs.SetString("UserEmail", response.user.email);
                        PlayerPrefs.Save();
                        PlayerDataManager.Instance.FetchPlayerData();
                        SceneManager.LoadScene("Main Menu");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The polling answer; success and token decide whether polling stops.
    /// </summary>
    [System.Serializable]
    public class TokenResponse
    {
        public bool success;
        public string token;
        public string message;
    }
}
