/*
 * Talks to a mission web API over HTTP POST and caches what comes back, after PlayerDataManager
 * reports that player data has arrived. That event sets isLoggedIn and starts the
 * available-mission and active-mission fetches, and StartMission and GetAvailableMissions refuse
 * to run until then. Every request goes through the SendRequest coroutine, which builds a form
 * with the action name and the user token. It then checks that the reply is JSON with success set
 * and passes it to HandleResponse, where each action updates state, raises OnMissionStarted or
 * OnMissionCompleted, and may trigger a fresh active-mission fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

using IxroTro.LoginSystem;

public class MissionManager : MonoBehaviour
{
    /// <summary>
    /// Starts as the inspector list and is replaced wholesale by each getAvailableMissions reply;
    /// GetRandomMission picks from it.
    /// </summary>
    [SerializeField] public List<Mission> availableMissions;
    /// <summary>
    /// Holds the id from the most recent StartMission call, so if two starts overlap, both replies
    /// report the later id.
    /// </summary>
    [SerializeField] private int startMissionId = 0;
    [SerializeField] private string completeMissionTransactionId = "";
    public bool isLoggedIn = false;
    /// <summary>
    /// Set from the startMission reply; CompleteMission takes its transaction id as a parameter
    /// instead of reading this field.
    /// </summary>
    public string currentTransactionId;

    // URL for the API endpoint (adjust to match your server's actual URL)
    private string apiUrl = "https://games.example/crime-city/php/missions.php";
    /// <summary>
    /// Per-client mission objects keyed by network client id, removed by CleanupExistingMission.
    /// </summary>
    private Dictionary<ulong, GameObject> activeMissions = new Dictionary<ulong, GameObject>();

    // Singleton instance for global access
    public static MissionManager Instance { get; private set; }
    public event Action<int> OnMissionStarted;
    public event Action OnMissionCompleted;

    // Start is called before the first frame update
    private void Start()
    {
        // Ensure a single MissionManager exists
        if (Instance == null)
        {
            // The first instance becomes the singleton and survives scene loads.
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // Destroy is deferred to the end of the frame, so the line below still runs for a
            // duplicate; its OnDestroy then removes that subscription again.
            Destroy(gameObject);
        }

        // PlayerDataManager.Instance must already be set when this Start runs, or this line
        // throws.
        PlayerDataManager.Instance.OnPlayerDataFetched += OnPlayerDataFetched;
    }

    public Mission GetRandomMission()
    {
        if (availableMissions.Count == 0) return null;
        // The int overload of Random.Range excludes the upper bound, so with 3 missions the index
        // is 0, 1 or 2.
        return availableMissions[UnityEngine.Random.Range(0, availableMissions.Count)];
    }

    public void StartMissionForPlayer(int missionId)
    {
    }

    public void CompleteMissionForPlayer(string transactionId)
    {
    }

    public void CleanupExistingMission(ulong clientId)
    {
        if (activeMissions.TryGetValue(clientId, out GameObject mission))
        {
            // An entry whose object is null or already destroyed stays in the dictionary; only
            // live objects are despawned, destroyed and removed.
            if (mission != null)
            {
                if (mission.TryGetComponent<NetworkObject>(out var networkMission))
                {
                    // Despawn(true) lets Netcode destroy the networked object on clients before
                    // the local Destroy below.
                    networkMission.Despawn(true);
                }
                Destroy(mission);
                activeMissions.Remove(clientId);
            }
        }
    }

    private void OnDestroy()
    {
        if (PlayerDataManager.Instance != null)
        {
            // The null check covers PlayerDataManager being torn down first, for example on
            // application quit.
            PlayerDataManager.Instance.OnPlayerDataFetched -= OnPlayerDataFetched;
        }
    }

    private void OnPlayerDataFetched()
    {
        // Must be set before the two fetches, because both return early with an error while
        // isLoggedIn is false.
        isLoggedIn = true;
        GetAvailableMissions();
        GetActiveMissions();
    }

    /// <summary>
    /// The Player starts a mission.
    /// </summary>
    public void StartMission(int missionId)
    {
        if (isLoggedIn)
        {
            Debug.Log("Starting mission with ID: " + missionId);
            startMissionId = missionId; // OnMissionStarted reports this id once the server answers
            // The coroutine cannot return a value, so the reply is handled later in HandleResponse
            // and the id is read back from startMissionId.
            StartCoroutine(SendRequest("startMission", missionId));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot start mission.");
        }
    }

    /// <summary>
    /// Call this to complete the player's current active mission.
    /// </summary>
    public void CompleteMission(string transactionId, bool success)
    {
        // Rejects null and "" before any request is built; unlike the other public requests, this
        // one does not check isLoggedIn.
        if (string.IsNullOrEmpty(transactionId))
        {
            Debug.LogError("[MissionManager] Cannot complete mission: missing transaction ID");
            return;
        }

        Debug.Log("[MissionManager] Completing mission with transaction ID: " + transactionId);
        // The bool travels as bool.ToString(), so true becomes "True", which SendRequest turns
        // into "1" and false into "0".
        StartCoroutine(SendRequest("completeMission", new Dictionary<string, string>
        {
            { "missionTransactionId", transactionId },
            { "success", success.ToString() }
        }));
    }


    /// <summary>
    /// Retrieve the list of available missions from the server.
    /// </summary>
    public void GetAvailableMissions()
    {
        if (isLoggedIn)
        {
            Debug.Log("Fetching available missions.");
            StartCoroutine(SendRequest("getAvailableMissions"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve available missions.");
        }
    }

    /// <summary>
    /// Retrieve active (incomplete) missions for the player.
    /// </summary>
    public void GetActiveMissions()
    {
        if (isLoggedIn)
        {
            Debug.Log("Fetching active missions.");
            StartCoroutine(SendRequest("getActiveMissions"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve active missions.");
        }
    }

    /// <summary>
    /// Sends an HTTP POST request with multipart form data.
    /// The PHP server is expected to return a JSON response:
    /// { success: bool, message: string, data: object/array }
    /// </summary>
    private IEnumerator SendRequest(string action, object param = null, bool success = false)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", action);
        // Every action, including the fetches, carries the current UserManager token.
        form.AddField("token", UserManager.Instance.Token);

        if (action == "startMission")
        {
            // The unboxing cast requires param to be a boxed int; any other type throws
            // InvalidCastException when the coroutine runs.
            form.AddField("missionId", (int)param);
        }
        else if (action == "completeMission")
        {
            if (param is Dictionary<string, string> paramDict)
            {
                form.AddField("missionTransactionId", paramDict["missionTransactionId"]);
                // Only the exact string "True" maps to "1"; anything else sends "0".
                form.AddField("success", paramDict["success"] == "True" ? "1" : "0");
            }
        }

        // The using block disposes the request after the reply is read, including on the error
        // path.
        using (UnityWebRequest www = UnityWebRequest.Post(apiUrl, form))
        {
            www.downloadHandler = new DownloadHandlerBuffer();
            // Suspends the coroutine until the request completes or fails; nothing below runs
            // before that.
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string jsonResponse = www.downloadHandler.text;
                Debug.Log("Received response JSON: " + jsonResponse);

                // Check if the response is valid JSON
                if (IsValidJson(jsonResponse))
                {
                    MissionResponseData response = null;

                    try
                    {
                        // Fields of MissionResponseData without JsonProperty are matched to JSON
                        // keys by name, case-insensitively by Json.NET default.
                        response = JsonConvert.DeserializeObject<MissionResponseData>(jsonResponse);
                        if (response.success)
                        {
                            // Only replies with success true reach HandleResponse; failures just
                            // log the server message.
                            HandleResponse(action, response);
                        }
                        else
                        {
                            Debug.LogError("Request failed: " + response.message);
                        }
                    }
                    catch (JsonReaderException jsonEx)
                    {
                        Debug.LogError("JSON Parsing Error: " + jsonEx.Message);
                    }
                }
                else
                {
                    Debug.LogError("Invalid JSON response: " + jsonResponse);
                }
            }
            else
            {
                Debug.LogError("Error sending request: " + www.error);
                Debug.LogError("Error response: " + www.downloadHandler.text);
            }
        }
    }

    private bool IsValidJson(string json)
    {
        // Returns true only when the trimmed text is wrapped in {} or [] and also parses fully;
        // for example, "  {\"a\":1} " passes, while plain-text errors such as HTML pages fail
        // without being parsed.
        json = json.Trim();
        if ((json.StartsWith("{") && json.EndsWith("}")) || (json.StartsWith("[") && json.EndsWith("]")))
        {
            try
            {
                JToken.Parse(json);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Handles responses from the API based on the action type.
    /// </summary>
    private void HandleResponse(string action, MissionResponseData response)
    {
        try
        {
            Debug.Log("Handling response for action: " + action);

            switch (action)
            {
                case "getAvailableMissions":
                    // Both a missing data key and an explicit JSON null leave the current list
                    // untouched.
                    if (response.data != null && response.data.Type != JTokenType.Null)
                    {
                        availableMissions = response.data.ToObject<List<Mission>>();
                        Debug.Log($"Available missions updated. Count: {availableMissions.Count}");
                    }
                    break;

                case "getActiveMissions":
                    if (response.data != null && response.data.Type != JTokenType.Null)
                    {
                        // This local shadows the activeMissions field and is used for the logged
                        // count.
                        List<MissionTransaction> activeMissions = response.data.ToObject<List<MissionTransaction>>();
                        Debug.Log($"Active missions updated. Count: {activeMissions.Count}");
                    }
                    break;

                case "startMission":
                    if (response.success)
                    {
                        Debug.Log("[MissionManager] Got transaction ID: " + response.transactionId);
                        // The transaction id from the server is kept in currentTransactionId.
                        currentTransactionId = response.transactionId;

                        // Listeners receive the id stored by StartMission, not a value taken from
                        // the reply.
                        if (OnMissionStarted != null)
                            OnMissionStarted(startMissionId);
                        // Refreshes the active list so it includes the newly started mission.
                        GetActiveMissions();
                    }
                    break;

                case "completeMission":
                    Debug.Log("Mission completed successfully!");
                    if (OnMissionCompleted != null)
                        OnMissionCompleted();
                    GetActiveMissions();
                    break;
            }
        }
        catch (Exception e)
        {
            // Catches conversion errors from ToObject and exceptions thrown by event listeners, so
            // one failed handler does not stop later requests.
            Debug.LogError("Error handling " + action + " response: " + e.Message);
        }
    }
}

/// <summary>
/// Maps the server's snake_case mission columns onto fields; the class is Serializable so the
/// inspector list can show it.
/// </summary>
[Serializable]
public class Mission
{
    [JsonProperty("mission_id")]
    public int missionId;

    [JsonProperty("mission_name")]
    public string missionName;

    [JsonProperty("description")]
    public string description;

    [JsonProperty("reward")]
    public float reward;

    [JsonProperty("cooldown")]
    public int cooldown;

    [JsonProperty("difficulty_level")]
    public int difficultyLevel;

    [JsonProperty("status")]
    public string status;
}

[Serializable]
public class MissionTransaction
{
    [JsonProperty("transaction_id")]
    public string transactionId;

    /// <summary>
    /// The JSON key "id" fills playerId.
    /// </summary>
    [JsonProperty("id")]
    public int playerId;

    [JsonProperty("mission_id")]
    public int missionId;

    [JsonProperty("mission_name")]
    public string missionName;

    [JsonProperty("start_time")]
    public string startTime;

    [JsonProperty("completion_time")]
    public string completionTime;

    [JsonProperty("reward")]
    public float reward;

    [JsonProperty("status")]
    public string status;

    [JsonProperty("attempts")]
    public int attempts;

    [JsonProperty("success_rate")]
    public float successRate;
}

[Serializable]
public class MissionResponseData
{
    public bool success;
    public string message;
    public string transactionId;
    /// <summary>
    /// Kept as a raw JToken because its shape depends on the action; HandleResponse converts it to
    /// a list per action.
    /// </summary>
    public JToken data;
}

[Serializable]
public class MissionTransactionData
{
    public string transactionId;
}
