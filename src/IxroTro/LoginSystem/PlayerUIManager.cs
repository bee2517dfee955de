/*
 * Shows the player's username, level, XP and balance from PlayerDataManager, and coins from
 * UserManager, in optional TextMeshPro fields, redrawing whenever PlayerDataManager raises
 * OnPlayerDataFetched.
 */
using UnityEngine;
using TMPro;

namespace IxroTro.LoginSystem
{
    public class PlayerUIManager : MonoBehaviour
    {
        public TextMeshProUGUI usernameText;
        public TextMeshProUGUI secondUsernameText;
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI experienceText;
        public TextMeshProUGUI balanceText;
        public TextMeshProUGUI nerdCoinsText;

        /// <summary>
        /// Subscribes, then draws at once if data was already fetched, since the event may have
        /// fired before this object existed. If no PlayerDataManager exists at Start, this object
        /// never subscribes.
        /// </summary>
        private void Start()
        {
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnPlayerDataFetched += UpdatePlayerUI;
                if (PlayerDataManager.Instance.IsDataFetched)
                {
                    UpdatePlayerUI();
                }
            }
        }

        /// <summary>
        /// Unsubscribes so the persistent PlayerDataManager does not call into this destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnPlayerDataFetched -= UpdatePlayerUI;
            }
        }

        /// <summary>
        /// Every text field is optional and unassigned ones are skipped. Example: level 4, XP 120,
        /// balance 50 shows as "Level 4", "XP: 120" and "$ 50".
        /// </summary>
        private void UpdatePlayerUI()
        {
            if (PlayerDataManager.Instance != null)
            {
                if (usernameText != null)
                {
                    usernameText.text = PlayerDataManager.Instance.Username;
                }

                if (secondUsernameText != null)
                {
                    secondUsernameText.text = PlayerDataManager.Instance.Username;
                }

                if (levelText != null)
                {
                    levelText.text = $"Level {PlayerDataManager.Instance.Level}";
                }

                if (experienceText != null)
                {
                    experienceText.text = $"XP: {PlayerDataManager.Instance.Experience}";
                }

                if (balanceText != null)
                {
                    balanceText.text = $"$ {PlayerDataManager.Instance.Balance}";
                }

                if (nerdCoinsText != null)
                {
                    nerdCoinsText.text = $"NERD {UserManager.Instance.Coins}";
                }
            }
        }
    }
}
