using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxroTro.LoginSystem
{
    /// <summary>A row of the friends list: the friend's name and status, and a Join button.</summary>
    public class FriendItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI usernameText;
        [SerializeField] private TextMeshProUGUI statusText;
        [SerializeField] private Button joinButton;

        public void SetupFriend(string username, string status, Action<int> onJoin, int friendId)
        {
            usernameText.text = username;
            statusText.text = status;
            joinButton.onClick.AddListener(() => onJoin(friendId));
        }
    }
}
