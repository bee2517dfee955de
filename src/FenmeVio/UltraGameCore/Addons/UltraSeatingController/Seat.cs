/*
 * Per-seat configuration for a vehicle: camera limits, zoom and field-of-view settings, IK search
 * roots, and what to toggle while the seat is used. It also holds runtime state: the occupying
 * client IDs, the character and cached lookups. GetAbilityIKTargets gathers IK targets once and
 * then reuses them. HandleComponents is called with true when the seat becomes active and false
 * when it is left. It applies or reverts the Rigidbody interpolation override and flips the listed
 * components and GameObjects. VehicleWeaponShooter pairs each controllable VehicleWeapon with its
 * fire input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Camera;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// A Seat in a car
    /// </summary>
    [Serializable]
    public class Seat
    {
        /// <summary>
        /// Type is only stored and exposed here; nothing in this class branches on it.
        /// </summary>
        public enum SeatType { Driver, Gunner, Passenger }

        [Tooltip("Optionally name the seat")]
        [SerializeField] protected string m_Name = "New Seat";

        [Tooltip("The unique Animator identifier for this the seat. This value is used within the AbilityIntData parameter of the character's animator.")]
        [SerializeField] protected int m_AnimatorID = 14;

        [Tooltip("What kind of seat is this? Driver will allow control of vehicle..")]
        [SerializeField] protected SeatType m_Type;

        /// <summary>
        /// x is the minimum and y the maximum pitch in degrees. The pair is passed out unchanged
        /// through CamPitchLimit.
        /// </summary>
        [Tooltip("Basic camera pitch limits (min/max)")]
        [SerializeField] protected Vector2 m_CamPitchLimit = new Vector2(-30, 30);

        [Tooltip("Basic camera yaw limit")]
        [SerializeField] private float m_CamYawLimit = 70;


        /// <summary>
        /// Required. Transform, HandleComponents and the automatic IK search all dereference this
        /// without a null check, so leaving it unassigned throws on first use.
        /// </summary>
        [Tooltip("Neccessary, This is where the player will be positioned")]
        [SerializeField] protected GameObject m_SeatPosition;


        /// <summary>
        /// Only takes effect when fewer than two IK roots are assigned. With both hand and feet
        /// roots set, the seat object is never searched.
        /// </summary>
        [Tooltip("Automatically find all IKTarget components from Seat Position object and its children?")]
        [SerializeField] protected bool m_AutoFindIKLinks = true;

        [Tooltip("Optional, useful for turrets or objects that need a 'top and bottom' setup \n eg feet planted, hands move with gun = set hands root as IkLinksRoot, and feet child to the 'Seat' \n \n DEFAULT: will find all AbilityIKTarget components from Seat Object and its children")]
        [SerializeField] protected Transform m_HandIkLinksRoot;

        [Tooltip("Optional, useful for turrets or objects that need a 'top and bottom' setup \n eg feet planted, hands move with gun = set hands root as IkLinksRoot, and feet child to the 'Seat' \n \n DEFAULT: will find all AbilityIKTarget components from Seat Object and its children")]
        [SerializeField] protected Transform m_FeetIkLinksRoot;


        [Tooltip("Useful to set states independently per seat")]
        [SerializeField] protected string m_OverrideState;

        [Tooltip("Useful to allow or restrict camera and upper body rotations")]
        [SerializeField] protected bool m_AllowLookInput = true;

        [Tooltip("Useful to allow or restrict base character rotations, recommended to be true")]
        [SerializeField] protected bool m_ForceIndependentLook = true;

        [Tooltip("Skip animations and teleport to the seat when entering or exiting?")]
        [SerializeField] protected bool m_TeleportToSeat = true;

        [Tooltip("Does this seat allow aiming?")]
        [SerializeField] protected bool m_CanAim;

        [Tooltip("Should the character be visible while in this seat?")]
        [SerializeField] protected bool m_VisiblePlayer = true;

        [SerializeField]
        [Tooltip("Should the character be invincible while in this seat?")]
        protected bool m_InvinciblePlayer;

        [Tooltip("Any Vehicle Weapon Shooters that this seat can control should be added to this list")]
        [SerializeField, NonReorderable] protected List<VehicleWeaponShooter> m_ControllableVehicleWeapons = new();

        [Tooltip("Components that should be enabled when seat is active")]
        [SerializeField, NonReorderable] protected Behaviour[] m_ComponentsToEnable;

        [Tooltip("Components that should be disabled when seat is active")]
        [SerializeField, NonReorderable] protected Behaviour[] m_ComponentsToDisable;

        [Tooltip("GameObjects that should be enabled when seat is active")]
        [SerializeField, NonReorderable] protected GameObject[] m_GameObjectsToEnable;

        [Tooltip("GameObjects that should be disabled when seat is active")]
        [SerializeField, NonReorderable] protected GameObject[] m_GameObjectsToDisable;

        /// <summary>
        /// Hidden in the inspector, so it keeps its serialized value, 0 by default. It is only read
        /// back through AllowEquippedSlotsMask.
        /// </summary>
        [Tooltip("-1 for all slots, 0 for none, 1 for slot one etc etc")]
        [SerializeField, HideInInspector]
        protected int m_AllowEquippedSlotsMask;


        [Tooltip("Required for seats with vehicle weapons, the camera pivot transform to use, should be a child of a VehicleWeaponShooter.ObjectToRotate")]
        [SerializeField] protected Transform m_CameraPivot;

        [Tooltip("Optionally force use of Vehicle Weapon View, the camera pivot transform must be set.\nUseful for Aircraft that need a still camera, or for a pivot that has custom move/rotate input.")]
        [SerializeField] protected bool m_UseCustomCameraPivot;

        /// <summary>
        /// -1 is the no-override value. This class only stores it; it does not interpret it.
        /// </summary>
        [Tooltip("Optionally override camera field of view, -1 will not override")]
        [SerializeField] protected float m_FieldOfView = -1f;

        [Tooltip("Transition speed when modifying base field of view")]
        [SerializeField] protected float m_FieldOfViewTransitionDuration = 0.25f;

        [Tooltip("Optionally override camera field of view when zooming")]
        [SerializeField] protected float m_FieldOfViewMultiplierZooming = 0.5f;


        [Tooltip("Input for zooming in and out")]
        [SerializeField] protected string m_ZoomInput = "Zoom";

        [SerializeField] protected bool m_HoldToZoom = true;

        [Tooltip("Transition speed when zooming in")]
        [SerializeField] protected float m_ZoomInDuration = 0.25f;

        [Tooltip("Transition speed when zooming out")]
        [SerializeField] protected float m_ZoomOutDuration = 0.25f;


        [SerializeField, Tooltip("Should the character HUD be hidden?")]
        protected bool m_HideCharacterHUD = true;

        [Tooltip("Optionally make use of the RCC Camera Controller, only really suitable as driver")]
        [SerializeField] protected bool m_UseRCCCarCameraController;

        [Tooltip("Optionally make use of the Car Camera Controller, only really suitable as driver")]
        [SerializeField] protected bool m_UseCarCameraController;

        [Tooltip("Does this seat allow view perspective to be changed?")]
        [SerializeField] protected bool m_CanChangePerspective;

        [Tooltip("Should the third person arms be shown instead of the first person arms?")]
        [SerializeField] protected bool m_HideFirstPersonArms;

        [Tooltip("Should the Third Person camera pitch and yaw be synced with first person pitch and yaw?")]
        [SerializeField] protected bool m_AffectThirdPersonCamLimits = true;


        /// <summary>
        /// The enum default is None. HandleComponents assigns this value whenever the seat becomes
        /// active, so an unset seat turns off interpolation on the vehicle body while occupied.
        /// </summary>
        [Tooltip("Optionally override the BoardSource RigidbodyInterpolation while in this seat (Locally only).")]
        [SerializeField] protected RigidbodyInterpolation m_RigidbodyInterpolation;

        [Tooltip("Should the character be interpolated when in this seat?")]
        [SerializeField] protected bool m_CharacterInterpolation;


        [Tooltip("Optionally override the camera for this seat.")]
        [SerializeField] protected CameraController m_OverrideCamera;


        [Tooltip("The offset of the character collider from the seat position.")]
        [SerializeField] protected float m_CharacterColliderOffset = 0.25f;

        [Tooltip("The height of the character collider while in this seat.")]
        [SerializeField] protected float m_CharacterColliderHeight = 1f;


        /// <summary>
        /// Raised by HandleComponents with the seat's new active state. It fires after the
        /// interpolation change and before any component or GameObject is toggled.
        /// </summary>
        [Tooltip("The Unity Event to invoke when the seat is set active or inactive.")]
        [SerializeField] protected UnityBoolEvent m_SetSeatUnityEvent;


        /// <summary>
        /// ulong.MaxValue marks the seat as free. SeatChangeData treats any client ID below
        /// MaxValue as an active seat, so these must be reset to MaxValue when the occupant leaves.
        /// </summary>
        public ulong ClientID { get; set; } = ulong.MaxValue;
        public ulong ClientNetworkObjectID { get; set; } = ulong.MaxValue;


        public int AnimatorID { get => m_AnimatorID; }
        public string ZoomInput { get => m_ZoomInput; }
        public bool UseCustomCameraPivot { get => m_UseCustomCameraPivot; }
        public bool UseRCCCarCameraController { get => m_UseRCCCarCameraController; }
        public bool UseCarCameraController { get => m_UseCarCameraController; }
        public bool HideCharacterHUD { get => m_HideCharacterHUD;}
        public bool CanChangePerspective { get => m_CanChangePerspective; }
        public bool HideFirstPersonArms { get => m_HideFirstPersonArms; }
        public bool AffectThirdPersonCamLimits { get => m_AffectThirdPersonCamLimits; }


        public string Name { get => m_Name; set => m_Name = value; }
        public SeatType Type { get => m_Type; set => m_Type = value; }
        /// <summary>
        /// Alias for m_SeatPosition. Replacing it does not refresh an already cached Transform.
        /// </summary>
        public GameObject GameObject { get => m_SeatPosition; set => m_SeatPosition = value; }
        public string OverrideState { get => m_OverrideState; }
        public Vector2 CamPitchLimit { get => m_CamPitchLimit; }
        public float CamYawLimit { get => m_CamYawLimit; }

        /// <summary>
        /// Caches the seat position's transform on first read. Unity's null check makes it re-read
        /// if the cached transform was destroyed.
        /// </summary>
        public Transform Transform 
        {
            get
            {
                if (!m_Transform)
                {
                    m_Transform = m_SeatPosition.transform;
                }

                return m_Transform;
            }
        }


        public Transform CameraPivot { get => m_CameraPivot; set => m_CameraPivot = value; }


        public bool AutoFindIKLinks { get=> m_AutoFindIKLinks; set => m_AutoFindIKLinks = value; }
        public Transform HandIkLinksRoot { get => m_HandIkLinksRoot; set => m_HandIkLinksRoot = value; }
        public Transform FeetIkLinksRoot { get => m_FeetIkLinksRoot; set => m_FeetIkLinksRoot = value; }

        public bool ForceIndependentLook { get => m_ForceIndependentLook; }
        public bool TeleportToSeat { get => m_TeleportToSeat; }

        public bool CanAim { get => m_CanAim; }
        public bool VisiblePlayer { get => m_VisiblePlayer; set => m_VisiblePlayer = value; }
        public bool InvinciblePlayer
        {
            get => m_InvinciblePlayer;
            set => m_InvinciblePlayer = value;
        }

        public List<VehicleWeaponShooter> ControllableVehicleWeapons { get => m_ControllableVehicleWeapons; set => m_ControllableVehicleWeapons = value; }

        public Behaviour[] ComponentsToEnable { get => m_ComponentsToEnable; }
        public Behaviour[] ComponentsToDisable { get => m_ComponentsToDisable; }
        public int AllowEquippedSlotsMask { get => m_AllowEquippedSlotsMask; }

        /// <summary>
        /// Plain storage. Nothing in this class sets or clears it during HandleComponents.
        /// </summary>
        public GameObject Character { get => m_Character; set => m_Character = value; }

        public float FieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float FieldOfViewTransitionDuration { get => m_FieldOfViewTransitionDuration; set => m_FieldOfViewTransitionDuration = value; }
        public float FieldOfViewMultiplierZooming { get => m_FieldOfViewMultiplierZooming; set => m_FieldOfViewMultiplierZooming = value; }

        public float ZoomInDuration { get => m_ZoomInDuration; set => m_ZoomInDuration = value; }
        public float ZoomOutDuration { get => m_ZoomOutDuration; set => m_ZoomOutDuration = value; }
        public bool HoldToZoom { get => m_HoldToZoom; set => m_HoldToZoom = value; }

        public bool AllowLookInput { get => m_AllowLookInput; set => m_AllowLookInput = value; }


        /// <summary>
        /// The search runs only once per Seat instance, because m_Init is set first. Roots or
        /// hierarchy changed later are not picked up. Targets are added in order: hand root, feet
        /// root, then the seat object's active children, then its inactive ones. Duplicates are
        /// skipped. Each call returns a fresh array copy of the gathered list, or null when it is
        /// empty.
        /// </summary>
        public IKTarget[] GetAbilityIKTargets 
        { 
            get 
            {
                if (!m_Init)
                {
                    // Initialize the IK targets if not already done
                    m_Init = true;

                    // Reused for each search pass. Each pass overwrites it before reading.
                    IKTarget[] ikTargets;

                    // Counts how many of the two optional roots are assigned. This decides whether
                    // the whole seat object is also searched. For example, with only a hand root
                    // set the count is 1, so the seat-wide passes still run and add any targets
                    // the hand root missed.
                    int numberOfRoots = 0;

                    // Find all IK targets in the hand and feet roots
                    if (HandIkLinksRoot != null)
                    {
                        numberOfRoots++;
                        ikTargets = HandIkLinksRoot.GetComponentsInChildren<IKTarget>();

                        // Check if there are any IK targets found in the hand root
                        if (ikTargets != null && ikTargets.Length > 0)
                        {
                            for (int i = 0; i < ikTargets.Length; i++)
                            {
                                // Add the IK target to the list if it is not already present
                                if (!m_AbilityIKTargets.Contains(ikTargets[i]))
                                {
                                    m_AbilityIKTargets.Add(ikTargets[i]);
                                }
                            }
                        }
                    }


                    // The feet root is searched the same way. Targets shared with the hand root
                    // are kept once, in hand-root order.
                    if (FeetIkLinksRoot != null)
                    {
                        numberOfRoots++;
                        ikTargets = FeetIkLinksRoot.GetComponentsInChildren<IKTarget>();
                        if (ikTargets != null && ikTargets.Length > 0)
                        {
                            for (int i = 0; i < ikTargets.Length; i++)
                            {
                                // Add the IK target to the list if it is not already present
                                if (!m_AbilityIKTargets.Contains(ikTargets[i]))
                                {
                                    m_AbilityIKTargets.Add(ikTargets[i]);
                                }
                            }
                        }
                    }

                    // With fewer than two roots and automatic finding on, the search covers
                    // everything under the seat object. The inactive-including pass below may add
                    // targets that this pass skipped.
                    if (numberOfRoots < 2 && m_AutoFindIKLinks)
                    {
                        // GameObject is the m_SeatPosition alias. This overload skips inactive
                        // objects.
                        ikTargets = GameObject.GetComponentsInChildren<IKTarget>();
                        if (ikTargets != null && ikTargets.Length > 0)
                        {
                            for (int i = 0; i < ikTargets.Length; i++)
                            {
                                // Add the IK target to the list if it is not already present
                                if (!m_AbilityIKTargets.Contains(ikTargets[i]))
                                {
                                    m_AbilityIKTargets.Add(ikTargets[i]);
                                }
                            }
                        }
                    }

                    // This second pass includes inactive children, so it appends only the targets
                    // the previous pass skipped.
                    if (numberOfRoots < 2 && m_AutoFindIKLinks)
                    {
                        // Find all IK targets in the seat position 
                        ikTargets = m_SeatPosition.GetComponentsInChildren<IKTarget>(true);
                        if (ikTargets != null && ikTargets.Length > 0)
                        {
                            for (int i = 0; i < ikTargets.Length; i++)
                            {
                                // Add the IK target to the list if it is not already present
                                if (!m_AbilityIKTargets.Contains(ikTargets[i]))
                                {
                                    m_AbilityIKTargets.Add(ikTargets[i]);
                                }
                            }
                        }
                    }


                }


                // An empty list gives null rather than a zero-length array, so callers must
                // null-check.
                if (m_AbilityIKTargets == null || (m_AbilityIKTargets != null && m_AbilityIKTargets.Count < 1))
                {
                    // no ik targets found so return null
                    return null;
                }

                return m_AbilityIKTargets.ToArray();

            } 
        }

        public bool CharacterInterpolation { get => m_CharacterInterpolation; }


        public CameraController OverrideCamera { get => m_OverrideCamera; set => m_OverrideCamera = value; }
        public float CharacterColliderOffset { get => m_CharacterColliderOffset; set => m_CharacterColliderOffset = value; }
        public float CharacterColliderHeight { get => m_CharacterColliderHeight; set => m_CharacterColliderHeight = value; }

        /// <summary>
        /// Lives as long as the Seat. Because of m_Init it is filled only once and never cleared
        /// here.
        /// </summary>
        protected List<IKTarget> m_AbilityIKTargets = new List<IKTarget>();

        private GameObject m_Character;
        private Transform m_Transform;
        /// <summary>
        /// Set before the IK search runs, so the search happens at most once per instance.
        /// </summary>
        private bool m_Init;
        /// <summary>
        /// Captured once, the first time HandleComponents finds a BoardSource with a Rigidbody,
        /// before this seat applies its override. Every later deactivation restores this value.
        /// </summary>
        private RigidbodyInterpolation m_OriginalRigidbodyInterpolation;
        /// <summary>
        /// Found lazily by HandleComponents from the seat position upward through its parents. If
        /// none is found, the lookup is retried on the next call.
        /// </summary>
        private BoardSource m_BoardSource;


        /// <summary>
        /// Called with true when the seat becomes active and false when it is left. The toggles set
        /// fixed states rather than restoring previous ones. For example, a component in
        /// ComponentsToEnable that was already enabled before anyone sat down ends up disabled
        /// after the seat is left.
        /// </summary>
        public void HandleComponents(bool seatActive)
        {
            // Fills the same cache as the Transform property, so this works even if Transform was
            // never read.
            if (!m_Transform)
            {
                m_Transform = m_SeatPosition.transform;
            }

            // The original interpolation is read in the same step that finds the BoardSource. This
            // ensures it is taken before this seat changes it.
            if(!m_BoardSource)
            {
                m_BoardSource = m_Transform.GetComponentInParent<BoardSource>();
                if (m_BoardSource != null && m_BoardSource.RigidBody)
                {
                    m_OriginalRigidbodyInterpolation = m_BoardSource.RigidBody.interpolation;
                }
            }

            // A vehicle without a BoardSource or Rigidbody skips the interpolation override but
            // still gets the event and the toggles.
            if (m_BoardSource != null && m_BoardSource.RigidBody)
            {
                if(seatActive)
                {
                    m_BoardSource.RigidBody.interpolation = m_RigidbodyInterpolation;
                }
                else
                {
                    m_BoardSource.RigidBody.interpolation = m_OriginalRigidbodyInterpolation;
                }
            }

            // The null-conditional leaves a seat without an assigned event silent instead of
            // throwing.
            m_SetSeatUnityEvent?.Invoke(seatActive);

            // components on
            if (m_ComponentsToEnable != null && m_ComponentsToEnable.Length > 0)
            {
                // Null or destroyed entries are skipped, so gaps in the inspector arrays are
                // harmless.
                for (int i = 0; i < m_ComponentsToEnable.Length; i++)
                {
                    if (m_ComponentsToEnable[i])
                    {
                        m_ComponentsToEnable[i].enabled = seatActive;
                    }
                }
            }

            // The inverse list: these go off while seated and back on when the seat is left.
            if (m_ComponentsToDisable != null && m_ComponentsToDisable.Length > 0)
            {
                for (int i = 0; i < m_ComponentsToDisable.Length; i++)
                {
                    if (m_ComponentsToDisable[i])
                    {
                        m_ComponentsToDisable[i].enabled = !seatActive;
                    }
                }
            }


            // gameobjects on
            if (m_GameObjectsToEnable != null && m_GameObjectsToEnable.Length > 0)
            {
                // The GameObject lists follow the same on and off rule through SetActive.
                for (int i = 0; i < m_GameObjectsToEnable.Length; i++)
                {
                    if (m_GameObjectsToEnable[i])
                    {
                        m_GameObjectsToEnable[i].SetActive(seatActive);
                    }
                }
            }

            // Deactivating an object here also deactivates its children in the hierarchy.
            if (m_GameObjectsToDisable != null && m_GameObjectsToDisable.Length > 0)
            {
                for (int i = 0; i < m_GameObjectsToDisable.Length; i++)
                {
                    if (m_GameObjectsToDisable[i])
                    {
                        m_GameObjectsToDisable[i].SetActive(!seatActive);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Links one VehicleWeapon to the fire input that drives it. InputFireCommand is a named
    /// command, "Fire1" by default. FireInputOverride is an optional Input System action.
    /// </summary>
    [Serializable]
    public class VehicleWeaponShooter
    {
        public string InputFireCommand { get => m_InputFireCommand; set => m_InputFireCommand = value; }
        /// <summary>
        /// Reading this enables the action the first time it has bindings. With no bindings it
        /// returns null, so no override is reported.
        /// </summary>
        public UnityEngine.InputSystem.InputAction FireInputOverride 
        { 
            get 
            {
                if(m_FireInputOverride.bindings.Count > 0)
                {
                    // Check if the input action is enabled
                    if (!m_FireInputOverride.enabled)
                    {
                        m_FireInputOverride.Enable();
                    }
                    return m_FireInputOverride; 
                }

                return null; 
            } 
            set => m_FireInputOverride = value; 
        }


        public VehicleWeapon Weapon { get => m_Weapon; }

        [SerializeField] protected VehicleWeapon m_Weapon;
        [SerializeField] protected string m_InputFireCommand = "Fire1";

        [Tooltip("Double click your created action to add your binding.")]
        [SerializeField] protected UnityEngine.InputSystem.InputAction m_FireInputOverride;


        /// <summary>
        /// Register the local player and camera controller with the Vehicle Weapon
        /// </summary>
        public void Register(GameObject localPlayer, CameraController cameraController)
        {
            m_Weapon.Register(localPlayer, cameraController);
        }

        /// <summary>
        /// Clears the weapon's registration by passing null for both the player and the camera
        /// controller.
        /// </summary>
        public void Unregister()
        {
            m_Weapon.Register(null, null);
        }
    }
}
