/*
 * Plays footstep effects for a character from one of three modes. FixedUpdate does nothing in
 * AnimationEvents mode or while an active Board is present, and otherwise runs either the distance
 * counter or the per-foot contact check. Distance mode adds up travel while the character moves
 * and is grounded, then casts a ray beside the left or right side in turn. Contact mode casts a
 * ray under each foot and fires when a foot lands. AnimationEvents mode relies on animation clips
 * calling TriggerFootstepFromAnimationEvent. Every path ends in SurfaceManager.SpawnEffects with
 * the ray hit, the foot's impact type and the cached AudioSource, which Awake must have set up
 * first.
 */
#region Namespaces

using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using UnityEngine;

#endregion

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// Upon walking, footsteps will browse across the ground surface and spawn footstep fx based on impact type.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class Footsteps : MonoBehaviour
    {
        /// <summary>
        /// Enum defining modes for triggering footsteps.
        /// </summary>
        public enum FootstepMode
        {
            Distance,
            PerFootContact,
            AnimationEvents
        }

        /// <summary>
        /// In AnimationEvents mode FixedUpdate returns at once, so footsteps come only from
        /// animation event calls.
        /// </summary>
        [Tooltip("Select the footstep mode: Distance, PerFootContact or AnimationEvents.")]
        [SerializeField]
        private FootstepMode m_FootstepMode = FootstepMode.PerFootContact;

        [Tooltip("Impact type for the left foot.")]
        [SerializeField]
        private ImpactType m_LeftFootImpactType;

        [Tooltip("Impact type for the right foot.")]
        [SerializeField]
        private ImpactType m_RightFootImpactType;

        [Tooltip("Transform for the left foot. (TIP: If the axis are incorrect, create a child of the foot with corrected rotation matching the character up.)")]
        [SerializeField]
        private Transform m_LeftFoot;

        [Tooltip("Transform for the right foot. (TIP: If the axis are incorrect, create a child of the foot with corrected rotation matching the character up.)")]
        [SerializeField]
        private Transform m_RightFoot;

        [Tooltip("Distance required to trigger a footstep sound in Distance mode.")]
        [SerializeField]
        private float m_StepDistance = 2f;

        [Tooltip("The amount the raycast will be offset left or right from the character's center in Distance mode.")]
        [SerializeField]
        private float m_StepGap = 0.1f;

        [Tooltip("Height at which the raycast starts to check for ground. (TIP: This should be slightly above the character's feet)")]
        [SerializeField]
        private float m_RaycastStartHeight = 0.1f;

        [Tooltip("Distance to raycast downwards to check for ground.")]
        [SerializeField]
        private float m_RaycastDistance = 0.25f;

        /// <summary>
        /// The value -1 sets every bit, so by default every layer counts as ground.
        /// </summary>
        [Tooltip("Layer mask to determine what is considered ground for footstep fx.")]
        [SerializeField]
        private LayerMask m_GroundMask = -1;

        // Character components and audio
        private Transform m_Transform;
        private ICharacterLocomotion m_CharacterLocomotion;
        private AudioSource m_AudioSource;
        private Board m_BoardAbility;
        
        // Distance variables
        private Vector3 m_LastPosition;
        /// <summary>
        /// Distance mode starts on the left foot and flips after each step.
        /// </summary>
        private bool m_IsLeftFootNext = true;
        private float m_DistanceMoved;

        // Foot contact detection variables
        private Vector3 m_LeftFootLastPos;
        private Vector3 m_RightFootLastPos;
        private bool m_LeftFootGrounded;
        private bool m_RightFootGrounded;

        public Transform LeftFoot => m_LeftFoot;
        public Transform RightFoot => m_RightFoot;

        public ImpactType LeftFootImpactType => m_LeftFootImpactType;

        public ImpactType RightFootImpactType => m_RightFootImpactType;

        private void Awake()
        {
            m_Transform = transform;
            m_AudioSource = GetComponent<AudioSource>();
            // Searches from the root down, so the locomotion component may sit on a parent or a
            // sibling. When none is found, speed comes from position change and grounding from a
            // raycast.
            m_CharacterLocomotion = m_Transform.root.GetComponentInChildren<ICharacterLocomotion>();
            m_LastPosition = m_Transform.position;
            // Null when no parent has a Board; FixedUpdate then skips the board check.
            m_BoardAbility = GetComponentInParent<Board>();
        }

        private void FixedUpdate()
        {
            // Footsteps triggered by animation events do not need to be handled here
            if (m_FootstepMode == FootstepMode.AnimationEvents) return;

            // If the character is standing on a board, no footsteps should be heard
            if (m_BoardAbility && m_BoardAbility.IsActive) return;

            // Handling based on selected mode
            if (m_FootstepMode == FootstepMode.Distance)
                UpdateDistanceBased();
            else
            {
                // Each foot has its own last position and grounded flag, passed by ref, so the two
                // calls keep separate state.
                UpdateFootContact(m_LeftFoot, m_LeftFootImpactType, ref m_LeftFootLastPos, ref m_LeftFootGrounded);
                UpdateFootContact(m_RightFoot, m_RightFootImpactType, ref m_RightFootLastPos, ref m_RightFootGrounded);
            }
        }

        /// <summary>
        /// Distance based footstep logic.
        /// </summary>
        private void UpdateDistanceBased()
        {
            // Calculate character movement speed using locomotion if available, otherwise manual position delta
            Vector3 characterVelocity = m_CharacterLocomotion != null
                ? m_CharacterLocomotion.Velocity
                : (m_Transform.position - m_LastPosition) / Time.deltaTime;
            // Vertical speed is dropped, so jumping or falling in place does not count as walking.
            characterVelocity.y = 0;

            if (characterVelocity.magnitude > 0.1f && IsGrounded())
            {
                // With the default step distance of 2, moving 0.05 per fixed step fires a step
                // after 40 steps.
                m_DistanceMoved += Vector3.Distance(m_Transform.position, m_LastPosition);

                if (m_DistanceMoved >= m_StepDistance)
                {
                    ImpactType impactType = m_IsLeftFootNext ? m_LeftFootImpactType : m_RightFootImpactType;
                    // The ray starts one step gap to the left for the left foot or to the right
                    // for the right foot, lifted by the start height. With defaults it starts 0.1
                    // above and reaches 0.25 down, finding ground up to 0.15 below the pivot.
                    if (Physics.Raycast(m_Transform.position + (m_IsLeftFootNext ? -m_Transform.right * m_StepGap : m_Transform.right * m_StepGap) + m_Transform.up * m_RaycastStartHeight, -m_Transform.up, out RaycastHit hit, m_RaycastDistance, m_GroundMask))
                        SurfaceManager.SpawnEffects(impactType, hit, m_Transform, MPLocalPlayer.Instance.ID, m_AudioSource);

                    // The foot flips and the counter goes back to zero even when the ray misses,
                    // so that step plays no effect and any overshoot past the step distance is
                    // lost.
                    m_IsLeftFootNext = !m_IsLeftFootNext;
                    m_DistanceMoved = 0f;
                }
            }

            // Updated on every fixed step, even when standing still, so idle movement is never
            // added later.
            m_LastPosition = m_Transform.position;
        }

        /// <summary>
        /// Per-foot contact logic for footstep checks.
        /// </summary>
        private void UpdateFootContact(Transform foot, ImpactType impactType, ref Vector3 lastPos, ref bool wasGrounded)
        {
            if (foot == null) return;

            Vector3 footPosition = foot.position;
            Vector3 footDelta = footPosition - lastPos;
            // Stored before the check, so footDelta is the movement since the previous fixed step.
            lastPos = footPosition;

            // Fires only on the change from not grounded to grounded while the foot moves down by
            // more than 0.01 in one step. A foot resting on the ground does not fire again. Unlike
            // the other paths, the ID passed is ulong.MinValue rather than the local player's ID.
            bool isGrounded = Physics.Raycast(footPosition + foot.up * m_RaycastStartHeight, -foot.up, out RaycastHit hit, m_RaycastDistance, m_GroundMask);

            // Footstep triggers when foot touches the ground and is moving downward
            if (!wasGrounded && isGrounded && footDelta.y < -0.01f)
                SurfaceManager.SpawnEffects(impactType, hit, foot, ulong.MinValue, m_AudioSource);

            // Saved so the next step can detect the next landing.
            wasGrounded = isGrounded;
        }

        /// <summary>
        /// Handler for footstep events triggered by animation.
        /// </summary>
        /// <param name="isLeftFoot">Indicates whether it's the left or right foot.</param>
        public void TriggerFootstepFromAnimationEvent(bool isLeftFoot)
        {
            Transform foot = isLeftFoot ? m_LeftFoot : m_RightFoot;
            ImpactType impactType = isLeftFoot ? m_LeftFootImpactType : m_RightFootImpactType;

            // An unassigned foot makes the event do nothing.
            if (foot == null) return;

            // No effect plays when no ground lies within the ray's reach.
            if (Physics.Raycast(foot.position + foot.up * m_RaycastStartHeight, -foot.up, out RaycastHit hit, m_RaycastDistance, m_GroundMask))
                SurfaceManager.SpawnEffects(impactType, hit, foot, MPLocalPlayer.Instance.ID, m_AudioSource);
        }

        private bool IsGrounded()
        {
            // Without locomotion, grounding is a single ray from the character's center.
            if (m_CharacterLocomotion == null)
                return Physics.Raycast(m_Transform.position + m_Transform.up * m_RaycastStartHeight, -m_Transform.up, m_RaycastDistance, m_GroundMask);

            return m_CharacterLocomotion.IsGrounded;
        }
    }
}
