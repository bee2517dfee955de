#region Namespaces

using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.Shared.Signalling;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Events;

#endregion

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// Ability to switch between multiple avatar character models during runtime.
    /// </summary>
    public class CharacterModelHandler : NetworkBehaviour
    {
        [Tooltip("The index of the currently active character model.")]
        [SerializeField]
        private int m_CharacterIndex;

        [Tooltip("The character models available for switching.")]
        [SerializeField]
        private GameObject[] m_CharacterModels;

        [field: Tooltip("Event triggered when the character model is switched.")]
        [field: SerializeField]
        public event UnityAction<GameObject> SwitchModelEvent;

        // Internal usage
        private Board m_BoardAbility;
        private NetworkAnimator m_NetworkAnimator;
        private PlayerInput m_PlayerInput;
        private bool m_Initialized;

        /// <summary>
        /// The available character models.
        /// </summary>
        public GameObject[] CharacterModels
        {
            get => m_CharacterModels;
            set => m_CharacterModels = value;
        }

        /// <summary>
        /// The index of the currently active character model.
        /// </summary>
        public int CharacterIndex
        {
            get => m_CharacterIndex;
            set
            {
                // Non-owners only store the index here without toggling any model. The owner's
                // change always goes through the server, which then relays it to the other
                // clients.
                if (!IsOwner) m_CharacterIndex = value;
                else SwitchModelServerRpc(value);
            }
        }

        /// <summary>
        /// The currently active character model.
        /// </summary>
        public GameObject ActiveCharacterModel
        {
            // Throws if the array is null or empty, or if the index is out of range.
            get => m_CharacterModels[m_CharacterIndex];

            set
            {
                if (m_CharacterModels == null || m_CharacterModels.Length == 0) return;
                // Assigning the object already in the active slot is a no-op, so it is not
                // deactivated.
                if (m_CharacterModels[m_CharacterIndex] == value) return;
                // The outgoing object is hidden before it leaves the array, because nothing would
                // reach it afterwards.
                m_CharacterModels[m_CharacterIndex].SetActive(false);
                m_CharacterModels[m_CharacterIndex] = value;
                // Forced because the index is unchanged and only the object at that index is new.
                SwitchModelInternal(m_CharacterIndex, true);
            }
        }

        public override void OnNetworkSpawn() => Initialize();

        /// <summary>
        /// Initializes the CharacterModelHandler with the necessary components and ensures only one character model is active.
        /// </summary>
        private void Initialize()
        {
            // Guards against setting up twice when SetStartModel runs before OnNetworkSpawn.
            if (m_Initialized) return;

            m_PlayerInput = GetComponent<PlayerInput>();
            m_BoardAbility = GetComponent<Board>();
            m_NetworkAnimator = GetComponent<NetworkAnimator>();

            // Set Default Character Model
            for (int i = 0; i < m_CharacterModels.Length; i++)
            {
                if (i == m_CharacterIndex || !m_CharacterModels[i].activeSelf) continue;
                m_CharacterModels[i].SetActive(false); // Only disable if it's active
            }

            // Initial character model setup
            SwitchModelInternal(m_CharacterIndex);
            m_Initialized = true;
        }

        /// <summary>
        /// Internal method to switch the character model.
        /// </summary>
        /// <param name="index">The index of the character model to switch to.</param>
        /// <param name="force">Switches even to the current index, as for a new model at that index.</param>
        private void SwitchModelInternal(int index, bool force = false)
        {
            // Before initialization a same-index call still runs, so the first setup activates the
            // model, binds the animator and raises the events.
            if ((m_CharacterIndex == index) && m_Initialized && !force) return;

            // The current index must be valid here, because it is used before the new index is
            // range-checked.
            m_CharacterModels[m_CharacterIndex].SetActive(false);
            m_CharacterIndex = index;

            // Any out-of-range index wraps to 0. For example, with 3 models, index 2 + 1 = 3
            // becomes 0, and -1 also becomes 0.
            if (m_CharacterIndex < 0 || m_CharacterIndex >= m_CharacterModels.Length) m_CharacterIndex = 0;
            m_CharacterModels[m_CharacterIndex].SetActive(true);

            var animator = m_CharacterModels[m_CharacterIndex].GetComponentInChildren<Animator>();
            if (animator)
            {
                // Ultra Seating ability
                if (m_BoardAbility != null) m_BoardAbility.FullBodyAnimator = animator;

                // NetworkAnimator must be on this object; a missing one throws here or in the else
                // branch.
                m_NetworkAnimator.Animator = animator;
                m_NetworkAnimator.enabled = true;
            }
            else
                m_NetworkAnimator.enabled = false;

            SignalDispatcher.DispatchSignal(gameObject, "SwitchCharacterModel", m_CharacterModels[m_CharacterIndex]);
            SwitchModelEvent?.Invoke(m_CharacterModels[m_CharacterIndex]);
        }

        private void Update()
        {
            if (!IsSpawned || !IsOwner || !m_Initialized) return;

            // Sends the raw next index; the wraparound happens on the server and on each client.
            if (IsOwner && m_PlayerInput.ChangeModel)
                SwitchModelServerRpc(m_CharacterIndex + 1);
        }

        /// <summary>
        /// Sets the start model and initializes the CharacterModelHandler.
        /// </summary>
        /// <param name="index">The index of the character model to start with.</param>
        public void SetStartModel(int index)
        {
            m_CharacterIndex = index;
            Initialize();
            SwitchModelInternal(m_CharacterIndex);
        }

        /// <summary>
        /// Requests a model switch from the server.
        /// </summary>
        /// <param name="index">The index of the model to switch to.</param>
        [Rpc(SendTo.Server)]
        public void SwitchModelServerRpc(int index)
        {
            // Does nothing when networking is not running.
            if (NetworkManager?.IsListening != true) return;

            if (!IsServer) return;

            SwitchModelInternal(index);
            // NotServer excludes the host, so the host applies the switch in the line above and
            // the clients apply it in the client RPC.
            SwitchModelClientRpc(index);
        }

        /// <summary>
        /// Notifies clients to switch the character model.
        /// </summary>
        [Rpc(SendTo.NotServer)]
        private void SwitchModelClientRpc(int index)
        {
            if (NetworkManager?.IsListening != true) return;

            if (!IsServer)
                SwitchModelInternal(index);
        }
    }
}
