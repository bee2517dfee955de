/*
 * Holds the logged-in user's account data and token in a single instance that survives scene
 * loads, and is where PlayerDataManager copies id, username and token from. SetUserInfo is the
 * only call that marks the data as fetched and raises OnUserDataFetched. Logout clears the fields,
 * removes the saved PlayerPrefs keys, clears PlayerDataManager and destroys this object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxroTro.LoginSystem
{
    public class UserManager : MonoBehaviour
    {
        [SerializeField] private int id;
        [SerializeField] private string username;
        [SerializeField] private string email;
        [SerializeField] private string token;
        [SerializeField] private int coins;

        public static UserManager Instance { get; private set; }
        /// <summary>
        /// Set true only by SetUserInfo; PlayerDataManager waits on it before its first fetch. No
        /// method here sets it back to false.
        /// </summary>
        public bool IsDataFetched { get; private set; }

        public event System.Action OnUserDataFetched;
        public int Id { get => id; private set => id = value; }
        public string Username { get => username; private set => username = value; }
        public string Email { get => email; private set => email = value; }
        public string Token { get => token; private set => token = value; }
        public int Coins { get => coins; private set => coins = value; }

        /// <summary>
        /// Same singleton pattern as PlayerDataManager: the first instance persists, later copies
        /// destroy themselves.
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

        public void SetUserInfo(int newId, string newUsername, string newEmail, string newToken, int newCoins)
        {
            Id = newId;
            Username = newUsername;
            Email = newEmail;
            Token = newToken;
            Coins = newCoins;
            IsDataFetched = true;

            Debug.Log($"User info set: Id = {Id}, Username = {Username}, Email = {Email}, Coins = {Coins}");

            OnUserDataFetched?.Invoke();
        }

        /// <summary>
        /// Changes token and id without setting IsDataFetched or raising OnUserDataFetched, so
        /// listeners are not told.
        /// </summary>
        public void SetTokenAndUserId(string newToken, int newId)
        {
            Token = newToken;
            Id = newId;
        }

        public void SetEmail(string newEmail)
        {
            Email = newEmail;
        }

        /// <summary>
        /// Resets the account fields but leaves IsDataFetched and the event subscribers as they
        /// are.
        /// </summary>
        public void ClearUserInfo()
        {
            Id = 0;
            Username = string.Empty;
            Email = string.Empty;
            Token = string.Empty;
            Coins = 0;
        }

        public void Logout()
        {
            ClearUserInfo();

            // Clear PlayerPrefs
            PlayerPrefs.DeleteKey("UserToken");
            PlayerPrefs.DeleteKey("UserId");
            PlayerPrefs.DeleteKey("UserEmail");
            PlayerPrefs.DeleteKey("Username");
            PlayerPrefs.DeleteKey("UserCoins");
            PlayerPrefs.Save();

            // Clear PlayerDataManager data
            PlayerDataManager.Instance?.ClearPlayerData();

            // Clearing Instance before Destroy lets a UserManager in a later scene become the new
            // instance, since Awake only claims the slot when it is null. PlayerDataManager's
            // one-time start wait does not run again after this.
            Instance = null;
            Destroy(gameObject);
            Debug.Log("User logged out and data cleared.");
        }
    }
}
