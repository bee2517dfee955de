/*
 * Reads the local player's input from a generated input actions object and exposes it as
 * properties. A singleton is created on first access if none exists, and is placed under the local
 * player's transform when one exists. Awake and OnNetworkSpawn both call an Initialize that runs
 * only once; it creates and enables the actions, and the owning instance also takes the singleton
 * on spawn. Despawn and OnDestroy disable the actions, and a flag makes sure this happens only
 * once. Button-style properties are true only in the frame of the press, so callers must poll them
 * every frame.
 */
using FenmeVio.UltraGameCore.CharacterController.Character;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore
{
    public class PlayerInput : NetworkBehaviour
    {
        private static PlayerInput m_Instance;
        public static PlayerInput Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed instance as null, so a new
                // one is created after the old one is gone.
                if (m_Instance == null)
                {
                    GameObject go = new GameObject("PlayerInput[Instantiated]");
                    if(MPLocalPlayer.Instance != null)
                        go.transform.SetParent(MPLocalPlayer.Instance.Transform);
                    
                    // AddComponent runs Awake at once, so Initialize has already set m_Instance to
                    // this component before the assignment.
                    m_Instance = go.AddComponent<PlayerInput>();
                }
                return m_Instance;
            }
            private set
            {
                m_Instance = value;
            }
        }

        /// <summary>
        /// Created once and kept across disable and re-enable cycles.
        /// </summary>
        private InputSystem_Actions m_Actions;
        private bool m_Initialized;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Awake and OnNetworkSpawn both call this, and the guard stops a second call from
            // enabling the actions again.
            if (m_Initialized)
            {
                return;
            }
            m_Initialized = true;
            // Each instance that initializes takes the singleton, so the one initialized last wins
            // until an owner spawn claims it back.
            m_Instance = this;
            // After DestroyInternal the object still exists, so a later Initialize enables it
            // again rather than building a new one.
            if (m_Actions == null)
            {
                m_Actions = new InputSystem_Actions();
            }
            m_Actions.Enable();
        }

        public override void OnNetworkSpawn()
        {
            Initialize();
            if (IsOwner)
            {
                m_Instance = this;
            }
        }

        public override void OnNetworkDespawn()
        {
            DestroyInternal();
        }

        private void DestroyInternal()
        {
            if (!m_Initialized)
            {
                return;
            }
            // Clearing the flag lets Initialize run again on a later spawn. It also makes a second
            // teardown call a no-op.
            m_Initialized = false;
            if (m_Actions != null)
            {
                m_Actions.Disable();
            }
        }

        public override void OnDestroy()
        {
            // This may follow OnNetworkDespawn, and the flag keeps the actions from being disabled
            // twice.
            DestroyInternal();
            base.OnDestroy();
        }

        public Vector2 Look => m_Actions.Player.Look.ReadValue<Vector2>();
        public float HorizontalLook => m_Actions.Player.Look.ReadValue<Vector2>().x;
        public float VerticalLook => m_Actions.Player.Look.ReadValue<Vector2>().y;
        public Vector2 Move => m_Actions.Player.Move.ReadValue<Vector2>();
        public float HorizontalMove => m_Actions.Player.Move.ReadValue<Vector2>().x;
        public float VerticalMove => m_Actions.Player.Move.ReadValue<Vector2>().y;
        /// <summary>
        /// WasPerformedThisFrame is true only in the frame the action fires, so a held button
        /// counts once.
        /// </summary>
        public bool Interact => m_Actions.Player.Interact.WasPerformedThisFrame();
        /// <summary>
        /// Any positive value counts as aiming, so a light trigger press such as 0.1 returns true.
        /// </summary>
        public bool Aim => m_Actions.Player.Aim.ReadValue<float>() > 0;
        /// <summary>
        /// With hold true this reports every frame the button is down. With hold false it reports
        /// only the frame of the press.
        /// </summary>
        public bool Fire(bool hold) => hold ? m_Actions.Player.Fire1.IsPressed() : m_Actions.Player.Fire1.WasPerformedThisFrame();
        public bool Jump => m_Actions.Player.Jump.WasPerformedThisFrame();
        public bool Crouch => m_Actions.Player.Crouch.WasPerformedThisFrame();
        public bool Sprint => m_Actions.Player.Sprint.ReadValue<float>() > 0;
        public bool EquipNextItem => m_Actions.Player.NextItem.WasPerformedThisFrame();
        public bool EquipPreviousItem => m_Actions.Player.PreviousItem.WasPerformedThisFrame();
        public bool NextSeat => m_Actions.Vehicle.NextSeat.WasPerformedThisFrame();
        public bool PreviousSeat => m_Actions.Vehicle.PreviousSeat.WasPerformedThisFrame();
        public bool ChangeModel => m_Actions.Player.ChangeModel.WasPerformedThisFrame();
        public bool EquipItem0 => m_Actions.Player.Item0.WasPerformedThisFrame();
        public bool EquipItem1 => m_Actions.Player.Item1.WasPerformedThisFrame();
        public bool EquipItem2 => m_Actions.Player.Item2.WasPerformedThisFrame();
        public bool EquipItem3 => m_Actions.Player.Item3.WasPerformedThisFrame();
        public bool EquipItem4 => m_Actions.Player.Item4.WasPerformedThisFrame();
        public bool EquipItem5 => m_Actions.Player.Item5.WasPerformedThisFrame();
        public bool EquipItem6 => m_Actions.Player.Item6.WasPerformedThisFrame();
        public bool EquipItem7 => m_Actions.Player.Item7.WasPerformedThisFrame();
        public bool EquipItem8 => m_Actions.Player.Item8.WasPerformedThisFrame();
        public bool EquipItem9 => m_Actions.Player.Item9.WasPerformedThisFrame();
        public bool Reload => m_Actions.Player.Reload.WasPerformedThisFrame();

        public UnityEngine.InputSystem.InputAction FindAction(string actionName)
        {
            // Passing false makes an unknown name return null instead of throwing.
            return m_Actions.FindAction(actionName, false);
        }
    }
}
