using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.Shared;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes.Master
{
    /// <summary>
    /// The master of a game mode: the enabled one is Instance. It holds the game type, and freezes
    /// play on every peer by taking the local player's movement, look and weapon input away until
    /// play is unfrozen.
    /// </summary>
    public class MPMaster : NetworkBehaviour
    {
        public static MPMaster Instance { get; private set; }

        [SerializeField] protected GameType m_GameType;
        public GameType CurrentGameType => m_GameType;

        public virtual void OnEnable()
        {
            Instance = this;
        }

        public virtual void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        [Rpc(SendTo.Everyone)]
        public virtual void ReceiveFreezeRpc()
        {
            SetLocalPlayerInput(false);
        }

        [Rpc(SendTo.Everyone)]
        public virtual void ReceiveUnFreezeRpc()
        {
            SetLocalPlayerInput(true);
        }

        private static void SetLocalPlayerInput(bool allow)
        {
            if (MPLocalPlayer.Instance == null ||
                !MPLocalPlayer.Instance.TryGetComponent(out CharacterLocomotionSAPredicted locomotion))
            {
                return;
            }
            locomotion.AllowMovementInput = allow;
            locomotion.AllowRotationInput = allow;
            locomotion.AllowWeaponInput = allow;
        }
    }
}
