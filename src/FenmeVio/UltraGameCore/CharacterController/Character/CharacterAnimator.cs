/*
 * Drives a Mecanim animator from the state of an ICharacterLocomotion and an optional
 * CharacterInventory, on top of Netcode for GameObjects. Awake finds the animator, locomotion and
 * inventory, registers handlers for the weapon-equip and model-switch signals, and caches a
 * head-to-spine bone chain with normalized weights and reference directions. Each LateUpdate
 * computes a normalized camera pitch and, on the server only, writes the movement, aim, attack,
 * crouch and pitch parameters. Clients reach the animator only through server RPCs for reload and
 * ability changes. Most animator paths return early when no animator is held, and a switch to a
 * non-humanoid model clears it.
 */
using System.Collections.Generic;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using Unity.Netcode;
using UnityEngine;
using FenmeVio.Shared.Debugging;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// A class that uses mecanim animations to represent the current state of the given <see cref="CharacterLocomotion"/> component.
    /// The animator component is either found on the character or assigned in code.
    /// </summary>
    public class CharacterAnimator : StateNetworkBehaviour
    {
        // Cached hashes for animator parameters
        private static readonly int GroundedParam = Animator.StringToHash("IsGrounded");
        /// <summary>
        /// Hashes are computed once per type, so per-frame SetBool and SetFloat calls avoid string
        /// hashing; each string must match a parameter name in the animator controller.
        /// </summary>
        private static readonly int MovingParam = Animator.StringToHash("IsMoving");
        private static readonly int ForwardParam = Animator.StringToHash("Forward");
        private static readonly int HorizontalMovementParam = Animator.StringToHash("Strafe");
        private static readonly int VerticalMovementParam = Animator.StringToHash("VerticalMove");
        private static readonly int RunningParam = Animator.StringToHash("IsRunning");
        private static readonly int AimingParam = Animator.StringToHash("IsZooming");
        private static readonly int CrouchingParam = Animator.StringToHash("IsCrouching");
        private static readonly int AttackingParameter = Animator.StringToHash("IsAttacking");
        private static readonly int ReloadingParameter = Animator.StringToHash("IsReloading");
        private static readonly int ReloadingTrigger = Animator.StringToHash("StartReload");
        private static readonly int PitchParameter = Animator.StringToHash("Pitch");

        #region AnimationProperties

        [Tooltip("Apply root motion to the character. This is useful for animations that require root motion, such as walking or running animations.")]
        [SerializeField] protected bool m_ApplyRootMotion;
        /// <summary>
        /// The setter pushes the flag to the animator right away when one exists; otherwise Awake,
        /// the Animator setter or a model switch applies it later.
        /// </summary>
        public bool ApplyRootMotion
        {
            get => m_ApplyRootMotion;
            set
            {
                m_ApplyRootMotion = value;
                if (m_Animator)
                {
                    m_Animator.applyRootMotion = m_ApplyRootMotion;
                }
            }
        }

        [Tooltip("Max pitch rotation (in degrees) to apply to upper chest when fully looking down.")]
        [SerializeField] private float m_LookDownMaxAngle = 10;
        /// <summary>
        /// Multiplied by Time.deltaTime to form the Lerp factor in ApplyLookDownOffset: at 5 and a
        /// 0.02 s frame, the offset closes 10% of the remaining gap each frame.
        /// </summary>
        [SerializeField] private float m_LookOffsetSmoothSpeed = 5;
        [SerializeField] private float m_PitchInfluence = 1;
        [SerializeField] private bool m_AllowSetPitch;

        [Range(0, 90)][SerializeField] private float HeadPitchCap = 45;
        [Range(2, 20)][SerializeField] private float HeadPitchSpeed = 7;
        [Range(.2f, 20)][SerializeField] private float HeadYawSpeed = 2;
        [Range(0, 1)][SerializeField] private float LeaningFactor = .25f;

        /// <summary>
        /// Gates both CalculateAnimatorPitch, which returns 0 when this is off, and
        /// ApplyLookDownOffset, so turning it off freezes the Pitch parameter at its last written
        /// value.
        /// </summary>
        public bool AllowSetPitch
        {
            get { return m_AllowSetPitch; }
            set { m_AllowSetPitch = value; }
        }

        private Transform m_SpineBone, m_ChestBone, m_UpperChestBone;

        /// <summary>
        /// Assigning an animator here applies the stored root-motion flag to it at once.
        /// </summary>
        public Animator Animator
        {
            get => m_Animator;
            set
            {
                m_Animator = value;
                m_Animator.applyRootMotion = m_ApplyRootMotion;
            }
        }

        public ICharacterLocomotion CharacterLocomotion
        {
            get => m_CharacterLocomotion;
            set => m_CharacterLocomotion = value;
        }

        /// <summary>
        /// True while the last server update wrote live movement values, so the zeroing block in
        /// UpdateAnimatorParameters runs once per loss of movement input, not every frame.
        /// </summary>
        private bool m_IsUpdatingAnimator;

        #endregion
        private ICharacterLocomotion m_CharacterLocomotion;
        private Animator m_Animator;
        private GameObject m_GameObject;

        private CharacterInventory m_CharacterInventory;

        // Store the original local rotations of the bones.
        private Quaternion m_SpineOriginalLocalRot;
        private Quaternion m_ChestOriginalLocalRot;
        private Quaternion m_UpperChestOriginalLocalRot;
        /// <summary>
        /// Smoothed look-down angle in degrees, moved toward its target each call to
        /// ApplyLookDownOffset.
        /// </summary>
        private float m_CurrentLookOffset;
        private float m_CurrentLookDownAngle = 0;

        [Header("Head-Look Setup")]
        [Tooltip("Assign your head bone (closest to eyes).")]
        [SerializeField] private Transform HeadBone;
        [Tooltip("Assign your lowest spine bone (just above hips).")]
        [SerializeField] private Transform LowestSpineBone;

        /// <summary>
        /// Ordered from HeadBone down to LowestSpineBone; m_RefLookDirs, m_RefUpDirs and
        /// m_BoneFalloffs are filled as parallel lists with the same indices.
        /// </summary>
        private List<Transform> m_HeadLookBones;
        private List<Vector3> m_RefUpDirs;
        private List<Vector3> m_RefLookDirs;
        private List<float> m_BoneFalloffs;
        private List<float> m_CurrentFalloffs;
        private List<float> m_TargetFalloffs;
        private Vector3 m_CurrentLookWorldDir;
        private Vector3 m_TargetLookWorldDir;
        private bool m_WasMoving;


        #region Mono
        // Start is called before the first frame update
        void Start()
        {

        }

        /// <summary>
        /// Inspector-assigned animator and locomotion take priority; the lookups only fill fields
        /// left empty, and a missing inventory is allowed, since attack detection checks for it.
        /// </summary>
        protected override void Awake()
        {
            m_GameObject = gameObject;

            if (!m_Animator)
                m_Animator = m_GameObject.GetComponentInChildren<Animator>();

            if (m_CharacterLocomotion == null)
                m_CharacterLocomotion = m_GameObject.GetComponent<ICharacterLocomotion>();

            m_GameObject.TryGetComponent(out m_CharacterInventory);

            if (m_Animator == null)
                Debug.LogWarning("Animator component missing from the character!");

            if (m_CharacterLocomotion == null)
                Debug.LogError("CharacterLocomotion component missing!");

            if (m_Animator)
                m_Animator.applyRootMotion = m_ApplyRootMotion;

            // The generic argument list must match the one passed to UnregisterSignal in
            // OnDestroy, or the handler is not removed.
            SignalDispatcher.RegisterSignal<CharacterWeapon, Transform, Transform, Transform, Transform, Transform>
                (gameObject, "WeaponEquipped",
                    OnEquipItem);

            SignalDispatcher.RegisterSignal<GameObject>(gameObject, "SwitchCharacterModel", OnSwitchCharacterModel);

            base.Awake();

            // Initialize cached components
            m_HeadLookBones = new();

            // find our bones if we need to
            if (HeadBone == null || LowestSpineBone == null)
            {
                // Bones looked up from the animator here are not added to m_HeadLookBones. Only
                // inspector-assigned bones fill the list and the reference pose below.
                if (m_Animator)
                {
                    HeadBone = m_Animator.GetBoneTransform(HumanBodyBones.Head);
                    LowestSpineBone = m_Animator.GetBoneTransform(HumanBodyBones.Spine);
                }
            }
            else
            {
                // Walks up the parent chain from the head and stops after adding LowestSpineBone,
                // so LowestSpineBone must be HeadBone itself or one of its ancestors.
                for (Transform boneTransform = HeadBone; boneTransform != LowestSpineBone.parent; boneTransform = boneTransform.parent)
                    m_HeadLookBones.Add(boneTransform);
            }

            // cache our reference pose for the game start so we can properly calculate Head&Spine rotations from now on.
            {
                m_RefUpDirs = new();
                m_RefLookDirs = new();
                m_BoneFalloffs = new();
                var falloffSum = 0f;
                // Index 0 is the head. The loop runs from the top index down, so the first weight
                // added is the largest and lines up with the head. With three bones the raw
                // weights are 1, 0.296 and 0.037.
                for (int i = m_HeadLookBones.Count - 1; i >= 0; i--)
                {
                    var falloff = Mathf.Lerp(0, 1, ((float)i + 1) / (m_HeadLookBones.Count));
                    falloff = falloff * falloff * falloff;

                    m_BoneFalloffs.Add(falloff);
                    falloffSum += falloff;
                }
                //normalize
                for (int i = 0; i < m_BoneFalloffs.Count; i++)
                {
                    // Scales the weights so they sum to 1; the three-bone example becomes 0.75,
                    // 0.222 and 0.028. With an empty chain this loop never runs, so 1 / falloffSum
                    // is never computed.
                    m_BoneFalloffs[i] = m_BoneFalloffs[i] * (1 / falloffSum);
                }

                m_CurrentFalloffs = new List<float>(m_BoneFalloffs);
                m_TargetFalloffs = new List<float>(m_BoneFalloffs);

                foreach (Transform item in m_HeadLookBones)
                {
                    // Each bone's forward and up axes are stored in its parent's space, so they
                    // stay valid as a reference pose when the parent moves later.
                    Quaternion parentInverse = Quaternion.Inverse(item.parent.rotation);
                    m_RefLookDirs.Add(parentInverse * (item.rotation * Vector3.forward));
                    m_RefUpDirs.Add(parentInverse * (item.rotation * Vector3.up));
                }

                m_CurrentLookWorldDir = Vector3.forward;
                m_TargetLookWorldDir = Vector3.forward;
            }
        }

        /// <summary>
        /// The search includes inactive children, so a model that has not yet been activated still
        /// yields its animator.
        /// </summary>
        private void OnSwitchCharacterModel(GameObject newCharacterModel)
        {
            m_Animator = newCharacterModel.GetComponentInChildren<Animator>(true);

            // A non-humanoid animator is dropped. Every method that checks m_Animator then does
            // nothing until a humanoid model is switched in.
            if (m_Animator && !m_Animator.isHuman)
                m_Animator = null;

            Debug.Log("OnSwitchCharacterModel, animator: " + m_Animator);

            if (m_Animator)
                m_Animator.applyRootMotion = m_ApplyRootMotion;
        }

        public override void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<CharacterWeapon, Transform, Transform, Transform, Transform, Transform>
                (gameObject,
                    "WeaponEquipped", OnEquipItem);

            SignalDispatcher.UnregisterSignal<GameObject>(gameObject, "SwitchCharacterModel", OnSwitchCharacterModel);

            base.OnDestroy();
        }

        /// <summary>
        /// Only the weapon is used. A null weapon, as on unequip, resets both integers to 0 so the
        /// controller can return to its unarmed state.
        /// </summary>
        private void OnEquipItem(CharacterWeapon characterWeapon,
            Transform itemTransform, Transform leftHandTarget, Transform leftElbowTarget, Transform rightHandTarget,
            Transform rightElbowTarget)
        {
            if (!m_Animator) return;

            m_Animator.SetInteger("WeaponType", characterWeapon ? characterWeapon.AnimatorID : 0);
            m_Animator.SetInteger("WeaponGrip", characterWeapon ? characterWeapon.AnimatorGripID : 0);

            Debug.Log($"OnEquipItem, characterWeapon: {characterWeapon}");
        }

        /// <summary>
        /// Pitch is computed on every instance with an animator, but parameters are written only on
        /// the server. The pitch must be stored before UpdateAnimatorParameters reads it in the
        /// same frame.
        /// </summary>
        void LateUpdate()
        {
            if (!m_Animator) return;

            m_AnimatorPitch = CalculateAnimatorPitch();

            OnScreenDebug.LogSticky("Animator Pitch", $"{m_AnimatorPitch}", Color.yellow);

            if (IsServer)
                UpdateAnimatorParameters();
        }
        #endregion

        private float m_AnimatorPitch;

        #region Reload
        /// <summary>
        /// The server writes the reload bool and trigger directly; an owning client routes through
        /// StartReloadServerRpc. A client that is neither server nor owner does nothing.
        /// </summary>
        public void StartReload()
        {
            if (!m_Animator) return;

            if (IsServer)
            {
                m_Animator.SetBool(ReloadingParameter, true);
                m_Animator.SetTrigger(ReloadingTrigger);
            }
            else if (IsOwner)
            {
                StartReloadServerRpc();
            }
        }

        /// <summary>
        /// Mirrors StartReload but only clears the bool, since the trigger is consumed by the
        /// animator when its transition fires.
        /// </summary>
        public void StopReload()
        {
            if (!m_Animator) return;

            if (IsServer)
            {
                m_Animator.SetBool(ReloadingParameter, false);
            }
            else if (IsOwner)
            {
                StopReloadServerRpc();
            }
        }
        #endregion

        #region Ability

        /// <summary>
        /// Only the owner sends; when the owner is also the server, as on a host, the server RPC
        /// still reaches the server. A server that does not own this object writes nothing here.
        /// </summary>
        public void UpdateAbilityAnimatorParameters(int abilityID, int abilityStateID)
        {
            if (m_Animator == null)
                return;

            if (IsOwner)
            {
                UpdateAbilityAnimatorParametersServerRpc(abilityID, abilityStateID);
            }
        }
        #endregion

        #region Pitch

        /// <summary>
        /// Tilts the spine, chest and upper chest forward in proportion to how far the camera looks
        /// down, and restores their cached rotations when it does not.
        /// </summary>
        void ApplyLookDownOffset()
        {
            if (!m_Animator || !m_AllowSetPitch)
                return;

            float pitch = -m_CharacterLocomotion.CameraController.Pitch;
            // Only apply look-down offset when looking down.
            if (pitch >= 0f)
            {
                ResetBoneOffsets();
                return;
            }

            // Calculate the offset fraction (0 when upright, 1 when fully looking down at -90).
            float offsetFraction = 0f;
            if (pitch < 0f)
            {
                offsetFraction = -pitch / m_CharacterLocomotion.CameraController.MinPitch;
            }
            // The fraction scales m_LookDownMaxAngle; a fraction of 0.5 with the default 10 gives
            // a 5 degree target.
            float targetOffset = offsetFraction * m_LookDownMaxAngle;

            // Smoothly interpolate curLookOffset toward the targetOffset.
            m_CurrentLookOffset = Mathf.Lerp(m_CurrentLookOffset, targetOffset, Time.deltaTime * m_LookOffsetSmoothSpeed);

            // Compute partial rotations for each bone.
            Quaternion spineOffsetRot = Quaternion.Euler(m_CurrentLookOffset * 0.25f, 0f, 0f);
            // The offset is split 25%, 50% and 100% up the torso: with a current offset of 10
            // degrees the spine turns 2.5, the chest 5 and the upper chest 10 degrees about local
            // X.
            Quaternion chestOffsetRot = Quaternion.Euler(m_CurrentLookOffset * 0.5f, 0f, 0f);
            Quaternion upperChestOffsetRot = Quaternion.Euler(m_CurrentLookOffset, 0f, 0f);

            // Apply offsets relative to each bone’s original local rotation.
            if (m_SpineBone) m_SpineBone.localRotation = m_SpineOriginalLocalRot * spineOffsetRot;
            // Each bone is written from its cached original rotation, not its current one, so
            // offsets never add up across frames; bones left unassigned are skipped.
            if (m_ChestBone) m_ChestBone.localRotation = m_ChestOriginalLocalRot * chestOffsetRot;
            if (m_UpperChestBone) m_UpperChestBone.localRotation = m_UpperChestOriginalLocalRot * upperChestOffsetRot;
        }

        void ResetBoneOffsets()
        {
            if (m_SpineBone) m_SpineBone.localRotation = m_SpineOriginalLocalRot;
            if (m_ChestBone) m_ChestBone.localRotation = m_ChestOriginalLocalRot;
            if (m_UpperChestBone) m_UpperChestBone.localRotation = m_UpperChestOriginalLocalRot;
        }

        /// <summary>
        /// Maps camera pitch to a signed fraction of its limit. With MaxPitch 60, a pitch of 30
        /// gives -0.5; with MinPitch -60, a pitch of -30 gives 0.5.
        /// </summary>
        float CalculateAnimatorPitch()
        {
            float curPitch = m_CharacterLocomotion.CameraController.Pitch;
            float minPitch = m_CharacterLocomotion.CameraController.MinPitch;
            float maxPitch = m_CharacterLocomotion.CameraController.MaxPitch;

            if (!m_AllowSetPitch)
                return 0;

            if (curPitch > 0)
            {
                // The sign is flipped, so positive camera pitch produces a negative animator
                // value.
                return -curPitch / maxPitch;
            }
            else if (curPitch < 0)
            {
                return curPitch / minPitch;
            }

            return 0; // If pitch is exactly 0
        }
        #endregion

        #region AnimatorParameterUpdates
        /// <summary>
        /// Uses information provided by the active character <see cref="ICharacterLocomotion"/> to update all animator mecanim parameters.
        /// </summary>
        private void UpdateAnimatorParameters()
        {
            // With locomotion disabled nothing is written, so the animator keeps whatever values
            // were set last.
            if (!m_CharacterLocomotion.Enabled) return;

            if (!m_CharacterLocomotion.AllowMovementInput)
            {
                if (m_IsUpdatingAnimator)
                {
                    m_IsUpdatingAnimator = false;

                    // Need to handle specific case where custom *external* movement is occurring AND walk/runs are happening.
                    // This is because the character is "enabled" (but not allowed to perform walk/run inputs as we are using
                    // some other movement system and we don't want the character to fight it) so we have no way of knowing how the animator should behave.
                    // Therefore set all values to zero.
                    m_Animator.SetFloat(HorizontalMovementParam, 0);
                    m_Animator.SetFloat(ForwardParam, 0);
                    m_Animator.SetBool(MovingParam, false);
                    m_Animator.SetFloat(VerticalMovementParam, 0);
                    m_Animator.SetBool(CrouchingParam, false);
                    m_Animator.SetBool(RunningParam, false);
                    m_Animator.SetBool(AimingParam, false);
                    m_Animator.SetBool(AttackingParameter, false);
                    m_Animator.SetFloat(PitchParameter, 0);
                }

                return;
            }
            else
            {
                m_IsUpdatingAnimator = true;
            }

            var cameraForward = m_CharacterLocomotion.CameraForward;
            var worldRight = Vector3.Cross(cameraForward, Vector3.up);

            // project onto horizontal
            cameraForward.y = 0.0f;
            worldRight.y = 0.0f;
            cameraForward.Normalize();
            worldRight.Normalize();


            // Grounding is written before the style branches, so tank control mode updates it too.
            m_Animator.SetBool(GroundedParam, m_CharacterLocomotion.IsGrounded);

            // Animator wants an "absolute" style speed value for forward/horizontal movement, relative to the character's
            // facing; the move input comes in world space on the horizontal plane.
            Vector3 localMove = m_CharacterLocomotion.CharactersParentTransform.InverseTransformDirection(m_CharacterLocomotion.RawMoveInput);
            float forwardSpeed = localMove.z;
            float horizontalSpeed = localMove.x;
            var isRunning = m_CharacterLocomotion.IsSprinting;
            var moveStyle = m_CharacterLocomotion.GetMoveStyle;
            var isZooming = m_CharacterLocomotion.IsAiming;
            var equippedWeapon = m_CharacterInventory ? m_CharacterInventory.GetEquippedWeapon() : null;
            // Attacking requires an inventory, an equipped weapon and that weapon reporting
            // IsFiring; a missing piece counts as not attacking.
            var isAttacking = m_CharacterInventory != null
                && equippedWeapon != null
                && equippedWeapon.IsFiring;

            m_Animator.SetBool(AimingParam, isZooming);
            m_Animator.SetBool(AttackingParameter, isAttacking);

            // If the game uses a tank style control set, ignore if we are "looking" left or right, as that is required for camera rotation
            // if using this movement style.
            if (moveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonTankControl)
            {
                // Tank mode reads the raw input's x and y directly instead of the transformed
                // vector. It returns early, so VerticalMove, IsCrouching and Pitch are not updated
                // in this mode.
                float h = m_CharacterLocomotion.RawMoveInput.x;
                float v = m_CharacterLocomotion.RawMoveInput.y;


                m_Animator.SetFloat(HorizontalMovementParam, h);
                m_Animator.SetFloat(ForwardParam, v);
                // A 0.01 dead zone keeps tiny stick drift from setting IsMoving; IsRunning here
                // follows sprint even with no input.
                m_Animator.SetBool(MovingParam, Mathf.Abs(h) > 0.01f || Mathf.Abs(v) > 0.01f);
                m_Animator.SetBool(RunningParam, m_CharacterLocomotion.IsSprinting);
                return;
            }
            else
            {

                if (moveStyle == ICharacterLocomotion.MovementStyle.ThirdPersonAdventure)
                {
                    // if we don't face the aim direction, or aren't aiming or attacking, let all movement be forward.
                    if (!m_CharacterLocomotion.FaceAimDirection || (!isZooming && !isAttacking))
                    {
                        var absH = Mathf.Abs(horizontalSpeed);

                        // Forward 0.3 with strafe -0.8 becomes forward 0.8. Forward -0.5 takes the
                        // else branch and becomes 0.5, so backward input also plays forward.
                        if (forwardSpeed >= 0 && absH > forwardSpeed)
                            forwardSpeed = absH;
                        else
                            forwardSpeed = Mathf.Abs(forwardSpeed);

                        horizontalSpeed = 0;
                    }
                }

                // Running doubles the value and clamps it to [-2, 2], walking clamps to [-1, 1].
                // Running forward at 0.7 gives 1.4; at 1.2 it gives 2.4, clamped to 2.
                var forwardOutput = isRunning ? Mathf.Clamp(forwardSpeed * 2, -2, 2) : Mathf.Clamp(forwardSpeed, -1f, 1);
                var horizontalOutput = isRunning ? Mathf.Clamp(horizontalSpeed * 2, -2, 2) : Mathf.Clamp(horizontalSpeed, -1, 1);


                m_Animator.SetFloat(ForwardParam, forwardOutput);
                m_Animator.SetFloat(HorizontalMovementParam, horizontalOutput);
                // An exact nonzero test is used, so any input left after clamping counts as
                // moving; IsRunning also requires movement, so sprinting while standing still
                // stays false.
                m_Animator.SetBool(MovingParam, forwardOutput != 0F || horizontalOutput != 0F);
                m_Animator.SetBool(RunningParam, isRunning && (forwardOutput != 0F || horizontalOutput != 0F));
            }

            // The vertical component of the move direction is passed through unclamped.
            m_Animator.SetFloat(VerticalMovementParam, m_CharacterLocomotion.MoveDirection.y);
            m_Animator.SetBool(CrouchingParam, m_CharacterLocomotion.IsCrouching);

            // Clamping keeps pitch in the [-1, 1] range even when the camera exceeds its
            // configured limits.
            if (m_AllowSetPitch)
                m_Animator.SetFloat(PitchParameter, Mathf.Clamp(m_AnimatorPitch, -1, 1));
        }
        #endregion

        #region Rpc


        /// <summary>
        /// Runs on the server when called from the owning client and applies the same writes as the
        /// server branch of StartReload.
        /// </summary>
        [Rpc(SendTo.Server)] void StartReloadServerRpc()
        {
            if (m_Animator)
            {
                m_Animator.SetBool(ReloadingParameter, true);
                m_Animator.SetTrigger(ReloadingTrigger);
            }
        }

        [Rpc(SendTo.Server)] void StopReloadServerRpc()
        {
            if (m_Animator)
                m_Animator.SetBool(ReloadingParameter, false);
        }

        /// <summary>
        /// Sets the ability index and state data before firing AbilityChange, so transitions on
        /// that trigger read the new integers in the same update.
        /// </summary>
        [Rpc(SendTo.Server)] void UpdateAbilityAnimatorParametersServerRpc(int abilityID, int abilityStateID)
        {
            m_Animator.SetInteger("AbilityIndex", abilityID);
            m_Animator.SetInteger("AbilityIntData", abilityStateID);
            m_Animator.SetTrigger("AbilityChange");
        }
        #endregion

    }
}
