using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxroTro.LoginSystem
{
    /// <summary>A row of a friend request: the sender's name, and Accept and Reject buttons that hand back the id.</summary>
    public class FriendRequestItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI usernameText;
        [SerializeField] private Button acceptButton;
        [SerializeField] private Button rejectButton;

        public void SetupFriendRequest(string username, Action<int> onAccept, Action<int> onReject, int id)
        {
            usernameText.text = username;
            acceptButton.onClick.AddListener(() => onAccept(id));
            rejectButton.onClick.AddListener(() => onReject(id));
        }
    }
}
