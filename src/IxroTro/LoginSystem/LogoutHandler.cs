/*
 * Logs out by finding the scene's UserManager and PlayerDataManager with FindObjectOfType and
 * calling Logout and ClearPlayerData. Each step runs on its own: if one object is missing, only a
 * warning is logged and the other step still runs. The search is repeated on every call.
 */
using UnityEngine;

namespace IxroTro.LoginSystem
{
    public class LogoutHandler : MonoBehaviour
    {
        public void HandleLogout()
        {
            UserManager userManager = FindObjectOfType<UserManager>();
            PlayerDataManager playerDataManager = FindObjectOfType<PlayerDataManager>();

            if (userManager != null)
            {
                userManager.Logout();
            }
            else
            {
                Debug.LogWarning("UserManager not found in the scene.");
            }

            if (playerDataManager != null)
            {
                playerDataManager.ClearPlayerData();
            }
            else
            {
                Debug.LogWarning("PlayerDataManager not found in the scene.");
            }

            Debug.Log("Logout handled.");
        }
    }
}
