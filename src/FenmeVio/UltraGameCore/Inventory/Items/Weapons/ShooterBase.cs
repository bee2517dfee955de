/*
 * Turns a use request into hitscan shots or spawned projectiles on a networked weapon, and plays
 * their effects on every peer. Initialize runs at network spawn to cache components and fill the
 * clip and reserve, and Register binds or clears the owner. Trigger or IsFiring keeps a use window
 * open, and Update calls TryFire each frame inside it. TryFire gates on CanUseWeapon, then calls
 * Fire directly or schedules a burst of Fire calls. Fire spends rounds and hands each shot to the
 * server, directly or by RPC. The server raycasts or spawns the projectile and broadcasts tracers
 * and hit effects; recoil, shells, smoke, flash and sound run locally and on the other peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FenmeVio.Shared.CustomProperties;
using FenmeVio.Shared.Debugging;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Objects;
using FenmeVio.UltraGameCore.Utility;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory.Items.Weapons
{
    /// <summary>
    /// Unity adds an AudioSource when this component is added, so the parent lookup in Initialize,
    /// which checks this object first, finds one to play shots and reloads through.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class ShooterBase : StateNetworkBehaviour, IWeaponItem, IDamageInflictor
    {
        [Tooltip("The name of the weapon, used for display purposes.")]
        [SerializeField] protected string m_WeaponName = "New Weapon";
        [Tooltip("Should the FullScreen UI be shown(access by code for switching on and off, or test here in inspector)")]
        [SerializeField] protected bool m_ShowFullScreenUI = false;
        /// <summary>
        /// Only stored and exposed through FullScreenUIID; this class does not read it.
        /// </summary>
        [Tooltip("The FullScreen UI ID of the UI Monitor that the item should use.(-1 for off)")]
        [SerializeField] protected int m_FullScreenUIID = -1;
        [Tooltip("The ID of the UI Monitor that the item should use.")]
        [SerializeField] protected int m_UIMonitorID;
        [Tooltip("The sprite representing the icon.")]
        [SerializeField] protected Sprite m_Icon;
        [Tooltip("Should the crosshairs be shown when the item aims?")]
        [SerializeField] protected bool m_ShowCrosshairsOnAim = true;
        [Tooltip("The sprite used for the center crosshairs image.")]
        [SerializeField] protected Sprite m_CenterCrosshairs;
        [Tooltip("The offset of the quadrant crosshairs sprites.")]
        [SerializeField] protected float m_QuadrantOffset = 5f;
        [Tooltip("The max spread of the quadrant crosshairs sprites caused by a recoil or reload.")]
        [SerializeField] protected float m_MaxQuadrantSpread = 10f;
        [Tooltip("The amount of damping to apply to the spread offset.")]
        [SerializeField] protected float m_QuadrantSpreadDamping = 0.05f;
        [Tooltip("The sprite used for the left crosshairs image.")]
        [SerializeField] protected Sprite m_LeftCrosshairs;
        [Tooltip("The sprite used for the top crosshairs image.")]
        [SerializeField] protected Sprite m_TopCrosshairs;
        [Tooltip("The sprite used for the right crosshairs image.")]
        [SerializeField] protected Sprite m_RightCrosshairs;
        [Tooltip("The sprite used for the bottom crosshairs image.")]
        [SerializeField] protected Sprite m_BottomCrosshairs;
        [Tooltip("The slot the Pickup uses")]
        [SerializeField] protected int m_SlotID;
        [Tooltip("Should the renderers attached to the weapon be changed to Overlay when in First Person perspective?")]
        [SerializeField] protected bool m_UseFirstPersonLayers = true;
        /// <summary>
        /// The server-side spawn path sphere-casts this far along the fire direction; if the first
        /// hit shares this weapon's root, or the sphere already overlaps something at the muzzle,
        /// the spawn point is pushed forward by this whole distance.
        /// </summary>
        [Tooltip(
            "When the projectile is spawned, if it will collide with this weapons BoardSource, then it will be moved this far forward.\nNOTE: Has no effect on Major Item Setups.")]
        [SerializeField]
        [Min(0)] protected float m_ProjectileSafetyDistance = 3f;
        [Tooltip("The cast radius for collision checks between this weapons BoardSource and the projectile that will be fired.\nNOTE: Has no effect on Major Item Setups.")]
        [SerializeField] [Min(0)]
        protected float m_ProjectileSafetyRadius = 0.15f;
        /// <summary>
        /// ProjectileFire compares the absolute dot product of the fire location's forward and the
        /// camera-based direction with this value and falls back to the weapon's own forward when
        /// it is lower. For example, with 0.5 and the weapon turned 90 degrees from the camera, the
        /// dot is 0, so the weapon forward is used. At the default -1 the absolute dot can never be
        /// lower, so the camera direction is always kept.
        /// </summary>
        [Tooltip("The sensitivity amount for how much the weapon must be looking in the look source direction (-1 is least sensitive and 1 is most).")]
        [Range(-1, 1)] [SerializeField] protected float m_LookSensitivity = -1f;
        /// <summary>
        /// The velocity comes from the rigidbody on the weapon's root object and is added to the
        /// projectile's launch velocity, so a moving shooter's projectile carries that motion.
        /// </summary>
        [Tooltip("Should the BoardSource rigidbody velocity be added to the projectile?")]
        [SerializeField] protected bool m_AddObjectVelocityToProjectile = true;
        /// <summary>
        /// Multiplied by 100 and applied as an impulse opposite the fire location's forward at the
        /// fire location, on the root rigidbody; 0.5 gives an impulse of 50.
        /// </summary>
        [Tooltip("How much force to apply to the object that is firing (if it has a rigidbody).")]
        [SerializeField] protected float m_FireForce;
        [Tooltip("The location that the projectile should be fired from.")]
        [SerializeField] protected Transform m_FireLocation;
        [Tooltip("The location that the muzzle flash should spawn.")] [SerializeField]
        protected Transform m_MuzzleFlashLocation;
        [Tooltip("The location that the tracer should spawn.")]
        [SerializeField] protected Transform m_TracerLocation;
        [Tooltip("The location that the shell should spawn.")]
        [SerializeField] protected Transform m_ShellEjectionLocation;
        [Tooltip("The location that the smoke should spawn.")]
        [SerializeField] protected Transform m_SmokeLocation;
        [Tooltip("Specifies the audio clips that should be played when the weapon is used.")]
        [SerializeField] protected AudioClip[] m_UseAudioClips;
        [Tooltip("The optional audio clip to play when the weapon is reloaded.")]
        [SerializeField] protected AudioClip m_ReloadAudioClip;
        /// <summary>
        /// TryFire sets the next allowed time to now plus this value before firing, and
        /// CanUseWeapon refuses any shot before then.
        /// </summary>
        [Tooltip("The amount of time that must elapse before the item can be used again.")]
        [SerializeField] protected float m_UseRate = 0.5f;
        /// <summary>
        /// Update keeps calling TryFire while the current time is below the last use time plus this
        /// delay. With a Trigger at t=10, delay 1 and UseRate 0.5, a fully automatic weapon fires
        /// at 10 and 10.5; other modes close the window after their first shot.
        /// </summary>
        [Tooltip("The amount of extra time it takes for the ability to stop after use.")]
        [SerializeField] protected float m_StopUseAbilityDelay = 1f;
        [Tooltip(
            "The delay before stopping aim if not firing. This is used to prevent the aim from stopping immediately when the player stops firing.")]
        [SerializeField] private float m_StopAimDelay = 0.5f;
        [Tooltip("The duration of the reload.")]
        [SerializeField] protected float m_ReloadDuration = 1.5f;
        /// <summary>
        /// When positive, the reserve starts at MaxAmmo minus ClipSize, so 200 with a 50 clip gives
        /// 150 in reserve and 50 loaded. When zero or less, the reserve is int.MaxValue and Reload
        /// refills it every time. A MaxAmmo below ClipSize starts the reserve negative, and Reload
        /// then returns false.
        /// </summary>
        [Tooltip("The maximum amount of ammo the weapon can hold. (TIP: 0 or less for Infinite ammo)")]
        [SerializeField] protected int m_MaxAmmo = -1;
        /// <summary>
        /// When the clip is empty and the reserve is above zero, CanUseWeapon calls Reload itself
        /// and still refuses that shot.
        /// </summary>
        [Tooltip("Specifies if the weapon should automatically reload when the clip is empty.")]
        [SerializeField] protected bool m_AutoReload = true;
        /// <summary>
        /// When set, each round goes through ProjectileFire instead of a hitscan. If the prefab
        /// carries a Grenade, Update also draws the throw preview each frame.
        /// </summary>
        [Tooltip("Optionally specify a projectile/grenade that the weapon should use.")]
        [SerializeField] protected GameObject m_Projectile;
        [Tooltip("The mode of fire for the weapon.")]
        [SerializeField] protected Firemode m_FireMode = Firemode.FullyAutomatic;
        /// <summary>
        /// Each round in a Fire call spends one clip round, counts one shot and is sent separately,
        /// but the fire effects and recoil run once per Fire call.
        /// </summary>
        [Tooltip("The number of rounds to fire in a single shot.")] [SerializeField]
        protected int m_FireCount = 1;
        /// <summary>
        /// TryFire schedules up to this many Fire calls and stops when the clip cannot cover rounds
        /// already scheduled. With a clip of 6, FireCount 2 and BurstCount 5, the checks pass for i
        /// = 0, 1 and 2 and stop at i = 3, giving three calls that spend all six rounds.
        /// </summary>
        [Tooltip("If using the Burst FireMode, specifies the number of bursts the weapon can fire.")]
        [SerializeField] protected int m_BurstCount = 5;
        /// <summary>
        /// Burst call i runs i times this many seconds after the trigger, so three calls at 0.25
        /// land at 0, 0.25 and 0.5 seconds. CanUseWeapon refuses while any call is still pending.
        /// </summary>
        [Tooltip("If using the Burst FireMode, specifies the rate of fire during the burst.")]
        [SerializeField] protected float m_BurstRate = 0.25f;
        /// <summary>
        /// FireDirection rotates the fire location's up vector by a random whole angle around the
        /// direction and adds it, scaled by a random value up to Spread/360. A spread of 36 adds at
        /// most 0.1 times that up vector before the direction is used.
        /// </summary>
        [Tooltip("The random spread of the bullets once they are fired.")]
        [Range(0, 360)] [SerializeField] protected float m_Spread = 0.01f;
        /// <summary>
        /// For hitscan this also moves the ray origin to the camera position. Projectiles always
        /// leave from the fire location and only take the camera direction.
        /// </summary>
        [Tooltip("Should the weapon fire in the camera forward direction? If false the weapon will be fired in the direction of the weapon.")]
        [SerializeField] protected bool m_FireInCameraDirection = true;
        /// <summary>
        /// Launch speed for spawned projectiles, and the speed the grenade preview uses along the
        /// fire location's forward.
        /// </summary>
        [Tooltip("The magnitude of the projectile velocity when fired. The direction is determined by the fire direction.")]
        [SerializeField] protected float m_ProjectileFireVelocityMagnitude = 10f;
        [Tooltip("The amount of time after the object has been fired to change the layer.")]
        [SerializeField] protected float m_LayerChangeDelay = 0.1f;
        /// <summary>
        /// Reload schedules ShowProjectile after this many seconds so the hidden visual projectile
        /// reappears.
        /// </summary>
        [Tooltip("The amount of time after another item has been used that the projectile should be enabled again.")]
        [SerializeField] protected float m_ProjectileEnableDelayAfterOtherUse = 0.4f;
        /// <summary>
        /// The raycast length is this value times the shot strength, which is 1 on the paths in
        /// this class.
        /// </summary>
        [Tooltip("The maximum distance in which the hitscan fire can reach.")] [SerializeField]
        protected float m_HitscanFireRange = float.MaxValue;
        /// <summary>
        /// Sets the size of the hit buffer allocated once in Initialize; changing it afterwards has
        /// no effect. Hits beyond the buffer size are not reported by the raycast.
        /// </summary>
        [Tooltip("The maximum number of objects the hitscan cast can collide with.")]
        [SerializeField] protected int m_MaxHitscanCollisionCount = 15;
        /// <summary>
        /// Each round then starts its own coroutine that waits in real time, unaffected by time
        /// scale, and reads the aim only after the wait.
        /// </summary>
        [Tooltip("The delay until the hitscan is performed after being fired. Set to 0 to fire immediately.")]
        [SerializeField] protected float m_HitscanFireDelay;
        /// <summary>
        /// The default sets the bits for layers 0 and 27. The mask filters the hitscan ray and the
        /// projectile safety and line-of-sight checks, and is passed to spawned projectiles.
        /// </summary>
        [Tooltip("A LayerMask of the layers that can be hit when fired at.")] [SerializeField]
        protected LayerMask m_ImpactLayers = (1 << 0) + (1 << 27);
        [Tooltip("Specifies if the hitscan can detect triggers.")]
        [SerializeField] protected QueryTriggerInteraction m_HitscanTriggerInteraction = QueryTriggerInteraction.Ignore;
        /// <summary>
        /// Used for hitscan hit effects on every peer and given to spawned projectiles that carry
        /// no impact type of their own.
        /// </summary>
        [Tooltip("The type of surface impact that should be used when the shot collides with a surface.")]
        [SerializeField] protected ImpactType m_SurfaceImpactType;
        /// <summary>
        /// At zero or below no damage or impact force is applied, but the tracer and hit effects
        /// still appear.
        /// </summary>
        [Tooltip("The amount of damage to apply to the hit object.")] [SerializeField]
        protected float m_DamageAmount = 10;
        /// <summary>
        /// Applied only when the hit object has no damageable component, its collider has a
        /// rigidbody and that body is not kinematic; it is scaled by strength along the fire
        /// direction.
        /// </summary>
        [Tooltip("The amount of force to apply to the hit object.")] [SerializeField]
        protected float m_ImpactForce = 2f;
        [Tooltip("The number of frames to add the impact force to.")] [SerializeField]
        protected int m_ImpactForceFrames = 15;
        [Tooltip("The number of rounds in the clip.")] [SerializeField]
        protected int m_ClipSize = 50;
        [Tooltip("Can the camera zoom during a reload?")]
        [SerializeField] protected bool m_ReloadCanCameraZoom = true;
        [Tooltip("The percent of the recoil to accumulate to the camera's rest value.")]
        [Range(0, 1)] [SerializeField] protected float m_CameraRecoilAccumulation;
        [Tooltip("Is the recoil force localized to the direct parent?")]
        [SerializeField] protected bool m_LocalizeRecoilForce;
        [Tooltip("A reference to the muzzle flash object or prefab.")]
        [SerializeField] protected MuzzleFlash m_MuzzleFlash;
        [Tooltip("A reference to the shell prefab.")] [SerializeField]
        protected GameObject m_Shell;
        /// <summary>
        /// The vector is passed through this weapon transform's InverseTransformDirection and then
        /// applied to the shell rigidbody as a velocity change.
        /// </summary>
        [Tooltip("The force to apply to the shell when it is ejected. This is a local space force, so it will be applied in the direction of the shell ejection location's forward vector.")]
        [SerializeField] protected Vector3 m_ShellEjectForce = new Vector3(0.5f, 1, 0);
        /// <summary>
        /// Applied to each ejected shell rigidbody as a world-space angular velocity change, before
        /// the eject force.
        /// </summary>
        [SerializeField] protected Vector3 m_ShellEjectTorque = new Vector3(0, 0, 1);
        [Tooltip("Eject the shell after the specified delay.")]
        [SerializeField] protected float m_ShellEjectDelay;
        /// <summary>
        /// If the assigned object has a parent, it is treated as a scene instance and replayed in
        /// place; otherwise a copy is spawned at the smoke location for each shot.
        /// </summary>
        [Tooltip("A reference to the smoke prefab.")] [SerializeField]
        protected GameObject m_Smoke;
        [Tooltip("Spawn the smoke after the specified delay.")]
        [SerializeField] protected float m_SmokeSpawnDelay;
        [Tooltip("Optionally specify a tracer that should should appear when the hitscan weapon is fired.")]
        [SerializeField] protected GameObject m_Tracer;
        /// <summary>
        /// On a miss the tracer ends this far along the tracer location's forward.
        /// </summary>
        [Tooltip("The length of the tracer if no target is hit.")]
        [SerializeField] protected float m_TracerDefaultLength = 100f;
        [Tooltip("Spawn the tracer after the specified delay.")]
        [SerializeField] protected float m_TracerSpawnDelay;
        [Tooltip("Disable the tracer after the specified delay.")]
        [SerializeField] protected float m_TracerDuration = 0.5f;
        [Tooltip("The tracers line renderer size when shown.")]
        [SerializeField] protected float m_TracerSize = 0.025f;
        [Tooltip("Should the camera's scope camera be disabled when the character isn't aiming?")]
        [SerializeField] protected bool m_DisableScopeCameraOnNoAim;
        /// <summary>
        /// A fresh random vector is drawn per Fire call and scaled by the aiming multiplier, so a
        /// rolled z of 0.15 while aiming with 0.5 gives 0.075.
        /// </summary>
        [Tooltip("The minimum and maximum amount of position recoil applied when firing. The resulting value will be random between these two values.")]
        [SerializeField]
        private RandomVector3 m_RecoilPositionAmount = new RandomVector3(new Vector3(0, 0, 0.1f),
            new Vector3(0, 0, 0.2f));
        [Tooltip("The minimum and maximum amount of rotation recoil applied when firing. The resulting value will be random between these two values.")]
        [SerializeField]
        private RandomVector3 m_RecoilRotationAmount = new RandomVector3(new Vector3(0.1f, -0.1f, -0.25f),
            new Vector3(0.2f, 0.1f, 0.25f));
        [Tooltip("The speed at which the recoil position is applied.")]
        [SerializeField] private float m_RecoilPositionSpeed = 10f;
        [Tooltip("The speed at which the recoil rotation is applied.")]
        [SerializeField] private float m_RecoilRotationSpeed = 10f;
        [Tooltip("The speed at which the recoil position returns to normal.")]
        [SerializeField] private float m_RecoilPositionReturnSpeed = 5f;
        [Tooltip("The speed at which the recoil rotation returns to normal.")]
        [SerializeField] private float m_RecoilRotationReturnSpeed = 5f;
        /// <summary>
        /// Scales both the position and the rotation recoil while IsAiming is true; otherwise the
        /// factor is 1.
        /// </summary>
        [Tooltip("The multiplier applied to the recoil position and rotation when aiming down sights.")]
        [SerializeField] private float m_RecoilAimingMultiplier = 0.5f;

        [Tooltip("If true, the recoil position will stack, otherwise it will reset each time.")]
        [SerializeField] 
        private bool m_StackRecoilPosition;
        [Tooltip("If true, the recoil rotation will stack, otherwise it will reset each time.")]
        [SerializeField] 
        private bool m_StackRecoilRotation = true;

        public int FullScreenUIID => m_FullScreenUIID;

        public bool ShowFullScreenUI
        {
            get => m_ShowFullScreenUI;
            set => m_ShowFullScreenUI = value;
        }

        public int UIMonitorID
        {
            get => m_UIMonitorID;
            set => m_UIMonitorID = value;
        }

        public Sprite Icon
        {
            get => m_Icon;
            set => m_Icon = value;
        }

        public bool ShowCrosshairsOnAim
        {
            get => m_ShowCrosshairsOnAim;
            set => m_ShowCrosshairsOnAim = value;
        }

        public Sprite CenterCrosshairs => m_CenterCrosshairs;

        public float QuadrantOffset
        {
            get => m_QuadrantOffset;
            set => m_QuadrantOffset = value;
        }

        public float MaxQuadrantSpread
        {
            get => m_MaxQuadrantSpread;
            set => m_MaxQuadrantSpread = value;
        }

        public float QuadrantSpreadDamping
        {
            get => m_QuadrantSpreadDamping;
            set => m_QuadrantSpreadDamping = value;
        }

        public Sprite LeftCrosshairs => m_LeftCrosshairs;
        public Sprite TopCrosshairs => m_TopCrosshairs;
        public Sprite RightCrosshairs => m_RightCrosshairs;
        public Sprite BottomCrosshairs => m_BottomCrosshairs;

        public Transform FirePointLocation => m_FireLocation;
        public Transform ShellEjectionLocation => m_ShellEjectionLocation;
        public Transform SmokeLocation => m_SmokeLocation;
        public Transform MuzzleFlashLocation => m_MuzzleFlashLocation;
        public Transform TracerLocation => m_TracerLocation;
        public GameObject Projectile => m_Projectile;
        public GameObject SourceOwner => m_Owner;
        public GameObject SourceGameObject => m_RootGameObject;
        public Firemode FireMode => m_FireMode;
        public int FireCount => m_FireCount;
        public int BurstCount => m_BurstCount;
        public float BurstDelay => m_BurstRate;
        public float Spread => m_Spread;
        public bool FireInLookSourceDirection => m_FireInCameraDirection;
        public float ProjectileFireVelocityMagnitude => m_ProjectileFireVelocityMagnitude;
        public float LayerChangeDelay => m_LayerChangeDelay;
        public float HitscanFireRange => m_HitscanFireRange;
        public float HitscanFireDelay => m_HitscanFireDelay;
        public LayerMask ImpactLayers => m_ImpactLayers;
        public QueryTriggerInteraction HitscanTriggerInteraction => m_HitscanTriggerInteraction;
        public float DamageAmount => m_DamageAmount;
        public float ImpactForce => m_ImpactForce;
        public int ImpactForceFrames => m_ImpactForceFrames;
        public int ClipSize => m_ClipSize;
        public bool ReloadCanCameraZoom => m_ReloadCanCameraZoom;
        public float CameraRecoilAccumulation => m_CameraRecoilAccumulation;
        public bool LocalizeRecoilForce => m_LocalizeRecoilForce;
        public MuzzleFlash MuzzleFlash => m_MuzzleFlash;
        public GameObject Shell => m_Shell;
        public float ShellEjectDelay => m_ShellEjectDelay;
        public GameObject Smoke => m_Smoke;
        public float SmokeSpawnDelay => m_SmokeSpawnDelay;
        public GameObject Tracer => m_Tracer;
        public float TracerSpawnDelay => m_TracerSpawnDelay;
        public float TracerDefaultLength => m_TracerDefaultLength;
        public bool DisableScopeCameraOnNoAim => m_DisableScopeCameraOnNoAim;
        public float UseRate => m_UseRate;
        public float StopUseAbilityDelay => m_StopUseAbilityDelay;

        public float StopAimDelay
        {
            get => m_StopAimDelay;
            set => m_StopAimDelay = value;
        }

        public int SlotID => m_SlotID;
        
        public bool IsFiring
        {
            get => m_IsFiring;
            set => m_IsFiring = value;
        }

        public float ProjectileSafetyDistance
        {
            get => m_ProjectileSafetyDistance;
            set => m_ProjectileSafetyDistance = value;
        }

        public float ProjectileSafetyRadius
        {
            get => m_ProjectileSafetyRadius;
            set => m_ProjectileSafetyRadius = value;
        }

        /// <summary>
        /// Setting the locomotion also replaces the camera controller with the locomotion's own, or
        /// clears it for null, so assign LookSource after this if a different camera is wanted.
        /// </summary>
        public ICharacterLocomotion CharacterLocomotion
        {
            get => m_CharacterLocomotion;
            set
            {
                m_CharacterLocomotion = value;
                if (m_CharacterLocomotion != null)
                {
                    m_CameraController = m_CharacterLocomotion.CameraController;
                }
                else
                {
                    m_CameraController = null;
                }
            }
        }

        public bool IsFirstPerson
        {
            get => m_IsFirstPerson;
            set => m_IsFirstPerson = value;
        }

        public CameraController LookSource
        {
            get => m_CameraController;
            set => m_CameraController = value;
        }

        /// <summary>
        /// Register raises this at its end with the new owner, or with null when the weapon is
        /// released.
        /// </summary>
        public event UnityEngine.Events.UnityAction<GameObject> SetOwnerEvent
        {
            add => m_SetOwnerEvent += value;
            remove => m_SetOwnerEvent -= value;
        }
        private event UnityEngine.Events.UnityAction<GameObject> m_SetOwnerEvent;

        public string WeaponName => m_WeaponName;
        public int MaxAmmo => m_MaxAmmo;

        /// <summary>
        /// Reload and Initialize write the field directly, so only assignments through this
        /// property are sent to the server.
        /// </summary>
        public int RemainingAmmo
        {
            get => m_RemainingAmmo;
            set
            {
                m_RemainingAmmo = value;
                // Only a non-server peer whose local client id matches the registered owner pushes
                // the new reserve count to the server.
                if (!IsServer && m_OwnerClientID == NetworkManager.LocalClientId)
                {
                    UpdateRemainingAmmoRpc(m_RemainingAmmo);
                }
            }
        }

        public bool AutoReload => m_AutoReload;

        public bool IsAiming
        {
            get => m_IsAiming;
            set => m_IsAiming = value;
        }

        public GameObject GameObject => m_GameObject;
        public Transform Transform => m_Transform;
        public GameObject OwnerGameObject => m_Owner;
        public AudioSource AudioSource => m_AudioSource;
        public AudioClip[] UseAudioClips => m_UseAudioClips;

        /// <summary>
        /// The transform is written only when the value changes, so reassigning the same offset
        /// will not undo a position changed elsewhere; m_Transform must already be cached by
        /// Initialize.
        /// </summary>
        public Vector3 LocalPositionOffset
        {
            get => m_LocalPositionOffset;
            set
            {
                if (value != m_LocalPositionOffset)
                {
                    m_LocalPositionOffset = value;
                    m_Transform.localPosition = m_LocalPositionOffset;
                }
            }
        }

        /// <summary>
        /// Same rule as the position offset: an unchanged value leaves the transform's current
        /// euler angles alone.
        /// </summary>
        public Vector3 LocalRotationOffset
        {
            get => m_LocalRotationOffset;
            set
            {
                if (value != m_LocalRotationOffset)
                {
                    m_LocalRotationOffset = value;
                    m_Transform.localEulerAngles = m_LocalRotationOffset;
                }
            }
        }

        protected Transform m_Transform;
        /// <summary>
        /// Reserve rounds outside the clip; int.MaxValue marks an unlimited reserve and is restored
        /// by every Reload when MaxAmmo is zero or less.
        /// </summary>
        protected int m_RemainingAmmo = int.MaxValue;
        /// <summary>
        /// Decremented once per round in Fire, with no floor here, and refilled by Reload.
        /// </summary>
        protected int m_RemainingClipAmmo;
        protected bool m_IsReloading;
        protected bool m_IsAiming;
        /// <summary>
        /// Makes Initialize run once even if the weapon spawns on the network again.
        /// </summary>
        protected bool m_Initialized;
        /// <summary>
        /// When already set, the server path detaches this object, and may move it to a camera
        /// line-of-sight hit, instead of running the safety checks and network spawn; it is cleared
        /// after every projectile shot.
        /// </summary>
        private GameObject m_SpawnedProjectile;
        /// <summary>
        /// Start of the use window Update checks; Trigger and IsFiring refresh it, and
        /// non-automatic modes push it to float.MinValue after a shot so the window closes at once.
        /// </summary>
        private float m_LastUseTime;
        private float m_NextAllowedUseTime;
        protected bool m_IsFirstPerson;
        /// <summary>
        /// While true, Update refreshes the last use time every frame so firing continues, and the
        /// grenade preview is cleared; releasing the owner resets it.
        /// </summary>
        private bool m_IsFiring;
        /// <summary>
        /// Register grants these ownership when an owner is set and takes it back when the weapon
        /// is released.
        /// </summary>
        protected ClientToServerTransform[] m_ClientToServerTransforms = Array.Empty<ClientToServerTransform>();
        protected bool m_HasClientToServerTransforms;
        protected BoardSource m_BoardSource;
        protected GameObject m_GameObject;
        protected Rigidbody m_RootRigidbody;
        protected GameObject m_RootGameObject;
        /// <summary>
        /// Filled only when first-person layers are on; the two arrays are index-aligned, each
        /// entry holding the layer that renderer's object had at Initialize.
        /// </summary>
        protected Renderer[] m_Renderers;
        protected int[] m_OriginalRenderersLayers;
        protected AudioSource m_AudioSource;
        private RaycastHit[] m_HitscanRaycastHits;
        protected GameObject m_Owner;
        /// <summary>
        /// Set from the owner's NetworkObject in Register and set to ulong.MaxValue on release; a
        /// non-server peer sends no shot while it holds that value.
        /// </summary>
        protected ulong m_OwnerClientID;
        protected CameraController m_CameraController;

        protected ICharacterLocomotion m_CharacterLocomotion;

        /// <summary>
        /// Hidden on every projectile shot and shown again after a reload delay.
        /// </summary>
        [Tooltip("The projectile that is a visual representation of an always active projectile, such as a grenade or rpg.")]
        [SerializeField] protected GameObject m_ProjectileToHide;
        [SerializeField] private TrajectoryPreview m_TrajectoryPreview;

        private Vector3 m_LocalPositionOffset = Vector3.zero;
        private Vector3 m_LocalRotationOffset = Vector3.zero;

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Called from OnNetworkSpawn; until then the transform cache, hit buffer and clip are
        /// unset, so firing paths and offset setters depend on the spawn having happened.
        /// </summary>
        public virtual void Initialize()
        {
            if (m_Initialized)
                return;

            m_Initialized = true;
            // Lets the weapon fire immediately after initializing.
            m_NextAllowedUseTime = Time.time;
            m_GameObject = gameObject;
            m_Transform = transform;
            // The rigidbody, BoardSource and, with first-person layers, the renderers are all
            // taken from the topmost object in this weapon's hierarchy, not from the weapon alone.
            m_RootGameObject = m_Transform.root.gameObject;
            m_RootRigidbody = m_RootGameObject.GetComponent<Rigidbody>();
            m_BoardSource = m_RootGameObject.GetComponentInChildren<BoardSource>();
            m_AudioSource = m_GameObject.GetComponentInChildren<AudioSource>();
            m_ClientToServerTransforms = GetComponentsInChildren<ClientToServerTransform>();
            m_HasClientToServerTransforms = m_ClientToServerTransforms.Length != 0;
            if (m_UseFirstPersonLayers)
            {
                m_Renderers = m_RootGameObject.GetComponentsInChildren<Renderer>();
                m_OriginalRenderersLayers = new int[m_Renderers.Length];
                for (var i = 0; i < m_Renderers.Length; i++)
                {
                    m_OriginalRenderersLayers[i] = m_Renderers[i].gameObject.layer;
                }
            }

            m_HitscanRaycastHits = new RaycastHit[m_MaxHitscanCollisionCount];

            // Register replaces these values when an owner is bound; the parent AudioSource lookup
            // also replaces the child one found above.
            m_CharacterLocomotion = GetComponentInParent<ICharacterLocomotion>();
            m_AudioSource = GetComponentInParent<AudioSource>();

            // Reserve excludes the rounds loaded below, e.g. MaxAmmo 120 with a clip of 30 leaves
            // 90 in reserve.
            if (m_MaxAmmo > 0)
            {
                m_RemainingAmmo = m_MaxAmmo - m_ClipSize;
            }
            else
            {
                m_RemainingAmmo = int.MaxValue;
            }

            m_RemainingClipAmmo = m_ClipSize;
        }

        /// <summary>
        /// Moves rounds from the reserve into the clip at once; m_IsReloading only blocks firing
        /// until ResetReload runs. With a 50 clip holding 12 and 100 in reserve, 38 move and the
        /// reserve drops to 62; with 20 in reserve the clip reaches 32 and the reserve 0. Returns
        /// false when the clip is full or the reserve is empty.
        /// </summary>
        public virtual bool Reload()
        {
            if (m_RemainingClipAmmo >= m_ClipSize)
            {
                return false;
            }

            if (m_MaxAmmo <= 0)
            {
                m_RemainingAmmo = int.MaxValue;
            }

            // A negative reserve is clamped to zero so later checks see an empty reserve.
            if (m_RemainingAmmo <= 0)
            {
                m_RemainingAmmo = 0;
                m_IsReloading = false;
                return false;
            }

            m_IsReloading = true;
            var changeAmount = m_ClipSize - m_RemainingClipAmmo;
            if (m_RemainingAmmo >= changeAmount)
            {
                m_RemainingAmmo -= changeAmount;
                m_RemainingClipAmmo = m_ClipSize;
            }
            else
            {
                m_RemainingClipAmmo += m_RemainingAmmo;
                if (m_MaxAmmo > 0)
                {
                    m_RemainingAmmo = 0;
                }
            }

            // The methods are invoked by name, so their names must stay in step with these nameof
            // calls.
            Invoke(nameof(ResetReload), m_ReloadDuration);
            PlayAudio(m_ReloadAudioClip);
            if (m_ProjectileToHide != null)
            {
                Invoke(nameof(ShowProjectile), m_ProjectileEnableDelayAfterOtherUse);
            }

            return true;
        }

        protected virtual void ResetReload()
        {
            m_IsReloading = false;
        }

        /// <summary>
        /// A missing clip or source just skips the sound.
        /// </summary>
        private void PlayAudio(AudioClip clip)
        {
            if (clip == null || m_AudioSource == null)
            {
                return;
            }

            m_AudioSource.PlayOneShot(clip);
        }

        public override void OnNetworkSpawn() =>
            Initialize();

        /// <summary>
        /// A null or destroyed player releases the weapon. A player without a NetworkObject keeps
        /// the previously stored owner client id.
        /// </summary>
        public virtual void Register(GameObject player, CameraController cameraController)
        {
            if (player)
            {
                m_Owner = player;
                if (player.TryGetComponent(out NetworkObject networkObject))
                {
                    m_OwnerClientID = networkObject.OwnerClientId;
                }

                m_CharacterLocomotion = player.GetComponent<ICharacterLocomotion>();
                m_CameraController = cameraController;
                if (m_HasClientToServerTransforms)
                {
                    for (int i = 0; i < m_ClientToServerTransforms.Length; i++)
                    {
                        m_ClientToServerTransforms[i].HasOwnership = true;
                    }
                }
            }
            else
            {
                m_OwnerClientID = ulong.MaxValue;
                m_Owner = null;
                m_CharacterLocomotion = null;
                m_CameraController = null;
                m_IsFiring = false;

                // Stops any delayed hitscan coroutine still waiting, since they were started by
                // this name.
                StopCoroutine(nameof(HitscanFireDelayed));
                if (m_HasClientToServerTransforms)
                {
                    for (int i = 0; i < m_ClientToServerTransforms.Length; i++)
                    {
                        m_ClientToServerTransforms[i].HasOwnership = false;
                    }
                }
            }

            m_SetOwnerEvent?.Invoke(player);
        }

        /// <summary>
        /// Fires nothing itself: it opens the use window that Update turns into TryFire calls, e.g.
        /// for StopUseAbilityDelay seconds after the call.
        /// </summary>
        public virtual void Trigger()
        {
            m_LastUseTime = Time.time;
        }

        /// <summary>
        /// Runs only while an owner is bound; the grenade check reads the prefab's components every
        /// frame.
        /// </summary>
        protected virtual void Update()
        {
            if (m_Owner == null)
                return;

            if (m_Projectile && m_Projectile.TryGetComponent(out Grenade grenade))
            {
                PreviewGrenadeThrow(grenade);
            }

            if (m_IsFiring)
            {
                m_LastUseTime = Time.time;
            }

            // Firing also needs a locomotion, since FireDirection reads its camera forward.
            if (Time.time < m_LastUseTime + m_StopUseAbilityDelay && m_CharacterLocomotion != null)
            {
                TryFire();
            }
        }

        /// <summary>
        /// Besides answering, this has side effects on an empty clip: it cancels pending burst
        /// calls and may start an automatic reload. It returns false while any Fire call is still
        /// pending, so a burst must finish before the next shot.
        /// </summary>
        public virtual bool CanUseWeapon()
        {
            if (!m_Owner)
            {
                return false;
            }

            if (Time.time < m_NextAllowedUseTime)
            {
                return false;
            }

            if (m_IsReloading)
            {
                return false;
            }

            if (m_RemainingClipAmmo <= 0)
            {
                if (m_FireMode == Firemode.Burst && IsInvoking(nameof(Fire)))
                {
                    CancelInvoke(nameof(Fire));
                }

                if (m_AutoReload && m_RemainingAmmo > 0)
                {
                    Reload();
                }

                return false;
            }

            return !IsInvoking(nameof(Fire));
        }

        /// <summary>
        /// Sets the next allowed time before firing, so for a burst UseRate counts from the first
        /// call, and the pending-call check adds the burst length on top.
        /// </summary>
        protected virtual void TryFire()
        {
            if (!CanUseWeapon())
            {
                return;
            }

            m_NextAllowedUseTime = Time.time + m_UseRate;
            // Only a fully automatic weapon fires on through the stop-use window; the other modes fire once a press.
            if (m_FireMode != Firemode.FullyAutomatic)
                m_LastUseTime = float.MinValue;

            // Fire now or at a later point.
            if (m_FireMode == Firemode.Burst)
            {
                for (var i = 0; i < m_BurstCount; ++i)
                {
                    // The rounds leave the clip as each Fire runs, so those already invoked count too.
                    if (m_RemainingClipAmmo <= i * m_FireCount)
                        break;

                    Invoke(nameof(Fire), i * m_BurstRate);
                }
            }
            else
            {
                Fire();
            }
        }

        /// <summary>
        /// Public and unguarded, so calling it directly skips the rate, reload and ammo checks in
        /// CanUseWeapon. Each round adds one to the Shots stat on MPLocalPlayer.Instance.
        /// </summary>
        public virtual void Fire()
        {
            for (var i = 0; i < m_FireCount; i++)
            {
                MPLocalPlayer.Instance.Stats.Set("Shots", (int) MPLocalPlayer.Instance.Stats.Get("Shots") + 1);
                m_RemainingClipAmmo--;

                if (m_Projectile)
                {
                    ProjectileFire();
                }
                else if (m_HitscanFireDelay > 0) // In case the socket position lags behind the current position, delay the hitscan a small amount.
                {
                    StartCoroutine(nameof(HitscanFireDelayed));
                }
                else
                {
                    HitscanFire();
                }
            }

            ApplyFireEffects();
        }

        /// <summary>
        /// The aim is read only after the wait, so the shot follows where the weapon points at that
        /// moment.
        /// </summary>
        private IEnumerator HitscanFireDelayed()
        {
            yield return new WaitForSecondsRealtime(m_HitscanFireDelay);
            HitscanFire();
        }

        /// <summary>
        /// Origin and direction are computed on the calling peer, where the camera and spread roll
        /// live; the server runs the raycast itself or receives them by RPC. In camera mode the
        /// camera controller must be set as well as the locomotion.
        /// </summary>
        protected virtual void HitscanFire(float strength = 1)
        {
            if (m_CharacterLocomotion == null) return;

            var firePoint = m_FireInCameraDirection ? m_CameraController.Transform.position : m_FireLocation.position;
            var fireDirection = FireDirection(m_FireInCameraDirection);
            
            if (IsServer)
            {
                HitscanFire(strength, firePoint, fireDirection, m_OwnerClientID);
            }
            else if (m_OwnerClientID != ulong.MaxValue)
            {
                HitscanFireServerRpc(strength, firePoint, fireDirection);
            }
        }

        /// <summary>
        /// RaycastNonAlloc leaves hits unordered, so the loop keeps the nearest hit whose object is
        /// not this weapon and does not share its root, which skips the holder's own colliders.
        /// </summary>
        private void HitscanFire(float strength, Vector3 firePoint, Vector3 fireDirection, ulong clientID)
        {
            // The shooter's own peer counted the shot in Fire; a host's own shot, in the hand or on a vehicle, is not counted twice.
            // A vehicle weapon is registered on its gunner's peer alone, so the server may hold no locomotion for it.
            if (clientID != NetworkManager.LocalClientId && m_CharacterLocomotion != null && m_CharacterLocomotion.GameObject.TryGetComponent(out MPPlayerStats playerStats))
            {
                playerStats.Set("Shots", (int) playerStats.Get("Shots") + 1);
            }

            Physics.RaycastNonAlloc(new Ray(firePoint, fireDirection), m_HitscanRaycastHits, m_HitscanFireRange * strength,
                m_ImpactLayers.value, m_HitscanTriggerInteraction);
            var canDamage = false;
            // Infinite distance means the first accepted hit always replaces this placeholder.
            var rayHit = new RaycastHit {distance = float.PositiveInfinity};
            for (var i = 0; i < m_HitscanRaycastHits.Length; ++i)
            {
                var hit = m_HitscanRaycastHits[i];
                if (hit.transform == null)
                    continue;

                var hitGameObject = hit.transform.gameObject;
                if (hitGameObject == m_GameObject || hitGameObject.transform.root == m_GameObject.transform.root)
                {
                    OnScreenDebug.Log("Hit self");
                    continue;
                }

                if (hit.distance < rayHit.distance)
                {
                    rayHit = hit;
                    canDamage = true;
                }
            }

            // The loop walks the whole buffer rather than the returned count, and the raycast
            // leaves unused slots untouched, so clearing stops old hits from being read on the
            // next shot.
            Array.Clear(m_HitscanRaycastHits, 0, m_HitscanRaycastHits.Length);
            if (canDamage)
            {
                if (m_DamageAmount > 0)
                {
                    // If an object can be damaged apply damage, otherwise apply a force if the collider has a rigidbody.
                    var damageableObject = rayHit.transform.gameObject.GetComponent<IDamageableObject>();
                    if (damageableObject == null)
                    {
                        damageableObject = rayHit.transform.root.gameObject.GetComponentInChildren<IDamageableObject>();
                    }
                    if (damageableObject != null)
                    {
                        // The damage carries the shooter's client id, so the server credits
                        // whoever sent the shot rather than the local peer.
                        var damageInfo = new IDamageableObject.DamageInfo(clientID, m_DamageAmount, rayHit.point,
                            Vector3.one, m_Owner, this);
                        damageableObject.Damage(damageInfo);
                    }
                    else if (m_ImpactForce > 0 && rayHit.rigidbody != null && !rayHit.rigidbody.isKinematic)
                    {
                        rayHit.rigidbody.AddForceAtPosition(m_ImpactForce * strength * fireDirection, rayHit.point);
                    }
                }

                if (m_Tracer != null)
                {
                    ShowTracerClientRpc(rayHit.point);
                }

                // The surface goes over the network as an integer id, which each receiver turns
                // back into a surface for its effects.
                var surfaceID = SurfaceManager.GetSurfaceID(SurfaceManager.Instance.GetHitSurface(rayHit));
                ShowBulletHitClientRpc(surfaceID, rayHit.point, rayHit.normal, clientID);
            }
            else
            {
                if (m_Tracer != null)
                {
                    // A miss still draws a tracer, ending TracerDefaultLength along the tracer
                    // location's forward.
                    ShowTracerClientRpc(m_TracerLocation.position + m_TracerLocation.forward * m_TracerDefaultLength);
                }
            }
        }

        /// <summary>
        /// Unlike hitscan, the origin is always the fire location; only the direction may come from
        /// the camera, subject to the look sensitivity check.
        /// </summary>
        private void ProjectileFire(float strength = 1)
        {
            if (m_CharacterLocomotion == null) return;

            var firePoint = m_FireLocation.position;
            var fireDirection = FireDirection(m_FireInCameraDirection);
            if (m_FireInCameraDirection)
            {
                // The absolute value makes a direction straight behind the weapon score 1, the
                // same as straight ahead.
                var dot = Mathf.Abs(Vector3.Dot(m_FireLocation.forward, fireDirection));
                if (dot < m_LookSensitivity)
                {
                    OnScreenDebug.LogWarning(
                        $"FireDirection out of range: {dot} < {m_LookSensitivity}");
                    // The fallback rolls a new random spread on the weapon's own forward.
                    fireDirection = FireDirection(false);
                }
            }

            if (IsServer || IsHost)
            {
                ProjectileFire(strength, firePoint, fireDirection, m_OwnerClientID);
            }
            else if (m_OwnerClientID != ulong.MaxValue)
            {
                ProjectileFireServerRpc(strength, firePoint, fireDirection);
            }
        }

        /// <summary>
        /// The preview uses the fire location's forward at the launch speed, without camera
        /// direction, spread or rigidbody velocity, and is cleared whenever the weapon is not
        /// aiming, is firing or is reloading.
        /// </summary>
        private void PreviewGrenadeThrow(Grenade grenade)
        {
            if (!m_IsReloading && !m_IsFiring && m_IsAiming)
            {
                Vector3 velocity = m_FireLocation.forward * m_ProjectileFireVelocityMagnitude;
                if (m_TrajectoryPreview != null)
                {
                    m_TrajectoryPreview.DrawTrajectory(m_FireLocation.position, velocity);
                }
            }
            else if (m_TrajectoryPreview != null)
            {
                m_TrajectoryPreview.ClearTrajectory();
            }
        }

        /// <summary>
        /// The received fire point is replaced by this peer's fire location position; only the
        /// direction and the client id from the caller are used.
        /// </summary>
        private void ProjectileFire(float strength, Vector3 firePoint, Vector3 fireDirection, ulong clientID)
        {
            OnScreenDebug.Log($"[{clientID}] ProjectileFire");
            firePoint = m_FireLocation.position;
            var lookRotation = Quaternion.LookRotation(fireDirection);
            var newInstance = false;
            // With direction (0, 0, 1), magnitude 10 and a root velocity of (2, 0, 0), the launch
            // velocity is (2, 0, 10).
            Vector3 velocity = fireDirection.normalized * m_ProjectileFireVelocityMagnitude +
                               (m_AddObjectVelocityToProjectile && m_RootRigidbody ? m_RootRigidbody.linearVelocity : Vector3.zero);
            if (m_SpawnedProjectile == null)
            {
                // Move the projectile forward if it spawns within the character.
                if (m_ProjectileSafetyDistance > 0)
                {
                    // A sphere cast does not report colliders it starts inside, so the overlap
                    // check catches a muzzle already inside geometry; with a distance of 3 either
                    // case moves the spawn 3 units along the fire direction.
                    if (Physics.SphereCast(firePoint, m_ProjectileSafetyRadius, fireDirection, out RaycastHit hit, m_ProjectileSafetyDistance,
                        m_ImpactLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.transform.root == transform.root)
                        {
                            firePoint += fireDirection * m_ProjectileSafetyDistance;
                        }
                    }
                    else if (Physics.CheckSphere(firePoint, m_ProjectileSafetyRadius, m_ImpactLayers, QueryTriggerInteraction.Ignore))
                    {
                        firePoint += fireDirection * m_ProjectileSafetyDistance;
                    }
                }

                newInstance = true;
            }
            else
            {
                // Only a line-of-sight hit that is not part of this weapon's hierarchy moves the
                // projectile to the hit point.
                if (m_FireInCameraDirection && Physics.Linecast(m_CameraController.Transform.position, m_SpawnedProjectile.transform.position, out RaycastHit hit,
                    m_ImpactLayers, QueryTriggerInteraction.Ignore))
                {
                    var validCollision = true;
                    if (hit.transform.root == transform.root)
                    {
                        validCollision = false;
                    }

                    // Ensure the collider doesn't belong to the owner.
                    if (validCollision)
                        m_SpawnedProjectile.transform.position = hit.point;
                }

                m_SpawnedProjectile.transform.parent = null;
            }

            if (m_ProjectileToHide != null)
            {
                m_ProjectileToHide.SetActive(false);
            }

            // Only the server with a NetworkObject spawns; the instance is given the shooter's
            // client id so projectiles and grenades can attribute their impact.
            if (newInstance && NetworkObject != null && IsServer)
            {
                var networkSpawn = SpawnUtility.NetworkInstantiate(m_Projectile, firePoint,
                    lookRotation * m_Projectile.transform.rotation, clientID);
                if (networkSpawn.TryGetComponent(out Projectile projectileInstance))
                {
                    if (projectileInstance.ImpactType == null)
                    {
                        projectileInstance.ImpactType = m_SurfaceImpactType;
                    }

                    projectileInstance.Initialize(velocity, m_ImpactLayers, clientID);
                }
                else if (networkSpawn.TryGetComponent(out Grenade grenadeInstance))
                {
                    grenadeInstance.Initialize(velocity, Vector3.zero, clientID);
                }
            }

            m_SpawnedProjectile = null;
        }

        protected void ShowProjectile()
        {
            if (m_ProjectileToHide != null)
            {
                m_ProjectileToHide.SetActive(true);
            }
        }

        /// <summary>
        /// The result is not normalized; velocity code normalizes it, and a Ray normalizes its
        /// direction. Each call rolls new random spread.
        /// </summary>
        private Vector3 FireDirection(bool fireInCameraDirection)
        {
            OnScreenDebug.Log($"TEST ME HERE: FireDirection: {fireInCameraDirection}");
            var fireDirection = fireInCameraDirection
                ? m_CharacterLocomotion.CameraForward
                : m_FireLocation.forward;

            if (m_Spread > 0f)
            {
                fireDirection += Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), fireDirection) *
                                 m_FireLocation.up * UnityEngine.Random.Range(0, m_Spread / 360);
            }

            return fireDirection;
        }

        /// <summary>
        /// Plays the effects here and asks every other peer to play them too, so shells, smoke and
        /// sound appear everywhere without being networked objects.
        /// </summary>
        private void ApplyFireEffects()
        {
            ApplyFireEffectsInternal();
            ApplyFireEffectsRpc();
        }

        /// <summary>
        /// The server just overwrites its reserve count with the sent value while the network is
        /// running.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void UpdateRemainingAmmoRpc(int amount)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            m_RemainingAmmo = amount;
            OnScreenDebug.Log("UpdateRemainingAmmoRpc: " + amount);
        }
        /// <summary>
        /// Any client may call this; the shot is then run on the server under the sender's client
        /// id.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void HitscanFireServerRpc(float strength, Vector3 firePoint, Vector3 fireDirection, ServerRpcParams rpcParams = default)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            // The shooter is the message's sender; the server keeps its own ammo rather than taking the client's counts.
            HitscanFire(strength, firePoint, fireDirection, rpcParams.Receive.SenderClientId);
        }

        /// <summary>
        /// Every client and the host spawn the impact effects locally, through this weapon's audio
        /// source, for the given surface id.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ShowBulletHitClientRpc(int surfaceID, Vector3 position, Vector3 normal, ulong clientID)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }
            
            SurfaceManager.SpawnEffects(m_SurfaceImpactType, SurfaceManager.GetSurfaceByID(surfaceID), position, normal, clientID, m_AudioSource);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ShowTracerClientRpc(Vector3 hitPoint)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }
            
            ShowTracer(hitPoint);
        }

        /// <summary>
        /// Any client may call this; the spawn then runs on the server under the sender's client
        /// id.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void ProjectileFireServerRpc(float strength, Vector3 firePoint, Vector3 fireDirection, RpcParams rpcParams = default)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            // The shooter is the message's sender; the server keeps its own ammo rather than taking the client's counts.
            ProjectileFire(strength, firePoint, fireDirection, rpcParams.Receive.SenderClientId);
        }

        /// <summary>
        /// Runs on every peer except the sender, which has already played the effects locally.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        private void ApplyFireEffectsRpc()
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            ApplyFireEffectsInternal();
        }

        /// <summary>
        /// Camera recoil on a given peer happens only if that peer has both an owner and a camera
        /// controller set.
        /// </summary>
        private void ApplyFireEffectsInternal()
        {
            // Add a force to the rigidbody if the object has one.
            if (m_FireForce > 0 && m_RootRigidbody != null)
            {
                // Example: a FireForce of 0.5 gives an impulse of 50 along the fire location's
                // backward direction.
                m_RootRigidbody.AddForceAtPosition(-m_FireLocation.forward * (m_FireForce * 100), m_FireLocation.position, ForceMode.Impulse);
            }
            
            if (m_Owner != null && m_CameraController != null)
            {
                var aimingMultiplier = m_IsAiming ? m_RecoilAimingMultiplier : 1;
                m_CameraController.ApplyRecoil(m_RecoilPositionAmount.GetRandomValue() * aimingMultiplier,
                    m_RecoilRotationAmount.GetRandomValue() * aimingMultiplier, m_RecoilPositionSpeed, m_RecoilRotationSpeed,
                    m_RecoilPositionReturnSpeed, m_RecoilRotationReturnSpeed, m_StackRecoilPosition, m_StackRecoilRotation);
            }

            // The shell isn't networked because it causes too much network traffic.
            if (m_Shell != null && m_ShellEjectionLocation != null)
            {
                // Each shell is a local object removed after 5 seconds.
                var shell = Instantiate(m_Shell, m_ShellEjectionLocation.position, m_ShellEjectionLocation.rotation);
                var shellRigidbody = shell.GetComponent<Rigidbody>();
                if (shellRigidbody != null)
                {
                    shellRigidbody.AddTorque(m_ShellEjectTorque, ForceMode.VelocityChange);
                    shellRigidbody.AddForce(m_Transform.InverseTransformDirection(m_ShellEjectForce),
                        ForceMode.VelocityChange);
                }

                Destroy(shell, 5);
            }

            if (m_Smoke != null)
            {
                SpawnSmoke();
            }

            if (m_MuzzleFlash != null)
            {
                m_MuzzleFlash.Shoot(true, true, true);
            }

            if (m_UseAudioClips != null && m_UseAudioClips.Length > 0)
            {
                var randomIndex = UnityEngine.Random.Range(0, m_UseAudioClips.Length);
                // Assigning the clip and calling Play cuts off the previous shot's sound, unlike
                // the PlayOneShot used for reloads.
                m_AudioSource.clip = m_UseAudioClips[randomIndex];
                m_AudioSource.Play();
            }
        }

        /// <summary>
        /// Each shot spawns a new tracer at the tracer location, and the Tracer component is told
        /// its end point.
        /// </summary>
        private void ShowTracer(Vector3 hitPoint)
        {
            // The tracers should always be enabled after a shot. Set end positions here to avoid lag.
            var tracer = Instantiate(m_Tracer, m_TracerLocation.position, TracerLocation.rotation);
            if (tracer.TryGetComponent(out Tracer line))
            {
                line.Initialize(hitPoint);
            }
        }

        /// <summary>
        /// The longest start lifetime, evaluated at 0, across the child particle systems sets when
        /// a spawned copy is destroyed: with lifetimes 1.5 and 3 it goes after 3 seconds. With no
        /// particle systems the delay is 0.
        /// </summary>
        private void SpawnSmoke()
        {
            var smokeLocation = m_SmokeLocation;
            var instance = m_Smoke.transform.parent != null
                ? m_Smoke
                : Instantiate(m_Smoke, smokeLocation.position, smokeLocation.rotation);
            if (instance != null)
            {
                var particleSystems = instance.GetComponentsInChildren<ParticleSystem>();
                var maxLifetime = 0.0f;
                for (var i = 0; i < particleSystems.Length; i++)
                {
                    particleSystems[i].Play();
                    var lifetime = particleSystems[i].main.startLifetime.Evaluate(0);
                    if (lifetime > maxLifetime)
                    {
                        maxLifetime = lifetime;
                    }
                }

                // A copy made for this shot goes once its particles are done; the smoke object in the scene is kept.
                if (instance != m_Smoke)
                {
                    Destroy(instance, maxLifetime);
                }
            }
        }

        /// <summary>
        /// In this class only FullyAutomatic keeps firing through the use window and only Burst
        /// schedules several Fire calls, so SemiAutomatic and Single are handled alike here.
        /// </summary>
        public enum Firemode
        {
            SemiAutomatic = 0,
            FullyAutomatic = 1,
            Burst = 2,
            Single = 3
        }
    }
}
