using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character.Abilities
{
    /// <summary>
    /// Base of the character's abilities: it finds the character's locomotion, controller and
    /// input, keeps whether the ability is active (set by the server, read by every peer), and
    /// passes the ability's animator parameters to every peer.
    /// </summary>
    public abstract class AbilityBase : StateNetworkBehaviour
    {
        private static readonly int s_AbilityIntDataParameter = Animator.StringToHash("AbilityIntData");
        private static readonly int s_AbilityStateParameter = Animator.StringToHash("AbilityState");

        protected readonly NetworkVariable<bool> m_IsActive = new NetworkVariable<bool>();

        protected GameObject m_GameObject;
        protected Transform m_Transform;
        protected CharacterLocomotionSAPredicted m_CharacterLocomotion;
        protected UnityEngine.CharacterController m_CharacterController;
        protected PlayerInput m_PlayerInput;

        public bool IsActive => m_IsActive.Value;
        public Transform Transform => m_Transform;

        protected override void Awake()
        {
            base.Awake();
            m_GameObject = gameObject;
            m_Transform = transform;
            m_CharacterLocomotion = GetComponent<CharacterLocomotionSAPredicted>();
            m_CharacterController = GetComponent<UnityEngine.CharacterController>();
            m_PlayerInput = GetComponent<PlayerInput>();
        }

        /// <summary>
        /// Called by the ability when it starts on this peer; the server marks it active for all.
        /// </summary>
        protected void Started()
        {
            if (IsServer)
            {
                m_IsActive.Value = true;
            }
        }

        /// <summary>
        /// Called by the ability when it stops on this peer, forced or not; the server marks it
        /// inactive for all.
        /// </summary>
        protected void Stopped(bool force)
        {
            if (IsServer)
            {
                m_IsActive.Value = false;
            }
        }

        /// <summary>
        /// Sets the ability's id and state on the character's animator, here and on the other
        /// peers.
        /// </summary>
        protected void UpdateAbilityAnimatorParameters(int animatorCorrespondingId, int boardState)
        {
            SetAbilityAnimatorParameters(animatorCorrespondingId, boardState);
            UpdateAbilityAnimatorParametersRpc(animatorCorrespondingId, boardState);
        }

        [Rpc(SendTo.NotMe)]
        private void UpdateAbilityAnimatorParametersRpc(int animatorCorrespondingId, int boardState)
        {
            SetAbilityAnimatorParameters(animatorCorrespondingId, boardState);
        }

        private void SetAbilityAnimatorParameters(int animatorCorrespondingId, int boardState)
        {
            // The animator is looked up each time, because the character's model can be switched.
            Animator animator = m_GameObject.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return;
            }

            animator.SetInteger(s_AbilityIntDataParameter, animatorCorrespondingId);
            animator.SetInteger(s_AbilityStateParameter, boardState);
        }
    }
}
