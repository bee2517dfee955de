/*
 * A singleton that persists across scenes holds the player's friends and pending requests and
 * performs every friend action against two server endpoints. Start waits for the user's data and
 * then fetches both lists; accept, reject and delete each refetch both lists once the server
 * confirms them. All requests go through one coroutine that chooses the endpoint from the action
 * name, builds a form with the token, and hands successful replies to a switch that stores data
 * and raises events. UI classes read the read-only lists and listen to the events rather than
 * polling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

namespace IxroTro.LoginSystem
{
    public class FriendsManager : MonoBehaviour
    {
        // Singleton instance
        public static FriendsManager Instance { get; private set; }

        // Events
        public event Action OnFriendsDataFetched;
        /// <summary>
        /// Each of these fires only after the server reports success for its action; a failure only
        /// logs and raises nothing.
        /// </summary>
        public event Action OnFriendRequestSent;
        public event Action OnFriendRequestAccepted;
        public event Action OnFriendRequestRejected;
        public event Action OnFriendDeleted;

        // API URLs
        private string friendSystemUrl = "https://games.portal.example/crime-city/php/friend-system.php";
        /// <summary>
        /// SendRequest chooses between the two URLs for each action by whether the action name
        /// contains "Request".
        /// </summary>
        private string friendRequestUrl = "https://games.portal.example/crime-city/php/friend-request-system.php";

        // Private data collections
        [SerializeField] private List<Friend> friends = new List<Friend>();
        /// <summary>
        /// Pending requests share the Friend record; their friendship_id is the value that accept
        /// and reject post.
        /// </summary>
        [SerializeField] private List<Friend> pendingRequests = new List<Friend>();

        // Public properties
        public IReadOnlyList<Friend> Friends => friends;
        /// <summary>
        /// Read-only views of the current lists; each fetch swaps in a new list object, and these
        /// return the current field on every read.
        /// </summary>
        public IReadOnlyList<Friend> PendingRequests => pendingRequests;
        /// <summary>
        /// Set only by the friends fetch, not by the requests fetch, and reset by ClearFriendsData.
        /// </summary>
        public bool IsDataFetched { get; private set; }

        private void Awake()
        {
            // The first instance becomes the singleton and survives scene loads; any later copy
            // destroys its own GameObject so that one manager keeps the lists.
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
            StartCoroutine(InitializeFriendsData());
        }

        private System.Collections.IEnumerator InitializeFriendsData()
        {
            // Checks each frame until UserManager exists and reports its data fetched, so the
            // first fetch has the user's data.
            yield return new WaitUntil(() =>
                UserManager.Instance != null &&
                UserManager.Instance.IsDataFetched);

            FetchFriendsData();
        }

        public void FetchFriendsData()
        {
            // Both fetches start at once as separate coroutines, so their replies can arrive in
            // either order; each reply updates its own list and raises OnFriendsDataFetched.
            if (UserManager.Instance != null && !string.IsNullOrEmpty(UserManager.Instance.Token))
            {
                StartCoroutine(SendRequest("fetchFriends"));
                StartCoroutine(SendRequest("fetchRequests"));
            }
            else
            {
                Debug.LogError("User not logged in or token missing");
            }
        }

        public void SendFriendRequest(string targetUsername)
        {
            StartCoroutine(SendRequest("sendFriendRequest", targetUsername));
        }

        public void AcceptFriendRequest(int friendshipId)
        {
            StartCoroutine(SendRequest("acceptRequest", friendshipId.ToString()));
        }

        public void RejectFriendRequest(int friendshipId)
        {
            StartCoroutine(SendRequest("rejectRequest", friendshipId.ToString()));
        }

        public void DeleteFriend(int friendId)
        {
            StartCoroutine(SendRequest("deleteFriend", friendId.ToString()));
        }

        private System.Collections.IEnumerator SendRequest(string action, string data = "")
        {
            // Ordinal, case-sensitive match: sendFriendRequest, acceptRequest, rejectRequest and
            // fetchRequests go to the request endpoint, while fetchFriends and deleteFriend go to
            // the friend-system endpoint.
            string url = action.Contains("Request") ? friendRequestUrl : friendSystemUrl;

            WWWForm form = new WWWForm();
            form.AddField("action", action);
            form.AddField("token", UserManager.Instance.Token);

            // Fetches pass no data, so only the action and the token are posted; accept and reject
            // send the id as friendshipId, and delete sends it as friendId.
            if (!string.IsNullOrEmpty(data))
            {
                switch (action)
                {
                    case "sendFriendRequest":
                        form.AddField("receiverUsername", data);
                        break;
                    case "acceptRequest":
                        form.AddField("friendshipId", data);
                        break;
                    case "rejectRequest":
                        form.AddField("friendshipId", data);
                        break;
                    case "deleteFriend":
                        form.AddField("friendId", data);
                        break;
                }
            }

            using (UnityWebRequest www = UnityWebRequest.Post(url, form))
            {
                www.downloadHandler = new DownloadHandlerBuffer();
                yield return www.SendWebRequest();

                string responseJson = www.downloadHandler.text;

                // A transport success whose body begins with "Fatal error" is treated as a
                // failure, and the raw body is logged instead of parsed.
                if (www.result == UnityWebRequest.Result.Success && !responseJson.StartsWith("Fatal error"))
                {
                    try
                    {
                        FriendResponseData responseData = JsonConvert.DeserializeObject<FriendResponseData>(responseJson);
                        if (responseData.success)
                        {
                            HandleSuccessResponse(action, responseData);
                        }
                        else
                        {
                            Debug.LogError($"Friend action '{action}' failed: {responseData.message}");
                        }
                    }
                    catch (JsonReaderException e)
                    {
                        Debug.LogError("Invalid JSON response: " + responseJson);
                        Debug.LogError("JSON parsing error: " + e.Message);
                    }
                }
                else
                {
                    Debug.LogError($"Request failed: {responseJson}");
                }
            }
        }

        private void HandleSuccessResponse(string action, FriendResponseData response)
        {
            switch (action)
            {
                case "fetchFriends":
                    // A reply without data becomes an empty list, so readers of Friends never see
                    // null.
                    friends = response.data ?? new List<Friend>();
                    IsDataFetched = true;
                    OnFriendsDataFetched?.Invoke();
                    break;
                case "fetchRequests":
                    pendingRequests = response.data ?? new List<Friend>();
                    OnFriendsDataFetched?.Invoke();
                    break;
                case "sendFriendRequest":
                    OnFriendRequestSent?.Invoke();
                    break;
                case "acceptRequest":
                    FetchFriendsData(); // Refresh both lists
                    // The event fires right after the refetch starts, before the new lists arrive;
                    // OnFriendsDataFetched signals when they do arrive.
                    OnFriendRequestAccepted?.Invoke();
                    break;
                case "rejectRequest":
                    FetchFriendsData(); // Refresh both lists
                    OnFriendRequestRejected?.Invoke();
                    break;
                case "deleteFriend":
                    // FetchFriendsData refetches the pending requests as well as the friends.
                    FetchFriendsData(); // Refresh friends list
                    OnFriendDeleted?.Invoke();
                    break;
            }
        }

        // Optional: Method to clear data (useful for logout)
        public void ClearFriendsData()
        {
            // Empties the current lists in place and raises no event, so this call does not
            // rebuild any subscribed UI.
            friends.Clear();
            pendingRequests.Clear();
            IsDataFetched = false;
        }
    }
}
