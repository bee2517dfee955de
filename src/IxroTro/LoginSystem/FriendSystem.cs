/*
 * Shows the friends list and the pending requests held by the FriendsManager singleton and routes
 * the player's actions back to it. Because Start subscribes to its events, every completed fetch
 * rebuilds both lists from scratch; if data was fetched before this screen opened, Start builds
 * them at once. Send, accept and reject calls go to FriendsManager, and its events drive the
 * updates here, so this class keeps no friend data of its own. Three panels are switched so that
 * only the chosen one is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.UI;

namespace IxroTro.LoginSystem
{
    /// <summary>
    /// One record is used for both friends and pending requests; the field names match the JSON
    /// keys so that Newtonsoft maps them by name.
    /// </summary>
    [Serializable]
    public class Friend
    {
        public int friendship_id;
        public int friend_id;
        public string friend_username;
        public string status;
    }

    /// <summary>
    /// Reply envelope that FriendsManager uses for every action; only the two fetch actions read
    /// data.
    /// </summary>
    [Serializable]
    public class FriendResponseData
    {
        public bool success;
        public string message;
        public List<Friend> data;
    }

    public class FriendsUIManager : MonoBehaviour
    {
        [Header("Friends List")]
        [SerializeField] private Transform friendListContent;
        [SerializeField] private GameObject friendItemPrefab;

        [Header("Friend Requests")]
        [SerializeField] private Transform friendRequestListContent;
        [SerializeField] private GameObject friendRequestItemPrefab;

        [Header("Add Friend")]
        [SerializeField] private TMP_InputField friendUsernameInput;
        [SerializeField] private Button sendFriendRequestButton;

        [Header("Panels")]
        [SerializeField] private GameObject friendsListPanel;
        [SerializeField] private GameObject friendRequestsPanel;
        [SerializeField] private GameObject addFriendPanel;

        private void Start()
        {
            InitializeUI();
            SubscribeToEvents();

            // Handles data fetched before this UI existed; the subscription made just above only
            // sees later fetches.
            if (FriendsManager.Instance.IsDataFetched)
            {
                UpdateFriendsUI();
            }
        }

        private void OnDestroy()
        {
            UnsubscribeFromEvents();
        }

        private void InitializeUI()
        {
            if (sendFriendRequestButton != null)
            {
                sendFriendRequestButton.onClick.AddListener(HandleSendFriendRequest);
            }
        }

        private void SubscribeToEvents()
        {
            // If no FriendsManager exists, this is skipped without a message and the UI is never
            // updated by events.
            if (FriendsManager.Instance != null)
            {
                FriendsManager.Instance.OnFriendsDataFetched += UpdateFriendsUI;
                FriendsManager.Instance.OnFriendRequestSent += HandleFriendRequestSent;
                FriendsManager.Instance.OnFriendRequestAccepted += HandleFriendRequestAccepted;
                FriendsManager.Instance.OnFriendDeleted += HandleFriendDeleted;
                FriendsManager.Instance.OnFriendRequestRejected += HandleFriendRequestRejected;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (FriendsManager.Instance != null)
            {
                FriendsManager.Instance.OnFriendsDataFetched -= UpdateFriendsUI;
                FriendsManager.Instance.OnFriendRequestSent -= HandleFriendRequestSent;
                FriendsManager.Instance.OnFriendRequestAccepted -= HandleFriendRequestAccepted;
                FriendsManager.Instance.OnFriendDeleted -= HandleFriendDeleted;
                FriendsManager.Instance.OnFriendRequestRejected -= HandleFriendRequestRejected;
            }
        }

        /// <summary>
        /// Rebuilds both lists together, so it runs twice per FetchFriendsData call, once for each
        /// of the two fetch replies.
        /// </summary>
        private void UpdateFriendsUI()
        {
            UpdateFriendsList();
            UpdateFriendRequests();
        }

        private void UpdateFriendsList()
        {
            // Every rebuild starts from an empty container so that rows don't accumulate.
            ClearListContent(friendListContent);

            foreach (var friend in FriendsManager.Instance.Friends)
            {
                GameObject friendInstance = Instantiate(friendItemPrefab, friendListContent);
                FriendItem friendItem = friendInstance.GetComponent<FriendItem>();

                if (friendItem != null)
                {
                    // The row passes friend_id back to the join callback; HandleJoinFriend only
                    // logs it.
                    friendItem.SetupFriend(friend.friend_username, friend.status, HandleJoinFriend, friend.friend_id);
                }
            }
        }

        private void HandleJoinFriend(int friendId)
        {
            Debug.Log($"Attempting to join friend's game with ID: {friendId}");
        }

        private void UpdateFriendRequests()
        {
            ClearListContent(friendRequestListContent);

            foreach (var request in FriendsManager.Instance.PendingRequests)
            {
                GameObject requestInstance = Instantiate(friendRequestItemPrefab, friendRequestListContent);
                FriendRequestItem requestItem = requestInstance.GetComponent<FriendRequestItem>();

                if (requestItem != null)
                {
                    // Rows are keyed by friendship_id, which the item passes back to the accept
                    // and reject callbacks and FriendsManager posts as friendshipId.
                    requestItem.SetupFriendRequest(
                        request.friend_username,
                        requestId => FriendsManager.Instance.AcceptFriendRequest(requestId),
                        requestId => FriendsManager.Instance.RejectFriendRequest(requestId),
                        request.friendship_id
                    );
                }
            }
        }

        private void HandleSendFriendRequest()
        {
            // Empty input only logs a warning; the field is cleared later, and only once the
            // manager reports success through OnFriendRequestSent.
            if (string.IsNullOrEmpty(friendUsernameInput.text))
            {
                Debug.LogWarning("Friend username input is empty");
                return;
            }

            FriendsManager.Instance.SendFriendRequest(friendUsernameInput.text);
        }

        private void HandleMessageFriend(int friendId)
        {
            Debug.Log($"Opening message UI for friend ID: {friendId}");
        }

        private void HandleFriendRequestSent()
        {
            // Runs only after a successful send, so a failed request leaves the typed name in
            // place for another try.
            friendUsernameInput.text = "";
        }

        private void HandleFriendRequestAccepted()
        {
        }

        private void HandleFriendDeleted()
        {
        }

        private void HandleFriendRequestRejected()
        {

        }

        private void ClearListContent(Transform content)
        {
            // Destroy is deferred to the end of the frame, so enumerating the children while
            // destroying them is not disturbed.
            foreach (Transform child in content)
            {
                Destroy(child.gameObject);
            }
        }

        // UI Panel Management Methods
        public void ShowFriendsList()
        {
            SetActivePanel(friendsListPanel);
        }

        public void ShowFriendRequests()
        {
            SetActivePanel(friendRequestsPanel);
        }

        public void ShowAddFriend()
        {
            SetActivePanel(addFriendPanel);
        }

        /// <summary>
        /// Compares each panel with the argument, so ShowFriendRequests activates
        /// friendRequestsPanel and deactivates the other two; an argument that matches none of the
        /// three hides all of them.
        /// </summary>
        private void SetActivePanel(GameObject panelToShow)
        {
            friendsListPanel?.SetActive(panelToShow == friendsListPanel);
            friendRequestsPanel?.SetActive(panelToShow == friendRequestsPanel);
            addFriendPanel?.SetActive(panelToShow == addFriendPanel);
        }
    }
}
