/*
 * Tracks the seats, driver ownership, team, riders and doors of a networked vehicle, and keeps
 * peers in step through Netcode RPCs. Most changes follow one pattern: a public method changes
 * local state and raises its event, then a Transmit step acts on the server's side. On the server
 * it applies the change and broadcasts a ClientsAndHost RPC; on a client it sends a server RPC
 * that does both. Seats use ulong.MaxValue as the empty client id, and a seat update hides,
 * reparents or teleports the rider's Board and switches IK. Unity callbacks hook the Die signal,
 * prepare attack colliders that FixedUpdate switches by local velocity, and swap cameras when a
 * rider enters or leaves.
 */
using System.Collections.Generic;
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Signalling;
using FenmeVio.Shared.Utilities;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Camera;

using Unity.Netcode;
using Unity.Burst.Intrinsics;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>Class to provide the necessary network information for a vehicle</summary>
    public class BoardSource : StateNetworkBehaviour, IBoardSource
    {
        #region Events
        /// <summary>Event when this vehicle opens or closes its doors</summary>
        public event UnityAction<bool> OpenCloseDoorEvent;

        /// <summary>Event when the clientID that owns this vehicle changes</summary>
        public event UnityAction<ulong> SetOwnerEvent;

        /// <summary>Event when a seat state is changed</summary>
        public event UnityAction<SeatChangeData> SetSeatEvent;

        /// <summary>Event when the player collision is toggled</summary>
        public event UnityAction<GameObject, bool, bool> EnablePlayerCollisionEvent;

        /// <summary>Event when a new player is added to the list</summary>
        public event UnityAction<ulong> TryAddPlayerToListEvent;

        /// <summary>Event when a player is removed from the list</summary>
        public event UnityAction<ulong> TryRemovePlayerFromListEvent;

        /// <summary>Event when a teams team changes</summary>
        public event UnityAction<int, bool> SetTeamOwnerEvent;
        #endregion Events

        #region Properties
        /// <summary>
        /// When set, health is read from this object instead of the vehicle. Ownership changes are
        /// mirrored to its NetworkObject, and death prefabs spawn at its pose. It is also the
        /// object disabled on death.
        /// </summary>
        [Tooltip("If this Board Source is for a Remote Controlled Object you must add the Object here.")]
        [SerializeField] protected GameObject m_RemoteControlledObject;
        public GameObject RemoteControlledObject { get => m_RemoteControlledObject; }

        /// <summary>
        /// Read once in Awake, so changing it at runtime has no effect.
        /// </summary>
        [Tooltip("If true, the vehicle will ignore collisions with itself.")]
        [SerializeField] protected bool m_AutoIgnoreSelfCollision = true;
        /// <summary>
        /// Checked only on the server when ownership is released with ulong.MaxValue. When false,
        /// the vehicle keeps its last driver as owner after that driver exits.
        /// </summary>
        [Tooltip("If true, the vehicle will release ownership when the driver exits the driver seat of the vehicle.")]
        [SerializeField] protected bool m_AllowReleaseOwnershipOnExit = true;

        [Tooltip("When true character will enter the first available seat that is closest to them. When false the character will simply enter the first available seat.")]
        [SerializeField] protected bool m_ClosestSeatEntry = false;
        public bool ClosestSeatEntry { get => m_ClosestSeatEntry; }

        [Tooltip("Optional Icon for UI display.")]
        [SerializeField] protected int m_SeatMonitorUIID = -1;
        public int SeatMonitorUIID { get => m_SeatMonitorUIID; }

        [Tooltip("Set the camera far clip plane here. Useful for aircraft etc. (-1 for no override)")]
        [SerializeField] protected float m_FarClipPlane = -1.0f;
        public float FarClipPlane { get => m_FarClipPlane; }

        [Tooltip("Optional Icon for UI display.")]
        [SerializeField] protected Sprite m_Icon;
        public Sprite Icon { get => m_Icon; set => m_Icon = value; }

        /// <summary>
        /// Starts at 0 and changes only through SetTeamOwner, which ignores a repeat of the current
        /// value.
        /// </summary>
        protected int m_TeamID = default;
        public int TeamID { get => m_TeamID; }

        [Tooltip("The name that the ability will display when the hint is shown")]
        [SerializeField] protected string m_HintDisplayName = "Vehicle";
        public string HintDisplayName { get => m_HintDisplayName; }

        /// <summary>Component to interact with the vehicle's health.</summary>
        private IDamageableObject m_Health;

        /// <summary>
        /// Store the RCCP Component here
        /// </summary>
        private RCCP_CarController m_RCC;

        /// <summary>
        /// Applied at the end of EjectPlayers once the vehicle is no longer alive. When a
        /// remote-controlled object is set, that object is disabled instead of the vehicle.
        /// </summary>
        [Tooltip("Disable vehicle GameObject when it gets destroyed? or leave it to Health component?")]
        [SerializeField] protected bool m_DisableOnDeath = true;
        /// <summary>
        /// Read for each rider in EjectPlayers; the rider's invincibility is cleared first so the
        /// infinite damage is applied.
        /// </summary>
        [Tooltip("Instantly kill any player in the vehicle when it gets destroyed?")]
        [SerializeField] protected bool m_InstaKillPlayersOnDeath = true;
        public bool InstaKillPlayersOnDeath { get => m_InstaKillPlayersOnDeath; set => m_InstaKillPlayersOnDeath = value; }

        [Tooltip("Keep the vehicle alive between scenes?")]
        [SerializeField] protected bool m_DontDestroyOnLoad = false;

        /// <summary>
        /// Each entry must carry a Collider component. EnableDisableVehicle turns these colliders
        /// off when the vehicle is enabled and back on when it is disabled.
        /// </summary>
        [Tooltip("Colliders that should be disabled on this vehicle when player enters.")]
        [SerializeField, NonReorderable] protected GameObject[] m_DisableColliders;

        /// <summary>
        /// ValidateAttackColliders moves all four attack sets to the Ignore Raycast layer and
        /// disables them. FixedUpdate then enables a set only while the vehicle moves in that set's
        /// direction faster than m_AttackThreshold.
        /// </summary>
        [Tooltip("Colliders on this vehicle that should be enabled to kill pedestrian players when speed is above Attack Threshold moving forward.")]
        [SerializeField, NonReorderable] protected Collider[] m_FrontAttackColliders;
        [Tooltip("Colliders on this vehicle that should be enabled to kill pedestrian players when speed is above Attack Threshold moving sideways to the left.")]
        [SerializeField, NonReorderable] protected Collider[] m_LeftSideAttackColliders;
        [Tooltip("Colliders on this vehicle that should be enabled to kill pedestrian players when speed is above Attack Threshold moving sideways to the right.")]
        [SerializeField, NonReorderable] protected Collider[] m_RightSideAttackColliders;
        [Tooltip("Colliders on this vehicle that should be enabled to kill pedestrian players when speed is above Attack Threshold in reverse.")]
        [SerializeField, NonReorderable] protected Collider[] m_RearAttackColliders;
        /// <summary>
        /// Compared with local velocity on both axes: forward and right use +threshold, rear and
        /// left use -threshold. With 1.0, any speed between -1 and 1 on an axis keeps both sets on
        /// that axis off.
        /// </summary>
        [Tooltip("Below this threshold the attack colliders will be disabled")]
        [SerializeField] protected float m_AttackThreshold = 1.0f;

        /// <summary>
        /// Each prefab is spawned once in EjectPlayers, and its bodies inherit the vehicle's
        /// velocity divided by their own mass.
        /// </summary>
        [Tooltip("The prefabs to spawn when the vehicle is destroyed. If null the vehicle will be disabled.")]
        [SerializeField, NonReorderable] protected GameObject[] m_DeathPrefabs;

        /// <summary>
        /// Static, so one camera is found and shared by every vehicle. Only the lookup that first
        /// sees it active stores its auto focus and deactivates it.
        /// </summary>
        private static RCCP_Camera m_VehicleCamera;
        /// <summary>
        /// Static and looked up once; it is hidden while the shared vehicle camera is in use.
        /// </summary>
        private static CameraController m_CameraController;

        /// <summary>
        /// True after TrySetDriverOwner was last called with a real client id; ulong.MaxValue sets
        /// it false.
        /// </summary>
        protected bool m_IsOwned = false;
        public bool IsOwned { get => m_IsOwned; }

        public float MaximumSpeed { get => m_MaximumSpeed; }

        protected Rigidbody m_RigidBody;
        protected Animator m_VehicleAnimator;
        public Animator GetVehicleAnimator { get => m_VehicleAnimator; }

        [Tooltip("Will try to only find the one attached to this object as it could disturb others (Vehicles should really only have one dedicated animator if any for performance reasons). You can specify any others to call the events on here.")]
        [SerializeField] protected Animator[] m_ExtraAnimators;
        public Animator[] ExtraAnimators { get => m_ExtraAnimators; }

        /// <summary>
        /// Parent, local position and local rotation of the player camera, captured on the first
        /// entry. The pivot is cleared on exit so the next entry captures them again.
        /// </summary>
        private Transform m_OriginalCameraPivot;
        private Vector3 m_OriginalCameraPosition;
        private Quaternion m_OriginalCameraRotation;

        /// <summary>
        /// A seat's position in this list is the seat index used by every method and RPC here. A
        /// seat whose ClientID is ulong.MaxValue counts as empty.
        /// </summary>
        [Tooltip("The seats for this vehicle.")]
        [SerializeField] protected List<Seat> m_Seats = new List<Seat>();

        /// <summary>
        /// Passed to the camera through SetBoardSource when a seat uses the car camera controller.
        /// </summary>
        [Tooltip("The maximum speed of the vehicle, used to determine how far and fast the camera lerps to its maximum distance from its pivot.")]
        [SerializeField] protected float m_MaximumSpeed = 100.0f;

        /// <summary>Has a player requested to open or close the doors?</summary>
        protected bool m_OpenedDoor;
        /// <summary>
        /// Flipped only by OpenCloseDoor, which returns on non-server peers, so clients keep
        /// reading false.
        /// </summary>
        public bool GetDidOpenDoor { get => m_OpenedDoor; }

        /// <summary>
        /// Client ids of the riders. Each peer holds its own copy, and every add or remove path
        /// checks Contains first, so a repeated delivery leaves no duplicates.
        /// </summary>
        protected readonly List<ulong> m_NetworkedPlayersInVehicle = new List<ulong>();
        /// <summary>
        /// Returns the live list rather than a copy, so changes made by a caller alter this
        /// vehicle's state.
        /// </summary>
        public List<ulong> GetNetworkPlayersInVehicle { get => m_NetworkedPlayersInVehicle; }
        public List<Seat> GetSeats { get => m_Seats; }
        public Rigidbody RigidBody { get => m_RigidBody; }
        /// <summary>
        /// Forward speed in the vehicle's own frame: the world velocity is turned into local space
        /// and z is taken. Driving backwards at 5 m/s gives -5. Returns 0 when there is no
        /// Rigidbody.
        /// </summary>
        public float GetSpeed
        {
            get
            {
                if (!m_RigidBody) { return 0.0f; }
                return transform.InverseTransformDirection(m_RigidBody.linearVelocity).z;
            }
        }

        protected GameObject m_GameObject;
        protected Transform m_Transform;
        /// <summary>
        /// Both are cached in Awake and are null before it runs.
        /// </summary>
        public GameObject GameObject { get => m_GameObject; }
        public Transform Transform { get => m_Transform; }

        protected Collider[] m_AllColliders;
        public Collider[] GetAllColliders { get => m_AllColliders; }

        /// <summary>
        /// Read only in the camera methods. When true, the player camera is parented to the vehicle
        /// or the seat pivot, and later returned to its stored parent.
        /// </summary>
        private bool m_ParentCamToVehicle = false;
        /// <summary>
        /// Choose which peer raises OpenCloseDoorEvent: the server inside OpenCloseDoor, or each
        /// peer that plays the door animation in OpenCloseDoorInternal.
        /// </summary>
        private bool m_ServerInvokesOpenCloseDoorEvent = false;
        private bool m_ClientInvokesOpenCloseDoorEvent = false;
        private bool m_OriginalPushRigidBodies;

        /// <summary>
        /// Static, so it switches team handling for every vehicle at once; while false, all team
        /// methods return immediately.
        /// </summary>
        public static bool UseTeams { get; set; } = false;

        /// <summary>
        /// Explicit interface members that forward to the NetworkBehaviour's own id and object.
        /// </summary>
        ulong IBoardSource.NetworkObjectId { get => NetworkObjectId; }
        NetworkObject IBoardSource.NetworkObject { get => NetworkObject; }
        #endregion Properties

        #region Fields
        /// <summary>
        /// Set by SetLocked. While true, both GetEmptySeat overloads find nothing and IsFull
        /// reports true; riders already seated are not affected.
        /// </summary>
        private bool m_IsLocked;

        /// <summary>
        /// Cache each attack set's current enabled state, so FixedUpdate touches the colliders only
        /// when the wanted state differs.
        /// </summary>
        private bool m_FrontAttackColsAreEnabled;
        private bool m_RearAttackColsAreEnabled;
        private bool m_LeftSideAttackColsAreEnabled;
        private bool m_RightSideAttackColsAreEnabled;
        /// <summary>
        /// True when any attack array holds a non-null entry; FixedUpdate returns at once
        /// otherwise.
        /// </summary>
        private bool m_HasAttackColliders;

        /// <summary>
        /// Animator hashes computed once. The bool tells the animator which side the door is on,
        /// and the trigger starts the animation.
        /// </summary>
        private static readonly int s_OpenCloseDoorBool = Animator.StringToHash("IsOnLeftSide");
        private static readonly int s_OpenCloseDoorParameter = Animator.StringToHash("OpenCloseDoor");
        /// <summary>
        /// Shared by all vehicles: holds the camera's TPSAutoFocus value while it is forced off, so
        /// it can be restored later.
        /// </summary>
        private static bool m_AutoFocus = true;
        #endregion Fields

        #region Methods

        public void SetLocked(bool locked) { m_IsLocked = locked; }

        /// <summary>
        /// Returns the lowest empty index. seatIndex stays -1 and the result is false when the
        /// vehicle is locked, the seat list is null, or every seat is taken.
        /// </summary>
        public bool GetEmptySeat(out int seatIndex)
        {
            seatIndex = -1;
            
            if (m_IsLocked) { return false; }
            if (m_Seats == null) { return false; }

            for (int i = 0; i < m_Seats.Count; i++)
            {
                if (IsSeatEmptyInternal(i))
                {
                    seatIndex = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the empty seat nearest to position. Example: seats at 3, 1.5 and 4 m with seat 1
        /// taken return seat 0. The strict comparison keeps the earlier index on a tie.
        /// </summary>
        public bool GetEmptySeat(Vector3 position, out int seatIndex)
        {
            seatIndex = -1;

            if (m_IsLocked) { return false; }
            if (m_Seats == null) { return false; }

            float minDistance = Mathf.Infinity;
            for (int i = 0; i < m_Seats.Count; i++)
            {
                float distance = Vector3.Distance(m_Seats[i].Transform.position, position);
                if (IsSeatEmptyInternal(i) && minDistance > distance)
                {
                    seatIndex = i;
                    minDistance = distance;
                }
            }
            // seatIndex remains -1 only when no empty seat was seen.
            return seatIndex > -1;
        }

        public bool IsFull()
        {
            // Being locked counts as full even when seats are free.
            return m_IsLocked || !GetEmptySeat(out int index);
        }

        /// <summary>
        /// True when no seat is engaged. A null list returns false, while an empty list returns
        /// true.
        /// </summary>
        public bool IsEmpty()
        {
            if (m_Seats == null) { return false; }

            for (int i = 0; i < m_Seats.Count; i++)
            {
                if (IsSeatEngagedInternal(i)) { return false; }
            }
            return true;
        }

        public bool IsSeatEmpty(int seatIndex)
        {
            return IsSeatEmptyInternal(seatIndex);
        }

        public bool IsSeatEngaged(int seatIndex)
        {
            return IsSeatEngagedInternal(seatIndex);
        }

        /// <summary>
        /// Out-of-range indices are wrapped with a warning rather than rejected. With 4 seats, -1
        /// checks seat 3, and 4 or more checks seat 0.
        /// </summary>
        private bool IsSeatEmptyInternal(int seatIndex)
        {
            if (seatIndex < 0)
            {
                Debug.LogWarningFormat("Seat index {0} was out of range, will check seat index {1} instead!", seatIndex, m_Seats.Count - 1);
                seatIndex = m_Seats.Count - 1;
            }
            else if (seatIndex >= m_Seats.Count)
            {
                Debug.LogWarningFormat("Seat index {0} was out of range, will check seat index {1} instead!", seatIndex, 0);
                seatIndex = 0;
            }
            // ulong.MaxValue is the no-client value, so only that exact value counts as empty.
            return ((m_Seats[seatIndex]).ClientID >= ulong.MaxValue);
        }

        private bool IsSeatEngagedInternal(int seatIndex)
        {
            if (seatIndex < 0)
            {
                Debug.LogWarningFormat("Seat index {0} was out of range, will check seat index {1} instead!", seatIndex, m_Seats.Count - 1);
                seatIndex = m_Seats.Count - 1;
            }
            else if (seatIndex >= m_Seats.Count)
            {
                Debug.LogWarningFormat("Seat index {0} was out of range, will check seat index {1} instead!", seatIndex, 0);
                seatIndex = 0;
            }
            // The exact negation of IsSeatEmptyInternal for the same index, with the same
            // wrapping.
            return !((m_Seats[seatIndex]).ClientID >= ulong.MaxValue);
        }

        /// <summary>
        /// Caches components and shared cameras, switches seat components off, then lets the base
        /// class run last.
        /// </summary>
        protected override void Awake()
        {
            m_GameObject = gameObject;
            m_RCC = m_GameObject.GetComponent<RCCP_CarController>();
            if (m_RCC)
            {
                // The engine runs and control is allowed only when an RCCP_AI component sits on
                // the same object; externalControl is set true either way.
                m_RCC.engineRunning = m_RCC.canControl = m_RCC.GetComponent<RCCP_AI>() != null;
                m_RCC.externalControl = true;
            }

            // The static camera is looked up once, including inactive objects. If it is active at
            // that point, its auto focus is stored and the camera is deactivated.
            if (m_VehicleCamera == null)
            {
                m_VehicleCamera = GameObject.FindFirstObjectByType<RCCP_Camera>(FindObjectsInactive.Include);
                if (m_VehicleCamera && m_VehicleCamera.gameObject.activeInHierarchy)
                {
                    m_AutoFocus = m_VehicleCamera.TPSAutoFocus;
                    m_VehicleCamera.gameObject.SetActive(false);
                }
            }

            if (m_CameraController == null)
            {
                m_CameraController = FindFirstObjectByType<CameraController>();
            }

            m_VehicleAnimator = m_GameObject.GetComponent<Animator>();

            m_Transform = transform;

            if (m_AutoIgnoreSelfCollision) { FenmeVio.Shared.Utilities.Utility.IgnoreSelfCollisions(m_Transform); }

            // Health comes from the remote-controlled object when one is set. OnEnable and
            // OnDisable hook the Die signal only when health was found.
            m_Health = (!m_RemoteControlledObject) ? m_GameObject.GetComponent<IDamageableObject>() : m_RemoteControlledObject.GetComponent<IDamageableObject>();

            // Collected once and including every child collider. EnablePlayerCollision pairs
            // against this array, so colliders added later are not covered.
            m_AllColliders = GetComponentsInChildren<Collider>();

            m_RigidBody = GetComponent<Rigidbody>();
            // Each seat starts with its components switched off.
            for (int i = 0; i < m_Seats.Count; i++)
            {
                m_Seats[i].HandleComponents(false);
            }
            base.Awake();
        }

        /// <summary>
        /// The flags are set true here. After a re-enable, the first FixedUpdate below threshold
        /// then takes each disable branch and switches that set off. On first start,
        /// ValidateAttackColliders sets them false after disabling the colliders itself.
        /// </summary>
        private void OnEnable()
        {
            // EjectPlayers runs when this object receives the Die signal.
            if (m_Health != null) { SignalDispatcher.RegisterSignal<GameObject>(m_GameObject, "Die", EjectPlayers); }
            m_FrontAttackColsAreEnabled = m_RearAttackColsAreEnabled =
                m_LeftSideAttackColsAreEnabled = m_RightSideAttackColsAreEnabled = true;
        }

        /// <summary>
        /// Wheel colliders, including inactive ones, are turned off at spawn and back on in Fix
        /// about 0.01 s later. The vehicle camera's auto focus is held off meanwhile.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            foreach (var wheel in GetComponentsInChildren<WheelCollider>(true))
            {
                wheel.enabled = false;
            }

            if (m_VehicleCamera != null)
            {
                m_AutoFocus = m_VehicleCamera.TPSAutoFocus;
                m_VehicleCamera.TPSAutoFocus = false;
            }
            // Invoke looks the method up by name, so Fix must keep this exact name.
            Invoke(nameof(Fix), 0.01f);
            NetworkManager.OnClientConnectedCallback += NetworkManager_OnClientConnectedCallback;
        }

        /// <summary>
        /// Adds 0.1 to the mass each time it runs, so a 1500 kg body becomes 1500.1, then
        /// re-enables every wheel collider. Only non-server peers that have an RCCP_CarController
        /// restore the stored auto focus.
        /// </summary>
        private void Fix()
        {
            if (m_RigidBody)
            {
                float mass = m_RigidBody.mass;
                mass += 0.1f;
                m_RigidBody.mass = mass;
            }

            foreach (var wheel in GetComponentsInChildren<WheelCollider>(true))
            {
                wheel.enabled = true;
            }

            if (!IsServer && m_RCC != null && m_VehicleCamera != null) { m_VehicleCamera.TPSAutoFocus = m_AutoFocus; }
        }

        /// <summary>
        /// Removes the handler added in OnNetworkSpawn; the two must stay paired.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            NetworkManager.OnClientConnectedCallback -= NetworkManager_OnClientConnectedCallback;
        }

        private void NetworkManager_OnClientConnectedCallback(ulong clientID)
        {
        }

        /// <summary>
        /// Attack colliders are prepared before the first FixedUpdate. DontDestroyOnLoad keeps the
        /// vehicle across scene loads when requested.
        /// </summary>
        private void Start()
        {
            ValidateAttackColliders();

            if (m_DontDestroyOnLoad) { GameObject.DontDestroyOnLoad(gameObject); }
        }
        
        /// <summary>
        /// Each set follows local velocity against the threshold. With 1.0, a forward speed of 3
        /// enables front; -2 enables rear and turns front off; a lateral speed of -1.5 enables
        /// left. A set changes only when its cached flag differs, and null entries are skipped.
        /// </summary>
        private void FixedUpdate()
        {
            if (!m_HasAttackColliders || !m_RigidBody) { return; }

            float speed = GetSpeed;
            // Lateral speed in local space: negative means moving left, positive means moving
            // right.
            float sideSpeed = transform.InverseTransformDirection(m_RigidBody.linearVelocity).x;

            if (m_FrontAttackColliders != null && m_FrontAttackColliders.Length > 0)
            {
                if (speed > m_AttackThreshold)
                {
                    if (!m_FrontAttackColsAreEnabled)
                    {
                        m_FrontAttackColsAreEnabled = true;
                        for (int i = 0; i < m_FrontAttackColliders.Length; i++)
                        {
                            if (m_FrontAttackColliders[i] != null) { m_FrontAttackColliders[i].enabled = true; }
                        }
                    }
                }
                else if (m_FrontAttackColsAreEnabled)
                {
                    m_FrontAttackColsAreEnabled = false;
                    for (int i = 0; i < m_FrontAttackColliders.Length; i++)
                    {
                        if (m_FrontAttackColliders[i] != null) { m_FrontAttackColliders[i].enabled = false; }
                    }
                }
            }


            if (m_LeftSideAttackColliders != null && m_LeftSideAttackColliders.Length > 0)
            {
                if (sideSpeed < -m_AttackThreshold)
                {
                    if (!m_LeftSideAttackColsAreEnabled)
                    {
                        m_LeftSideAttackColsAreEnabled = true;
                        for (int i = 0; i < m_LeftSideAttackColliders.Length; i++)
                        {
                            if (m_LeftSideAttackColliders[i] != null) { m_LeftSideAttackColliders[i].enabled = true; }
                        }
                    }
                }
                else if (m_LeftSideAttackColsAreEnabled)
                {
                    m_LeftSideAttackColsAreEnabled = false;
                    for (int i = 0; i < m_LeftSideAttackColliders.Length; i++)
                    {
                        if (m_LeftSideAttackColliders[i] != null) { m_LeftSideAttackColliders[i].enabled = false; }
                    }
                }
            }

            if (m_RightSideAttackColliders != null && m_RightSideAttackColliders.Length > 0)
            {
                if (sideSpeed > m_AttackThreshold)
                {
                    if (!m_RightSideAttackColsAreEnabled)
                    {
                        m_RightSideAttackColsAreEnabled = true;
                        for (int i = 0; i < m_RightSideAttackColliders.Length; i++)
                        {
                            if (m_RightSideAttackColliders[i] != null) { m_RightSideAttackColliders[i].enabled = true; }
                        }
                    }
                }
                else if (m_RightSideAttackColsAreEnabled)
                {
                    m_RightSideAttackColsAreEnabled = false;
                    for (int i = 0; i < m_RightSideAttackColliders.Length; i++)
                    {
                        if (m_RightSideAttackColliders[i] != null) { m_RightSideAttackColliders[i].enabled = false; }
                    }
                }
            }

            if (m_RearAttackColliders != null && m_RearAttackColliders.Length > 0)
            {
                // Rear uses the forward speed below minus the threshold, so reversing faster than
                // 1 m/s with the default enables it.
                if (speed < -m_AttackThreshold)
                {
                    if (!m_RearAttackColsAreEnabled)
                    {
                        m_RearAttackColsAreEnabled = true;
                        for (int i = 0; i < m_RearAttackColliders.Length; i++)
                        {
                            if (m_RearAttackColliders[i] != null) { m_RearAttackColliders[i].enabled = true; }
                        }
                    }
                }
                else if (m_RearAttackColsAreEnabled)
                {
                    m_RearAttackColsAreEnabled = false;
                    for (int i = 0; i < m_RearAttackColliders.Length; i++)
                    {
                        if (m_RearAttackColliders[i] != null) { m_RearAttackColliders[i].enabled = false; }
                    }
                }
            }

        }

        /// <summary>
        /// Mirrors OnEnable, so a disabled vehicle no longer reacts to Die.
        /// </summary>
        private void OnDisable()
        {
            if (m_Health != null) { SignalDispatcher.UnregisterSignal<GameObject>(m_GameObject, "Die", EjectPlayers); }
        }

        /// <summary>
        /// Prepares all four attack sets, disabling each non-null collider, and records whether any
        /// exist at all. The cached flags are then synced to the disabled state.
        /// </summary>
        private void ValidateAttackColliders()
        {
            m_HasAttackColliders = false;
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");

            if (m_FrontAttackColliders != null && m_FrontAttackColliders.Length > 0)
            {
                for (int i = 0; i < m_FrontAttackColliders.Length; i++)
                {
                    if (m_FrontAttackColliders[i] != null)
                    {
                        m_HasAttackColliders = true;
                        // Moving them to Ignore Raycast keeps raycasts from hitting these
                        // colliders.
                        m_FrontAttackColliders[i].gameObject.layer = ignoreRaycastLayer;
                        m_FrontAttackColliders[i].enabled = false;
                    }
                }
            }

            if (m_RearAttackColliders != null && m_RearAttackColliders.Length > 0)
            {
                for (int i = 0; i < m_RearAttackColliders.Length; i++)
                {
                    if (m_RearAttackColliders[i] != null)
                    {
                        m_HasAttackColliders = true;
                        m_RearAttackColliders[i].gameObject.layer = ignoreRaycastLayer;
                        m_RearAttackColliders[i].enabled = false;
                    }
                }
            }

            if (m_LeftSideAttackColliders != null && m_LeftSideAttackColliders.Length > 0)
            {
                for (int i = 0; i < m_LeftSideAttackColliders.Length; i++)
                {
                    if (m_LeftSideAttackColliders[i] != null)
                    {
                        m_HasAttackColliders = true;
                        m_LeftSideAttackColliders[i].gameObject.layer = ignoreRaycastLayer;
                        m_LeftSideAttackColliders[i].enabled = false;
                    }
                }
            }

            if (m_RightSideAttackColliders != null && m_RightSideAttackColliders.Length > 0)
            {
                for (int i = 0; i < m_RightSideAttackColliders.Length; i++)
                {
                    if (m_RightSideAttackColliders[i] != null)
                    {
                        m_HasAttackColliders = true;
                        m_RightSideAttackColliders[i].gameObject.layer = ignoreRaycastLayer;
                        m_RightSideAttackColliders[i].enabled = false;
                    }
                }
            }

            // The cached flags now match the disabled colliders, so FixedUpdate enables a set on
            // its first fast tick.
            m_FrontAttackColsAreEnabled = m_RearAttackColsAreEnabled =
                m_LeftSideAttackColsAreEnabled = m_RightSideAttackColsAreEnabled = false;
        }

        /// <summary>Request the driver seat on this vehicle</summary>
        public void TrySetDriverOwner(ulong clientId)
        {
            // ulong.MaxValue means no driver, and any other id marks the vehicle as owned.
            // SetOwnerEvent fires with the id in both cases.
            if (clientId >= ulong.MaxValue)
            {
                m_IsOwned = false;
            }
            else
            {
                m_IsOwned = true;
            }

            SetOwnerEvent?.Invoke(clientId);

            // A peer that already owns the vehicle and names a real driver stops here. It skips
            // both the ownership request and the wheel reset.
            if(IsOwner && clientId < ulong.MaxValue)
            {
                return;
            }

            // The server changes ownership directly. A client asks the server instead, which acts
            // when the RPC arrives.
            if (IsServer)
            {
                ChangeOwnerInternal(clientId);
            }
            else if (IsClient)
            {
                OnSetOwnershipServerRpc(clientId);
            }

            // Only the first usable wheel collider is switched off and on; the loop breaks right
            // after it.
            if (m_RCC)
            {
                var wheels = m_RCC.AllWheelColliders;
                if (wheels != null && wheels.Length > 0)
                {
                    for (int i = 0; i < wheels.Length; i++)
                    {
                        if (wheels[i] == null || wheels[i].WheelCollider == null) { continue; }
                        wheels[i].WheelCollider.enabled = false;
                        wheels[i].WheelCollider.enabled = true;
                        break;
                    }
                }
            }
            
        }

        /// <summary>
        /// Runs only on the server. It moves ownership of the vehicle, and of any remote-controlled
        /// NetworkObject, to the driver, or hands it back to the server on release.
        /// </summary>
        private void ChangeOwnerInternal(ulong clientId)
        {
            if(!IsServer) { return; }

            if (clientId >= ulong.MaxValue)
            {
                if (!m_AllowReleaseOwnershipOnExit) { return; }
                // Client id 0 is the server in Netcode, so a vehicle the server already owns has
                // nothing to release.
                if (NetworkObject.OwnerClientId == 0) { return; }
                // RemoveOwnership hands the object back to the server, and the remote-controlled
                // object's NetworkObject follows.
                NetworkObject.RemoveOwnership();
                if (m_RemoteControlledObject != null && m_RemoteControlledObject.TryGetComponent(out NetworkObject remoteNetworkObject))
                {
                    remoteNetworkObject.RemoveOwnership();
                }

                // OwnerClientId is read after the release, so the log shows the new owner.
                OnScreenDebug.Log(name + " is now owned by " + OwnerClientId);
            }
            else
            {
                // Ownership of both the vehicle and its remote-controlled object moves to the
                // given client.
                NetworkObject.ChangeOwnership(clientId);
                if (m_RemoteControlledObject != null && m_RemoteControlledObject.TryGetComponent(out NetworkObject remoteNetworkObject))
                {
                    remoteNetworkObject.ChangeOwnership(clientId);
                }

                OnScreenDebug.Log(name + " is now owned by " + clientId);
            }
        }

        /// <summary>
        /// RequireOwnership is false so that a client that does not yet own the vehicle can ask for
        /// it.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void OnSetOwnershipServerRpc(ulong clientId)
        {
            ChangeOwnerInternal(clientId);
        }

        public void OnPlayerDeathInsideVehicle(Vector3 pos, Vector3 force, GameObject attacker)
        {
            Debug.Log("Player died while in vehicle, attacker was: " + ((attacker) ? attacker.name : "FUBAR"));
        }

        /// <summary>
        /// Raises SetSeatEvent locally first, then sends the change only when data.Transmit is set.
        /// Calls made with Transmit false stay on this peer.
        /// </summary>
        public void SetSeatActive(SeatChangeData data)
        {
            SetSeatEvent?.Invoke(data);

            if (data.Transmit)
            {
                TransmitUpdatedSeat(data.SeatIndex, data.ClientNetworkObjectID, data.ClientId);
            }
        }

        /// <summary>
        /// Transmit the seat change from the server to all clients
        /// </summary>
        /// <param name="seatIndex"></param>
        /// <param name="clientID"></param>
        private void TransmitUpdatedSeat(int seatIndex, ulong clientNetworkObjectID = ulong.MaxValue, ulong clientID = ulong.MaxValue, ulong targetPlayer = ulong.MaxValue)
        {
            // The server applies the update and then broadcasts it. A client sends it to the
            // server, which does both.
            if (IsServer)
            {
                ReceiveSeatUpdateInternal(clientNetworkObjectID, seatIndex, clientID, NetworkObjectId, false);
                ReceiveSeatUpdateClientRpc(clientNetworkObjectID, seatIndex, clientID, NetworkObjectId, false);
            }
            else
            {
                // onJoin is true only when a target player was given; the default ulong.MaxValue
                // gives false.
                bool onJoin = targetPlayer != ulong.MaxValue;
                ReceiveSeatUpdateServerRpc(clientNetworkObjectID, seatIndex, clientID, NetworkObjectId, onJoin);
            }
        }

        /// <summary>
        /// Applies the update on the server, then forwards the same values to every client and the
        /// host.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void ReceiveSeatUpdateServerRpc(ulong clientNetworkObjectID, int seatIndex, ulong clientID, ulong vehicleID, bool onJoin)
        {
            ReceiveSeatUpdateInternal(clientNetworkObjectID, seatIndex, clientID, vehicleID, onJoin);
            ReceiveSeatUpdateClientRpc(clientNetworkObjectID, seatIndex, clientID, vehicleID, onJoin);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ReceiveSeatUpdateClientRpc(ulong clientNetworkObjectID, int seatIndex, ulong clientID, ulong vehicleID, bool onJoin)
        {
            ReceiveSeatUpdateInternal(clientNetworkObjectID, seatIndex, clientID, vehicleID, onJoin);
        }

        /// <summary>
        /// Applies one seat change on this peer. It resets a wheel, records the rider on the seat,
        /// and shows or hides the rider. On the server it also reparents and teleports; then it
        /// updates seat weapons and IK.
        /// </summary>
        public void ReceiveSeatUpdateInternal(ulong clientNetworkObjectID, int seatIndex, ulong clientID, ulong vehicleID, bool onJoin)
        {
            Debug.Log(string.Format("ReceiveSeatUpdateInternal for {0} in seat {1}, clientID is {2}", clientNetworkObjectID, seatIndex, clientID));

            // Every copy of this behaviour that receives the RPC checks the vehicle id, so an
            // update meant for another vehicle changes nothing.
            if (vehicleID != NetworkObjectId){ return; }

            //Reset wheels
            if (m_RCC)
            {
                RCCP_WheelCollider[] wheels = m_RCC.AllWheelColliders;
                if (wheels != null && wheels.Length > 0)
                {
                    for (int i = 0; i < wheels.Length; i++)
                    {
                        if (wheels[i] == null || wheels[i].WheelCollider == null) { continue; }
                        wheels[i].WheelCollider.enabled = false;
                        wheels[i].WheelCollider.enabled = true;
                        break;
                    }
                }
            }

            // seatIndex must be in range here, since it is used as sent. The seat record is
            // written before the rider lookup, so it changes even when the rider's object is not
            // found.
            Seat seat = m_Seats[seatIndex];
            seat.ClientID = clientID;
            seat.ClientNetworkObjectID = clientNetworkObjectID;

            NetworkObject networkObject = GetNetworkObject(clientNetworkObjectID);
            if (!networkObject)
            {
                Debug.LogError(string.Format("<color=red>no player object found for {0}</color>", clientNetworkObjectID));
                return;
            }

            // A real client id means entering and ulong.MaxValue means leaving. Riders are hidden
            // only when entering a seat with VisiblePlayer off, and always shown again on leaving.
            bool enterSeat = clientID < ulong.MaxValue;
            bool hideCharacter = !seat.VisiblePlayer && enterSeat;

            SkinnedMeshRenderer[] skinnedMeshes = networkObject.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer skinnedMesh in skinnedMeshes)
            {
                skinnedMesh.enabled = !hideCharacter;
            }

            // The rider object is expected to carry a Board, which records the seat index and the
            // seat transform; the transform is null after leaving.
            Board board = networkObject.GetComponent<Board>();

            board.CurrentSeatIndex = seatIndex;
            if (enterSeat){ board.SeatLocation = seat.Transform; }
            else { board.SeatLocation = null; }

            // Only the server reparents and teleports the rider.
            if (IsServer)
            {
                // Objects with AutoObjectParentSync go through Netcode's TrySetParent and
                // TryRemoveParent, keeping world position; others get a plain Transform.SetParent.
                if (board.NetworkObject && board.NetworkObject.AutoObjectParentSync)
                {
                    if (enterSeat)
                    {
                        board.NetworkObject.TrySetParent(m_Transform, true);
                    }
                    else
                    {
                        board.NetworkObject.TryRemoveParent(true);
                    }
                }
                else
                {
                    board.Transform.SetParent((enterSeat) ? m_Transform : null);
                }

                if (enterSeat
                    && seat.TeleportToSeat)
                {
                    // Places the rider above the seat along the seat's up axis. A seat at (0, 1,
                    // 0) with up (0, 1, 0) and OffsetY 0.5 gives (0, 1.5, 0), using the seat's
                    // rotation.
                    Vector3 pos = seat.Transform.position + seat.Transform.up * board.OffsetY;
                    networkObject.transform.SetPositionAndRotation(pos, seat.Transform.rotation);
                }
            }

            // Leaving a seat unregisters each of its vehicle weapons.
            if (!enterSeat)
            {
                for (int i = 0; i < seat.ControllableVehicleWeapons.Count; i++)
                {
                    seat.ControllableVehicleWeapons[i].Unregister();
                }
            }

            // The board's IK setup runs on every peer, after the seat and parenting changes.
            board.SetupIK(enterSeat, seat);
            EnableDisableIKInternal(clientID, enterSeat);
        }

        /// <summary>Transmit the teams number/identifier</summary>
        /// <param name="teamNumber"></param>
        public void TransmitTeamOwner(int teamNumber)
        {
            TransmitTeamOwnerInternal(teamNumber);
        }

        /// <summary>
        /// The server broadcasts the team, and a client goes through the server RPC. Both paths end
        /// in SetTeamOwner with transmit false, which keeps receivers from sending it again.
        /// </summary>
        private void TransmitTeamOwnerInternal(int teamNumber)
        {
            if (!UseTeams) { return; }

            if (IsServer)
            {
                ReceiveTeamOwnerClientRpc(teamNumber);
            }
            else
            {
                ReceiveTeamOwnerServerRpc(teamNumber);
            }
        }

        [Rpc(SendTo.Server)]
        private void ReceiveTeamOwnerServerRpc(int teamNumber)
        {
            SetTeamOwner(teamNumber, false);
            ReceiveTeamOwnerClientRpc(teamNumber);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ReceiveTeamOwnerClientRpc(int teamNumber)
        {
            SetTeamOwner(teamNumber, false);
        }

        public void EnterOrExitVehicle(bool enter, Board boardAbility)
        {
        }

        /// <summary>Enables or Disables this vehicle</summary>
        public void EnableDisableVehicle(bool enable)
        {
            //Disable the colliders
            for (int i = 0; i < m_DisableColliders.Length; i++)
            {
                // Collider state is the inverse of enable: enabling the vehicle turns these
                // colliders off. Every entry must have a Collider component.
                m_DisableColliders[i].GetComponent<Collider>().enabled = !enable;
            }

            // On enable this car is registered as the player car and its engine started; on
            // disable it is deregistered and the engine killed. canControl and externalControl are
            // always set opposite to each other.
            if (m_RCC)
            {
                if (enable)
                {
                    RCCP_SceneManager.Instance.RegisterPlayer(m_RCC);
                }
                else
                {
                    RCCP_SceneManager.Instance.DeRegisterPlayer();
                }

                m_RCC.canControl = enable;
                m_RCC.externalControl = !enable;

                if (enable)
                {
                    m_RCC.StartEngine();
                }
                else
                {
                    m_RCC.KillEngine();
                }
            }
        }

        /// <summary>Enables or Disables the camera on this vehicle</summary>
        public void EnableDisableVehicleCam(int seatIndex, bool seatActive, bool enableRCCCam, bool isEntering, bool isExiting, CameraController cameraController)
        {
            //Exit early if we couldn't find a CameraController
            if (cameraController == null) { return; }

            // One call covers three stages: swapping the camera, entry or exit bookkeeping, and
            // choosing how the camera follows the seat. seatIndex is used as given.
            Seat seat = m_Seats[seatIndex];
            CameraController overrideCamera = seat.OverrideCamera;

            //If we ever fail to find a vehicle camera, we will simply exit and never gain control of a vehicle camera.
            if (m_VehicleCamera != null)
            {
                // With enableRCCCam, the shared vehicle camera targets this car and both player
                // cameras are hidden; auto focus is stored and forced off. Otherwise the player
                // camera comes back at the vehicle camera's position and auto focus is restored.
                if (enableRCCCam)
                {
                    if (m_CameraController != null)
                    {
                        m_CameraController.gameObject.SetActive(false);
                    }
                    cameraController.gameObject.SetActive(false);
                    m_VehicleCamera.gameObject.SetActive(true);
                    m_VehicleCamera.SetTarget(m_RCC);
                    m_AutoFocus = m_VehicleCamera.TPSAutoFocus;
                    m_VehicleCamera.TPSAutoFocus = false;
                }
                else
                {
                    if (m_CameraController != null)
                    {
                        m_CameraController.gameObject.SetActive(true);
                    }
                    m_VehicleCamera.gameObject.SetActive(false);
                    cameraController.gameObject.SetActive(true);
                    cameraController.transform.position = m_VehicleCamera.transform.position;
                    m_VehicleCamera.TPSAutoFocus = m_AutoFocus;
                    m_VehicleCamera.RemoveTarget();
                }
            }

            // Exit undoes entry and returns early. It clears the board source and restores the
            // parent when parenting is on. It clears the stored pivot so the next entry captures
            // it anew, swaps back from any override camera, and removes the lock.
            if (isExiting)
            {
                cameraController.SetBoardSource(null, false, 100.0f);
                if (m_ParentCamToVehicle && m_OriginalCameraPivot != null)
                {
                    cameraController.transform.SetParent(m_OriginalCameraPivot);
                }
                m_OriginalCameraPivot = null;
                if (overrideCamera != null)
                {
                    cameraController.gameObject.SetActive(true);
                    overrideCamera.gameObject.SetActive(false);
                }
                cameraController.LockTo(null);
                return;
            }
            else if (isEntering)
            {
                // The original parent and local pose are captured only when none are stored, so a
                // second entry before an exit keeps the first values.
                if (m_OriginalCameraPivot == null)
                {
                    m_OriginalCameraPivot = cameraController.transform.parent;
                    m_OriginalCameraPosition = cameraController.transform.localPosition;
                    m_OriginalCameraRotation = cameraController.transform.localRotation;
                }

                if (m_ParentCamToVehicle)
                {
                    cameraController.transform.SetParent(m_Transform);
                }
            }

            // The car camera mode is used only when the seat is active, wants the car camera
            // controller, and the vehicle camera is off. The maximum speed is passed along with
            // it.
            cameraController.SetBoardSource(this, seatActive && seat.UseCarCameraController && !enableRCCCam, m_MaximumSpeed);

            // An override camera replaces the player camera while the seat is active, and the
            // player camera returns when it is not.
            if (overrideCamera != null)
            {
                cameraController.gameObject.SetActive(!seatActive);
                overrideCamera.gameObject.SetActive(seatActive);
            }

            // Seats with a custom pivot while the vehicle camera is off, or seats with weapons,
            // lock the camera to the seat's pivot instead of following the car. An inactive seat
            // unlocks it.
            if ((!enableRCCCam && seat.UseCustomCameraPivot) || (seat.ControllableVehicleWeapons != null && seat.ControllableVehicleWeapons.Count > 0))
            {
                cameraController.SetBoardSource(null, false, 100.0f);
                if (m_ParentCamToVehicle && seat.CameraPivot != null)
                {
                    cameraController.transform.SetParent(seat.CameraPivot);
                }
                cameraController.LockTo((seatActive) ? seat.CameraPivot : null);
            }
            else
            {
                if (!enableRCCCam && isExiting)
                {
                    cameraController.SetBoardSource(null, false, 100.0f);
                    if (m_ParentCamToVehicle && m_OriginalCameraPivot != null)
                    {
                        cameraController.transform.SetParent(m_OriginalCameraPivot);
                        cameraController.transform.localPosition = m_OriginalCameraPosition;
                        cameraController.transform.localRotation = m_OriginalCameraRotation;
                    }
                    cameraController.LockTo(null);
                }
            }
        }

        /// <summary>Enables or Disables the camera on this vehicle</summary>
        public void EnableDisableVehicleCamOLD(int seatIndex, bool seatActive, bool enableRCCCam, bool isEntering, bool isExiting, CameraController cameraController)
        {
            //Exit early if we couldn't find a CameraController
            if (cameraController == null) { return; }

            // Follows the same steps as EnableDisableVehicleCam with three differences. It sets
            // CameraUpdateType to FixedUpdate on entry and when locking to a pivot. It sets
            // LateUpdate when returning to the original pivot. It sets the board source only on
            // entry.
            Seat seat = m_Seats[seatIndex];
            CameraController overrideCamera = seat.OverrideCamera;

            //If we ever fail to find a vehicle camera, we will simply exit and never gain control of a vehicle camera.
            if (m_VehicleCamera != null)
            {
                if (enableRCCCam)
                {
                    if (m_CameraController != null)
                    {
                        m_CameraController.gameObject.SetActive(false);
                    }
                    cameraController.gameObject.SetActive(false);
                    m_VehicleCamera.gameObject.SetActive(true);
                    m_VehicleCamera.SetTarget(m_RCC);
                    m_AutoFocus = m_VehicleCamera.TPSAutoFocus;
                    m_VehicleCamera.TPSAutoFocus = false;
                }
                else
                {
                    if (m_CameraController != null)
                    {
                        m_CameraController.gameObject.SetActive(true);
                    }
                    m_VehicleCamera.gameObject.SetActive(false);
                    cameraController.gameObject.SetActive(true);
                    cameraController.transform.position = m_VehicleCamera.transform.position;
                    m_VehicleCamera.TPSAutoFocus = m_AutoFocus;
                    m_VehicleCamera.RemoveTarget();
                }
            }

            if (isExiting)
            {
                cameraController.SetBoardSource(null, false, 100.0f);
                if (m_ParentCamToVehicle)
                {
                    cameraController.transform.SetParent(m_OriginalCameraPivot);
                }
                m_OriginalCameraPivot = null;
                if (overrideCamera)
                {
                    cameraController.gameObject.SetActive(true);
                    overrideCamera.gameObject.SetActive(false);
                }
                cameraController.LockTo(null);
                return;
            }
            else if (isEntering)
            {
                cameraController.CameraUpdateType = CameraController.UpdateType.FixedUpdate;

                if (m_OriginalCameraPivot == null)
                {
                    m_OriginalCameraPivot = cameraController.transform.parent;
                    m_OriginalCameraPosition = cameraController.transform.localPosition;
                    m_OriginalCameraRotation = cameraController.transform.localRotation;
                }

                if (m_ParentCamToVehicle)
                {
                    cameraController.Transform.SetParent(m_Transform);
                }

                cameraController.SetBoardSource(this, seatActive && seat.UseCarCameraController, m_MaximumSpeed);
            }

            if (overrideCamera)
            {
                cameraController.gameObject.SetActive(!seatActive);
                overrideCamera.gameObject.SetActive(seatActive);
            }

            if ((!enableRCCCam && seat.UseCustomCameraPivot) || (seat.ControllableVehicleWeapons != null && seat.ControllableVehicleWeapons.Count > 0))
            {
                cameraController.SetBoardSource(null, false, 100.0f);
                cameraController.CameraUpdateType = CameraController.UpdateType.FixedUpdate;
                if (m_ParentCamToVehicle)
                {
                    cameraController.transform.SetParent(seat.CameraPivot);
                }
                cameraController.LockTo(seat.CameraPivot);
            }
            else
            {
                // Runs whenever a stored pivot exists and the vehicle camera is off. It returns
                // the camera to late updates and its original parent.
                if (!enableRCCCam && m_OriginalCameraPivot != null)
                {
                    cameraController.SetBoardSource(null, false, 100.0f);
                    cameraController.CameraUpdateType = CameraController.UpdateType.LateUpdate;
                    if (m_ParentCamToVehicle)
                    {
                        cameraController.transform.SetParent(m_OriginalCameraPivot);
                    }
                    cameraController.LockTo(null);
                }
            }
        }

        /// <summary> Sends the players flying from the vehicle. </summary>
        public void EjectPlayers(GameObject attacker)
        {
            // Riders are found as CharacterControllers under the vehicle, so only those still
            // parented here are ejected; each must carry a Board.
            UnityEngine.CharacterController[] controllers =GetComponentsInChildren<UnityEngine.CharacterController>();

            if (controllers.Length != 0)
            {
                Debug.Log("Ejecting players, attacker was: " + ((attacker) ? attacker.name : "FUBAR"));

                for (int i = 0; i < controllers.Length; i++)
                {
                    // Unparented before the ability stops, so the rider no longer moves with the
                    // vehicle.
                    controllers[i].transform.SetParent(null);
                    controllers[i].GetComponent<Board>().AbilityStopped(true);

                    if (m_InstaKillPlayersOnDeath)
                    {
                        IDamageableObject health = controllers[i].gameObject.GetComponent<IDamageableObject>();
                        if (health != null)
                        {
                            // Invincibility is cleared first so the infinite damage is applied,
                            // and the attacker is credited when known.
                            health.Invincible = false;
                            if (attacker != null)
                            {
                                health.Damage(Mathf.Infinity, attacker);
                            }
                            else
                            {
                                health.Damage(Mathf.Infinity);
                            }
                        }
                    }
                }
            }

            // Riders ejected from a vehicle that still lives, as from water, leave it whole: it is
            // wrecked and disabled when it dies.
            if (m_Health != null && m_Health.IsAlive) { return; }

            if (m_DeathPrefabs != null && m_DeathPrefabs.Length > 0)
            {
                for (int i = 0; i < m_DeathPrefabs.Length; i++)
                {
                    // Each prefab spawns at the remote-controlled object's pose when one is set,
                    // otherwise at the vehicle's pose.
                    GameObject death = Instantiate(m_DeathPrefabs[i], (m_RemoteControlledObject) ? m_RemoteControlledObject.transform.position : m_Transform.position, (m_RemoteControlledObject) ? m_RemoteControlledObject.transform.rotation : m_Transform.rotation);

                    if (m_RigidBody)
                    {
                        if (m_RigidBody.linearVelocity.magnitude > 0.0f)
                        {
                            Rigidbody[] bodies = death.GetComponentsInChildren<Rigidbody>();
                            if (bodies != null && bodies.Length > 0)
                            {
                                for (int a = 0; a < bodies.Length; a++)
                                {
                                    // Velocity is shared out by mass. A vehicle velocity of (10,
                                    // 0, 0) adds (5, 0, 0) to a piece of mass 2 and (20, 0, 0) to
                                    // one of mass 0.5. Angular velocity is treated the same way.
                                    bodies[a].linearVelocity += m_RigidBody.linearVelocity / bodies[a].mass;
                                    bodies[a].angularVelocity += m_RigidBody.angularVelocity / bodies[a].mass;
                                }
                            }
                        }
                    }
                }
            }
            // A remote-controlled object is disabled in place of the vehicle itself.
            if (m_DisableOnDeath)
            {
                if (m_RemoteControlledObject) { m_RemoteControlledObject.SetActive(false); }
                else
                {
                    m_GameObject.SetActive(false);
                }
            }
        }

        /// <summary>Sets the ability to ignore collision between this Vehicle and another Player or GameObject</summary>
        public void EnablePlayerCollision(GameObject character, bool enable, bool transmit)
        {
            // A null character does nothing, not even the event.
            if (character == null) { return; }

            // Includes inactive colliders, so colliders enabled on the character later keep the
            // same ignore setting.
            Collider[] characterColliders = character.GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < m_AllColliders.Length; i++)
            {
                if (m_AllColliders[i] != null)
                {
                    for (int j = 0; j < characterColliders.Length; j++)
                    {
                        // Every vehicle collider is paired with every character collider; with 10
                        // and 3 colliders that is 30 calls.
                        Physics.IgnoreCollision(m_AllColliders[i], characterColliders[j], !enable);
                    }
                }
            }

            // detectCollisions on the character's own controller follows the same flag.
            if (character.TryGetComponent(out UnityEngine.CharacterController rawController)) { rawController.detectCollisions = enable; }
            EnablePlayerCollisionEvent?.Invoke(character, enable, transmit);

            // Receivers call back into this method with transmit false, which stops the RPCs from
            // echoing. Characters without a Board are not sent.
            if (transmit)
            {
                if (!character.TryGetComponent(out Board board)) { return; }

                // The server applies the change through the lookup path and broadcasts it; a
                // client asks the server to do both.
                if (IsServer)
                {
                    EnableDisableCollisionsInternal(board.NetworkObject.NetworkObjectId, enable);
                    EnableDisableCollisionsClientRpc(board.NetworkObject.NetworkObjectId, enable);
                }
                else
                {
                    TransmitEnableDisableCollisionsServerRpc(board.NetworkObject.NetworkObjectId, enable);
                }
            }

            OnScreenDebug.Log("Player collision enabled: " + enable);
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void TransmitEnableDisableCollisionsServerRpc(ulong playerNetworkObjectId, bool enable)
        {
            EnableDisableCollisionsInternal(playerNetworkObjectId, enable);
            EnableDisableCollisionsClientRpc(playerNetworkObjectId, enable);
        }

        /// <summary>
        /// Looks the character up by network object id on this peer; an unknown id is ignored.
        /// </summary>
        private void EnableDisableCollisionsInternal(ulong playerNetworkObjectId, bool enable)
        {
            NetworkObject networkObject = GetNetworkObject(playerNetworkObjectId);
            if (networkObject == null) { return; }

            EnablePlayerCollision(networkObject.gameObject, enable, false);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void EnableDisableCollisionsClientRpc(ulong playerNetworkObjectId, bool enable)
        {
            EnableDisableCollisionsInternal(playerNetworkObjectId, enable);
        }

        /// <summary>Open or close the doors of the vehicle</summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void RequestOpenCloseDoorServerRpc(bool isOnLeft)
        {
            // Relays the side to every client and the host without toggling m_OpenedDoor on the
            // server.
            OpenCloseDoorClientRpc(isOnLeft);
        }

        /// <summary>Open or close the doors of the vehicle</summary>
        public virtual void OpenCloseDoor(Board board, int seatIndex)
        {
            // Door requests act only on the server, which plays the door locally and then
            // broadcasts it.
            if (!IsServer) { return; }

            if (m_Seats[seatIndex].TeleportToSeat) { return; }//could be any animation, just skip it if teleport is on

            // Each accepted call flips the door state; the side comes from the Board's IsOnLeft.
            m_OpenedDoor = !m_OpenedDoor;
            bool isOnLeft = board.IsOnLeft;

            OpenCloseDoorInternal(isOnLeft);

            // The server raises the event only when its own flag is set; receivers raise it in
            // OpenCloseDoorInternal under the other flag.
            if (m_ServerInvokesOpenCloseDoorEvent) { OpenCloseDoorEvent?.Invoke(isOnLeft); }
            OpenCloseDoorClientRpc(isOnLeft);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void OpenCloseDoorClientRpc(bool isOnLeft)
        {
            OpenCloseDoorInternal(isOnLeft);
        }

        /// <summary>
        /// Sets the side bool before the trigger, on the main animator and on every non-null extra
        /// animator.
        /// </summary>
        private void OpenCloseDoorInternal(bool isOnLeft)
        {
            if (m_VehicleAnimator)
            {
                m_VehicleAnimator.SetBool(s_OpenCloseDoorBool, isOnLeft);
                m_VehicleAnimator.SetTrigger(s_OpenCloseDoorParameter);
            }

            if (m_ExtraAnimators != null && m_ExtraAnimators.Length > 0)
            {
                for (int i = 0; i < m_ExtraAnimators.Length; i++)
                {
                    if (m_ExtraAnimators[i] == null) { continue; }
                    m_ExtraAnimators[i].SetBool(s_OpenCloseDoorBool, isOnLeft);
                    m_ExtraAnimators[i].SetTrigger(s_OpenCloseDoorParameter);
                }
            }

            if (m_ClientInvokesOpenCloseDoorEvent) { OpenCloseDoorEvent?.Invoke(isOnLeft); }
        }

        /// <summary>Add a network player to the players in vehicle list, inside this vehicle</summary>
        public void TryAddPlayerToList(ulong clientID)
        {
            // A duplicate id returns before the event and the transmission.
            if (m_NetworkedPlayersInVehicle.Contains(clientID)) { return; }

            m_NetworkedPlayersInVehicle.Add(clientID);
            // The event fires only on the peer that called this method.
            TryAddPlayerToListEvent?.Invoke(clientID);

            TransmitAddPlayerToList(clientID);
        }

        /// <summary>Remove a network player from the players in vehicle list, inside this vehicle</summary>
        public void TryRemovePlayerFromList(ulong clientID)
        {
            if (!m_NetworkedPlayersInVehicle.Contains(clientID)) { return; }

            m_NetworkedPlayersInVehicle.Remove(clientID);
            TryRemovePlayerFromListEvent?.Invoke(clientID);

            TransmitRemovePlayerFromList(clientID);
        }

        /// <summary>
        /// The server broadcasts the removal. A client sends it to the server, which removes the id
        /// there and broadcasts.
        /// </summary>
        private void TransmitRemovePlayerFromList(ulong clientId)
        {
            if (IsServer)
            {
                RemovePlayerFromListClientRpc(clientId);
            }
            else
            {
                RemovePlayerFromListServerRpc(clientId);
            }
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void RemovePlayerFromListServerRpc(ulong clientId)
        {
            // Contains checks make a repeated or late removal harmless on every peer.
            if (!m_NetworkedPlayersInVehicle.Contains(clientId)) { return; }

            m_NetworkedPlayersInVehicle.Remove(clientId);
            RemovePlayerFromListClientRpc(clientId);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void RemovePlayerFromListClientRpc(ulong clientId)
        {
            if (!m_NetworkedPlayersInVehicle.Contains(clientId)) { return; }

            m_NetworkedPlayersInVehicle.Remove(clientId);
        }

        /// <summary>
        /// On the server, AddPlayerToListInternal ignores the id that TryAddPlayerToList already
        /// added, so the list holds it once.
        /// </summary>
        private void TransmitAddPlayerToList(ulong clientId)
        {
            if (IsServer)
            {
                AddPlayerToListInternal(clientId);
                AddPlayerToListClientRpc(clientId);
            }
            else
            {
                TransmitAddPlayerToListServerRpc(clientId);
            }
        }

        private void AddPlayerToListInternal(ulong clientId)
        {
            List<ulong> players = m_NetworkedPlayersInVehicle;
            if (players.Contains(clientId))
            {
                return;
            }
            players.Add(clientId);
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void TransmitAddPlayerToListServerRpc(ulong clientId)
        {
            AddPlayerToListInternal(clientId);
            AddPlayerToListClientRpc(clientId);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void AddPlayerToListClientRpc(ulong clientId)
        {
            AddPlayerToListInternal(clientId);
        }

        /// <summary>
        /// Characters without a NetworkObject are not sent. The server only broadcasts to clients
        /// and host. A client routes the change through the server RPC, which applies it on the
        /// server and then broadcasts.
        /// </summary>
        public void TransmitEnableDisableIK(GameObject character, bool enable)
        {
            if (IsServer)
            {
                if (character.TryGetComponent(out NetworkObject networkObject))
                {
                    EnableDisableIKClientRpc(enable, networkObject.NetworkObjectId);
                }
            }
            else
            {
                if (character.TryGetComponent(out NetworkObject networkObject))
                {
                    TransmitEnableDisableIKServerRpc(networkObject.NetworkObjectId, enable);
                }
            }
        }

        /// <summary>
        /// Switches every IKController on the looked-up object, including inactive ones; an unknown
        /// id changes nothing.
        /// </summary>
        private void EnableDisableIKInternal(ulong clientNetworkObjectID, bool enable)
        {
            NetworkObject networkObject = GetNetworkObject(clientNetworkObjectID);
            if (networkObject != null)
            {
                IKController[] ikControllers = networkObject.GetComponentsInChildren<IKController>(true);
                foreach (IKController ik in ikControllers)
                {
                    ik.enabled = enable;
                }
            }
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void TransmitEnableDisableIKServerRpc(ulong clientNetworkObjectID, bool enable)
        {
            EnableDisableIKInternal(clientNetworkObjectID, enable);
            EnableDisableIKClientRpc(enable, clientNetworkObjectID);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void EnableDisableIKClientRpc(bool enable, ulong clientNetworkObjectID)
        {
            EnableDisableIKInternal(clientNetworkObjectID, enable);
        }
        /// <summary>
        /// Update the teams owner
        /// </summary>
        /// <param name="teamNumber"></param>
        public void SetTeamOwner(int teamNumber, bool transmit)
        {
            // While UseTeams is off, nothing changes and no event fires.
            if (!UseTeams) { return; }

            // A repeat team number is ignored, so the event and transmission happen only on a real
            // change. This also ends the RPC chain when receivers call back with the same value.
            if (m_TeamID != teamNumber)
            {
                m_TeamID = teamNumber;
                SetTeamOwnerEvent?.Invoke(teamNumber, transmit);
                if (transmit) { TransmitTeamOwnerInternal(teamNumber); }
            }
        }

        private void OnCollisionEnter(Collision other)
        {
            bool isCharacter = other.transform.root.GetComponent<UnityEngine.CharacterController>() != null;
        }

        private void OnCollisionExit(Collision other)
        {
            UnityEngine.CharacterController controller = other.transform.root.GetComponent<UnityEngine.CharacterController>();
        }

        #endregion Methods
    }
}
