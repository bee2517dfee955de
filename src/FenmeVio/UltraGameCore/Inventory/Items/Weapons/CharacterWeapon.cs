/*
 * Drives an equipped weapon's pose on a character. Once initialized, it finds the character's IK
 * controller and animator and hides its holstered copy while enabled. Each frame it turns the
 * hand, weapon or fire location toward the character's look point. Update runs the base shooter
 * logic and the optional vertical arc that moves the gun with camera pitch. LateUpdate then
 * applies the aim rotations after animation has been evaluated. The first aim or arc call records
 * the gun's rest pose, and every deviation clamp and arc offset measures against it, while Reload
 * and ResetReload clear and restore the IK targets around the base reload.
 */
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Utilities;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.Inventory;
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory.Items.Weapons
{
    public class CharacterWeapon : ShooterBase
    {
        [Tooltip("Optional override: hand transform to rotate toward aim.")]
        [SerializeField] Transform m_RightHandBone;

        /// <summary>
        /// Chooses what MainLook turns toward the look point: Hand turns the right hand bone,
        /// Weapon and FireLocation turn only that transform, the combined values turn the hand
        /// first and then the weapon or fire location under it, and None skips aiming. Initialize
        /// resolves the hand bone and its reference pose only for the values that include the hand.
        /// </summary>
        public enum AimFacingType
        {
            Hand,
            Weapon,
            FireLocation,
            HandAndWeapon,
            HandAndFireLocation,
            All,
            None
        }

        [SerializeField] private AimFacingType m_AimFacingType = AimFacingType.HandAndWeapon;
        /// <summary>
        /// Post-multiplied onto the hand's aim rotation, so it turns the hand about its own axes
        /// after the hand already faces the look point.
        /// </summary>
        [SerializeField] private Vector3 m_HandAimOffsetEuler = Vector3.zero;

        [Tooltip("The unique ID of the weapons holstered visual representation. This is used to identify the holster when not equipped. (TIP: -1 for none)")]
        [SerializeField] protected int m_HolsterID = -1;
        [Tooltip("The unique ID of the weapon. This is used to identify the weapon in the inventory.")]
        [SerializeField] protected int m_ID = 0;
        [Tooltip("The unique ID for the characters animator. This is used to identify the animations to use for the weapon.")]
        [SerializeField] protected int m_AnimatorID = 1;
        [Tooltip("The unique ID for the characters animator grip. This is used to identify the grip animations to use for the weapon.")]
        [SerializeField] protected int m_AnimatorGripID = 1;

        [Tooltip("The holstered weapon gameObject. This is used to identify the holster when not equipped. (TIP: use Item Identifier and Holster ID for runtime setups)")]
        [SerializeField] GameObject m_HolsteredWeapon;

        /// <summary>
        /// Applied after the deviation clamp, so this offset is never limited by
        /// m_MaxLookDeviation.
        /// </summary>
        [Tooltip("The offset for the gun rotation when facing the screen center. (TIP: This is useful for weapons that have a separate firing point, like a grenade)")]
        [SerializeField] Vector3 m_WeaponOffsetEuler = new Vector3(0, 0, 0);

        [Tooltip("Should the weapon allow hip fire? (TIP: If false, it will only allow aiming and will aim when firing)")]
        [SerializeField] protected bool m_AllowHipFire = false;

        /// <summary>
        /// Any value of 0 or below turns the clamp off, not just -1. Above zero, aim rotations are
        /// pulled back to at most this many degrees from the stored rest rotation.
        /// </summary>
        [Tooltip("The maximum angle in degrees the gun can deviate from the default look direction. (TIP: -1 to ignore deviation)")]
        [SerializeField] float m_MaxLookDeviation = 5;

        [Tooltip("The target for the left hand IK. (Optional)")]
        [SerializeField] protected Transform m_LeftHandTarget = null;
        [Tooltip("The target for the left elbow IK. (Optional)")]
        [SerializeField] protected Transform m_LeftElbowTarget = null;
        [Tooltip("The target for the right hand IK. (Optional)")]
        [SerializeField] protected Transform m_RightHandTarget = null;
        [Tooltip("The target for the right elbow IK. (Optional)")]
        [SerializeField] protected Transform m_RightElbowTarget = null;
        [Tooltip("The visible object of the weapon. (Optional)")]
        [SerializeField] protected GameObject m_VisibleObject;

        /// <summary>
        /// When true, MainLook aims every frame even if nobody is aiming or firing.
        /// </summary>
        [Tooltip("Should the weapon always face the screen center?")]
        [SerializeField] protected bool m_AlwaysFaceScreenCenter = false;

        [Header("Below is handy for simple capsule style characters, animated characters should use IKController." +
            "")]
        [Tooltip("Should the weapon move in a vertical arc when aiming?")]
        [SerializeField] protected bool m_MoveInVerticalArc = false;
        [Tooltip("The radius of the arc for gun movement.")]
        [SerializeField] protected float m_AimArcRadius = 0.5f;
        [Tooltip("The maximum angle to influence the arc movement.")]
        [SerializeField] protected float m_MaxAimPitchAngle = 60f;
        [Tooltip("The speed of gun position smoothing.")]
        [SerializeField] protected float m_PositionSmoothing = 5f;


        /// <summary>
        /// Filled by the first StoreGunPos call and left at their defaults until then.
        /// </summary>
        Vector3 m_OriginalGunPosition;
        Quaternion m_OriginalGunRotation;
        Quaternion m_OriginalFireLocationRotation;

        private IKController m_IKController;
        private CharacterAnimator m_CharacterAnimator;
        /// <summary>
        /// Local turn from a hand pose aligned with the model root to the hand's pose at
        /// Initialize.
        /// </summary>
        Quaternion m_HandBoneRotDif;
        /// <summary>
        /// Model root's up and forward directions, expressed in the space of the hand bone's parent
        /// at Initialize.
        /// </summary>
        Vector3 m_ReferenceUpDir;
        Vector3 m_ReferenceLookDir;
        /// <summary>
        /// Transform of the nearest parent Animator, or the character's parent transform when there
        /// is no Animator.
        /// </summary>
        Transform m_CharacterModelRoot;
        /// <summary>
        /// Guards StoreGunPos so the rest pose is captured when first needed and never overwritten.
        /// </summary>
        bool m_GunInitialized = false;

        #region Getters
        public int ID => m_ID;
        public int HolsterID => m_HolsterID;
        public int AnimatorID => m_AnimatorID;
        public int AnimatorGripID => m_AnimatorGripID;
        public bool AllowHipFire => m_AllowHipFire;
        /// <summary>
        /// Settable from outside; whatever value it holds is what ResetReload hands to the IK
        /// controller.
        /// </summary>
        public Transform LeftHandTarget { get => m_LeftHandTarget; set => m_LeftHandTarget = value; }
        public Transform LeftElbowTarget => m_LeftElbowTarget;
        public Transform RightHandTarget => m_RightHandTarget;
        public Transform RightElbowTarget => m_RightElbowTarget;
        public GameObject VisibleObject => m_VisibleObject;

        public GameObject HolsteredWeapon => m_HolsteredWeapon;
        #endregion

        /// <summary>
        /// Update and LateUpdate do nothing until m_Initialized is set, so everything resolved here
        /// is in place before any per-frame work.
        /// </summary>
        public override void Initialize()
        {
            if (m_Initialized) return;
            base.Initialize();

            m_IKController = GetComponentInParent<IKController>();
            m_CharacterAnimator = GetComponentInParent<CharacterAnimator>();
            // A weapon with its own NetworkTransform is forced to the character's authority mode,
            // so the same side has authority over both the weapon and its owner's body.
            if (m_GameObject.TryGetComponent(out NetworkTransform networkTransform))
            {
                if (m_CharacterLocomotion.GameObject.TryGetComponent(out NetworkTransform characterNetworkTransform))
                {
                    if (networkTransform.AuthorityMode != characterNetworkTransform.AuthorityMode)
                    {
                        Debug.LogWarning("CharacterWeapon " + m_GameObject.name + " has a different AuthorityMode than the CharacterLocomotion " + m_CharacterLocomotion.GameObject.name + ". Setting to match.");
                        networkTransform.AuthorityMode = characterNetworkTransform.AuthorityMode;
                    }
                }
            }
            // Falls back to the weapon's own GameObject so VisibleObject has a value even when
            // none was assigned.
            if (m_VisibleObject == null)
                m_VisibleObject = m_GameObject;

            if (m_HolsteredWeapon == null && m_HolsterID != -1)
                m_HolsteredWeapon = ItemIdentifierManager.GetItemInRootByID(m_CharacterLocomotion.Transform, m_HolsterID);

            m_CharacterModelRoot = GetComponentInParent<Animator>()?.transform ?? m_CharacterLocomotion.CharactersParentTransform;

            Debug.Log("CharacterWeapon " + m_GameObject.name + " initialized with CharacterModelRoot: " + m_CharacterModelRoot?.name);
            if (m_AimFacingType == AimFacingType.Hand || m_AimFacingType == AimFacingType.HandAndWeapon || m_AimFacingType == AimFacingType.HandAndFireLocation ||m_AimFacingType == AimFacingType.All)
            {
                if (m_RightHandBone == null)
                {
                    // Assumes the weapon is the child of a grip bone under the hand bone. If the
                    // bone is still null, the hand's reference pose is left unset.
                    m_RightHandBone = m_Transform.parent.parent;
                    if (m_RightHandBone == null)
                    {
                        Debug.LogWarning("Right hand bone not found, aiming will not work correctly.");
                        return;
                    }
                }
                Quaternion inverseParentRot = Quaternion.Inverse(m_RightHandBone.parent.rotation);
                m_ReferenceLookDir = inverseParentRot * m_CharacterModelRoot.rotation * Vector3.forward;
                m_ReferenceUpDir = inverseParentRot * m_CharacterModelRoot.rotation * Vector3.up;

                // The hand is set to the model root's rotation, read back and restored within this
                // call, so the visible pose does not change; the read-back is the aligned pose.
                Quaternion currentHandBoneRot = m_RightHandBone.rotation;
                m_RightHandBone.rotation = m_CharacterModelRoot.rotation;
                Quaternion restingHandRot = m_RightHandBone.rotation;

                m_RightHandBone.rotation = currentHandBoneRot;

                // Inverse(resting) * current gives the current pose relative to the aligned one.
                // For example, if current is the root rotation turned 90 degrees about its own up
                // axis, the result is that 90-degree local turn.
                m_HandBoneRotDif = Quaternion.Inverse(restingHandRot) * currentHandBoneRot;
            }
        }
        /// <summary>
        /// Records the gun's local pose and the fire location's local rotation only once. Arc
        /// movement and deviation clamps measure against this first pose.
        /// </summary>
        void StoreGunPos()
        {
            if (m_GunInitialized) return;
            m_GunInitialized = true;
            m_OriginalGunPosition = m_Transform.localPosition;
            m_OriginalGunRotation = m_Transform.localRotation;
            if (m_FireLocation != null)
                m_OriginalFireLocationRotation = m_FireLocation.localRotation;
        }
        /// <summary>
        /// The holstered copy is hidden while this weapon is enabled and shown again when it is
        /// disabled, so only one of the two is visible.
        /// </summary>
        void OnEnable()
        {
            if (m_HolsteredWeapon != null)
                m_HolsteredWeapon.SetActive(false);
        }
        void OnDisable()
        {
            if (m_HolsteredWeapon != null)
                m_HolsteredWeapon.SetActive(true);
        }

        /// <summary>
        /// Only the local player's copy may use the weapon; other copies never reach the base
        /// checks.
        /// </summary>
        public override bool CanUseWeapon()
        {
            if (!IsLocalPlayer) return false;

            return base.CanUseWeapon();
        }

        /// <summary>
        /// Skips base shooter logic and arc motion until initialized, without a locomotion, or
        /// while the character is dead; the arc also needs m_MoveInVerticalArc.
        /// </summary>
        protected override void Update()
        {
            if (!m_Initialized) return;
            if (m_CharacterLocomotion == null)
                return;
            if (m_CharacterLocomotion.Dead)
                return;

            base.Update();
            if (!m_MoveInVerticalArc)
                return;

            MoveInVerticalArc();
        }
        /// <summary>
        /// Aim rotations run here, after Update and after the Animator has evaluated. They
        /// therefore overwrite the animated hand and weapon pose for this frame instead of being
        /// overwritten by it.
        /// </summary>
        private void LateUpdate()
        {
            if (!m_Initialized) return;
            if (m_CharacterLocomotion == null)
                return;
            if (m_CharacterLocomotion.Dead)
                return;

            MainLook();
        }

        /// <summary>
        /// Sets the hand bone's world rotation to face the look point, using the character's up for
        /// roll. Unlike the weapon rotations, it has no deviation clamp. The hand bone is resolved
        /// lazily in the same way as in Initialize.
        /// </summary>
        void RotateRightHandToAim()
        {
            if (m_RightHandBone == null)
            {
                m_RightHandBone = m_Transform.parent.parent; // Assume weapon is child of weapon grip bone, which is child of hand bone.
                if (m_RightHandBone == null)
                {
                    Debug.LogWarning("Right hand bone not found, aiming will not work correctly.");
                    return;
                }
            }
            if (m_CharacterLocomotion == null)
                return;

            // Shows the IK controller's right hand position weight in a sticky on-screen readout
            // keyed "weight".
            if (m_IKController != null)
                OnScreenDebug.LogSticky("weight", "weight: " + m_IKController.RightHandPositionWeight.ToString());

            Quaternion rotationDir = Quaternion.LookRotation((m_CharacterLocomotion.LookPosition - m_RightHandBone.position).normalized, m_CharacterLocomotion.Up);

            if (m_HandAimOffsetEuler != Vector3.zero)
            {
                rotationDir *= Quaternion.Euler(m_HandAimOffsetEuler);
            }

            m_RightHandBone.rotation = rotationDir;
        }
        /// <summary>
        /// Every case except None waits for one of four triggers: always-face is on, the character
        /// is aiming, this weapon is aiming, or the weapon is firing. Without one, nothing is
        /// turned and the animated pose stands.
        /// </summary>
        void MainLook()
        {
            if (m_AimFacingType == AimFacingType.None) return;
            switch (m_AimFacingType)
            {
                case AimFacingType.Hand:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    RotateRightHandToAim();
                    break;
                case AimFacingType.Weapon:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    RotateTransformToAim(m_Transform);
                    break;
                case AimFacingType.FireLocation:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    if (m_FireLocation != null)
                    {
                        RotateTransformToAim(m_FireLocation);
                    }
                    else
                    {
                        Debug.LogWarning("FireLocation is not set, cannot rotate to aim.");
                    }
                    break;
                // The hand turns first because the weapon's local aim rotation is computed from
                // its parent's world rotation, which is only current once the hand has moved.
                case AimFacingType.HandAndWeapon:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    RotateRightHandToAim();
                    RotateTransformToAimAfterHand(m_Transform);
                    break;
                case AimFacingType.HandAndFireLocation:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    RotateRightHandToAim();
                    if (m_FireLocation != null)
                    {
                        RotateTransformToAimAfterHand(m_FireLocation);
                    }
                    else
                    {
                        Debug.LogWarning("FireLocation is not set, cannot rotate to aim.");
                    }
                    break;
                // The weapon turns before the fire location, so a fire location parented under the
                // weapon is measured against the weapon's new rotation.
                case AimFacingType.All:
                    if (!m_AlwaysFaceScreenCenter && !m_CharacterLocomotion.IsAiming && !m_IsAiming && !IsFiring)
                        return;
                    RotateRightHandToAim();
                    RotateTransformToAimAfterHand(m_Transform);
                    if (m_FireLocation != null)
                    {
                        RotateTransformToAimAfterHand(m_FireLocation);
                    }
                    else
                    {
                        Debug.LogWarning("FireLocation is not set, cannot rotate to aim.");
                    }
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Shares the clamp and offset steps of RotateTransformToAim. It also returns unchanged
        /// when the target is within 0.01 units of the look point (squared length under 0.0001),
        /// because that gives no usable direction.
        /// </summary>
        void RotateTransformToAimAfterHand(Transform target)
        {
            StoreGunPos();

            // World direction to look
            Vector3 lookDir = m_CharacterLocomotion.LookPosition - target.position;
            if (lookDir.sqrMagnitude < 0.0001f)
                return;

            // World rotation we want the gun to aim along
            Quaternion lookRot = Quaternion.LookRotation(lookDir, m_CharacterLocomotion.Up);

            // Convert that to LOCAL rotation under the hand
            Quaternion parentRot = target.parent.rotation;          // hand world rotation
            // Converts the world aim into a rotation local to the parent, so the result follows
            // the hand. For example, if the parent already faces the look point, localAimRot is
            // identity.
            Quaternion localAimRot = Quaternion.Inverse(parentRot) * lookRot;

            // Optional: clamp relative to the target's default local rotation
            if (m_MaxLookDeviation > 0f)
            {
                // The clamp compares against the target's own stored rest rotation.
                Quaternion restRot = target == m_Transform ? m_OriginalGunRotation : m_OriginalFireLocationRotation;
                // For example, with m_MaxLookDeviation 5 and an angle of 20 degrees, t is 0.25,
                // and the slerp lands exactly 5 degrees from rest, toward the aim.
                float angle = Quaternion.Angle(restRot, localAimRot);
                if (angle > m_MaxLookDeviation)
                {
                    float t = m_MaxLookDeviation / angle;
                    localAimRot = Quaternion.Slerp(restRot, localAimRot, t);
                }
            }

            // Apply your aim offset + write to the weapon's LOCAL rotation
            target.localRotation = m_WeaponOffsetEuler != Vector3.zero
                ? localAimRot * Quaternion.Euler(m_WeaponOffsetEuler)
                : localAimRot;
        }
        /// <summary>
        /// Used by the Weapon and FireLocation cases, where the hand is not turned first. It has no
        /// near-zero direction guard.
        /// </summary>
        void RotateTransformToAim(Transform target)
        {
            StoreGunPos();

            Quaternion lookRot = Quaternion.LookRotation(m_CharacterLocomotion.LookPosition - target.position, m_CharacterLocomotion.Up);

            Quaternion parentRot = target.parent.rotation;
            Quaternion localAimRot = Quaternion.Inverse(parentRot) * lookRot;

            // Optional: don't let the weapon deviate too far from its resting local rotation
            if (m_MaxLookDeviation > 0f)
            {
                // Any target other than the weapon transform is measured against the fire
                // location's stored rest rotation.
                Quaternion restRot = target == m_Transform ? m_OriginalGunRotation : m_OriginalFireLocationRotation;
                float angle = Quaternion.Angle(restRot, localAimRot);
                if (angle > m_MaxLookDeviation)
                {
                    float t = m_MaxLookDeviation / angle;
                    localAimRot = Quaternion.Slerp(restRot, localAimRot, t);
                }
            }

            // Apply aim offset & write to LOCAL rotation
            target.localRotation = m_WeaponOffsetEuler != Vector3.zero
                ? localAimRot * Quaternion.Euler(m_WeaponOffsetEuler)
                : localAimRot;
        }
        /// <summary>
        /// The base reload must succeed first; on failure no animation starts and the IK targets
        /// stay. On success, all item IK targets are cleared, so the IK controller holds none of
        /// this weapon's targets during the reload.
        /// </summary>
        public override bool Reload()
        {
            if (!base.Reload()) return false;
            if (m_CharacterAnimator)
            {
                m_CharacterAnimator.StartReload();
            }
            if (m_IKController != null)
            {
                m_IKController.SetItemIKTargets(null, null, null, null, null, null);
            }
            return true;
        }
        /// <summary>
        /// Counterpart of Reload: stops the reload animation and gives the IK controller this
        /// weapon's hand and elbow targets again.
        /// </summary>
        protected override void ResetReload()
        {
            base.ResetReload();
            if (m_CharacterAnimator)
            {
                m_CharacterAnimator.StopReload();
            }
            if (m_IKController != null)
            {
                m_IKController.SetItemIKTargets(this, m_Transform, m_LeftHandTarget, m_LeftElbowTarget, m_RightHandTarget, m_RightElbowTarget);
            }
        }
        /// <summary>
        /// Moves the gun along an arc of radius m_AimArcRadius, offset from its stored rest
        /// position, as the camera pitches.
        /// </summary>
        void MoveInVerticalArc()
        {
            StoreGunPos();
            // Get the pitch angle from the camera
            float pitchAngle = m_CharacterLocomotion.Camera.transform.localEulerAngles.x;
            // localEulerAngles.x runs from 0 to 360, so values above 180 are made negative (350
            // becomes -10), keeping up and down symmetric around zero before the clamp.
            if (pitchAngle > 180) pitchAngle -= 360;

            // Limit pitch to max angle
            float clampedPitch = Mathf.Clamp(pitchAngle, -m_MaxAimPitchAngle, m_MaxAimPitchAngle);

            // Calculate new position
            float offsetY = Mathf.Sin(clampedPitch * Mathf.Deg2Rad) * -m_AimArcRadius;
            // For example, pitch 30 with radius 0.5 gives offsetY -0.25 and offsetZ about 0.433,
            // while pitch 0 puts the gun a full radius forward of its stored position; positive
            // pitch, looking down, lowers it. Each frame the gun then closes a fraction
            // Time.deltaTime * m_PositionSmoothing of the gap, about 0.083 at 60 fps with
            // smoothing 5, and Lerp caps that fraction at 1.
            float offsetZ = Mathf.Cos(clampedPitch * Mathf.Deg2Rad) * m_AimArcRadius;

            // The arc is offset from the first stored local position.
            Vector3 targetPosition = m_OriginalGunPosition + new Vector3(0, offsetY, offsetZ);

            // Smoothly update position
            m_Transform.localPosition = Vector3.Lerp(m_Transform.localPosition, targetPosition, Time.deltaTime * m_PositionSmoothing);
        }

    }
}
