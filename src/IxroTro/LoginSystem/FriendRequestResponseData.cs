/*
 * Lets a signed-in player send, list, accept and reject friend requests by posting form requests
 * to a friend-request endpoint and rebuilding a list of UI rows from the JSON reply. When player
 * data has been fetched, the login flag is set and the first fetch starts; a button sends a
 * request by username. Every call goes through one coroutine that adds the action and the user's
 * token to a form, posts it, and hands a successful reply to a switch keyed by action. Each
 * successful send, accept or reject starts a fresh fetch, so the stored list and the on-screen
 * rows are replaced as a whole and never patched.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;
using Newtonsoft.Json;

namespace IxroTro.LoginSystem
{
    public class FriendRequestsManager : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TMPro.TMP_InputField friendUsernameInput;
        [SerializeField] private UnityEngine.UI.Button sendFriendRequestButton;

        [SerializeField] private Transform friendRequestListContent;
        [SerializeField] private GameObject friendRequestItemPrefab;

        [Header("Data")]
        [SerializeField] private List<FriendRequest> friendRequests = new List<FriendRequest>();
        private string apiUrl = "https://portal.example/games/crime-city/php/friend-request-system.php";

        /// <summary>
        /// Gates both sending and fetching; only OnPlayerDataFetched sets it.
        /// </summary>
        private bool isLoggedIn = false;
        private FriendsManager friendsManager;

        private void Start()
        {
            // Looked up once here; it is used only after an accepted request, to refresh the
            // friends list.
            friendsManager = FindObjectOfType<FriendsManager>();
            sendFriendRequestButton.onClick.AddListener(SendFriendRequest);

            // Subscribe to the OnPlayerDataFetched event; after a sign-in on the Login screen the
            // data is already fetched before this scene starts.
            PlayerDataManager.Instance.OnPlayerDataFetched += OnPlayerDataFetched;
            // Handles data that finished fetching before this component started, because the event
            // has already fired by then; the subscription above handles any later fetch.
            if (PlayerDataManager.Instance.IsDataFetched)
            {
                OnPlayerDataFetched();
            }
        }

        private void OnDestroy()
        {
            // Unsubscribe from the event when the object is destroyed
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnPlayerDataFetched -= OnPlayerDataFetched;
            }
        }

        private void OnPlayerDataFetched()
        {
            // Login is inferred only from fetched player data; nothing here ever sets the flag
            // back to false.
            isLoggedIn = true;
            FetchFriendRequests();
        }

        private void SendFriendRequest()
        {
            if (isLoggedIn)
            {
                // Guards against both a missing input reference and blank text; text made only of
                // spaces still passes.
                if (friendUsernameInput != null && !string.IsNullOrEmpty(friendUsernameInput.text))
                {
                    string receiverUsername = friendUsernameInput.text;

                    // Check if the receiver username matches the current user's username
                    if (receiverUsername.Equals(UserManager.Instance.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.LogError("You cannot send a friend request to yourself.");
                        return;
                    }

                    StartCoroutine(SendRequest("sendFriendRequest", receiverUsername));
                }
                else
                {
                    Debug.LogError("Friend username input is null or empty.");
                }
            }
            else
            {
                Debug.LogError("Player is not logged in. Cannot send friend request.");
            }
        }

        private void FetchFriendRequests()
        {
            if (isLoggedIn)
            {
                StartCoroutine(SendRequest("fetchFriendRequests"));
            }
            else
            {
                Debug.LogError("Player is not logged in. Cannot fetch friend requests.");
            }
        }

        /// <summary>
        /// Posts one action with the user's token and dispatches the reply; fetches pass no data,
        /// so only the action and the token are sent. It runs as a coroutine, so callers return
        /// before the reply arrives and several requests can be in flight at once.
        /// </summary>
        private System.Collections.IEnumerator SendRequest(string action, string data = "")
        {
            WWWForm form = new WWWForm();
            form.AddField("action", action);
            form.AddField("token", UserManager.Instance.Token);

            if (!string.IsNullOrEmpty(data))
            {
                // Accept and reject carry the sender's id; any other action with data (only
                // sendFriendRequest here) sends it as the target username.
                if (action == "acceptFriendRequest" ||
                    action == "rejectFriendRequest")
                {
                    form.AddField("senderId", data);
                }
                else
                {
                    form.AddField("receiverUsername", data);
                }
            }

            using (UnityWebRequest www = UnityWebRequest.Post(apiUrl, form))
            {
                www.downloadHandler = new DownloadHandlerBuffer();

                yield return www.SendWebRequest();

                // Only transport success is checked here; the success flag in the JSON then
                // decides whether the action is handled or its message is logged.
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string responseJson = www.downloadHandler.text;
                    Debug.Log("Received response JSON: " + responseJson);

                    FriendRequestResponseData responseData = JsonConvert.DeserializeObject<FriendRequestResponseData>(responseJson);

                    if (responseData.success)
                    {
                        HandleSuccessResponse(action, responseData.data);
                    }
                    else
                    {
                        Debug.LogError("Request failed: " + responseData.message);
                    }
                }
                else
                {
                    // On a network or HTTP failure the body is logged as well, since the server's
                    // error text may explain the failure.
                    Debug.LogError("Error sending request: " + www.error);
                    Debug.LogError("Error response: " + www.downloadHandler.text);
                }
            }
        }

        /// <summary>
        /// Each write action ends by starting a fetch, which goes back through SendRequest and
        /// returns here under fetchFriendRequests to rebuild the list.
        /// </summary>
        private void HandleSuccessResponse(string action, List<FriendRequest> data)
        {
            switch (action)
            {
                case "fetchFriendRequests":
                    // The reply's list replaces the old one outright; it is not merged with it.
                    friendRequests = data;
                    Debug.Log("Deserialized friend requests: " + JsonConvert.SerializeObject(friendRequests, Formatting.Indented));
                    PopulateFriendRequestList();
                    break;
                case "sendFriendRequest":
                    Debug.Log("Friend request sent successfully!");
                    friendUsernameInput.text = "";
                    FetchFriendRequests(); // Fetch updated friend requests
                    break;
                case "acceptFriendRequest":
                    Debug.Log("Friend request accepted successfully!");
                    FetchFriendRequests(); // Fetch updated friend requests
                    // Accepting also changes the friends list, which FriendsManager owns, so
                    // FriendsManager is asked to refetch its lists.
                    friendsManager.FetchFriendsData();
                    break;
                case "rejectFriendRequest":
                    Debug.Log("Friend request rejected successfully!");
                    FetchFriendRequests(); // Fetch updated friend requests
                    break;
                default:
                    Debug.LogError("Invalid action: " + action);
                    break;
            }
        }

        private void PopulateFriendRequestList()
        {
            // Old rows are removed first so that repeated fetches don't stack duplicate items.
            ClearListContent(friendRequestListContent);

            foreach (var friendRequest in friendRequests)
            {
                GameObject requestItemInstance = Instantiate(friendRequestItemPrefab, friendRequestListContent);
                FriendRequestItem requestItemComponent = requestItemInstance.GetComponent<FriendRequestItem>();
                if (requestItemComponent != null)
                {
                    // Each row gets friend_request_id, but both callbacks ignore the id passed
                    // back and post the captured sender_id, because SendRequest sends accept and
                    // reject with a senderId field; each loop iteration captures its own
                    // friendRequest.
                    requestItemComponent.SetupFriendRequest(friendRequest.sender_username, (requestId) => AcceptFriendRequest(friendRequest.sender_id), (requestId) => RejectFriendRequest(friendRequest.sender_id), friendRequest.friend_request_id);
                }
                else
                {
                    Debug.LogError("FriendRequestItem component not found on the prefab.");
                }
            }
        }

        private void AcceptFriendRequest(int senderId)
        {
            StartCoroutine(SendRequest("acceptFriendRequest", senderId.ToString()));
        }

        private void RejectFriendRequest(int senderId)
        {
            StartCoroutine(SendRequest("rejectFriendRequest", senderId.ToString()));
        }

        private void ClearListContent(Transform listContent)
        {
            // Destroy is deferred to the end of the frame, so destroying children does not disturb
            // this enumeration; the old rows still exist until then.
            foreach (Transform child in listContent)
            {
                Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// The field names match the JSON keys of each request record, so Newtonsoft maps them by name;
    /// created_at and status are kept as raw strings.
    /// </summary>
    [Serializable]
    public class FriendRequest
    {
        public int friend_request_id;
        public int sender_id;
        public int receiver_id;
        public string created_at;
        public string status;
        public string sender_username;
    }

    /// <summary>
    /// Reply envelope: success chooses between handling the action and logging message, and data
    /// carries the request list, which only the fetch action reads.
    /// </summary>
    [Serializable]
    public class FriendRequestResponseData
    {
        public bool success;
        public string message;
        public List<FriendRequest> data;
    }
}
