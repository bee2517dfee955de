using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using Unity.Netcode;
using Unity.Netcode.Components;
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Shared;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Character.Abilities;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using FenmeVio.UltraSeatingController;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// Board is an ability that allows the character to enter a seat, controlling a vehicle.
    /// </summary>
    public partial class Board : AbilityBase
    {
        #region Public Properties

        public enum CastType
        {
            Raycast,
            CharacterCast,
            SphereCast,
            CapsuleCast
        }

        [Tooltip("The type of cast to use when determining if the character can board the vehicle.")]
        [SerializeField] protected CastType m_CastType = CastType.CharacterCast;
        [Tooltip("The offset to apply to the cast position.")]
        [SerializeField] protected Vector3 m_CastOffset = new Vector3(0, 1f, 0);
        [Tooltip("Defines if to query trigger colliders when casting.")]
        [SerializeField] protected QueryTriggerInteraction m_QueryTriggerInteraction = QueryTriggerInteraction.Ignore;
        [Tooltip("The distance to cast to determine if the character can board the vehicle.")]
        [SerializeField] protected float m_CastDistance = 2f;
        [Tooltip("The radius of the cast to determine if the character can board the vehicle (for capsule cast and sphere cast only).")]
        [SerializeField] protected float m_CastRadius = 0.5f;
        [Tooltip("The height of the cast to determine if the character can board the vehicle (for capsule cast only).")]
        [SerializeField] protected float m_CastHieght = 1f;
        [Tooltip("The layers to cast against.")]
        [SerializeField] protected LayerMask m_CastLayers = 134217729;
        [Tooltip("Should the character release the board source ownership when exiting the driver seat of the vehicle? (Default : false)")]
        [SerializeField] protected bool m_ReleaseBoardSourceOwnershipOnDriverExit = false;
        [Tooltip("Input to change seats")]
        [SerializeField] protected string m_InputChangeSeatForward = "Next Seat";
        [Tooltip("Input to change seats")]
        [SerializeField] protected string m_InputChangeSeatBackward = "Previous Seat";
        [Tooltip("Offset the character from the seat position, useful for characters with a different hieght.")]
        [SerializeField] protected float m_OffsetY = 0f;
        [Tooltip("Is this character an AI character?")]
        [SerializeField] protected bool m_IsAICharacter = false;
        [Tooltip("An optional reference to the full body animator.")]
        [SerializeField] protected Animator m_FullBodyAnimator;
        /// <summary> Gets or sets the full body animator </summary>
        public Animator FullBodyAnimator { get => m_FullBodyAnimator; set => m_FullBodyAnimator = value; }
        [Tooltip("The speed at which the character moves towards the seat location.")]
        [SerializeField] protected float m_MoveSpeed = 0.2f;
        [Tooltip("The speed at which the character rotates towards the seat location.")]
        [SerializeField] protected float m_RotationSpeed = 2f;
        [Tooltip("A useful parameter to save entering and exiting too fast, or from one vehicle to another in an instant.")]
        [SerializeField] protected float m_InteractDisableDuration = 0.5f;
        [Tooltip("An optional reference to any first person renderers to hide.")]
        [SerializeField] protected Renderer[] m_FirstPersonRenderers;
        [Tooltip("An event that can be registered to or utilised when components are enabled or disabled.")]
        [SerializeField] protected UnityBoardEvent m_EnableDisableComponentsEvent;


        [Tooltip("An event that can be registered to or utilised when the character has started to embark the vehicle.")]
        [SerializeField] protected UnityEvent m_OnStartBoardEvent;
        [Tooltip("An event that can be registered to or utilised when the character has completed embarking the vehicle.")]
        [SerializeField] protected UnityEvent m_OnCompleteBoardEvent;
        [Tooltip("An event that can be registered to or utilised when the character has started to disembark the vehicle.")]
        [SerializeField] protected UnityEvent m_OnStartDisembarkEvent;
        [Tooltip("An event that can be registered to or utilised when the character has completed disembarking the vehicle.")]
        [SerializeField] protected UnityEvent m_OnCompleteDisembarkEvent;

        protected bool m_IsOnLeft;

        /// <summary>         
        /// Gets or sets the seat location.
        /// </summary>
        public Transform SeatLocation { get => m_SeatLocation; set => m_SeatLocation = value; }

        private bool m_CanAim;
        private bool m_Teleport;
        private bool m_Visible;

        /// <summary>
        /// This is the upright threshold used by CanStopAbility.
        /// </summary>
        readonly float m_UprightThreshold = 0.99999f;
        private Camera m_Camera;
        private Transform m_OriginalParent;
        private Transform m_SeatLocation;
        private Collider[] m_OverlapColliders;
        private Renderer[] m_Renderers;
        private int m_ItemSetIndexOnEntry;
        private int m_CurrentItemSetIndex;

        private float[] m_OriginalAnimFloats = new float[2];

        private IBoardSource m_BoardSource;
        private BoardState m_BoardState;
        private int m_OriginalAllowEquippedSlotsMask;
        private List<Seat> m_Seats;
        private int m_SeatCount;
        private int m_CurrentSeatIndex;
        private bool m_IsLocalPlayerBoarded;
        private bool m_IsLocalPlayerDriver;
        private float m_OriginalFarClipPlane;
        private float m_NextInteractTime;
        private IKController[] m_CharacterIKs;
        private IDamageableObject m_CharacterHealth;
        private CharacterInventory m_Inventory;
        private bool m_OriginalIgnoreExternalForces;
        private bool m_OriginalPushRigidBodies;
        private bool m_OriginalPushedByCharacters;
        private EnterExitLocation m_EnterExitTarget;
        private float m_OriginalAimerSteeringRate;
        private bool m_OriginalInvincible;
        private bool m_IsZooming;
        private Collider[] m_CharacterColliders;
        private bool m_OriginalApplyRootMotion;
        private CameraController m_CameraController;


        /// <summary>
        /// Sets the board state.
        /// </summary>
        /// <param name="state">The state<see cref="BoardState"/>.</param>
        private void SetBoardState(BoardState state)
        {
            // An unchanged state returns early so no RPC is sent. Only the owner sends the new
            // state to the server.
            if(m_BoardState == state)
            {
                return;
            }

            m_BoardState = state;

            if (IsOwner)
            {
                TransmitSetBoardStateServerRpc(m_BoardState);
            }
        }

        /// <summary>
        /// Gets or sets the board source.
        /// </summary>
        public IBoardSource BoardSource { get => m_BoardSource; set => m_BoardSource = value; }

        /// <summary>
        /// Gets or sets the current seat index.
        /// </summary>
        public int CurrentSeatIndex { get => m_CurrentSeatIndex; set => m_CurrentSeatIndex = value; }

        /// <summary>
        /// Gets the current board state.
        /// </summary>
        public BoardState CurrentBoardState => m_BoardState;

        /// <summary>
        /// Gets a value indicating whether is on the left of the vehicle.
        /// </summary>
        public bool IsOnLeft => m_IsOnLeft;

        /// <summary>
        /// Gets the offset Y.
        /// </summary>
        public float OffsetY => m_OffsetY;

        /// <summary>
        /// Gets the ability float data.
        /// </summary>
        public float AbilityFloatData { get => m_PlayerInput.HorizontalMove; }

        /// <summary>
        /// Gets or sets the move speed.
        /// </summary>
        public float MoveSpeed { get => m_MoveSpeed; set => m_MoveSpeed = value; }

        /// <summary>
        /// Gets or sets the rotation speed.
        /// </summary>
        public float RotationSpeed { get => m_RotationSpeed; set => m_RotationSpeed = value; }

        /// <summary>
        /// Gets or sets the team ID.
        /// </summary>
        public int TeamID { get; set; }

        /// <summary>
        /// Gets or sets the mask of equipped slots allowed while seated.
        /// </summary>
        public int AllowEquippedSlotsMask { get => m_AllowEquippedSlotsMask; set => m_AllowEquippedSlotsMask = value; }

        #endregion // Public Properties

        #region Events
        public event UnityAction<GameObject, bool> BoardEvent;
        public event UnityAction<SeatChangeData> SetSeatEvent;
        public event UnityAction<VehicleWeapon> RegisterWeaponEvent;
        public event UnityAction<VehicleWeapon> UnregisterWeaponEvent;
        #endregion // Events

        #region Protected Methods

        /// <summary>
        /// The OnNetworkSpawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            NetworkManager.OnClientConnectedCallback += NetworkManager_OnClientConnectedCallback;
        }

        /// <summary>
        /// The OnClientConnectedCallback.
        /// </summary>
        /// <param name="clientID">The client ID<see cref="ulong"/>.</param>
        private void NetworkManager_OnClientConnectedCallback(ulong clientID)
        {
            if(IsServer == false)
            {
                return;
            }
        }

        /// <summary>
        /// The OnNetworkDespawn.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            //stop the ability
            if (m_IsActive.Value)
            {
                // The stop runs only while the connection is approved. During shutdown the vehicle
                // may already be gone.
                if (NetworkManager.IsApproved)
                {
                    AbilityStopped(true);
                }
            }

            NetworkManager.OnClientConnectedCallback -= NetworkManager_OnClientConnectedCallback;
            base.OnNetworkDespawn();
        }

        #region Awake / Destroy
        /// <summary>
        /// The Awake.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            m_CameraController = m_GameObject.GetComponentInChildren<CameraController>();
            if (m_Camera == null)
            {
                m_Camera = m_GameObject.GetComponentInChildren<Camera>();
            }
            m_CharacterHealth = m_GameObject.GetComponent<IDamageableObject>();
            m_OriginalAllowEquippedSlotsMask = m_AllowEquippedSlotsMask;
            m_Inventory = m_GameObject.GetComponent<CharacterInventory>();
            // One slot is enough because the overlap test only needs to know whether anything
            // hits.
            m_OverlapColliders = new Collider[1];

            //global search for all full body animators
            if (m_FullBodyAnimator == null)
            {
                m_FullBodyAnimator = m_GameObject.GetComponentInChildren<Animator>(true);
            }

            //if the found object isn't humanoid, return null
            if (m_FullBodyAnimator && !m_FullBodyAnimator.isHuman)
            {
                m_FullBodyAnimator = null;
            }

            //the character IKs
            m_CharacterIKs = m_GameObject.GetComponentsInChildren<IKController>(true);
            if (m_CharacterIKs != null && m_CharacterIKs.Length > 0)
            {
                for (int i = 0; i < m_CharacterIKs.Length; i++)
                {
                    m_CharacterIKs[i].OnAnimatorEvent += AnimatorEventCheck;
                }
            }

            SignalDispatcher.RegisterSignal<GameObject>(gameObject, "SwitchCharacterModel", OnSwitchCharacterModel);
        }

        /// <summary>
        /// The OnSwitchCharacterModel.
        /// </summary>
        /// <param name="newCharacterModel">The new character model<see cref="GameObject"/>.</param>
        void OnSwitchCharacterModel(GameObject newCharacterModel)
        {
            //the full body animator
            m_FullBodyAnimator = newCharacterModel.GetComponentInChildren<Animator>(true);
            if (m_FullBodyAnimator && !m_FullBodyAnimator.isHuman)
            {
                m_FullBodyAnimator = null;
            }
        }

        /// <summary>
        /// The OnDestroy.
        /// </summary>
        public override void OnDestroy()
        {
            if (m_CharacterIKs != null && m_CharacterIKs.Length > 0)
            {
                for (int i = 0; i < m_CharacterIKs.Length; i++)
                {
                    m_CharacterIKs[i].OnAnimatorEvent -= AnimatorEventCheck;
                }
            }

            SignalDispatcher.UnregisterSignal<GameObject>(gameObject, "SwitchCharacterModel", OnSwitchCharacterModel);
            base.OnDestroy();
        }
        #endregion // Awake / Destroy

        #region Animator Events
        private bool m_IsEntering = true;

        /// <summary>
        /// The AnimatorEventCheck handles the animator event that the ik controlller receives.
        /// </summary>
        /// <param name="eventName">The eventName<see cref="string"/>.</param>
        private void AnimatorEventCheck(string eventName)
        {
            OnScreenDebug.Log($"AnimatorEventCheck: {eventName}", true, -1f);

            if (eventName == "OnAnimatorEnteredVehicle")
            {
                OnEnteredVehicle();
                return;
            }

            if (eventName == "OnAnimatorExitedVehicle")
            {
                OnExitedVehicle();
                return;
            }


            if (eventName == "OnAnimatorOpenCloseDoor")
            {
                OpenCloseDoor();
                return;
            }
        }
        #endregion // Animator Events

        #region Ability Overrides

        /// <summary>
        /// Determine if the ability can be started.
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public bool CanStartAbility()
        {
            if (m_IsLocalPlayerBoarded)
            {
                return false;
            }

            if(m_BoardSource.RemoteControlledObject != null)
            {
                if(m_BoardSource.RemoteControlledObject.activeInHierarchy == false)
                {
                    return false;
                }
            }

            m_Seats = m_BoardSource.GetSeats;
            m_SeatCount = m_Seats.Count;

            if (IsFull(out var seatIndex))
            {
                return false;
            }
            m_CurrentSeatIndex = seatIndex;

            m_Visible = m_Seats[seatIndex].VisiblePlayer;
            m_AllowEquippedSlotsMask = m_Seats[seatIndex].AllowEquippedSlotsMask;
            m_Teleport = m_Seats[seatIndex].TeleportToSeat || m_FullBodyAnimator == null || !m_FullBodyAnimator.gameObject.activeInHierarchy;
            m_SeatLocation = m_Seats[seatIndex].Transform;
            m_CanAim = m_Seats[seatIndex].CanAim;

            // The character doesn't need to move to the destination.
            if (m_Teleport)
            {
                return true;
            }

            // An enter/exit location is required if the character will move to the destination.
            m_EnterExitTarget = GetValidEnterExitLocation();
            return m_EnterExitTarget != null;
        }

        /// <summary>
        /// Is there an open seat?
        /// </summary>
        /// <param name="seatIndex">The seat index.</param>
        /// <returns>True if the vehicle is full.</returns>
        private bool IsFull(out int seatIndex)
        {
            seatIndex = -1;
            if (m_Seats == null)
            {
                return true;
            }

            // A vehicle team of 0 accepts any team. Any other team admits only characters with the
            // same TeamID.
            if (m_BoardSource.TeamID != 0)
            {
                if (m_BoardSource.TeamID != TeamID)
                {
                    return true;
                }
            }

            // ClosestSeatEntry picks the free seat nearest the character rather than the one the
            // vehicle returns first.
            if (m_BoardSource.ClosestSeatEntry == false)
            {
                // Determine if there is an open slot.
                if (m_BoardSource.GetEmptySeat(out seatIndex))
                {
                    return false;
                }
            }
            else
            {
                if (m_BoardSource.GetEmptySeat(m_Transform.position, out seatIndex))
                {
                    return false;
                }
            }

            // All slots are full.
            return true;
        }

        /// <summary>
        /// Gets the closest valid enter/exit location.
        /// </summary>
        /// <returns>The enter/exit location.</returns>
        protected virtual EnterExitLocation GetValidEnterExitLocation()
        {
            var enterExitLocations = m_BoardSource.GameObject.GetComponentsInChildren<EnterExitLocation>();
            // The search starts at infinity so the first free location always wins. On equal
            // distances the earlier location is kept.
            var closestDistance = float.PositiveInfinity;
            var characterPosition = m_Transform.position;
            EnterExitLocation closestLocation = null;
            for (int i = 0; i < enterExitLocations.Length; ++i)
            {
                // Don't use enter/exit locations with an overlapping collider.
                var collider = enterExitLocations[i].Collider;
                // A location blocked by solid geometry is skipped, so the character never enters
                // or exits into a wall.
                if (collider != null && ColliderOverlap(collider))
                {
                    continue;
                }

                var distance = Vector3.Distance(characterPosition, enterExitLocations[i].TargetPosition);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestLocation = enterExitLocations[i];
                }
            }

            if (closestLocation != null)
            {
                // A location with negative local x counts as the vehicle's left side, which picks
                // the left entry and exit animations.
                m_IsOnLeft = closestLocation.Transform.localPosition.x < 0;
                return closestLocation;
            }
            return null;
        }

        /// <summary>
        /// Determines if the collider overlaps any non-trigger collider on the solid object layers.
        /// </summary>
        /// <param name="collider">The collider.</param>
        /// <returns>True if the collider overlaps a non-trigger collider.</returns>
        private bool ColliderOverlap(Collider collider)
        {
            if (collider == null)
            {
                return true;
            }

            var overlapCount = 0;
            var transform = collider.transform;
            if (collider is CapsuleCollider)
            {
                var capsuleCollider = collider as CapsuleCollider;
                overlapCount = Physics.OverlapCapsuleNonAlloc(transform.TransformPoint(capsuleCollider.center) - transform.up * (capsuleCollider.height / 2 - capsuleCollider.radius),
                                                      transform.TransformPoint(capsuleCollider.center) + transform.up * (capsuleCollider.height / 2 - capsuleCollider.radius),
                                                      capsuleCollider.radius, m_OverlapColliders, m_CharacterLocomotion.SolidObjectLayers, QueryTriggerInteraction.Ignore);
            }
            else if (collider is BoxCollider)
            {
                var boxCollider = collider as BoxCollider;
                overlapCount = Physics.OverlapBoxNonAlloc(transform.TransformPoint(boxCollider.center),
                                                 Vector3.Scale(boxCollider.size, transform.lossyScale) / 2,
                                                 m_OverlapColliders, transform.rotation, m_CharacterLocomotion.SolidObjectLayers, QueryTriggerInteraction.Ignore);
            }
            else // Sphere Collider.
            {
                var sphereCollider = collider as SphereCollider;
                overlapCount = Physics.OverlapSphereNonAlloc(transform.TransformPoint(sphereCollider.center),
                                                    sphereCollider.radius, m_OverlapColliders, m_CharacterLocomotion.SolidObjectLayers, QueryTriggerInteraction.Ignore);
            }

            return overlapCount > 0;
        }

        /// <summary>
        /// Starts the ability.
        /// </summary>
        /// <returns><c>true</c> if started, <c>false</c> otherwise.</returns>
        public bool TryStartAbility()
        {
            if (!CanStartAbility())
            {
                return false;
            }
            
            //we notify the server we are trying to board
            EntryRequestServerRpc(m_BoardSource.NetworkObjectId);
            return true;
        }

        /// <summary>
        /// The EntryRequestServerRpc.
        /// </summary>
        /// <param name="boardSourceNetworkObjectID">The source ID<see cref="ulong"/>.</param>
        [ServerRpc]
        private void EntryRequestServerRpc(ulong boardSourceNetworkObjectID)
        {
            //get the vehicle object
            if (TryUpdateBoardSourceOnNetwork(boardSourceNetworkObjectID) == false)
            {
                return;
            }

            //seat, IK appearance, exit, etc.
            if (CanStartAbility())
            {
                m_BoardSource.EnablePlayerCollision(m_GameObject, false, false);
                EntryRequestResponseClientRpc(true, boardSourceNetworkObjectID, m_CurrentSeatIndex);
                // A host starts the ability in the response, which it receives as a client too.
                if (!IsClient) AbilityStarted();
            }
            else
            {
                // Denial replies are off by default, so a refused client gets no answer.
                if(m_SendEntryDenialResponse)
                {
                    EntryRequestResponseClientRpc(false, boardSourceNetworkObjectID, m_CurrentSeatIndex);
                }
            }
        }

        /// <summary>
        /// The EntryRequestResponseClientRpc.
        /// </summary>
        /// <param name="success">The success<see cref="bool"/>.</param>
        /// <param name="boardSourceNetworkObjectID">The source ID<see cref="ulong"/>.</param>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        [ClientRpc]
        private void EntryRequestResponseClientRpc(bool success, ulong boardSourceNetworkObjectID, int seatIndex)
        {
            //if failed, print why
            if (success == false)
            {
                OnScreenDebug.Log($"[{m_BoardSource.HintDisplayName}] RequestEntryResponseClientRpc: Entry <color=red>denied</color> for seat {seatIndex}", true, -1f);
                return;
            }

            //update board source
            if (TryUpdateBoardSourceOnNetwork(boardSourceNetworkObjectID) == false)
            {
                return;
            }

            //seat, IK appearance, exit, etc.
            m_BoardSource.EnablePlayerCollision(m_GameObject, false, false);
            m_CurrentSeatIndex = seatIndex;
            OnScreenDebug.Log($"[{m_BoardSource.HintDisplayName}] RequestEntryResponseClientRpc: Entry <color=green>granted</color> for seat {seatIndex}", true, -1f);
            AbilityStarted();


            if (IsOwner)
            {
                //cam handled in SetSeatActive, executed within AbilityStarted -> ChangeSeat, conditions won't be set yet, and will need overriding here...
                m_BoardSource.EnableDisableVehicleCam(m_CurrentSeatIndex, enable: true, useRCCCAMController: m_Seats[m_CurrentSeatIndex].UseRCCCarCameraController, m_IsEntering, m_IsExiting, m_CameraController);
            }
        }

        /// <summary>
        /// The TryUpdateBoardSourceOnNetwork.
        /// </summary>
        /// <param name="boardSourceNetworkObjectID">The source ID<see cref="ulong"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool TryUpdateBoardSourceOnNetwork(ulong boardSourceNetworkObjectID)
        {
            var boardSource = GetNetworkObject(boardSourceNetworkObjectID);
            if (boardSource)
            {
                m_BoardSource = boardSource.GetComponent<IBoardSource>();
                m_Seats = m_BoardSource.GetSeats;

                return true;
            }
            else
            {
                OnScreenDebug.LogError("No network object found");
                return false;
            }

        }

        private bool m_IsExiting;

        /// <summary>
        /// The ActivatePlayerControl.
        /// </summary>
        /// <param name="active">The active<see cref="bool"/>.</param>
        private void ActivatePlayerControl(bool active)
        {
            m_CharacterController.enabled = active;
            m_CharacterController.detectCollisions = active;
        }

        /// <summary>
        /// The AbilityStarted.
        /// </summary>
        private void AbilityStarted()
        {
            Started();

            //m_Inventory.EquippedWeaponIndex at time of ability start
            m_ItemSetIndexOnEntry = m_CurrentItemSetIndex = m_Inventory.EquippedWeaponIndex;

            // Unregister the character from the player input, and toggle UI/cameras.
            m_EnableDisableComponentsEvent?.Invoke(false);

            // Remember the original invincibility so it can be restored when the character leaves the seat.
            if (m_CharacterHealth != null)
            {
                m_OriginalInvincible = m_CharacterHealth.Invincible;
            }

            // The character can no longer control the camera until they are off the board.
            ActivatePlayerControl(false);

            // The board parameters.
            if (m_FullBodyAnimator != null)
            {
                m_OriginalApplyRootMotion = m_FullBodyAnimator.applyRootMotion;
                m_OriginalAnimFloats[0] = m_FullBodyAnimator.GetFloat("Forward");
                m_OriginalAnimFloats[1] = m_FullBodyAnimator.GetFloat("Strafe");
                m_FullBodyAnimator.SetFloat("Forward", 0);
                m_FullBodyAnimator.SetFloat("Strafe", 0);
                m_FullBodyAnimator.applyRootMotion = !m_Teleport;
            }

            // Entered via an entrance on the left or right side?
            m_BoardState = m_Teleport ? BoardState.OnBoard : m_IsOnLeft ? BoardState.EnterFromLeft : BoardState.EnterFromRight;

            // Instantly move to the seat if the character doesn't need to move on an interpolated path.
            if (m_Teleport && m_SeatLocation != null)
            {
                var position = m_SeatLocation.position + m_SeatLocation.up * m_OffsetY;
                m_CharacterLocomotion.SetPositionAndRotation(position, m_SeatLocation.rotation, false);
            }

            // Entering the vehicle could take awhile if the character plays animations when getting on board
            UpdateAbilityAnimatorParameters();

            //remove the AI to access controls
            if (m_BoardSource.GameObject.GetComponent<RCCP_AI>())
            {
                // Destroying the AI component hands the vehicle's controls over to the player.
                Destroy(m_BoardSource.GameObject.GetComponent<RCCP_AI>());
            }

            // Remember the original parent so it can be restored on exit.
            m_OriginalParent = m_Transform.parent;

            EnterVehicle();

            // Board without animation if feature is disabled
            if (m_Teleport)
            {
                // Teleport entry has no animation event, so entry is completed at once.
                OnEnteredVehicle();
            }

            // Stop the board ability if the boated object stops being controlled, get notified of death event to stop board
            if (m_CharacterHealth != null)
            {
                m_CharacterHealth.OnDeath += OnDeath;
            }

            // The ability has started.
            m_IsLocalPlayerBoarded = true;
        }

        /// <summary>
        /// The OnDeath event handler, should stop the ability.
        /// </summary>
        private void OnDeath()
        {
            AbilityStopped(true);
        }

        /// <summary>
        /// Sets the Inverse Kinematics of this character.
        /// </summary>
        /// <param name="seatActive">The seatActive<see cref="bool"/>.</param>
        /// <param name="seat">The seat<see cref="Seat"/>.</param>
        public void SetupIK(bool seatActive, Seat seat)
        {
            if (m_CharacterIKs == null || m_CharacterIKs.Length == 0)
            {
                return;
            }

            var ikTargets = seat.GetAbilityIKTargets;

            if (ikTargets == null || ikTargets.Length == 0)
            {
                return;
            }

            //update each target's IK
            for (int i = 0; i < ikTargets.Length; i++)
            {
                if (ikTargets[i] == null)
                {
                    continue;
                }

                var ikTarget = ikTargets[i];
                if (ikTarget == null || ikTarget.Goal == IKGoal.Last)
                {
                    continue;
                }

                //check the item states.
                var slotsMask = seat.AllowEquippedSlotsMask;

                if (slotsMask == 0 || //character holds nothing, all limbs follow the seat
                    (slotsMask == 2 && ikTarget.Goal != IKGoal.LeftHand && ikTarget.Goal != IKGoal.LeftElbow) || //the left hand and elbow stay free
                    (slotsMask == 1 && ikTarget.Goal != IKGoal.RightHand && ikTarget.Goal != IKGoal.RightElbow) || //the right hand and elbow stay free
                    (slotsMask == -1 && ikTarget.Goal != IKGoal.RightHand && ikTarget.Goal != IKGoal.RightElbow && //all hands and elbows stay free
                                  ikTarget.Goal != IKGoal.LeftHand && ikTarget.Goal != IKGoal.LeftElbow)
                    )
                {
                    SetIKTarget(ikTarget, seatActive ? ikTarget.Transform : null);
                }
            }
        }


        /// <summary>
        /// Updates the IKs target.
        /// </summary>
        /// <param name="ikTarget">The IKTarget.</param>
        /// <param name="targetTransform">The target transform.</param>
        private void SetIKTarget(IKTarget ikTarget, Transform targetTransform)
        {
            for (int i = 0; i < m_CharacterIKs.Length; i++)
            {
                m_CharacterIKs[i].SetAbilityIKTarget(ikTarget.Goal, targetTransform); //the index of the slot
            }
        }

        /// <summary>
        /// The EnterVehicle.
        /// </summary>
        //enter the vehicle without other actions on teleport, these are run after an animator event instead, since it takes some seconds.
        private void EnterVehicle()
        {
            // Override camera settings 
            if (m_Camera && m_BoardSource.FarClipPlane != -1)
            {
                // A far clip plane of -1 on the vehicle leaves the camera's setting untouched. The
                // original value is restored on exit.
                m_OriginalFarClipPlane = m_Camera.farClipPlane;
                m_Camera.farClipPlane = m_BoardSource.FarClipPlane;
            }

            // Start Board Event
            m_OnStartBoardEvent?.Invoke();
            BoardEvent?.Invoke(m_GameObject, true);

            // Vehicle actions.
            m_BoardSource.EnterOrExitVehicle(true, this);

            //command seat change
            m_IsExiting = false;
            // m_IsEntering must be true during this first ChangeSeat. SetSeatActive parents the
            // character to the vehicle and records the occupant only while entering, because
            // m_IsLocalPlayerBoarded is still false at this point.
            m_IsEntering = true;
            ChangeSeat(m_CurrentSeatIndex, false);
            // After the seat is set, m_IsEntering is cleared. Later seat changes are then treated
            // as moves within the vehicle, which snap to the seat and set up IK straight away.
            m_IsEntering = false;

            // Don't allow other interactions for this amount of time
            m_NextInteractTime = Time.time + m_InteractDisableDuration;

            // The ability has started.
            m_IsLocalPlayerBoarded = true;

            if (NetworkObject != null)
            {
                m_BoardSource.TryAddPlayerToList(NetworkObject.OwnerClientId);
                NetworkTransform clientNetworkTransform;
                if(NetworkObject.TryGetComponent(out clientNetworkTransform))
                {
                    // The NetworkTransform is disabled while seated so it does not fight the
                    // parenting to the vehicle.
                    clientNetworkTransform.enabled = false;
                }
            }

            // Boarding claims the vehicle for this character's team.
            m_BoardSource.SetTeamOwner(TeamID);
        }
        #endregion // Ability Overrides

        #region Vehicle Seating

        /// <summary>
        /// The OpenCloseDoor.
        /// </summary>
        private void OpenCloseDoor()
        {
            m_BoardSource.OpenCloseDoor(this, m_CurrentSeatIndex);
        }

        /// <summary>
        /// The TryChangeSeat.
        /// </summary>
        /// <param name="seatIndex">The seatIndex is the direction up or down from the current index. 1 is the next seat. - 1 is the previous seat.<see cref="int"/>.</param>
        public void TryChangeSeat(int seatIndex)
        {
            // Respect setting to use the server for seat change, defaults to true.
            if (m_UseServerRequestForSeatChanges)
            {
                if (IsOwner)
                {
                    TryChangeSeatServerRpc(seatIndex);
                }
            }
            else // Change has been determined and will be sent out via rpcs with new seat reference and active/inactive state.
            {
                // If no seat holds ulong.MaxValue, every seat is taken. The request is then
                // dropped with no change, and the interact delay is not reset.
                bool allSeatsTaken = true;
                for (int i = 0; i < m_SeatCount; i++)
                {
                    if (m_Seats[i].ClientID == ulong.MaxValue)
                    {
                        allSeatsTaken = false;
                        break;
                    }
                }

                if (allSeatsTaken)
                {
                    return;
                }

                int newSeatIndex = seatIndex;
                // The requested index wraps at both ends. With 4 seats, 4 becomes 0 and -1 becomes
                // 3, so the next and previous seat inputs cycle round the vehicle.
                if (newSeatIndex >= m_SeatCount)
                {
                    newSeatIndex = 0;
                }
                else if (newSeatIndex < 0)
                {
                    newSeatIndex = m_SeatCount - 1;
                }

                // The walk direction comes from comparing the requested index with the current
                // one. A function key that picks a lower seat walks backward, and a higher one
                // walks forward.
                bool changeDirectionForward = seatIndex > m_CurrentSeatIndex;

                int counter = 0;
                // An occupied seat holds a ClientID other than ulong.MaxValue. The counter stops
                // the walk after at most m_SeatCount + 1 steps. For example, with 4 seats, current
                // seat 1 and a request for 2, it tries 2, 3, 0 and 1 in turn until it finds a free
                // seat.
                while (m_Seats[newSeatIndex].ClientID != ulong.MaxValue && counter <= m_SeatCount)
                {
                    counter++;
                    if (changeDirectionForward)
                    {
                        newSeatIndex++;
                    }
                    else
                    {
                        newSeatIndex--;
                    }
                    if (newSeatIndex >= m_SeatCount)
                    {
                        newSeatIndex = 0;
                    }
                    else if (newSeatIndex < 0)
                    {
                        newSeatIndex = m_SeatCount - 1;
                    }
                }

                ChangeSeat(newSeatIndex, true);
                m_NextInteractTime = Time.time + m_InteractDisableDuration;
            }
        }

        /// <summary>
        /// The TryChangeSeatServerRpc.
        /// </summary>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        [ServerRpc]
        private void TryChangeSeatServerRpc(int seatIndex)
        {
            // The server repeats the free-seat search against its own seat list, so the index the
            // client asked for is only a starting point.
            bool allSeatsTaken = true;
            for (int i = 0; i < m_SeatCount; i++)
            {
                if (m_Seats[i].ClientID == ulong.MaxValue)
                {
                    allSeatsTaken = false;
                    break;
                }
            }

            if (allSeatsTaken)
            {
                return;
            }

            int newSeatIndex = seatIndex;
            if (newSeatIndex >= m_SeatCount)
            {
                newSeatIndex = 0;
            }
            else if (newSeatIndex < 0)
            {
                newSeatIndex = m_SeatCount - 1;
            }

            // This uses the server's m_CurrentSeatIndex, so the walk direction depends on the
            // server's view of the current seat.
            bool changeDirectionForward = seatIndex > m_CurrentSeatIndex;

            int counter = 0;
            while (m_Seats[newSeatIndex].ClientID != ulong.MaxValue && counter <= m_SeatCount)
            {
                counter++;
                if (changeDirectionForward)
                {
                    newSeatIndex++;
                }
                else
                {
                    newSeatIndex--;
                }
                if (newSeatIndex >= m_SeatCount)
                {
                    newSeatIndex = 0;
                }
                else if (newSeatIndex < 0)
                {
                    newSeatIndex = m_SeatCount - 1;
                }
            }

            // A server that is not also a client changes the seat itself; the broadcast of the
            // chosen index runs the same ChangeSeat on every client, the host included.
            if (!IsClient) ChangeSeat(newSeatIndex, false);
            TryChangeSeatResponseClientRpc(newSeatIndex);
            
            m_NextInteractTime = Time.time + m_InteractDisableDuration;
        }

        /// <summary>
        /// The TryChangeSeatResponseClientRpc.
        /// </summary>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        [ClientRpc]
        private void TryChangeSeatResponseClientRpc(int seatIndex)
        {
            // if the board source is null, request it from the server again
            if (m_BoardSource == null)
            {
                // A client with no board source cannot index the seats. It asks the server to
                // resend the vehicle id with the seat index, and the seat change happens in
                // BoardSourceUpdateResponseClientRpc.
                BoardSourceUpdateServerRpc(seatIndex);
                return;
            }

            ChangeSeat(seatIndex, false);
            m_NextInteractTime = Time.time + m_InteractDisableDuration;
        }

        /// <summary>
        /// The BoardSourceUpdateServerRpc.
        /// </summary>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        [ServerRpc(RequireOwnership = false)]
        private void BoardSourceUpdateServerRpc(int seatIndex)
        {
            if (m_BoardSource == null)
            {
                OnScreenDebug.LogError("BoardSource is null");
                return;
            }

            BoardSourceUpdateResponseClientRpc(m_BoardSource.NetworkObjectId, seatIndex);
        }

        /// <summary>
        /// The BoardSourceUpdateResponseClientRpc.
        /// </summary>
        /// <param name="boardSourceNetworkObjectId">The source ID<see cref="ulong"/>.</param>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        [ClientRpc]
        private void BoardSourceUpdateResponseClientRpc(ulong boardSourceNetworkObjectId, int seatIndex)
        {
            //get the vehicle object
            if (TryUpdateBoardSourceOnNetwork(boardSourceNetworkObjectId) == false)
            {
                OnScreenDebug.LogError("Failed to update board source on network");
                return;
            }

            // A client that missed the entry response starts the ability here, before it applies
            // the seat change.
            if (!m_IsActive.Value)
            {
                AbilityStarted();
            }

            ChangeSeat(seatIndex, false);
            m_NextInteractTime = Time.time + m_InteractDisableDuration;
        }

        /// <summary>
        /// The ChangeSeat.
        /// </summary>
        /// <param name="seatIndex">The seatIndex is the direction up or down from the current index. 1 is the next seat. - 1 is the previous seat.<see cref="int"/>.</param>
        private void ChangeSeat(int seatIndex, bool transmit)
        {
            ulong clientID;
            // The old seat is released only when the character is already on board. On the first
            // entry there is no previous seat to clear.
            if (m_IsLocalPlayerBoarded)
            {
                // Disable the original seat.
                SetSeatActive(m_CurrentSeatIndex, false, ulong.MaxValue, transmit);
            }

            // Enable the new seat.
            m_CurrentSeatIndex = seatIndex;
            // Without a NetworkObject, the value 1 is used as the occupant id.
            clientID = NetworkObject != null ? NetworkObject.OwnerClientId : 1;
            SetSeatActive(m_CurrentSeatIndex, true, clientID, transmit);
        }

        /// <summary>
        /// The SetSeatActive.
        /// </summary>
        /// <param name="seatIndex">The seat index<see cref="int"/>.</param>
        /// <param name="seatActive">The seatActive<see cref="bool"/>.</param>
        public void SetSeatActive(int seatIndex, bool seatActive, ulong clientID = ulong.MaxValue, bool transmit = true)
        {
            Debug.LogFormat("{0} seat: {1}", seatActive ? "Activating" : "Deactivating", seatIndex);
            OnScreenDebug.Log($"SetSeatActive: {seatIndex}, {seatActive}, {clientID}, {transmit}");

            var seat = m_Seats[seatIndex];

            //parent the player IN/OUT of the vehicle
            m_CharacterLocomotion.AdjustHeight(seatActive ? seat.CharacterColliderHeight : m_CharacterLocomotion.DefaultCharacterHeight, seatActive ? seat.CharacterColliderOffset : 0);
            // With parent sync on, parenting goes through Netcode. Otherwise the transform is
            // reparented locally on each peer.
            if (NetworkObject != null && NetworkObject.AutoObjectParentSync) //listen alternative for player synching
            {
                if (m_IsEntering)
                {
                    NetworkObject.TrySetParent(m_BoardSource.Transform); //parent in on network
                }
                else if (m_IsExiting)
                {
                    NetworkObject.TryRemoveParent(); //remove parent on network
                }
            }
            else 
            {
                if (m_IsEntering)
                {
                    m_Transform.SetParent(m_BoardSource.Transform); //parent in
                }
                else if(m_IsExiting)
                {
                    m_Transform.SetParent(null); //remove parent
                }
            }

            // Allow deactivation regardless if it's a local player or a remote player
            if (m_IsEntering || m_IsLocalPlayerBoarded)
            {
                // Record the occupant of the seat.
                seat.ClientID = clientID;
                seat.ClientNetworkObjectID = NetworkObject != null ? NetworkObject.NetworkObjectId : 1;

                if (seat.Type == Seat.SeatType.Driver) //driver enters, is maintained true while the vehicle is in "driver is in" state, otherwise led on to m_isEntering
                {
                    // Both operands are bool, so & gives the same result as && here. The driver
                    // flag is true only when this call activates the seat.
                    m_IsLocalPlayerDriver = (m_IsEntering || m_IsLocalPlayerBoarded) & seatActive;
                    
                    // Only the owning client asks for driver ownership, and only when it does not
                    // already own the vehicle's NetworkObject.
                    if (IsOwner && m_BoardSource.NetworkObject.IsOwner == false)
                    {
                        m_BoardSource.TrySetDriverOwner(clientID);
                    }

                    m_BoardSource.EnableDisableVehicle(m_IsLocalPlayerDriver);
                }

                seat.HandleComponents(seatActive); //handle dry runs of object states (custom components an also trigger animations / events)

                // Local player.
                m_Renderers = m_GameObject.GetComponentsInChildren<Renderer>(true);
                // A seat with a hidden player disables every renderer and makes the character
                // invincible for as long as it is seated.
                if (seatActive && !seat.VisiblePlayer) //if not visible
                {
                    for (int i = 0; i < m_Renderers.Length; i++)
                    {
                        m_Renderers[i].enabled = false;
                    }
                    // The character health component should be reset to the original value when the character exists the vehicle.
                    if (m_CharacterHealth != null)
                    {
                        m_CharacterHealth.Invincible = true;
                    }
                }
                else
                {
                    if (m_CharacterHealth != null)
                    {
                        if (seat.InvinciblePlayer == true)
                        {
                            if (seatActive)
                            {
                                m_CharacterHealth.Invincible = true;
                            }
                            else
                            {
                                // The invincibility saved in AbilityStarted is restored only for
                                // seats marked InvinciblePlayer.
                                m_CharacterHealth.Invincible = m_OriginalInvincible;
                            }
                        }
                    }

                    for (int i = 0; i < m_Renderers.Length; i++)
                    {
                        m_Renderers[i].enabled = true;
                    }
                }
                // Releasing a seat clears the seat location, which stops UpdatePosition from
                // following the seat.
                m_SeatLocation = seatActive ? seat.Transform : null;

                // Seat changes.
                if (seatActive)
                {
                    var seatFOV = seat.FieldOfView;

                    if (seatFOV != -1 && m_Camera != null)
                    {
                        // The camera's field of view is saved before the seat value replaces it.
                        // Leaving the seat restores this saved value.
                        m_OriginalFieldOfView = m_Camera.fieldOfView;
                        m_Camera.fieldOfView = seatFOV;
                    }

                    m_Visible = seat.VisiblePlayer;
                    m_Teleport = seat.TeleportToSeat || m_FullBodyAnimator == null || !m_FullBodyAnimator.gameObject.activeInHierarchy;
                    m_AllowEquippedSlotsMask = seat.AllowEquippedSlotsMask;
                    m_CanAim = seat.CanAim;

                    Debug.Log("TODO: first person renderers");
                    for (int i = 0; i < m_FirstPersonRenderers.Length; ++i)
                    {
                        m_FirstPersonRenderers[i].enabled = false;
                    }

                    m_CharacterLocomotion.AllowMovementInput = false;
                    m_CharacterLocomotion.AllowRotationInput = seat.AllowLookInput;

                    // Teleport seats, and seat changes made once on board, snap straight to the
                    // seat. An animated entry is left for UpdatePosition to move over several
                    // frames.
                    if (m_Teleport || !m_IsEntering)
                    {
                        var position = m_SeatLocation.position + m_SeatLocation.up * m_OffsetY;
                        m_CharacterLocomotion.SetPositionAndRotation(position, m_SeatLocation.rotation, false);
                    }

                    // When the character is locked the equiped weapon will be drawn/unequipped when the character enters/exits the seat.
                    if (seat.AllowEquippedSlotsMask != 0)
                    {
                        if (m_Inventory.Locked)
                        {
                            m_Inventory.Reequip(true);
                        }
                        if (m_GameObject.TryGetComponent<CharacterWeaponShooter>(out var shooter))
                        {
                            shooter.enabled = true;
                        }
                    }
                    else
                    {
                        if (!m_Inventory.Locked)
                        {
                            m_Inventory.Unequip(false);
                        }
                        m_CharacterLocomotion.AllowWeaponInput = false;
                        if (m_GameObject.TryGetComponent<CharacterWeaponShooter>(out var shooter))
                        {
                            shooter.enabled = false;
                        }
                    }

                    // Hide the HUD.
                    if (seat.HideCharacterHUD)
                    {
                        FenmeVio.UltraSeatingController.HudHiderFiltered.HideHUD();
                    }
                }
                else
                {
                    if (seat.FieldOfView != -1 && m_Camera != null)
                    {
                        m_Camera.fieldOfView = m_OriginalFieldOfView;
                    }

                    // Character no longer needs to move.
                    m_CharacterLocomotion.AllowMovementInput = true;
                    m_CharacterLocomotion.AllowRotationInput = true;

                    Debug.Log("TODO: first person renderers");
                    for (int i = 0; i < m_FirstPersonRenderers.Length; ++i)
                    {
                        m_FirstPersonRenderers[i].enabled = true;
                    }

                    // Show the HUD.
                    if (seat.HideCharacterHUD)
                    {
                        FenmeVio.UltraSeatingController.HudHiderFiltered.ShowHUD();
                    }

                    // Only seats with a zero mask took weapons away on entry, so only they give
                    // weapon input back on release.
                    if (seat.AllowEquippedSlotsMask == 0)
                    {
                        if (m_Inventory.Locked)
                        {
                            m_Inventory.Reequip(false);
                        }
                        m_CharacterLocomotion.AllowWeaponInput = true;
                        if (m_GameObject.TryGetComponent<CharacterWeaponShooter>(out var shooter))
                        {
                            shooter.enabled = true;
                        }
                    }
                }

                //setup the IK appearance of the character for when it is in the vehicle
                if (!m_IsEntering)
                {
                    SetupIK(seatActive, seat);
                }

                if (IsOwner) //we control the weapon
                {
                    // Control the vehicle weapons.
                    if (seat.ControllableVehicleWeapons.Count > 0)
                    {
                        // The mask is forced to -1 while the seat weapons register and is set back
                        // to 0 afterwards. After any seat that has vehicle weapons, the field
                        // reads 0.
                        m_AllowEquippedSlotsMask = -1;
                        for (int i = 0; i < seat.ControllableVehicleWeapons.Count; i++)
                        {
                            if (seatActive)
                            {
                                // Only local players receive input from the input manager and require rayacsting.
                                if (m_IsEntering || m_IsLocalPlayerBoarded)
                                {
                                    // Register or unregister the weapons when the seat is active.
                                    seat.ControllableVehicleWeapons[i].Register(m_GameObject, seat.OverrideCamera ? seat.OverrideCamera : m_CameraController);
                                    SignalDispatcher.DispatchSignal<VehicleWeapon>("RegisteredVehicleWeapon", seat.ControllableVehicleWeapons[i].Weapon);
                                    if(RegisterWeaponEvent != null)
                                    {
                                        RegisterWeaponEvent.Invoke(seat.ControllableVehicleWeapons[i].Weapon);
                                    }
                                }
                            }
                            else
                            {
                                seat.ControllableVehicleWeapons[i].Unregister();
                                SignalDispatcher.DispatchSignal<VehicleWeapon>("UnregisteredVehicleWeapon", seat.ControllableVehicleWeapons[i].Weapon);
                                if (UnregisterWeaponEvent != null)
                                {
                                    UnregisterWeaponEvent.Invoke(seat.ControllableVehicleWeapons[i].Weapon);
                                }
                            }
                        }
                        m_AllowEquippedSlotsMask = 0;
                    }
                }

                if(IsOwner) //we control the seat cam
                {
                    // The RCC camera controller is requested only while the seat is active, so
                    // leaving a seat always hands back the character camera.
                    m_BoardSource.EnableDisableVehicleCam(m_CurrentSeatIndex, enable: seatActive, useRCCCAMController: seat.UseRCCCarCameraController && seatActive, m_IsEntering, m_IsExiting, m_CameraController);
                }
            }

            // The vehicle needs to know about any seating change regardless if it's the local player or not.
            SeatChangeData seatData = new SeatChangeData()
            {
                BoardSource = m_BoardSource,
                Character = m_GameObject,
                ClientId = clientID,
                IsEntering = m_IsEntering,
                IsExiting = m_IsExiting,
                SeatIndex = seatIndex,
                SeatActive = seatActive,
                ClientNetworkObjectID = seat.ClientNetworkObjectID,
                Transmit = transmit
            };
            m_BoardSource.SetSeatActive(seatData);
            if(SetSeatEvent != null)
            {
                SetSeatEvent.Invoke(seatData);
            }

            //driver changes (in case of keyboard&mouse hosting, we need to clear the owner)
            if(m_ReleaseBoardSourceOwnershipOnDriverExit && seat.Type == Seat.SeatType.Driver)
            {
                m_IsLocalPlayerDriver = seatActive;
                m_BoardSource.TrySetDriverOwner(clientID);
            }


            // Animations don't play when the character is entering or exiting (this is handled by OnEnteredVehicle or OnExitedVehicle).
            if (!m_IsEntering && !m_IsExiting && seatActive)
            {
                UpdateAbilityAnimatorParameters();
            }
        }

        /// <summary>
        /// Sets the appropriate animator parameters once the character is on board the vehicle.
        /// </summary>
        private void OnEnteredVehicle()
        {
            // Root motion could have changed when entering the seat.
            if (m_FullBodyAnimator != null)
            {
                m_FullBodyAnimator.applyRootMotion = false;
            }



            m_OnCompleteBoardEvent?.Invoke();
            m_BoardState = BoardState.OnBoard;

            // Board parameters.
            UpdateAbilityAnimatorParameters();

            // Hidden seats disable the renderers after entry. Visible seats get their IK targets
            // applied instead.
            if (!m_Visible)
            {
                m_Renderers = m_GameObject.GetComponentsInChildren<Renderer>();

                for (int i = 0; i < m_Renderers.Length; i++)
                {
                    m_Renderers[i].enabled = false;
                }
            }
            else
            {
                SetupIK(true, m_Seats[m_CurrentSeatIndex]);
            }
        }

        /// <summary>
        /// The UpdateAbilityAnimatorParameters.
        /// </summary>
        private void UpdateAbilityAnimatorParameters()
        {
            if (m_FullBodyAnimator == null)
            {
                return;
            }

            if (IsOwner)
            {
                // Only the owner sends the seat's animator id and the board state.
                UpdateAbilityAnimatorParameters(m_BoardSource.GetSeats[m_CurrentSeatIndex].AnimatorID, (int)m_BoardState);
            }
        }
        #endregion

        #region Movement
        /// <summary>
        /// The Update.
        /// </summary>
        private void Update()
        {
            if (m_IsLocalPlayerBoarded)
            {
                // Update the position before checking to see if the ability is complete.
                UpdatePosition();
                UpdateRotation();
            }
            else
            {
                // If the player can interact with the vehicle, then start the ability.
                if (CanInteract())
                {
                    TryStartAbility();
                }
            }

            // The ability stops only after the exit is complete and the character is upright.
            // Until then it is retried every frame.
            if (m_BoardState == BoardState.ExitComplete && m_IsLocalPlayerBoarded)
            {
                if (!CanStopAbility(false))
                {
                    return;
                }
                AbilityStopped(false);
            }

            // The below functions should only process if it's the local player.
            if (m_IsAICharacter)
            {
                return;
            }

            if (NetworkObject != null && !NetworkObject.IsOwner)
            {
                return;
            }

            // Seat changes, zoom, fire and exit input are ignored until the character is fully
            // seated.
            if (m_BoardState != BoardState.OnBoard)
            {
                return;
            }

            // Request a new seat before determining if the fire should be activated.
            InputChangeSeat();

            // Zooming and shooting is handled in an update method instead of FixedUpdate so Down button events are caught.
            InputZoom();

            InputAttack();
        }

        private bool CanInteract()
        {
            // Only the owner looks for a board source.
            if (NetworkObject != null && !NetworkObject.IsOwner)
            {
                return false;
            }

            if (m_PlayerInput.Interact == false)
            {
                return false;
            }

            // The board source is cleared on each interact press, so a vehicle from an earlier
            // press is never reused.
            m_BoardSource = null;

            RaycastHit hit;
            switch (m_CastType)
            {
                case CastType.Raycast:
                    if (Physics.Raycast(new Ray(m_Transform.position + m_Transform.TransformDirection(m_CastOffset), m_CharacterLocomotion.Forward * m_CastDistance), out hit, m_CastDistance, m_CastLayers, m_QueryTriggerInteraction))
                    {
                        // The hit collider's root is searched downward, so a hit on any child part
                        // of the vehicle finds its BoardSource.
                        m_BoardSource = hit.transform.root.GetComponentInChildren<BoardSource>();
                    }
                    break;
                case CastType.CharacterCast:
                    // The capsule ends sit half the controller height above and below its centre.
                    // CapsuleCast accepts them in either order.
                    var upperPosition = m_Transform.position + m_CharacterController.center + m_Transform.up * m_CharacterController.height / 2;
                    var lowerPosition = m_Transform.position + m_CharacterController.center - m_Transform.up * m_CharacterController.height / 2;
                    if (Physics.CapsuleCast(upperPosition, lowerPosition, m_CharacterController.radius, m_CharacterLocomotion.Forward, out hit, m_CastDistance, m_CastLayers, m_QueryTriggerInteraction))
                    {
                        m_BoardSource = hit.transform.root.GetComponentInChildren<BoardSource>();
                    }
                    break;
                case CastType.CapsuleCast:
                    // Unlike CharacterCast, this capsule uses the configured offset, radius and
                    // height rather than the controller's shape.
                    var castUpperPosition = m_Transform.position + m_Transform.TransformDirection(m_CastOffset) + m_Transform.up * m_CastHieght / 2;
                    var castLowerPosition = m_Transform.position + m_Transform.TransformDirection(m_CastOffset) - m_Transform.up * m_CastHieght / 2;
                    if (Physics.CapsuleCast(castUpperPosition, castLowerPosition, m_CastRadius, m_CharacterLocomotion.Forward, out hit, m_CastDistance, m_CastLayers, m_QueryTriggerInteraction))
                    {
                        m_BoardSource = hit.transform.root.GetComponentInChildren<BoardSource>();
                    }
                    break;
                case CastType.SphereCast:
                    if (Physics.SphereCast(m_Transform.position + m_Transform.TransformDirection(m_CastOffset), m_CastRadius, m_CharacterLocomotion.Forward, out hit, m_CastDistance, m_CastLayers, m_QueryTriggerInteraction))
                    {
                        m_BoardSource = hit.transform.root.GetComponentInChildren<BoardSource>();
                    }
                    break;
            }
            return m_BoardSource != null;
        }

        /// <summary>
        /// The InputZoom.
        /// </summary>
        private void InputZoom()
        {
            if (!m_CanAim)
            {
                return;
            }

            var seatFOVMultiplier = m_Seats[m_CurrentSeatIndex].FieldOfViewMultiplierZooming;
            // A zoom value of 0 turns zooming off for the seat. Any other value multiplies the
            // field of view while zoomed, and divides it back when the zoom ends.
            if (seatFOVMultiplier == 0)
            {
                return;
            }

            // Hold the zoom button to stay zoomed in.
            if (m_Seats[m_CurrentSeatIndex].HoldToZoom)
            {
                var zoomDown = m_PlayerInput.FindAction(m_Seats[m_CurrentSeatIndex].ZoomInput).IsPressed();
                if (zoomDown && !m_IsZooming)
                {
                    m_Camera.fieldOfView *= seatFOVMultiplier;

                    m_IsZooming = true;
                }
                else if (m_IsZooming && !zoomDown)
                {
                    m_Camera.fieldOfView /= seatFOVMultiplier;
                    m_IsZooming = false;
                }
            }
            else // Press the zoom button to zoom in/out.
            {
                // In toggle mode, each press that performs the action flips between zoomed and the
                // field of view from before the zoom.
                var zoomDown = m_PlayerInput.FindAction(m_Seats[m_CurrentSeatIndex].ZoomInput).WasPerformedThisFrame();
                if (zoomDown && !m_IsZooming)
                {
                    m_Camera.fieldOfView *= seatFOVMultiplier;

                    m_IsZooming = true;
                }
                else if (m_IsZooming && zoomDown)
                {
                    m_Camera.fieldOfView /= seatFOVMultiplier;
                    m_IsZooming = false;
                }
            }
        }

        /// <summary>
        /// The InputChangeSeat.
        /// </summary>
        private void InputChangeSeat()
        {
            // m_NextInteractTime holds a future time. With a delay of 0.5, seat-change and exit
            // input are ignored for half a second after each interaction.
            if (m_NextInteractTime > Time.time)
            {
                return;
            }

            // Change to a specific seat with the function keys.
            if (Input.GetKeyDown(KeyCode.F1) && (m_SeatCount >= 1))
            {
                TryChangeSeat(0);
            }
            if (Input.GetKeyDown(KeyCode.F2) && (m_SeatCount >= 2))
            {
                TryChangeSeat(1);
            }
            if (Input.GetKeyDown(KeyCode.F3) && (m_SeatCount >= 3))
            {
                TryChangeSeat(2);
            }
            if (Input.GetKeyDown(KeyCode.F4) && (m_SeatCount >= 4))
            {
                TryChangeSeat(3);
            }
            if (Input.GetKeyDown(KeyCode.F5) && (m_SeatCount >= 5))
            {
                TryChangeSeat(4);
            }
            if (Input.GetKeyDown(KeyCode.F6) && (m_SeatCount >= 6))
            {
                TryChangeSeat(5);
            }
            if (Input.GetKeyDown(KeyCode.F7) && (m_SeatCount >= 7))
            {
                TryChangeSeat(6);
            }
            if (Input.GetKeyDown(KeyCode.F8) && (m_SeatCount >= 8))
            {
                TryChangeSeat(7);
            }
            if (Input.GetKeyDown(KeyCode.F9) && (m_SeatCount >= 9))
            {
                TryChangeSeat(8);
            }
            if (Input.GetKeyDown(KeyCode.F10) && (m_SeatCount >= 10))
            {
                TryChangeSeat(9);
            }
            if (Input.GetKeyDown(KeyCode.F11) && (m_SeatCount >= 11))
            {
                TryChangeSeat(10);
            }
            if (Input.GetKeyDown(KeyCode.F12) && (m_SeatCount >= 12))
            {
                TryChangeSeat(11);
            }

            // Switch to a neighboring seat.
            if (m_PlayerInput.NextSeat)
            {
                TryChangeSeat(m_CurrentSeatIndex + 1);
            }
            if (m_PlayerInput.PreviousSeat)
            {
                TryChangeSeat(m_CurrentSeatIndex - 1);
            }

            // Exit board.
            if (m_PlayerInput.Interact)
            {
                TryStopAbility();
            }
        }

        /// <summary>
        /// The InputAttack.
        /// </summary>
        private void InputAttack()
        {
            var seat = m_Seats[m_CurrentSeatIndex];

            // Fire each seat weapon while its fire input is held.
            if (seat.ControllableVehicleWeapons.Count > 0)
            {
                for (int i = 0; i < seat.ControllableVehicleWeapons.Count; ++i)
                {
                    seat.ControllableVehicleWeapons[i].Weapon.IsFiring = m_PlayerInput.FindAction(seat.ControllableVehicleWeapons[i].InputFireCommand).IsPressed();
                }
            }
        }

        /// <summary>
        /// The AIFireVehicleWeapon.
        /// </summary>
        /// <param name="isFiring">The isFiring<see cref="bool"/>.</param>
        /// <param name="weaponIndex">The weaponIndex<see cref="int"/>.</param>
        /// <param name="lookPos">The lookPos<see cref="Vector3"/>.</param>
        public void AIFireVehicleWeapon(bool isFiring, int weaponIndex, Vector3 lookPos)
        {
            // Control the vehicle weapons.
            var seat = m_Seats[m_CurrentSeatIndex];

            if (seat.ControllableVehicleWeapons.Count > 0)
            {
                for (int i = 0; i < seat.ControllableVehicleWeapons.Count; ++i)
                {
                    // Only the weapon at weaponIndex is changed. An index outside the list changes
                    // nothing.
                    if (i == weaponIndex)
                    {
                        seat.ControllableVehicleWeapons[i].Weapon.CustomLookPosition = lookPos;
                        seat.ControllableVehicleWeapons[i].Weapon.IsFiring = isFiring;
                    }
                }
            }
        }

        private void UpdateRotation()
        {
            // With no enter/exit target the base rotation is identity, so only the boarding turn
            // or the seat rotation shapes the result.
            Quaternion targetRotation = m_EnterExitTarget ? m_EnterExitTarget.transform.rotation : Quaternion.identity;
            Quaternion currentRotation = m_Transform.rotation;

            if(m_EnterExitTarget)
            {
                var targetEulerAngles = m_EnterExitTarget.transform.rotation.eulerAngles;
                targetRotation = Quaternion.Euler(0, targetEulerAngles.y, 0);
            }

            if(m_BoardSource != null)
            {
                if (m_BoardState != BoardState.OnBoard)
                {
                    Vector3 forwardVector = currentRotation * Vector3.forward;
                    Vector3 characterUp = m_SeatLocation && (m_BoardState == BoardState.EnterFromLeft || m_BoardState == BoardState.EnterFromRight) ? m_SeatLocation.up : m_CharacterLocomotion.Up;

                    Vector3 projectedForwardVector = (forwardVector - Vector3.Dot(forwardVector, characterUp) * characterUp);

                    if (projectedForwardVector.sqrMagnitude > 0.0001f)
                    {
                        // This is the Slerp fraction per frame. At speed 2 and 0.016 s per frame
                        // it is 0.032 per frame. After the exit completes it is 3.2, and because
                        // Slerp clamps it to 1 the character snaps upright.
                        float rotationMultiplier = m_RotationSpeed * Time.timeScale * Time.deltaTime * (m_BoardState == BoardState.ExitComplete ? 100 : 1);
                        Quaternion boarding = Quaternion.Slerp(currentRotation, Quaternion.LookRotation(projectedForwardVector, characterUp), rotationMultiplier);

                        // The blend computed above is applied as a relative turn on top of the
                        // exit target's yaw.
                        targetRotation = targetRotation * (Quaternion.Inverse(currentRotation) * boarding);
                    }
                }
                else if (m_SeatLocation != null)
                {
                    targetRotation = m_SeatLocation.rotation;
                }
            }

            m_Transform.rotation = targetRotation;
            // The characters' parent transform is rotated with the character so the two stay
            // aligned.
            m_CharacterLocomotion.CharactersParentTransform.rotation = targetRotation;
        }

        // Update the position.
        private void UpdatePosition()
        {
            // While exiting, the position follows the exit target rather than the seat, because
            // the seat location is cleared on release.
            if (m_EnterExitTarget && (m_BoardState == BoardState.ExitFromLeft || m_BoardState == BoardState.ExitFromRight))
            {
                var targetPosition = m_EnterExitTarget.TargetPosition;
                // The exit uses a clamped Lerp, so the character approaches the target without
                // passing it. Teleport exits jump straight there.
                m_Transform.position = m_Teleport ? targetPosition : Vector3.Lerp(m_Transform.position, targetPosition, Time.deltaTime * m_SeatExitSpeed);
                return;
            }

            if (m_SeatLocation == null)
            {
                return;
            }

            // The seat's up axis carries the height offset, so it follows the seat when the
            // vehicle tilts.
            var position = m_SeatLocation.position + m_SeatLocation.up * m_OffsetY;

            if (m_Teleport)
            {
                if (m_Transform.position != position)
                {
                    m_Transform.position = position;
                }
                return;
            }
            else
            {
                if (m_BoardState == BoardState.OnBoard)
                {
                    if (m_Transform.position != position)
                    {
                        m_Transform.position = position;
                    }
                }
                else if (m_BoardState == BoardState.EnterFromLeft || m_BoardState == BoardState.EnterFromRight)
                {
                    // LerpUnclamped moves by Time.deltaTime * m_SeatEntrySpeed of the remaining
                    // gap each frame. At 60 fps and speed 5 that is about 0.083 of the gap. Below
                    // 5 fps the fraction passes 1 and the character overshoots the seat.
                    m_Transform.position = Vector3.LerpUnclamped(m_Transform.position, position, Time.deltaTime * m_SeatEntrySpeed);
                }
            }
        }
        #endregion

        #region Exit Methods

        /// <summary>
        /// Attempts to stop the ability, not an override of 'TryStopAbility'.
        /// </summary>
        public void TryStopAbility()
        {
            if (NetworkObject != null && !NetworkObject.IsOwner)
            {
                return;
            }

            // Can't stop the boarding ability if the character has not gotten to their seat.
            if (m_BoardState != BoardState.OnBoard)
            {
                return;
            }

            // The exit faces the camera's forward direction flattened onto the horizontal plane.
            var desiredRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(m_CharacterLocomotion.CameraForward, Vector3.up), Vector3.up); //set towards where we exit

            // m_AllowOwnerStop starts false, so by default every exit goes through
            // RequestStopServerRpc.
            if (m_AllowOwnerStop && m_CharacterLocomotion.IsServerAuthoritative == false)
            {
                // The target position can change between when the ability starts and stops, ensure the board source is receiving updates
                m_EnterExitTarget = GetValidEnterExitLocation();
                if (!m_Teleport && m_EnterExitTarget == null)
                {
                    return;
                }

                var desiredPosition = m_EnterExitTarget ? m_EnterExitTarget.TargetPosition : m_IsOnLeft ? m_Seats[m_CurrentSeatIndex].Transform.position - m_Seats[m_CurrentSeatIndex].Transform.right: m_Seats[m_CurrentSeatIndex].Transform.position + m_Seats[m_CurrentSeatIndex].Transform.right;
                OwnerStopServerRpc(desiredPosition, desiredRotation);
            }
            else
            {
                RequestStopServerRpc(desiredRotation);
            }
        }

        [ServerRpc]
        private void OwnerStopServerRpc(Vector3 desiredPosition, Quaternion desiredRotation)
        {
            // The exit position is determined from the server's own view of the vehicle and its exit locations.
            if (!TryGetExitPosition(out desiredPosition))
            {
                return;
            }

            OnScreenDebug.Log($"StopClientRpc for client {OwnerClientId}, POSITION = {desiredPosition}");
            // respond to clients
            if (!IsClient) PerformExit(desiredPosition, desiredRotation);
            StopClientRpc(desiredPosition, desiredRotation);
        }


        private bool TryGetExitPosition(out Vector3 exitPosition)
        {
            exitPosition = Vector3.zero;
            // An invalid seat index or a missing vehicle rejects the exit, so no stop is
            // broadcast.
            if (m_BoardSource == null || m_Seats == null || m_CurrentSeatIndex < 0 || m_CurrentSeatIndex >= m_Seats.Count)
            {
                return false;
            }

            m_EnterExitTarget = GetValidEnterExitLocation();
            if (!m_Teleport && m_EnterExitTarget == null)
            {
                return false;
            }

            var seatTransform = m_Seats[m_CurrentSeatIndex].Transform;
            // With no exit location (teleport only), the character exits one unit beside the seat,
            // on the side it entered from.
            exitPosition = m_EnterExitTarget ? m_EnterExitTarget.TargetPosition : m_IsOnLeft ? seatTransform.position - seatTransform.right : seatTransform.position + seatTransform.right;
            return true;
        }

        private void PerformExit(Vector3 desiredPosition, Quaternion desiredRotation)
        {
            OnScreenDebug.Log($"PerformExit for client {OwnerClientId}");
            ExitVehicle();
            // Teleport exits finish at once. Animated exits wait for the OnAnimatorExitedVehicle
            // event to call OnExitedVehicle.
            if (m_Teleport)
            {
                OnExitedVehicle();
                m_CharacterLocomotion.SetPositionAndRotation(desiredPosition, desiredRotation, false);
            }
        }

        [ServerRpc]
        private void RequestStopServerRpc(Quaternion desiredRotation)
        {

            // The target position can change between when the ability starts & stops, ensure the board source is receiving updates
            m_EnterExitTarget = GetValidEnterExitLocation();
            if (!m_Teleport && m_EnterExitTarget == null)
            {
                return;
            }

            var desiredPosition = m_EnterExitTarget ? m_EnterExitTarget.TargetPosition : m_IsOnLeft ? m_Seats[m_CurrentSeatIndex].Transform.position - m_Seats[m_CurrentSeatIndex].Transform.right : m_Seats[m_CurrentSeatIndex].Transform.position + m_Seats[m_CurrentSeatIndex].Transform.right;
            OnScreenDebug.Log($"RequestStopServerRpc for client {OwnerClientId}, POSITION = {desiredPosition}, from target of {m_EnterExitTarget}");
            if (!IsClient) PerformExit(desiredPosition, desiredRotation);
            StopClientRpc(desiredPosition, desiredRotation);
        }

        [ClientRpc]
        private void StopClientRpc(Vector3 desiredPosition, Quaternion desiredRotation)
        {
            OnScreenDebug.Log($"StopClientRpc for client {OwnerClientId}, POSITION = {desiredPosition}");
            // This runs on every client, including the host, so the server runs PerformExit itself
            // only when it is not a client.
            PerformExit(desiredPosition, desiredRotation);
        }

        /// <summary>
        /// The ExitVehicle.
        /// </summary>
        public void ExitVehicle()
        {
            if (m_BoardSource == null)
            {
                Debug.LogWarning("No BoardSource found, cannot exit vehicle, disregard if quitting the match.");
                return;
            }

            if (m_FullBodyAnimator != null)
            {
                m_FullBodyAnimator.applyRootMotion = !m_Teleport;
            }

            m_IsExiting = true;
            m_BoardSource.TryRemovePlayerFromList(m_Seats[m_CurrentSeatIndex].ClientID);
            // When the last player leaves, the vehicle team is reset to 0, which lets any team
            // board.
            if (m_BoardSource.GetNetworkPlayersInVehicle.Count == 0)
            {
                m_BoardSource.SetTeamOwner(0);
            }

            // Release the seat.
            SetSeatActive(m_CurrentSeatIndex, false);

            // The exit side matches the side chosen by the latest exit location search.
            m_BoardState = m_IsOnLeft ? BoardState.ExitFromLeft : BoardState.ExitFromRight;

            // Board parameters.
            UpdateAbilityAnimatorParameters();

            if (!m_Visible)
            {
                if (m_Renderers != null)
                {
                    for (int i = 0; i < m_Renderers.Length; i++)
                    {
                        m_Renderers[i].enabled = true;
                    }
                }
            }

            if (m_Camera != null && m_BoardSource.FarClipPlane != -1)
            {
                m_Camera.farClipPlane = m_OriginalFarClipPlane;
            }

            BoardEvent?.Invoke(m_GameObject, false);
            m_OnStartDisembarkEvent?.Invoke();

            // Vehicle actions.
            m_BoardSource.EnterOrExitVehicle(false, this);
        }

        private void OnExitedVehicle()
        {
            //reset these varuaibles back in case we board a different vehicle that has different values
            m_AllowEquippedSlotsMask = m_OriginalAllowEquippedSlotsMask;

            if (m_BoardSource.GetDidOpenDoor)
            {
                OpenCloseDoor();
            }
            // m_IsEntering is set back to true so the next boarding takes the entering path in
            // SetSeatActive.
            m_IsEntering = true;
            m_IsExiting = false;

            // ExitComplete lets Update finish the stop once the character is upright.
            m_BoardState = BoardState.ExitComplete;

            // Board parameters.
            UpdateAbilityAnimatorParameters();

            // Parent back to the original parent if they were different i.e. not at the center of the scene.
            if (NetworkObject != null && NetworkObject.AutoObjectParentSync)
            {
                NetworkObject.TryRemoveParent();
            }
            else
            {
                m_Transform.parent = m_OriginalParent;
            }

            // The character is no longer on board so it should have a tighter collider and the original animation settings.
            if (m_FullBodyAnimator)
            {
                m_FullBodyAnimator.SetFloat("Forward", m_OriginalAnimFloats[0]);
                m_FullBodyAnimator.SetFloat("Strafe", m_OriginalAnimFloats[1]);

                m_FullBodyAnimator.applyRootMotion = m_OriginalApplyRootMotion;
            }

            m_OnCompleteDisembarkEvent?.Invoke();
        }

        /// <summary>
        /// Determine if the ability can currently be stopped.
        /// </summary>
        /// <param name="force">Was the ability stop force?</param>
        /// <returns>True if the ability can be stopped.</returns>
        public bool CanStopAbility(bool force)
        {
            // A stop is allowed only when forced, or when the exit has finished and the character
            // stands upright. Physics.gravity is not normalized, so the dot product scales with
            // its size. With gravity (0,-9.81,0) an upright character scores 9.81 against
            // m_UprightThreshold (0.99999). Any tilt whose up vector keeps a vertical part of about 0.102
            // or more also passes.
            return force || (m_BoardState == BoardState.ExitComplete && Vector3.Dot(m_Transform.rotation * Vector3.up, -Physics.gravity) >= m_UprightThreshold);
        }

        /// <summary>
        /// The character is no longer riding a vehicle.
        /// </summary>
        /// <param name="force">Was the ability stop forced?</param>
        public void AbilityStopped(bool force)
        {
            OnScreenDebug.Log($"StopBoard for client {OwnerClientId}");

            // A stop before the exit finished, such as a forced stop on death, runs the exit steps
            // here first.
            if (m_BoardState != BoardState.ExitComplete)
            {
                ExitVehicle();
                OnExitedVehicle();
            }

            if (force)
            {
                m_CharacterLocomotion.AllowMovementInput = true;
                m_CharacterLocomotion.AllowRotationInput = true;

                // The rotation will force the character to be upright again.
                m_Transform.rotation = Quaternion.Euler(0, m_Transform.rotation.eulerAngles.y, 0);
            }

            m_SeatLocation = null;

            m_IsLocalPlayerBoarded = false;

            // The board parameters have been reset, or will be reset after the animation has been complete.
            if (m_FullBodyAnimator != null)
            {
                // Seat id 0 and state -1 clear the animator's boarding parameters.
                UpdateAbilityAnimatorParameters(animatorCorrespondingId: 0, boardState: -1);
            }

            // Detach from the death event and re-enable the components.
            if (m_CharacterHealth != null)
            {
                m_CharacterHealth.OnDeath -= OnDeath;
            }
            m_EnableDisableComponentsEvent?.Invoke(true);

            NetworkTransform networkTransform;
            // The NetworkTransform disabled while boarding is turned back on so position sync
            // resumes.
            if (NetworkObject.TryGetComponent(out networkTransform))
            {
                networkTransform.enabled = true;
            }

            // Vehicle actions.
            m_BoardSource.EnterOrExitVehicle(false, this);

            ActivatePlayerControl(true);
            // Player collision with the vehicle, turned off when entry was granted, is turned back
            // on last.
            m_BoardSource.EnablePlayerCollision(m_GameObject, true, false);

            Stopped(force);
        }
        #endregion
        #endregion // Protected Methods

        /// <summary>
        /// The enumeration of the board states.
        /// </summary>
        public enum BoardState
        {
            EnterFromLeft,
            EnterFromRight,
            OnBoard,
            ExitFromLeft,
            ExitFromRight,
            ExitComplete
        }


        //optional setting to disable server authentration on seat changes for single player use, we implement this as standard in multiplayer though
        bool m_UseServerRequestForSeatChanges = true;

        //customisation to board the vehicle
        float m_SeatEntrySpeed = 5, m_SeatExitSpeed = 5;

        protected int m_AllowEquippedSlotsMask = -1; //mask of the equipped slots the character may use while seated

        float m_OriginalFieldOfView = 1;

        [Tooltip("Should the server send a response to the client if the entry request was denied?")]
        private bool m_SendEntryDenialResponse = false;
        /// <summary>
        /// This field is false by default, which routes exits through the server's own position
        /// check.
        /// </summary>
        private bool m_AllowOwnerStop;
    }


}
