/*
 * Keeps the signed-in player's game stats (id, level, experience, balance) in one instance that
 * survives scene loads, and syncs them with a web API. On start it waits for UserManager to report
 * its data, copies the id, username and token, then posts a fetch request. Each public request
 * method re-reads those three values from UserManager before posting. Successful fetch or update
 * replies go through SetPlayerData, which raises OnPlayerDataFetched for listeners such as the UI.
 * A fetch that returns no data triggers initializePlayer, and that action's success triggers
 * another fetch.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Networking;
using System;
using Newtonsoft.Json;

namespace IxroTro.LoginSystem
{
    public class PlayerDataManager : MonoBehaviour
    {
        /// <summary>
        /// Serialized backing fields, so they show in the Inspector; other classes can only read
        /// them through the properties below.
        /// </summary>
        [SerializeField] private int id;
        [SerializeField] private string username;
        [SerializeField] private int level;
        [SerializeField] private int experience;
        [SerializeField] private int balance;
        /// <summary>
        /// Session token sent with every request; it is copied from UserManager before each call
        /// rather than kept in sync with it.
        /// </summary>
        [SerializeField] private string token;

        /// <summary>
        /// Endpoint that every SendRequest call posts to; as a public serialized field, a value set
        /// in the Inspector replaces this initializer.
        /// </summary>
        public string apiUrl = "https://games.example/crime-city/php/game_api.php";

        public static PlayerDataManager Instance { get; private set; }
        public int Id => id;
        public string Username => username;
        public int Level => level;
        public int Experience => experience;
        public int Balance => balance;
        /// <summary>
        /// Becomes true only in SetPlayerData and false again in ClearPlayerData; listeners that
        /// subscribe late check it to catch up.
        /// </summary>
        public bool IsDataFetched { get; private set; }

        public event Action OnPlayerDataFetched;

        /// <summary>
        /// Singleton setup: the first instance persists across scene loads, and any later copy
        /// destroys its own GameObject so Instance stays the first one.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            StartCoroutine(InitializePlayerData());
        }

        /// <summary>
        /// Runs once, from Start. UserManager.IsDataFetched only turns true in SetUserInfo, so this
        /// waits for full user info to be set, not just a token.
        /// </summary>
        private IEnumerator InitializePlayerData()
        {
            // Wait until UserManager is available
            yield return new WaitUntil(() => UserManager.Instance != null && UserManager.Instance.IsDataFetched);

            id = UserManager.Instance.Id;
            username = UserManager.Instance.Username;
            token = UserManager.Instance.Token;

            Debug.Log("Username fetched from UserManager: " + username);

            // The fetch starts only when a token was copied; otherwise an error is logged and
            // nothing here tries again.
            if (!string.IsNullOrEmpty(token))
            {
                FetchPlayerData();
            }
            else
            {
                Debug.LogError("Token is not available.");
            }
        }

        /// <summary>
        /// Applies values returned by the server. The reply carries no username, so if it is still
        /// empty it is taken from UserManager. Data is marked fetched before OnPlayerDataFetched is
        /// raised, so listeners read the new values.
        /// </summary>
        public void SetPlayerData(int newId, int newLevel, int newExperience, int newBalance)
        {
            id = newId;
            level = newLevel;
            experience = newExperience;
            balance = newBalance;
            if (string.IsNullOrEmpty(username) && UserManager.Instance != null)
            {
                username = UserManager.Instance.Username;
                Debug.Log("Username re-fetched from UserManager: " + username);
            }
            IsDataFetched = true;

            Debug.Log($"Player Data Set - ID: {newId}, Username: {username}, Level: {newLevel}, Experience: {newExperience}, Balance: {newBalance}");
            OnPlayerDataFetched?.Invoke();
        }

        /// <summary>
        /// Each request method first refreshes token, id and username from UserManager, so the
        /// request uses the current login even if it changed since start.
        /// </summary>
        public void FetchPlayerData()
        {
            if (UserManager.Instance != null)
            {
                token = UserManager.Instance.Token;
                id = UserManager.Instance.Id;
                username = UserManager.Instance.Username;
                Debug.Log($"Fetching Player Data - ID: {id}, Username: {username}");
                StartCoroutine(SendRequest("fetchPlayerData"));
            }
            else
            {
                Debug.LogError("UserManager instance is not set.");
            }
        }

        public void InitializePlayer()
        {
            if (UserManager.Instance != null)
            {
                token = UserManager.Instance.Token;
                id = UserManager.Instance.Id;
                username = UserManager.Instance.Username;
                Debug.Log($"Initializing Player - ID: {id}, Username: {username}");
                StartCoroutine(SendRequest("initializePlayer"));
            }
            else
            {
                Debug.LogError("UserManager instance is not set.");
            }
        }

        /// <summary>
        /// The new values are only sent to the server; the local fields change when the success
        /// reply comes back through SetPlayerData, using the numbers the server returns.
        /// </summary>
        public void UpdatePlayerData(int newLevel, int newExperience, int newBalance)
        {
            if (UserManager.Instance != null)
            {
                token = UserManager.Instance.Token;
                id = UserManager.Instance.Id;
                username = UserManager.Instance.Username;
                Debug.Log($"Updating Player Data - ID: {id}, Username: {username}");
                StartCoroutine(SendRequest("updatePlayerData", newLevel, newExperience, newBalance));
            }
            else
            {
                Debug.LogError("UserManager instance is not set.");
            }
        }

        /// <summary>
        /// Resets every field to its default. No event is raised, so UI that already shows values
        /// keeps them until the next fetch.
        /// </summary>
        public void ClearPlayerData()
        {
            id = 0;
            level = 0;
            experience = 0;
            balance = 0;
            token = string.Empty;
            IsDataFetched = false;
            username = string.Empty;
            Debug.Log("Player data cleared.");
        }

        public int GetBalance()
        {
            return balance;
        }

        /// <summary>
        /// Posts action and token as form fields; level, experience and balance are added only for
        /// updatePlayerData. These parameters shadow the fields of the same names, so the fields
        /// are untouched here. Example: UpdatePlayerData(3, 250, 1000) sends level=3,
        /// experience=250, balance=1000.
        /// </summary>
        private IEnumerator SendRequest(string action, int level = 0, int experience = 0, int balance = 0)
        {
            WWWForm form = new WWWForm();
            form.AddField("action", action);
            form.AddField("token", token);
            if (action == "updatePlayerData")
            {
                form.AddField("level", level);
                form.AddField("experience", experience);
                form.AddField("balance", balance);
            }

            using (UnityWebRequest www = UnityWebRequest.Post(apiUrl, form))
            {
                // Buffers the response body so its text can be read both for parsing and for the
                // error log.
                www.downloadHandler = new DownloadHandlerBuffer();
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    string jsonResponse = www.downloadHandler.text;
                    Debug.Log("Received response JSON: " + jsonResponse);

                    try
                    {
                        // A parse error, like any exception thrown in this block, lands in the
                        // catch below and is only logged.
                        PlayerDataResponse response = JsonConvert.DeserializeObject<PlayerDataResponse>(jsonResponse);
                        if (response != null && response.success)
                        {
                            // Fetch and update both expect the player record in data. If it is
                            // missing, initializePlayer is requested, and that action's success
                            // requests a fetch, so the chain runs fetch, initialize, fetch again.
                            if (action == "fetchPlayerData" || action == "updatePlayerData")
                            {
                                if (response.data != null)
                                {
                                    var playerData = response.data;
                                    SetPlayerData(playerData.id, playerData.level, playerData.experience, playerData.balance);
                                }
                                else
                                {
                                    Debug.LogError("Player data is null.");
                                    InitializePlayer();
                                }
                            }
                            else if (action == "initializePlayer")
                            {
                                Debug.Log(response.message);
                                FetchPlayerData();
                            }
                        }
                        else
                        {
                            Debug.LogError("Action '" + action + "' failed: " + response.message);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("JSON parse error: " + e.Message);
                        Debug.LogError("JSON response: " + jsonResponse);
                    }
                }
                else
                {
                    // Network or HTTP failure: the error and any body text are logged, and no
                    // retry is made.
                    Debug.LogError("Error sending request: " + www.error);
                    Debug.LogError("Error response: " + www.downloadHandler.text);
                }
            }
        }
    }

    /// <summary>
    /// Shape of the JSON reply; Json.NET maps the fields by name, and data stays null when the
    /// reply has no data object.
    /// </summary>
    [Serializable]
    public class PlayerDataResponse
    {
        public bool success;
        public string message;
        public PlayerData data;
    }

    /// <summary>
    /// Player record inside data; it has no username, which is why SetPlayerData fills that from
    /// UserManager.
    /// </summary>
    [Serializable]
    public class PlayerData
    {
        public int id;
        public int level;
        public int experience;
        public int balance;
    }
}
