/*
 * Runs a networked character's locomotion on Unity Netcode. On the owning instance, each Update
 * reads move, look and sprint from PlayerInput, turns them into a camera-relative move vector and
 * a yaw target, raycasts a look position, and writes all of it to owner-writable NetworkVariables.
 * Which instance then calls Move and Turn depends on authority: the server does so from the
 * networked inputs when the AnticipatedNetworkTransform is server-authoritative, the owner does so
 * itself and anticipates its transform when it is not, and every instance does so when there is no
 * such transform. OnNetworkSpawn caches the transforms, controller, camera and raycast buffer that
 * Update relies on, so it has to run first. Death and respawn events toggle colliders, the
 * controller and both input flags. The owner's allow-flags, look distance and enabled state are
 * mirrored to the server by RPC.
 */
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Signalling;
using FenmeVio.Shared.Utilities;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    using CharacterController = UnityEngine.CharacterController;

    [RequireComponent(typeof(PlayerInput))]
    public class CharacterLocomotionSAPredicted : NetworkBehaviour, ICharacterLocomotion
    {
        /// <summary>
        /// Selects how PushRigidbody acts. Simplified overwrites the body's linear velocity.
        /// Kinetic adds a force at a contact point, scaled by KINETIC_PUSHFORCE_MULTIPLIER.
        /// </summary>
        public enum PushForceMode
        {
            Simplified = 0,
            Kinetic
        }

        /// <summary>
        /// Picks one of three rotation branches in Turn and GetDesiredTurnRotation.
        /// ThirdPersonCombat yaws the root transform toward the camera's heading.
        /// ThirdPersonAdventure yaws the models' parent toward the move direction. Any other style
        /// adds input times m_TurnSpeed to a running total each call.
        /// </summary>
        [Tooltip("The style of movement the character will use.")]
        [SerializeField]
        private ICharacterLocomotion.MovementStyle m_MoveStyle =
            ICharacterLocomotion.MovementStyle.ThirdPersonAdventure;

        /// <summary>
        /// Multiplies the whole move vector in Move, the vertical part included. A full stick
        /// deflection gives 5 m/s horizontally, and sprinting doubles the input to reach 10 m/s.
        /// </summary>
        [Tooltip("The speed at which the character moves.")]
        [SerializeField]
        private float m_Speed = 5f;

        /// <summary>
        /// In the Combat and Adventure branches of Turn this scales the lerp factor deltaTime *
        /// m_TurnSpeed * 50. In the accumulating style it is the number of degrees added per unit
        /// of input per call.
        /// </summary>
        [Tooltip("The speed at which the character turns.")]
        [SerializeField]
        private float m_TurnSpeed = 1f;

        /// <summary>
        /// Meant to be negative. A grounded frame adds m_Gravity * deltaTime to the vertical input;
        /// an airborne frame adds that times m_FallMultiplier to m_AccumulatedGravity.
        /// </summary>
        [Tooltip("The gravity applied to the character.")]
        [SerializeField]
        private float m_Gravity = -9.81f;

        /// <summary>
        /// Length of the look raycast and of the fallback look point. The setter of LookDistance
        /// sends changes to the server.
        /// </summary>
        [Tooltip("The distance the character will look ahead of itself.")]
        [SerializeField]
        protected float m_LookDistance = 100f;

        /// <summary>
        /// Mask for the look raycast, the ground sphere cast and the push filter. The default value
        /// of 1 selects layer 0 only.
        /// </summary>
        [Tooltip("Layers that are considered solid objects.")]
        [SerializeField]
        private LayerMask m_SolidObjectLayers = 1;

        [Tooltip("The default height of the character.")]
        [SerializeField]
        protected float m_DefaultCharacterHeight = 2f;

        /// <summary>
        /// Move divides this by the jump frame counter. With the default 15, the vertical input is
        /// 15, 7.5, 5, 3.75 and so on over the jump frames.
        /// </summary>
        [Tooltip("The force applied to the character when jumping.")]
        [SerializeField]
        private float m_JumpForce = 15f;

        /// <summary>
        /// Move resets the counter only after it exceeds this value. With 10, force is applied on
        /// counter values 1 through 11, and the reset happens after the eleventh value has been
        /// used.
        /// </summary>
        [Tooltip("The number of frames the jump force is applied for.")]
        [SerializeField]
        private int m_JumpForceFrames = 10;

        [Tooltip("The multiplier applied to the gravity when falling.")]
        [SerializeField]
        private float m_FallMultiplier = 1f;

        /// <summary>
        /// Only OnApplicationFocus checks this flag. Start locks and hides the cursor whatever its
        /// value.
        /// </summary>
        [Tooltip("Defines if the cursor is locked.")]
        [SerializeField]
        private bool m_LockCursor = true;

        [Tooltip(
            "Adds an extra layer of safety to the look position, ensuring the character can always see the target.")]
        [SerializeField]
        private bool m_UseSafeLook = true;

        /// <summary>
        /// Size of the RaycastNonAlloc buffer; hits beyond this count are not reported by the
        /// raycast.
        /// </summary>
        [Tooltip(
            "The maximum number of colliders that can be hit by a single hitscan raycast.")]
        [SerializeField]
        private int m_MaxHitscanCollisionCount = 10;

        /// <summary>
        /// When left unset, OnNetworkSpawn uses the root's first child. Adventure turning rotates
        /// this object's transform, and Move keeps it at the root position lowered by the
        /// controller's skin width.
        /// </summary>
        [Tooltip(
            "Should be a child of character itself, and a parent of all character models.")]
        [SerializeField]
        private GameObject m_CharactersParent;

        /// <summary>
        /// Lets CanTurnCharacterController return true while the character has no horizontal
        /// movement.
        /// </summary>
        [Tooltip("Defines if the character will rotate when still.")]
        [SerializeField]
        private bool m_RotateWhenStill;

        [Tooltip("Defines if the character can sprint when aiming.")]
        [SerializeField]
        private bool m_AllowSprintWhenAiming = false;

        /// <summary>
        /// In ThirdPersonAdventure, while aiming, the yaw target becomes the flattened camera
        /// forward instead of the direction of movement.
        /// </summary>
        [Tooltip(
            "When true, the character will face the aim direction when aiming.")]
        [SerializeField]
        protected bool m_FaceAimDirection = true;

        /// <summary>
        /// Origin and reference forward for GetSafeLookPosition. OnNetworkSpawn falls back to the
        /// camera transform when this is null.
        /// </summary>
        [Tooltip(
            "The transform that the character will use for reference when aiming.")]
        [SerializeField]
        protected Transform m_AimTransform;

        /// <summary>
        /// Angle cap in degrees in GetSafeLookPosition, also exposed as the yaw limits below.
        /// </summary>
        [Tooltip(
            "The maximum angle the character can look up or down, left or right relative to lower body.")]
        [SerializeField]
        protected float m_MaxLookAngle = 75f;

        /// <summary>
        /// Look targets nearer to the aim transform than this are replaced by the safe look
        /// direction in GetSafeLookPosition.
        /// </summary>
        [Tooltip("The minimum distance the character can look.")]
        [SerializeField]
        protected float m_MinLookDistance = 0.5f;

        /// <summary>
        /// Per-second factor of the lerp in UpdateAim. At 60 fps with 10, the smoothed point covers
        /// a sixth of the remaining gap each frame.
        /// </summary>
        [Tooltip("The speed at which aiming will be performed.")]
        [SerializeField]
        protected float m_AimSpeed = 10f;
        /// <summary>
        /// Distances in metres used by Reconcile on the owning client. A deviation of 4 is lerped
        /// toward the server position, 7 snaps to it, and 3 or less is left alone. Reconcile does
        /// nothing unless m_UseReconciliation is true.
        /// </summary>
        public float ReconcileSmoothThreshold = 3f;
        public float ReconcileSnapThreshold = 6f;

        /// <summary>
        /// Written by the owner with the world-space move vector from
        /// CalculateAndSubmitDesiredMovement, before Move adds gravity. Server and remote instances
        /// copy it into m_FinalMoveInput.
        /// </summary>
        NetworkVariable<Vector3> m_NetworkedMoveInput = new NetworkVariable<Vector3>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// The yaw target the owner computed. It is an absolute angle in degrees for Combat and
        /// Adventure, and a per-call delta for the accumulating style.
        /// </summary>
        NetworkVariable<float> m_NetworkedTurnInput = new NetworkVariable<float>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Added to the stick input before camera-relative rotation. Rotation changes only x and z,
        /// so a positive y here reaches Move and starts a jump on a grounded frame. AddInput
        /// replaces this value rather than adding to it.
        /// </summary>
        Vector3 m_AdditionalMoveInput = Vector3.zero;

        NetworkVariable<bool> m_NetworkedIsSprinting = new NetworkVariable<bool>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// The owner writes it every frame; UpdateAim on every instance smooths toward it.
        /// </summary>
        NetworkVariable<Vector3> m_NetworkedLookPosition = new NetworkVariable<Vector3>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The owner fills this from UpdateLookPosition; other instances copy it from
        /// m_NetworkedLookPosition.
        /// </summary>
        Vector3 m_LookPosition = Vector3.zero;

        NetworkVariable<bool> m_NetworkIsAiming = new NetworkVariable<bool>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Written only by the server: every frame in Reconcile when reconciliation is on, and
        /// while the board ability is active. The owning client compares its own position against
        /// it.
        /// </summary>
        NetworkVariable<Vector3> m_NetworkedServerPosition = new NetworkVariable<Vector3>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// In owner-authoritative mode the owner writes its position here each frame, and the
        /// server anticipates its transform to this value.
        /// </summary>
        NetworkVariable<Vector3> m_NetworkedOwnerPosition = new NetworkVariable<Vector3>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        NetworkVariable<Quaternion> m_NetworkedRotation = new NetworkVariable<Quaternion>(
            readPerm: NetworkVariableReadPermission.Owner,
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// The direction GetSafeLookPosition returned last, starting at world forward. It carries
        /// the safe look from one frame to the next.
        /// </summary>
        Vector3 m_LastSafeLookVector = Vector3.forward;

        /// <summary>
        /// Set by StoreGroundInfo after every Move. It starts true, so the first Move takes the
        /// grounded branch.
        /// </summary>
        bool m_IsGrounded = true;
        /// <summary>
        /// Published by the owner in owner-authoritative mode. IsGrounded and non-owner instances
        /// read it when the mode is not server-authoritative.
        /// </summary>
        NetworkVariable<bool> m_NetworkedIsGrounded = new NetworkVariable<bool>(
            value: true,
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        NetworkVariable<Vector3> m_NetworkedCameraForward = new NetworkVariable<Vector3>(
            value: Vector3.forward,
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Zero until OnNetworkSpawn sets it to the root's forward. After that the owner copies the
        /// camera's forward into it every frame, and other instances copy the networked value.
        /// </summary>
        Vector3 m_CameraForward = Vector3.zero;

        /// <summary>
        /// Both flags are cleared on death and restored on respawn by direct field writes. Their
        /// property setters also send the new value to the server when called on the owner.
        /// </summary>
        bool m_AllowRotationInput = true;
        bool m_AllowMovementInput = true;

        /// <summary>
        /// True until OnNetworkSpawn. It then stays true only if an AnticipatedNetworkTransform
        /// exists and its authority mode is Server; without that component it becomes false.
        /// </summary>
        bool m_IsServerAuthoritative = true;

        /// <summary>
        /// Vertical input while airborne. It is reset to 1 on grounded or jump frames and reduced
        /// each airborne frame. With the defaults at 60 fps it goes 0.8365, 0.673 and so on, and
        /// turns negative on the seventh airborne frame.
        /// </summary>
        float m_AccumulatedGravity = 1;

        /// <summary>
        /// Character's velocity.
        /// </summary>

        public Vector3 Velocity => m_CharacterController.velocity;

        /// <summary>
        /// Sets the platform that the character is standing on.
        /// </summary>
        /// <param name="platform"></param>
        public void SetPlatform(Transform platform)
        {
            // Reparents the root under the platform and zeroes its local pose, so the character
            // snaps to the platform's origin rather than keeping its world position.
            m_Transform.SetParent(platform);
            m_Transform.localPosition = Vector3.zero;
            m_Transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// The limit at which the character will be considered to be retreating.
        /// </summary>
        public float ForwardLimit
        {
            get
            {
                return -0.3f;
            }
        }

        /// <summary>
        /// Returns whether the character is enabled or not.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }
        }

        /// <summary>
        /// Gets the raw input from the player.
        /// </summary>
        public Vector3 RawMoveInput
        {
            get
            {
                // This is the networked vector the owner published: already rotated into world
                // space, and zero when movement input is disallowed.
                return m_NetworkedMoveInput.Value;
            }
        }

        /// <summary>
        /// Gets or sets the additional move input.
        /// </summary>
        public Vector3 AdditionalMoveInput
        {
            get
            {
                return m_AdditionalMoveInput;
            }
            set
            {
                m_AdditionalMoveInput = value;
            }
        }

        /// <summary>
        /// Adds input to the character.
        /// </summary>
        /// <param name="input"></param>
        public void AddInput(Vector3 input)
        {
            // Overwrites any earlier additional input; repeated calls do not accumulate.
            m_AdditionalMoveInput = input;
        }

        /// <summary>
        /// Removes input from the character.
        /// </summary>
        public void RemoveInput()
        {
            m_AdditionalMoveInput = Vector3.zero;
        }

        /// <summary>
        /// Gets the character's collider.
        /// </summary>
        public CapsuleCollider Collider
        {
            get
            {
                // Looks up the first CapsuleCollider in the children on first use and caches it.
                if (m_Collider == null)
                {
                    m_Collider = GetComponentInChildren<CapsuleCollider>();
                }

                return m_Collider;
            }
        }

        public bool IsServerAuthoritative => m_IsServerAuthoritative;

        public bool FaceAimDirection => m_FaceAimDirection;

        // The camera's yaw limits relative to the lower body: the character's look range either way.
        public float MinYawAngle => -m_MaxLookAngle;
        public float MaxYawAngle => m_MaxLookAngle;

        /// <summary>
        /// Gets the character's radius.
        /// </summary>
        public float Radius
        {
            get
            {
                return m_CharacterController.radius;
            }
        }

        /// <summary>
        /// Gets or sets the default height of the character.
        /// </summary>
        public float DefaultCharacterHeight
        {
            get
            {
                return m_DefaultCharacterHeight;
            }
            set
            {
                m_DefaultCharacterHeight = value;
            }
        }

        /// <summary>
        /// Gets or sets the height of the character
        /// </summary>
        public float Height
        {
            get
            {
                return m_CharacterController.height;
            }
            set
            {
                m_CharacterController.height = value;
            }
        }

        /// <summary>
        /// Gets or sets the center of the character.
        /// </summary>
        public Vector3 Center
        {
            get
            {
                return m_CharacterController.center;
            }
            set
            {
                m_CharacterController.center = value;
            }
        }

        /// <summary>
        /// Returns whether the player is sprinting or not.
        /// </summary>
        public bool IsSprinting
        {
            get
            {
                return m_IsSprinting;
            }
        }

        /// <summary>
        /// Gets the position that the character is looking at.
        /// </summary>
        public Vector3 LookPosition
        {
            get
            {
                return m_LookPosition;
            }
        }

        /// <summary>
        /// Returns whether the character is aiming or not.
        /// </summary>
        public bool IsAiming
        {
            get
            {
                return m_IsAiming;
            }
            set
            {
                m_IsAiming = value;
            }
        }

        /// <summary>
        /// Returns whether the player is firing or not.
        /// </summary>
        public bool IsFiring
        {
            get
            {
                return m_IsFiring;
            }
            set
            {
                m_IsFiring = value;
            }
        }

        /// <summary>
        /// Should be the transform of the character's weapon that does the shooting.
        /// </summary>
        public Transform AimTransform
        {
            get
            {
                return m_AimTransform;
            }
            set
            {
                m_AimTransform = value;
            }
        }

        public Transform AimAtTargetTransform
        {
            get
            {
                return m_AimAtTargetTransform;
            }
            set
            {
                m_AimAtTargetTransform = value;
            }
        }

        /// <summary>
        /// Gets the smoothed look position.
        /// </summary>
        public Vector3 LookPositionSmoothed
        {
            get
            {
                return m_LookPositionSmoothed;
            }
        }

        /// <summary>
        /// Called when the aim vector is updated.
        /// </summary>
        public event Action<Vector3> OnAimVectorUpdated;

        /// <summary>
        /// Allows the owner to toggle weapon input: on until a seat or a frozen round turns it off.
        /// </summary>
        public bool AllowWeaponInput { get; set; } = true;

        /// <summary>
        /// Returns true if the player is crouching.
        /// </summary>
        public bool IsCrouching { get; set; }

        /// <summary>
        /// Returns true if the player is jumping.
        /// </summary>
        public bool IsJumping { get; set; }

        /// <summary>
        /// Gets or sets the jump force.
        /// </summary>
        public float JumpForce
        {
            get
            {
                return m_JumpForce;
            }
            set
            {
                m_JumpForce = value;
            }
        }

        /// <summary>
        /// The number of frames the jump force is applied for.
        /// </summary>
        public int JumpForceFrames
        {
            get
            {
                return m_JumpForceFrames;
            }
            set
            {
                m_JumpForceFrames = value;
            }
        }

        public Transform Transform
        {
            get
            {
                return m_Transform;
            }
        }

        /// <summary>
        /// Gets or sets the solid object layers.
        /// </summary>
        public int SolidObjectLayers
        {
            get
            {
                return m_SolidObjectLayers;
            }
            set
            {
                m_SolidObjectLayers = value;
            }
        }

        public float SkinWidth => m_CharacterController.skinWidth;

        /// <summary>
        /// Returns whether the character is on the ground or not.
        /// </summary>
        public bool IsGrounded
        {
            get
            {
                // Outside server authority, the owner-published flag is used, so every instance
                // reports the owner's result.
                if (!m_IsServerAuthoritative)
                {
                    return m_NetworkedIsGrounded.Value;
                }

                else
                {
                    return m_IsGrounded;
                }
            }
        }

        /// <summary>
        /// Gets the character's move direction.
        /// </summary>
        public Vector3 MoveDirection
        {
            get
            {
                // Holds the camera-relative input until Move runs. After Move it also holds the
                // vertical value Move applied, from jump force or gravity.
                return m_FinalMoveInput;
            }
        }

        /// <summary>
        /// Gets the character's forward direction.
        /// </summary>
        public Vector3 Forward
        {
            get
            {
                // The models' parent, not the root. Adventure and accumulating turns rotate this
                // transform, while Combat rotates the root.
                return m_CharactersParentTransform.forward;
            }
        }

        /// <summary>
        /// Gets the character's speed.
        /// </summary>
        public float Speed
        {
            get
            {
                return m_Speed;
            }
        }

        /// <summary>
        /// Gets the character's turn speed.
        /// </summary>
        public float RotationalSpeed
        {
            get
            {
                return m_TurnSpeed;
            }
        }

        public float LookDistance
        {
            get
            {
                return m_LookDistance;
            }
            set
            {
                // An unchanged value returns early, so repeated assignments send no RPC.
                if (m_LookDistance == value)
                {
                    return;
                }

                m_LookDistance = value;

                if (IsOwner)
                {
                    // Only the owner sends, keeping the server's copy equal to the owner's.
                    UpdateLookDistanceServerRpc(m_LookDistance);
                }
            }
        }

        /// <summary>
        /// A ServerRpc runs on the server; by Netcode's default only the owner may invoke it.
        /// </summary>
        [ServerRpc]
        void UpdateLookDistanceServerRpc(float distance)
        {
            m_LookDistance = distance;
        }

        /// <summary>
        /// Gets the camera's forward direction.
        /// </summary>
        public Vector3 CameraForward
        {
            get
            {
                return m_CameraForward;
            }
        }

        /// <summary>
        /// Stores the camera controller.
        /// </summary>
        public Camera.CameraController CameraController
        {
            get
            {
                return m_Camera;
            }
            set
            {
                // The controller must be non-null, because its transform and FollowTarget are
                // cached here as well.
                m_Camera = value;
                m_CameraTransform = m_Camera.transform;
                m_CameraFollowTarget = m_Camera.FollowTarget;
            }
        }

        public Transform CameraTrackingTarget
        {
            get
            {
                return m_CameraFollowTarget;
            }
            set
            {
                m_CameraFollowTarget = value;
            }
        }

        public UnityEngine.Camera Camera
        {
            get
            {
                // Finds the first CameraController in the scene on demand. This is a separate
                // reference from m_Camera, which OnNetworkSpawn takes from the character's
                // children.
                if (m_CameraController == null)
                {
                    m_CameraController = FindFirstObjectByType<Camera.CameraController>();
                }

                return m_CameraController.Camera;
            }
        }

        public CharacterController CharacterController
        {
            get
            {
                // Fetched lazily from this GameObject on first access when OnNetworkSpawn has not
                // already cached it.
                if (m_CharacterController == null)
                {
                    m_CharacterController = GetComponent<CharacterController>();
                }

                return m_CharacterController;
            }
        }

        public InputSystem_Actions InputActions
        {
            get
            {
                return m_InputActions;
            }
        }

        public Transform CharacterRootTransform => m_Transform;
        public Transform CharactersParentTransform { get => m_CharactersParentTransform; set => m_CharactersParentTransform = value; }

        public bool Dead => m_Dead;

        public bool AllowRotationInput
        {
            get
            {
                return m_AllowRotationInput;
            }
            set
            {
                // An unchanged value returns early, so no duplicate RPC is sent.
                if (m_AllowRotationInput == value)
                {
                    return;
                }

                m_AllowRotationInput = value;

                if (IsOwner)
                {
                    // The server's handler writes the field directly rather than through this
                    // setter, so the value does not bounce back.
                    TransmitAllowRotationsServerRpc(m_AllowRotationInput);
                }
            }
        }

        public bool AllowMovementInput
        {
            get
            {
                return m_AllowMovementInput;
            }
            set
            {
                // Same pattern as AllowRotationInput: skip when unchanged, set locally, then
                // mirror from the owner.
                if (m_AllowMovementInput == value)
                {
                    return;
                }

                m_AllowMovementInput = value;

                if (IsOwner)
                {
                    TransmitAllowPositionsServerRpc(m_AllowMovementInput);
                }
            }
        }

        [ServerRpc]
        void TransmitAllowPositionsServerRpc(bool allowMovementInput)
        {
            m_AllowMovementInput = allowMovementInput;
        }

        [ServerRpc]
        void TransmitAllowRotationsServerRpc(bool allow)
        {
            m_AllowRotationInput = allow;
        }

        /// <summary>
        /// Gets the character's game object.
        /// </summary>
        public GameObject GameObject
        {
            get
            {
                return m_GameObject;
            }
        }

        /// <summary>
        /// Gets the character's up direction.
        /// </summary>
        public Vector3 Up
        {
            get
            {
                return m_Transform.up;
            }
        }

        /// <summary>
        /// Gets the style of movement the character uses.
        /// </summary>
        public ICharacterLocomotion.MovementStyle GetMoveStyle
        {
            get
            {
                return m_MoveStyle;
            }
        }

        /// <summary>
        /// Gets the player input.
        /// </summary>
        public PlayerInput PlayerInput
        {
            get
            {
                return m_PlayerInput;
            }
        }

        #region FIELDS

        protected bool m_CanPushRigidBodies = false;
        /// <summary>
        /// The Time.time before which OnControllerColliderHit ignores further contacts.
        /// </summary>
        protected float m_NextAllowedPushTime;

        /// <summary>
        /// The mode used by the PushRigidbody overloads that take no mode argument.
        /// </summary>
        public PushForceMode PhysicsPushMode = PushForceMode.Simplified;

        protected const float KINETIC_PUSHFORCE_MULTIPLIER = 15f;

        protected const float CHARACTER_CONTROLLER_SKINWIDTH = 0.08f;

        /// <summary>
        /// Defines the force applied when pushing a rigidbody.
        /// </summary>
        public float PhysicsPushForce = 5f;

        /// <summary>
        /// How often in seconds the character can apply a physics push force (default is 0.1 seconds)
        /// </summary>
        public float PhysicsPushInterval = 0.1f;

        /// <summary>
        /// Multiple for crouching effect on character height. A value of 1 will not reduce character height when crouched (1m stays 1m), value of 0.5 with reduce the character height when crouching by 50% (1m becomes 0.5m).
        /// </summary>
        public float PhysicsCrouchHeightModifier = 0.5f;

        /// <summary>
        /// This field and those below are filled in OnNetworkSpawn unless noted otherwise.
        /// </summary>
        private GameObject m_GameObject;

        private Transform m_Transform;

        private Transform m_CharactersParentTransform;

        /// <summary>
        /// Created only when no PlayerInput is found, and disabled in OnNetworkDespawn.
        /// </summary>
        private InputSystem_Actions m_InputActions;

        private CharacterController m_CharacterController;

        /// <summary>
        /// The scene-wide camera controller found in Start and by the Camera property, distinct
        /// from m_Camera, which comes from this character's children.
        /// </summary>
        private Camera.CameraController m_CameraController;

        private PlayerInput m_PlayerInput;

        private Camera.CameraController m_Camera;

        private CapsuleCollider m_Collider;

        private Transform m_CameraTransform;

        private AudioListener m_AudioListener;

        private IDamageableObject m_Health;

        /// <summary>
        /// Respawner is subscribed on death and unsubscribed inside OnRespawn, so each death yields
        /// one respawn callback.
        /// </summary>
        private Respawner m_Respawner;
        private Board m_BoardAbility;

        /// <summary>
        /// Running yaw total for the accumulating style. GetDesiredTurnRotation,
        /// GetDesiredTurnRotationSmoothed and Turn all add to it.
        /// </summary>
        private float m_AccumulatedRotation;

        /// <summary>
        /// Zero when no jump is in progress, otherwise the current jump frame number, counted from
        /// 1.
        /// </summary>
        private int m_CurrentJumpForceFrames;

        private AnticipatedNetworkTransform m_NetworkTransform;

        private bool m_IsSprinting;

        private bool m_IsAiming;

        private bool m_IsFiring;

        private Vector3 m_LastSafePosition;

        protected Transform m_AimAtTargetTransform;

        private bool m_ExceedsDistanceLimit;

        /// <summary>
        /// Counts focus gains in OnApplicationFocus; the cursor is locked again on the third gain.
        /// </summary>
        private int m_TwoClicks = 0;

        /// <summary>
        /// Private and false by default. It gates Reconcile and the first server-position publish
        /// in OnNetworkSpawn.
        /// </summary>
        private bool m_UseReconciliation = false;
        /// <summary>
        /// The anticipated state from the previous frame, used as the starting point for smoothing
        /// on remote clients.
        /// </summary>
        private AnticipatedNetworkTransform.TransformState m_PreviousAnticipatedState;

        /// <summary>
        /// The ground transform of the previous and current StoreGroundInfo passes. StoreGroundInfo
        /// compares them to detect the first frame of a fall.
        /// </summary>
        private Transform m_LastGroundHitTransform;
        private Transform m_GroundHitTransform;
        private RaycastHit m_GroundHit;
        /// <summary>
        /// Allocated in OnNetworkSpawn and replaced with a fresh array after each look raycast.
        /// </summary>
        private RaycastHit[] m_HitScanRaycastHits;

        private float m_FinalTurnInput;

        /// <summary>
        /// Filled in OnDeath and read in OnRespawn, so a respawn depends on a prior death to have
        /// these cached.
        /// </summary>
        private Renderer[] m_Renderers;

        /// <summary>
        /// False until UpdateAim first runs; that first call seeds the smoothed look point instead
        /// of lerping from zero.
        /// </summary>
        private bool m_IsAimSynced = false;

        private Vector3 m_LookPositionSmoothed;

        private bool m_IsMoving;

        /// <summary>
        /// The held yaw target for Adventure turning. It is updated only when
        /// CanTurnCharacterController allows, so the body keeps its last heading while standing
        /// still.
        /// </summary>
        private float m_LastRotationalInput;

        private Vector3 m_FinalMoveInput;

        private Transform m_CameraFollowTarget;

        private bool m_Dead;

        /// <summary>
        /// Colliders under this character that are not inside a RagDoll. Death, respawn and the
        /// server teleport RPC toggle these.
        /// </summary>
        private List<Collider> m_Colliders = new List<Collider>();

        #endregion
        #region METHODS
        private void Start()
        {
            // Paired with the removal in OnNetworkDespawn; the property is the NetworkManager of
            // this NetworkBehaviour.
            NetworkManager.OnConnectionEvent += NetworkManager_OnConnectionEvent;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            m_CameraController = FindFirstObjectByType<Camera.CameraController>();
        }

        private void NetworkManager_OnConnectionEvent(NetworkManager networkManager, ConnectionEventData eventData)
        {
            switch (eventData.EventType)
            {
                case ConnectionEvent.ClientDisconnected:
                    break;
                case ConnectionEvent.ClientConnected:
                    break;
                case ConnectionEvent.PeerConnected:
                    break;
                case ConnectionEvent.PeerDisconnected:
                    break;
            }
        }

        /// <summary>
        /// Losing focus always unlocks and shows the cursor. The counter counts focus gains and is
        /// not reset on loss: from 0, the first and second gains only increment it, and the third
        /// resets it to 0 and locks the cursor.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            if (!m_LockCursor)
            {
                return;
            }

            if (focus == true)
            {
                if (m_TwoClicks < 2)
                {
                    m_TwoClicks++;
                    return;
                }

                else
                {
                    m_TwoClicks = 0;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void OnEnable()
        {
            // The owner makes the server's copy follow its enabled state; the RPC below sets
            // enabled on the server instance.
            if (IsOwner)
            {
                TransmitEnabledServerRpc(true);
            }
        }
        #region RPC
        [ServerRpc]
        void TransmitEnabledServerRpc(bool isEnabled)
        {
            enabled = isEnabled;
        }
        #endregion
        private void OnRespawn(Vector3 pos)
        {
            // Relies on m_Renderers having been cached by OnDeath.
            for (int i = 0; i < m_Renderers.Length; i++)
            {
                m_Renderers[i].enabled = true;
            }

            for (int i = 0; i < m_Colliders.Count; i++)
            {
                m_Colliders[i].enabled = true;
            }

            // Direct field writes bypass the setters, so no RPC is sent; each instance receiving
            // the respawn restores its own copy.
            m_AllowMovementInput = m_AllowRotationInput = true;

            if (m_Respawner != null)
            {
                // Unsubscribing here makes the handler fire once per death.
                m_Respawner.OnRespawn -= OnRespawn;
            }

            // The root and the models' parent are moved while the controller is still disabled.
            // Move stays a no-op until the controller is re-enabled below.
            m_Transform.position = pos;
            m_CharactersParentTransform.position = pos;

            m_CharacterController.enabled = true;
            m_Dead = false;
            // Treating the character as grounded lets the first Move after respawn reset the
            // accumulated gravity to 1.
            m_IsGrounded = true;
        }

        /// <summary>
        /// This overload matches the Action&lt;GameObject&gt; shape of the "Die" signal; the
        /// attacker argument is not used.
        /// </summary>
        private void OnDeath(GameObject attacker)
        {
            OnDeath();
        }

        private void OnDeath()
        {
            // Caches the renderers here so OnRespawn can enable them again.
            m_Renderers = GetComponentsInChildren<Renderer>();

            for (int i = 0; i < m_Colliders.Count; i++)
            {
                m_Colliders[i].enabled = false;
            }

            m_AllowMovementInput = m_AllowRotationInput = false;

            // Subscribing only on death ties each OnRespawn call to a preceding death.
            if (m_Respawner != null)
            {
                m_Respawner.OnRespawn += OnRespawn;
            }

            // With the controller disabled Move returns at once, and m_Dead makes Update return
            // before any input or aim work.
            m_CharacterController.enabled = false;
            m_Dead = true;
        }

        private void OnDisable()
        {
            // Mirrors OnEnable so the server's copy is disabled as well.
            if (IsOwner)
            {
                TransmitEnabledServerRpc(false);
            }
        }


        public override void OnNetworkDespawn()
        {
            if (m_Health != null)
            {
                // The damageable must be an MPHealth here, since the cast result is dereferenced
                // directly, matching the subscription made in OnNetworkSpawn.
                MPHealth mpHealth = m_Health as MPHealth;
                mpHealth.OnDeath -= OnDeath;

                SignalDispatcher.UnregisterSignal(m_GameObject, "Die", new Action<GameObject>(OnDeath));
            }

            // Only non-null when OnNetworkSpawn created actions because no PlayerInput was found.
            m_InputActions?.Disable();

            NetworkManager.OnConnectionEvent -= NetworkManager_OnConnectionEvent;
        }

        public override void OnNetworkSpawn()
        {
            m_GameObject = gameObject;

            // Authority comes from the root's AnticipatedNetworkTransform. No such component
            // yields false, which routes Update to local simulation.
            m_IsServerAuthoritative = m_GameObject.TryGetComponent(out m_NetworkTransform) && m_NetworkTransform.AuthorityMode == NetworkTransform.AuthorityModes.Server;

            OnScreenDebug.Log("IsServerAuthoritative: " + m_IsServerAuthoritative, true, -1);

            m_Transform = transform;

            m_PlayerInput = m_GameObject.GetComponent<PlayerInput>();

            // Needs the root to have at least one child when no parent object is assigned.
            if (!m_CharactersParent)
            {
                m_CharactersParent = m_Transform.GetChild(0).gameObject;
            }
            m_CharactersParentTransform = m_CharactersParent.transform;

            if (m_NetworkTransform)
            {
                // A NetworkTransform on the models' parent is forced to the root's authority mode
                // so both are driven from the same side.
                if (m_CharactersParentTransform.TryGetComponent<NetworkTransform>(out NetworkTransform netTrans))
                {
                    if (netTrans.AuthorityMode != m_NetworkTransform.AuthorityMode)
                    {
                        Debug.LogWarning("Character's parent transform does not have the same authority mode as the character transform. This may cause issues with animations and other features. Repairing.");
                        netTrans.AuthorityMode = m_NetworkTransform.AuthorityMode;
                    }
                }
            }

            // Lifts the spawn position 0.25 m on every instance before anything reads it. With
            // reconciliation the server publishes this raised position as its first authoritative
            // one.
            m_Transform.position = new Vector3(m_Transform.position.x, m_Transform.position.y + 0.25f, m_Transform.position.z);

            if (m_UseReconciliation && IsServer)
            {
                m_NetworkedServerPosition.Value = m_Transform.position;
            }

            m_CharacterController = GetComponent<CharacterController>();
            m_Health = GetComponent<IDamageableObject>();
            m_Respawner = GetComponent<Respawner>();
            m_BoardAbility = m_GameObject.GetComponent<Board>();

            if (m_PlayerInput == null)
            {
                m_InputActions = new InputSystem_Actions();
                m_InputActions.Enable();
            }

            // The second argument makes GetComponentInParent also find inactive RagDoll parents,
            // so ragdoll colliders are left out of the death and teleport toggles.
            Collider[] cols = GetComponentsInChildren<Collider>();
            for (int i = 0; i < cols.Length; i++)
            {
                if (!cols[i].GetComponentInParent<RagDoll>(true))
                {
                    m_Colliders.Add(cols[i]);
                }
            }

            m_Collider = GetComponentInChildren<CapsuleCollider>();
            m_Camera = GetComponentInChildren<CameraController>();

            // Everything below runs only when a child CameraController exists: the aim fallback,
            // the local or remote player component, the death hooks, the initial look values and
            // the raycast buffer.
            if (m_Camera == null)
            {
                return;
            }

            m_CameraTransform = m_Camera.transform;

            if (m_AimTransform == null)
            {
                m_AimTransform = m_CameraTransform;
                Debug.LogWarning("Aim transform is null, using camera transform as fallback.");
            }

            // The owner gets MPLocalPlayer, its audio listener and an active camera. Every other
            // instance gets MPRemotePlayer and its copy of the camera deactivated.
            if (IsOwner)
            {
                if (IsLocalPlayer)
                {
                    SignalDispatcher.DispatchSignal("CharacterAttached", m_GameObject);
                }

                m_GameObject.AddComponent<MPLocalPlayer>();

                m_AudioListener = GetComponentInChildren<AudioListener>(true);

                if (m_AudioListener != null)
                {
                    m_AudioListener.enabled = true;
                }

                m_Camera.gameObject.SetActive(true);
            }
            else
            {
                m_GameObject.AddComponent<MPRemotePlayer>();
                m_Camera.gameObject.SetActive(false);
            }

            // Both MPHealth.OnDeath and the "Die" signal lead to the same OnDeath handling.
            if (m_Health != null)
            {
                MPHealth mpHealth = m_Health as MPHealth;
                mpHealth.OnDeath += OnDeath;

                SignalDispatcher.RegisterSignal(m_GameObject, "Die", new Action<GameObject>(OnDeath));
            }

            m_CameraForward = m_Transform.forward;
            // Seeds the look point straight ahead of the root at the full look distance until the
            // owner's first raycast replaces it.
            m_LookPosition = m_Transform.position + m_Transform.forward * m_LookDistance;

            m_HitScanRaycastHits = new RaycastHit[m_MaxHitscanCollisionCount];
        }

        /// <summary>
        /// Works like GetDesiredTurnRotation but lerps from the current yaw by deltaTime *
        /// m_TurnSpeed. In the accumulating style it adds to the shared m_AccumulatedRotation, so
        /// calling it advances the same total Turn uses.
        /// </summary>
        private Quaternion GetDesiredTurnRotationSmoothed(float input)
        {
            float newRotation;

            if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonCombat)
            {
                newRotation = Mathf.LerpAngle(m_Transform.eulerAngles.y, input, Time.deltaTime * m_TurnSpeed);
                return Quaternion.Euler(0f, newRotation, 0f);
            }
            else if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure)
            {
                if (CanTurnCharacterController())
                {
                    m_LastRotationalInput = input;
                }

                newRotation = Mathf.LerpAngle(m_CharactersParentTransform.eulerAngles.y, m_LastRotationalInput, Time.deltaTime * m_TurnSpeed);
                return Quaternion.Euler(0f, newRotation, 0f);
            }
            else
            {
                // Calculate new total rotation
                newRotation = input * m_TurnSpeed;
                m_AccumulatedRotation += newRotation;

                return Quaternion.Euler(0f, m_AccumulatedRotation, 0f);
            }
        }

        private bool CanMoveCharacterController()
        {
            // While the board ability is active, locomotion neither moves nor turns the character.
            if (m_BoardAbility != null && m_BoardAbility.IsActive)
            {
                return false;
            }

            // Any non-zero vector counts, the vertical part included, so a grounded idle frame
            // still moves the controller by the gravity term.
            return m_FinalMoveInput.magnitude > 0f;
        }

        private bool CanTurnCharacterController()
        {
            if (m_BoardAbility != null && m_BoardAbility.IsActive)
            {
                return false;
            }

            // Rotating when still, or aiming, allows turning without horizontal movement;
            // otherwise the flattened m_FinalMoveInput has to be non-zero.
            if (m_RotateWhenStill || m_IsAiming)
            {
                return true;
            }

            else
            {
                Vector3 move = m_FinalMoveInput;
                move.y = 0f;

                return move.magnitude > 0f;
            }
        }

        /// <summary>
        /// Returns the target rotation without applying it. Combat takes the input as an absolute
        /// yaw. Adventure keeps m_LastRotationalInput while turning is blocked. The accumulating
        /// style adds input * m_TurnSpeed to the shared total that Turn also uses.
        /// </summary>
        private Quaternion GetDesiredTurnRotation(float input)
        {
            float newRotation;

            if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonCombat)
            {
                newRotation = input;
                return Quaternion.Euler(0f, newRotation, 0f);
            }
            else if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure)
            {
                if (CanTurnCharacterController())
                {
                    m_LastRotationalInput = input;
                }

                newRotation = m_LastRotationalInput;
                return Quaternion.Euler(0f, newRotation, 0f);
            }
            else
            {
                // Calculate new total rotation
                newRotation = input * m_TurnSpeed;
                m_AccumulatedRotation += newRotation;

                return Quaternion.Euler(0f, m_AccumulatedRotation, 0f);
            }
        }

        /// <summary>
        /// Move relative to the character's forward direction.
        /// </summary>
        /// <param name="moveDirection"></param>
        public void Move(Vector3 moveDirection)
        {
            // Dead characters and a disabled controller, as during death, get no movement and no
            // ground update.
            if (m_Dead || !m_CharacterController.enabled)
            {
                return;
            }

            // Jump frames already in progress continue even when the ground test reports airborne.
            if (m_IsGrounded || m_CurrentJumpForceFrames > 0)
            {
                m_AccumulatedGravity = 1f;

                float gravity = moveDirection.y;

                // A positive vertical input on a grounded frame starts a jump; later jump frames
                // continue whatever the input.
                if (moveDirection.y > 0 || m_CurrentJumpForceFrames > 0)
                {
                    if (m_CurrentJumpForceFrames == 0)
                    {
                        m_CurrentJumpForceFrames = 1;
                    }

                    else
                    {
                        m_CurrentJumpForceFrames++;
                    }

                    // Force decays as 1/n: at 60 fps with speed 5, frame 1 lifts 15 * 5 / 60 =
                    // 1.25 m and frame 2 lifts 0.625 m.
                    gravity = m_JumpForce / m_CurrentJumpForceFrames;

                    IsJumping = true;
                }

                else
                {
                    // Without a jump the vertical input is the incoming y plus one frame of
                    // gravity: from 0 at 60 fps it is about -0.1635.
                    gravity += m_Gravity * Time.deltaTime;
                }

                // The check comes after the force is computed, so the frame that pushes the
                // counter past the limit still applies force.
                if (m_CurrentJumpForceFrames > m_JumpForceFrames)
                {
                    m_CurrentJumpForceFrames = 0;
                }

                moveDirection.y = gravity;
            }

            else
            {
                IsJumping = false;

                // Airborne frames keep adding scaled gravity, so downward speed grows with time in
                // the air.
                m_AccumulatedGravity += Time.deltaTime * m_Gravity * m_FallMultiplier;

                moveDirection.y = m_AccumulatedGravity;
            }

            // Stores the vector with its vertical part, which MoveDirection, StoreGroundInfo and
            // the next turn check will read.
            m_FinalMoveInput = moveDirection;
            m_IsMoving = CanMoveCharacterController();

            if (m_IsMoving)
            {
                m_CharacterController.Move(m_Speed * Time.deltaTime * moveDirection);
            }

            // The ground test runs after moving, so m_IsGrounded describes the new position for
            // the next frame.
            StoreGroundInfo();

            // The models' parent sits one skin width below the root so the models stay level with
            // the ground the controller hovers over.
            m_CharactersParentTransform.position = m_Transform.position + m_CharacterController.skinWidth * Vector3.down;
        }

        /// <summary>
        /// Turns the character.
        /// </summary>
        /// <param name="input"></param>
        private void Turn(float input)
        {
            // Disallowed rotation and death both leave every transform unturned.
            if (!m_AllowRotationInput)
            {
                return;
            }

            if (m_Dead)
            {
                return;
            }

            float newRotation;

            if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonCombat)
            {
                // With the default turn speed at 60 fps the factor is 50 / 60 ≈ 0.83, so the root
                // covers about 83 percent of the remaining yaw each frame.
                newRotation = Mathf.LerpAngle(m_Transform.eulerAngles.y, input, Time.deltaTime * m_TurnSpeed * 50f);
                m_Transform.rotation = Quaternion.Euler(0f, newRotation, 0f);
            }
            else if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure)
            {
                // The yaw target updates only when turning is allowed, so the models' parent keeps
                // its heading while the character stands still.
                if (CanTurnCharacterController())
                {
                    m_LastRotationalInput = input;
                }

                newRotation = Mathf.LerpAngle(m_CharactersParentTransform.eulerAngles.y, m_LastRotationalInput, Time.deltaTime * m_TurnSpeed * 50f);
                m_CharactersParentTransform.rotation = Quaternion.Euler(0f, newRotation, 0f);
            }
            else
            {
                // Calculate new total rotation
                newRotation = input * m_TurnSpeed;
                m_AccumulatedRotation += newRotation;

                // The accumulating style sets the models' parent to the running total directly,
                // without smoothing.
                m_CharactersParentTransform.rotation = Quaternion.Euler(0f, m_AccumulatedRotation, 0f);
            }
        }

        private void CalculateAndSubmitDesiredMovement(Vector3 moveInput, Vector2 lookInput)
        {
            // The camera forward is taken before the death check, so it stays current even while
            // dead.
            m_CameraForward = m_CameraTransform.forward;

            if (m_Dead)
            {
                return;
            }

            if (!m_AllowMovementInput)
            {
                moveInput = Vector3.zero;
            }

            if (!m_AllowRotationInput)
            {
                lookInput = Vector3.zero;
            }

            // With rotation disallowed this whole block is skipped: x and z stay in raw input axes
            // and m_FinalTurnInput keeps its previous value.
            if (m_AllowRotationInput)
            {
                // When the style equals the enum's default value, no style-specific yaw is
                // computed and the raw look x is used as the turn input.
                if (m_MoveStyle != default(ICharacterLocomotion.MovementStyle))
                {
                    if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure)
                    {
                        Vector3 move = m_FinalMoveInput;
                        move.y = 0f;

                        // Aiming with m_FaceAimDirection on makes the body yaw match the camera's
                        // flattened heading.
                        if (m_FaceAimDirection && m_IsAiming)
                        {
                            Vector3 flatForward = m_CameraForward;
                            flatForward.y = 0f;
                            flatForward.Normalize();
                            float desiredAngle = Quaternion.LookRotation(flatForward).eulerAngles.y;

                            lookInput.x = desiredAngle;
                        }
                        else
                        {
                            // The yaw comes from last frame's m_FinalMoveInput, as set by Move:
                            // (1,0,0) gives 90 degrees and (0,0,1) gives 0.
                            float desiredAngle = Mathf.Atan2(m_FinalMoveInput.x, m_FinalMoveInput.z) * Mathf.Rad2Deg;
                            lookInput.x = desiredAngle;
                        }
                    }

                    if (m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonCombat)
                    {
                        // The camera heading is flattened to the horizontal plane and turned into
                        // a yaw angle in degrees.
                        Vector3 flatForward = m_CameraForward;
                        flatForward.y = 0f;
                        flatForward.Normalize();
                        float desiredAngle = Quaternion.LookRotation(flatForward).eulerAngles.y;

                        // Set directional input relative to character's turned angle
                        lookInput.x = desiredAngle;
                    }
                }

                // Convert input into props for the transform's drive model
                Quaternion turnRot = GetDesiredTurnRotation(lookInput.x);

                // Adventure moves relative to the camera. Other styles move relative to the
                // desired yaw: in Combat, a yaw of 90 degrees turns forward input (0,0,1) into
                // world (1,0,0).
                Vector3 flatMoveForward = m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure ? m_CameraForward : turnRot * Vector3.forward;
                flatMoveForward.y = 0f;
                flatMoveForward.Normalize();

                Vector3 flatRight = m_MoveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure ? m_CameraTransform.right : turnRot * Vector3.right;
                flatRight.y = 0f;
                flatRight.Normalize();

                // Find orientation for this frame
                Vector3 newMove = (moveInput.x * flatRight) + (moveInput.z * flatMoveForward);
                // Only x and z are replaced, so a vertical component from AdditionalMoveInput
                // survives and can start a jump.
                moveInput.x = newMove.x;
                moveInput.z = newMove.z;

                // This yaw is what the owner publishes and what Turn consumes on whichever
                // instance simulates.
                m_FinalTurnInput = lookInput.x;
            }

            m_FinalMoveInput = moveInput;
        }

        private void Update()
        {
            // A dead character skips input, networking, reconciliation and aim entirely.
            if (m_Dead)
            {
                return;
            }

            if (m_BoardAbility != null && m_BoardAbility.IsActive)
            {
                // While the board ability is active, the server only publishes its position and
                // this component does nothing else this frame.
                if (IsServer)
                {
                    m_NetworkedServerPosition.Value = m_Transform.position;
                }

                return;
            }

            // The owning instance reads input and publishes intent. Only the owner may write these
            // NetworkVariables.
            if ((IsClient && IsLocalPlayer) || IsOwner)
            {
                Vector2 input = m_PlayerInput.Move;

                // Sprinting follows the sprint input; it is suppressed while aiming unless
                // sprinting when aiming is allowed.
                m_IsSprinting = m_AllowSprintWhenAiming ? m_PlayerInput.Sprint : (!m_IsAiming && m_PlayerInput.Sprint);

                if (m_IsSprinting)
                {
                    // Doubling the stick vector doubles speed: full forward (0,1) becomes (0,2),
                    // which is 10 m/s with the default speed.
                    input *= 2f;
                }

                Vector3 moveInput = new Vector3(input.x, 0f, input.y) + m_AdditionalMoveInput;
                Vector2 lookInput = m_PlayerInput.Look;

                CalculateAndSubmitDesiredMovement(moveInput, lookInput);

                m_LookPosition = UpdateLookPosition();

                m_NetworkIsAiming.Value = m_IsAiming;
                m_NetworkedIsSprinting.Value = m_IsSprinting;
                m_NetworkedCameraForward.Value = m_CameraForward;
                m_NetworkedLookPosition.Value = m_LookPosition;

                m_NetworkedMoveInput.Value = m_FinalMoveInput;
                m_NetworkedTurnInput.Value = m_FinalTurnInput;

                // Owner authority: the owner simulates locally, anticipates its transform and
                // publishes the resulting position for the server.
                if (m_NetworkTransform && !m_IsServerAuthoritative)
                {
                    m_NetworkedIsGrounded.Value = m_IsGrounded;

                    Move(m_FinalMoveInput);
                    Turn(m_FinalTurnInput);

                    m_NetworkTransform.AnticipateMove(m_Transform.position);
                    m_NetworkTransform.AnticipateRotate(m_Transform.rotation);
                    m_NetworkedOwnerPosition.Value = m_Transform.position;
                }

                else if (m_IsServerAuthoritative && IsServer)
                {
                    Move(m_FinalMoveInput);
                    Turn(m_FinalTurnInput);
                }
            }

            else
            {
                // The server mirrors an owner-authoritative character by anticipating to the
                // owner's published position, keeping its own rotation.
                if (IsServer && m_NetworkTransform && !m_IsServerAuthoritative)
                {
                    m_NetworkTransform.AnticipateMove(m_NetworkedOwnerPosition.Value);
                    m_NetworkTransform.AnticipateRotate(m_Transform.rotation);
                }

                // Only pure remote clients with a network transform smooth between anticipated
                // states.
                if (!IsOwner && !IsServer && m_NetworkTransform)
                {
                    ApplySmoothing();
                    m_NetworkTransform.Smooth(m_PreviousAnticipatedState, m_NetworkTransform.AnticipatedState, 0.1f);
                }

                m_FinalMoveInput = m_NetworkedMoveInput.Value;
                m_FinalTurnInput = m_NetworkedTurnInput.Value;

                // Under server authority only the server simulates from the owner's inputs;
                // clients just read the networked state.
                if (m_IsServerAuthoritative)
                {
                    if (IsServer)
                    {
                        Move(m_FinalMoveInput);
                        Turn(m_FinalTurnInput);
                    }
                }

                else
                {
                    // Otherwise, the owner's grounded flag is adopted and the models' parent is
                    // kept aligned under the root as it is moved by the network.
                    m_IsGrounded = m_NetworkedIsGrounded.Value;
                    m_CharactersParentTransform.position = m_Transform.position + m_CharacterController.skinWidth * Vector3.down;
                }

                // Presentation state is copied from the owner so animation and aim agree across
                // instances.
                m_IsAiming = m_NetworkIsAiming.Value;
                m_IsSprinting = m_NetworkedIsSprinting.Value;
                m_CameraForward = m_NetworkedCameraForward.Value;
                m_LookPosition = m_NetworkedLookPosition.Value;
            }

            // Without any network transform each instance simulates on its own: the owner from its
            // inputs, the others from the networked ones.
            if (!m_NetworkTransform)
            {
                Move(m_FinalMoveInput);
                Turn(m_FinalTurnInput);
            }

            // Reconciliation runs before aiming, and both run on every instance that reaches this
            // point.
            Reconcile();
            UpdateAim();
        }

        private void ApplySmoothing()
        {
            if (m_NetworkTransform != null)
            {
                var newState = m_NetworkTransform.AnticipatedState;
                // Smooths from the state stored last frame to the current one, then stores the
                // current one as the starting point for the next call.
                m_NetworkTransform.Smooth(m_PreviousAnticipatedState, newState, 0.1f);

                m_PreviousAnticipatedState = newState;
            }
        }

        /// <summary>
        /// Reconciles the network transform when it deviates beyond <see cref="ReconcileSmoothThreshold"/> or <see cref="ReconcileSnapThreshold"/>.
        /// </summary>
        private void Reconcile()
        {
            if (!m_UseReconciliation)
            {
                return;
            }

            if (m_BoardAbility != null && m_BoardAbility.IsActive)
            {
                if (IsServer)
                {
                    m_NetworkedServerPosition.Value = m_Transform.position;
                }

                return;
            }

            // The server is the reference: it publishes its position each frame and never corrects
            // itself.
            if (IsServer)
            {
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            // With a network transform only the owning client reconciles; other clients follow the
            // transform.
            if (m_NetworkTransform && !IsOwner)
            {
                return;
            }

            Vector3 clientPosition = m_Transform.position;

            float distance = Vector3.Distance(m_NetworkedServerPosition.Value, clientPosition);
            // Above the snap threshold the position jumps straight to the server's, keeping the
            // current rotation.
            if (distance > ReconcileSnapThreshold)
            {
                Debug.Log($"[Client] SNAP Reconciliation. Deviation: {distance}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}");
                m_Transform.SetPositionAndRotation(m_NetworkedServerPosition.Value, m_Transform.rotation);
                Debug.Log($"[Client] Post-SNAP Reconciliation position: {m_Transform.position}");
            }

            else if (distance > ReconcileSmoothThreshold)
            {
                Debug.Log($"[Client] Smooth Reconciliation. Deviation: {distance}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}");
                // Between the thresholds the position moves a fraction deltaTime * 10 of the gap
                // each frame, a sixth at 60 fps.
                m_Transform.SetPositionAndRotation(Vector3.Lerp(m_Transform.position, m_NetworkedServerPosition.Value, Time.deltaTime * 10f), m_Transform.rotation);
                Debug.Log($"[Client] Post-reconciliation position: {m_Transform.position}");
            }
        }

        private Vector3 UpdateLookPosition()
        {
            Vector3 lookPosition;

            bool hasHit = false;

            // Casts from the camera along the stored camera forward against solid layers only, up
            // to the look distance.
            int hitCount = Physics.RaycastNonAlloc(m_CameraTransform.position, m_CameraForward, m_HitScanRaycastHits, m_LookDistance, m_SolidObjectLayers);

            // Starts with slot 0 so that, when every hit belongs to the character, the choice
            // stays on one of its own hits and is rejected below.
            RaycastHit closestHit = m_HitScanRaycastHits[0];
            float closestDistance = Mathf.Infinity;

            // The loop scans the whole buffer. Slots past hitCount are default structs with a null
            // transform, because the buffer is replaced after every call.
            for (int i = 0; i < m_HitScanRaycastHits.Length; i++)
            {
                // The character's own colliders are passed over, so the closest hit is one beyond them.
                if (m_HitScanRaycastHits[i].transform == null || m_HitScanRaycastHits[i].transform.root == m_Transform.root)
                {
                    continue;
                }

                if (m_HitScanRaycastHits[i].distance < closestDistance)
                {
                    closestHit = m_HitScanRaycastHits[i];
                    closestDistance = m_HitScanRaycastHits[i].distance;
                }
            }

            // A fresh buffer guarantees the next call sees no stale entries past its hit count.
            m_HitScanRaycastHits = new RaycastHit[m_MaxHitscanCollisionCount];

            // The body tests only the chosen closest hit, so hasHit ends true exactly when there
            // was at least one hit and that hit lies outside the character's hierarchy.
            for (int i = 0; i < hitCount; i++)
            {
                Transform hitTransform = closestHit.transform;
                GameObject hitObject = hitTransform.gameObject;

                if (hitObject == m_GameObject)
                {
                    continue;
                }

                if (hitObject.transform.root == m_GameObject.transform.root)
                {
                    continue;
                }

                hasHit = true;
                break;
            }

            if (hasHit)
            {
                lookPosition = closestHit.point;
            }

            else
            {
                // With no usable hit, the look point is the full look distance along the camera
                // forward.
                lookPosition = m_CameraTransform.position + (m_CameraForward) * m_LookDistance;
            }

            if (!m_UseSafeLook)
            {
                return lookPosition;
            }

            else
            {
                return GetSafeLookPosition(lookPosition);
            }
        }

        private void UpdateAim()
        {
            // On the first call the smoothed point jumps to the networked value so it does not
            // lerp in from the origin.
            if (!m_IsAimSynced)
            {
                m_IsAimSynced = true;
                m_LookPositionSmoothed = m_NetworkedLookPosition.Value;
            }

            // Every instance, the owner included, smooths toward the networked look point rather
            // than its local one.
            Vector3 newLookPosition = Vector3.Lerp(m_LookPositionSmoothed, m_NetworkedLookPosition.Value, Time.deltaTime * m_AimSpeed);
            m_LookPositionSmoothed = newLookPosition;

            OnAimVectorUpdated?.Invoke(newLookPosition);
        }

        private Vector3 GetSafeLookPosition(Vector3 targetPosition)
        {
            // Without an aim transform the unchecked target is returned and an error is logged
            // each call.
            if (m_AimTransform == null)
            {
                Debug.LogError("Aim transform is null, please assign a transform to the aim transform field.");
                return targetPosition;
            }

            Vector3 currentForward = m_AimTransform.forward;
            Vector3 targetForward = (targetPosition - m_AimTransform.position).normalized;
            float distanceToTarget = Vector3.Distance(m_AimTransform.position, targetPosition);

            // The angle is measured against the aim transform's own forward, and the distance
            // against its position.
            bool exceedsAngleLimit = Vector3.Angle(currentForward, targetForward) > m_MaxLookAngle;
            bool exceedsDistanceLimit = distanceToTarget < m_MinLookDistance;

            m_ExceedsDistanceLimit = exceedsDistanceLimit;

            Vector3 currentLookForward = m_CharactersParentTransform.forward;

            // When the body has turned more than the cap away from the stored safe direction, that
            // direction resets to the body's forward.
            if (Vector3.Angle(currentLookForward, m_LastSafeLookVector) > m_MaxLookAngle)
            {
                m_LastSafeLookVector = currentLookForward;
            }

            Vector3 lookToUse = targetForward;

            // Too wide or too close a target is replaced by a direction 20 percent of the way from
            // the last safe direction toward the body's forward.
            if (exceedsAngleLimit || exceedsDistanceLimit)
            {
                lookToUse = Vector3.Slerp(m_LastSafeLookVector, currentLookForward, 0.2f);
            }

            m_LastSafeLookVector = lookToUse;

            // The result keeps the target's distance, so a replaced target behind the character
            // becomes a point at the same range in a safe direction.
            return m_AimTransform.position + (lookToUse * distanceToTarget);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool transmit = true)
        {
            if (transmit)
            {
                // Only a non-server owner forwards the teleport; a host, or a call with transmit
                // false, stays local.
                if (!IsServer && IsOwner)
                {
                    SetPositionAndRotationServerRpc(position, rotation);
                }
            }

            m_Transform.SetPositionAndRotation(position, rotation);
            // The models' parent is reset under the root so both share the new pose.
            m_CharactersParentTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        #region RPC
        [ServerRpc]
        public void SetPositionAndRotationServerRpc(Vector3 position, Quaternion rotation)
        {
            // Colliders are turned off around the teleport and turned back on right after it.
            for (int i = 0; i < m_Colliders.Count; i++)
            {
                m_Colliders[i].enabled = false;
            }

            m_Transform.SetPositionAndRotation(position, rotation);
            m_CharactersParentTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            for (int i = 0; i < m_Colliders.Count; i++)
            {
                m_Colliders[i].enabled = true;
            }
        }
        #endregion
        /// <summary>
        /// Same as SetPositionAndRotation but in the parent's space; here the local change is
        /// applied before the RPC is sent.
        /// </summary>
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation, bool transmit = true)
        {
            m_Transform.SetLocalPositionAndRotation(position, rotation);
            m_CharactersParentTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            if (transmit)
            {
                if (!IsServer && IsOwner)
                {
                    SetLocalPositionAndRotationServerRpc(position, rotation);
                }
            }
        }
        #region RPC
        [ServerRpc]
        public void SetLocalPositionAndRotationServerRpc(Vector3 position, Quaternion rotation)
        {
            m_Transform.SetLocalPositionAndRotation(position, rotation);
            m_CharactersParentTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }
        #endregion

        protected virtual void StoreGroundInfo()
        {
            // Ground state is cleared first, so a miss leaves the character airborne for the next
            // Move.
            m_LastGroundHitTransform = m_GroundHitTransform;
            m_IsGrounded = false;
            m_GroundHitTransform = null;

            // The sphere starts one radius above the root, so its lowest point begins at root
            // height and sweeps skinWidth + 0.1 further down: 0.18 m with a skin width of 0.08.
            if (Physics.SphereCast(new Ray(Transform.position + Vector3.up * Radius, Vector3.down), Radius, out m_GroundHit, m_CharacterController.skinWidth + 0.1f, m_SolidObjectLayers))
            {
                m_GroundHitTransform = m_GroundHit.transform;
                m_IsGrounded = true;
            }

            // The first frame of a fall is one that moves down, has no ground now, had ground last
            // pass and is not part of a jump.
            if (m_FinalMoveInput.y < 0 && m_GroundHitTransform == null && m_LastGroundHitTransform != null && !IsJumping)
            {
                SetFallHeight(Transform.position.y);
            }
        }

        private void SetFallHeight(float height)
        {
            // Only logs the starting height on screen.
            OnScreenDebug.Log("Start falling from " + height + "m", true, -1);
        }

        /// <summary>
        /// Unity calls this when CharacterController.Move touches a collider. The filters pass only
        /// with pushing enabled, a non-static object in a solid layer with a rigidbody, no
        /// kinematic body on the server, and the push interval elapsed.
        /// </summary>
        protected virtual void OnControllerColliderHit(ControllerColliderHit hit)
        {
            if (!m_CanPushRigidBodies)
            {
                return;
            }

            if (hit.gameObject.isStatic)
            {
                return;
            }

            // Layer test by bit mask: an object on layer 3 passes only if bit 8 (1 << 3) is set in
            // the mask.
            if ((m_SolidObjectLayers.value & (1 << hit.gameObject.layer)) == 0)
            {
                return;
            }

            Rigidbody hitRigidbody = hit.collider.attachedRigidbody;

            if (hitRigidbody == null)
            {
                return;
            }

            if (IsServer && hitRigidbody.isKinematic)
            {
                return;
            }

            if (Time.time < m_NextAllowedPushTime)
            {
                return;
            }

            // With the default 0.1 s interval, at most one contact per 0.1 s gets past these
            // checks.
            m_NextAllowedPushTime = Time.time + PhysicsPushInterval;
        }

        /// <summary>
        /// Pushes a rigidbody with the defined force (<see cref="PhysicsPushForce"/>) and mode (<see cref="PushForceMode"/>)
        /// </summary>
        /// <param name="rigidbody">Target rigidbody (e.g. found with <see cref="RaycastHit"/> or <see cref="ControllerColliderHit"/>)</param>
        /// <param name="moveDirection">Applied force direction</param>
        /// <param name="pushForceMode">The method of applying the force</param>
        /// <param name="point">The point the force is applied at (uses closestPointOnBounds by default)</param>
        public void PushRigidbody(Rigidbody rigidbody, Vector3 moveDirection, PushForceMode pushForceMode, Vector3 point)
        {
            // A zero push force disables every overload at once.
            if (PhysicsPushForce == 0f)
            {
                return;
            }

            switch (pushForceMode)
            {
                case PushForceMode.Simplified:
                    {
                        Vector3 forceDirection = new Vector3(moveDirection.x, 0f, moveDirection.z).normalized;
                        // The body's velocity is replaced rather than added to, scaled by force
                        // over mass: force 5 on mass 2 gives a factor of 2.5.
                        rigidbody.linearVelocity = forceDirection.HorizontalVector() * (PhysicsPushForce / rigidbody.mass);
                        break;
                    }
                case PushForceMode.Kinetic:
                    // Contacts farther than the controller radius, measured horizontally, get a
                    // horizontal force; nearer ones get the full direction including vertical.
                    // Both are scaled by 5 * 15 = 75 with the defaults.
                    float pushDistance = Vector3.Distance(m_Transform.position.HorizontalVector(), point.HorizontalVector());

                    if (pushDistance > m_CharacterController.radius)
                    {
                        rigidbody.AddForceAtPosition(moveDirection.HorizontalVector() * (PhysicsPushForce * KINETIC_PUSHFORCE_MULTIPLIER), point);
                    }

                    else
                    {
                        rigidbody.AddForceAtPosition(moveDirection * (PhysicsPushForce * KINETIC_PUSHFORCE_MULTIPLIER), point);
                    }

                    break;
            }
        }

        /// <summary>
        /// Pushes a rigidbody with the defined force (<see cref="PhysicsPushForce"/>) and mode (<paramref name="pushForceMode"/>)
        /// </summary>
        /// <param name="rigidbody">Target rigidbody</param>
        /// <param name="moveDirection">Applied force direction</param>
        /// <param name="pushForceMode">The method of applying the force</param>
        public void PushRigidbody(Rigidbody rigidbody, Vector3 moveDirection, PushForceMode pushForceMode)
        {
            // Simplified ignores the point, so zero is passed. Kinetic uses the rigidbody bounds
            // point closest to the centre of the character's capsule.
            PushRigidbody(rigidbody, moveDirection, pushForceMode, pushForceMode == PushForceMode.Simplified ? Vector3.zero : rigidbody.ClosestPointOnBounds(Collider.bounds.center));
        }

        /// <summary>
        /// Pushes a rigidbody with the defined force (<see cref="PhysicsPushForce"/>) and mode (<see cref="PushForceMode"/>)
        /// </summary>
        /// <param name="rigidbody">Target rigidbody</param>
        /// <param name="moveDirection">Applied force direction</param>
        public void PushRigidbody(Rigidbody rigidbody, Vector3 moveDirection)
        {
            // Uses the component's configured PhysicsPushMode and picks the point the same way as
            // the overload above.
            PushRigidbody(rigidbody, moveDirection, PhysicsPushMode, PhysicsPushMode == PushForceMode.Simplified ? Vector3.zero : rigidbody.ClosestPointOnBounds(Collider.bounds.center));
        }

        /// <summary>
        /// Pushes a rigidbody with the defined force (<see cref="PhysicsPushForce"/>) and mode (<see cref="PushForceMode"/>)
        /// </summary>
        /// <param name="rigidbody">Target rigidbody</param>
        /// <param name="moveDirection">Applied force direction</param>
        /// <param name="point">The point the force is applied at (uses closestPointOnBounds by default)</param>
        public void PushRigidbody(Rigidbody rigidbody, Vector3 moveDirection, Vector3 point)
        {
            PushRigidbody(rigidbody, moveDirection, PhysicsPushMode, point);
        }

        /// <summary>
        /// Adjusts the height of the character controller and colliders.
        /// </summary>
        /// <param name="height"></param>
        public void AdjustHeight(float height)
        {
            // Center y is set to half the height, so the capsule's bottom stays at local y 0:
            // height 1 gives center 0.5.
            if (m_CharacterController == null)
            {
                return;
            }

            m_CharacterController.height = height;
            m_CharacterController.center = new Vector3(m_CharacterController.center.x, height / 2f, m_CharacterController.center.z);

            // The capsule collider gets the same height and center, with x and z taken from the
            // controller's center.
            m_Collider.height = height;
            m_Collider.center = new Vector3(m_CharacterController.center.x, height / 2f, m_CharacterController.center.z);
        }

        /// <summary>
        /// Adjusts the height of the character controller and colliders with an additional offset (<paramref name="centerOffset"/>).
        /// </summary>
        /// <param name="height"></param>
        /// <param name="centerOffset"></param>
        public void AdjustHeight(float height, float centerOffset)
        {
            // Same as the other AdjustHeight, but the bottom sits at centerOffset: height 1 with
            // offset 0.2 gives center 0.7.
            if (m_CharacterController == null)
            {
                return;
            }

            m_CharacterController.height = height;
            m_CharacterController.center = new Vector3(m_CharacterController.center.x, height / 2f + centerOffset, m_CharacterController.center.z);

            m_Collider.height = height;
            m_Collider.center = new Vector3(m_CharacterController.center.x, height / 2f + centerOffset, m_CharacterController.center.z);
        }

        #endregion

        #region CLASSES

        /// <summary>
        /// Serializable base for pluggable rotation behaviour, carrying a rotational speed and an
        /// abstract Rotate that subclasses implement.
        /// </summary>
        [Serializable]
        public abstract class MoveStyle
        {
            /// <summary>
            /// Defines the character's rotational speed.
            /// </summary>
            [SerializeField]
            protected float m_RotationalSpeed = 1f;
            protected abstract void Rotate(Vector2 input, float tickDeltaTime);
        }

        /// <summary>
        /// This MoveStyle allows a character to rotate to face it's forward direction. Good for games where the players will be shooting lots of bullets.
        /// </summary>
        public class ThirdPersonCombat : MoveStyle
        {
            /// <summary>
            /// Separate from the MovementStyle enum value of the same name. Input below a squared
            /// magnitude of 0.01, a length of 0.1, keeps the previous yaw target, and the transform
            /// then lerps toward that target by tickDeltaTime * m_RotationalSpeed.
            /// </summary>
            protected override void Rotate(Vector2 input, float tickDeltaTime)
            {
                if (input.sqrMagnitude > 0.01f)
                {
                    m_LastRotationalInput = input.x;
                }

                float turnRot = Mathf.LerpAngle(m_CharacterTransform.eulerAngles.y, m_LastRotationalInput, tickDeltaTime * m_RotationalSpeed);
                m_CharacterTransform.rotation = Quaternion.Euler(0f, turnRot, 0f);
            }

            private Transform m_CharacterTransform;

            private float m_LastRotationalInput;
        }

        #endregion
    }
}
