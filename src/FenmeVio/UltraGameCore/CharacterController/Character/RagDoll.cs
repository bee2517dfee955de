/*
 * Awake collects the rigidbodies, colliders and animator and turns the ragdoll off; while enabled,
 * the "Die" and "Respawn" signals of the character object switch it on and off through SetRagdoll.
 */
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// The character's ragdoll: the rigidbodies and colliders under this object stay kinematic and
    /// off while the character lives, and take over from the animator when it dies, until it
    /// respawns.
    /// </summary>
    public class RagDoll : MonoBehaviour
    {
        private GameObject m_Character;
        private Animator m_Animator;
        private Rigidbody[] m_Rigidbodies;
        private Collider[] m_Colliders;

        private void Awake()
        {
            MPHealth health = GetComponentInParent<MPHealth>(true);
            // The signals are listened for on the object holding MPHealth, or on the hierarchy
            // root when there is none.
            m_Character = health != null ? health.gameObject : transform.root.gameObject;
            m_Animator = GetComponentInParent<Animator>(true);
            // Inactive children are included, so limbs that start disabled are switched too.
            m_Rigidbodies = GetComponentsInChildren<Rigidbody>(true);
            m_Colliders = GetComponentsInChildren<Collider>(true);
            // Awake runs before the first OnEnable, so m_Character is set before the signals are
            // registered.
            SetRagdoll(false);
        }

        private void OnEnable()
        {
            SignalDispatcher.RegisterSignal<GameObject>(m_Character, "Die", OnDie);
            SignalDispatcher.RegisterSignal<Vector3>(m_Character, "Respawn", OnRespawn);
        }

        private void OnDisable()
        {
            SignalDispatcher.UnregisterSignal<GameObject>(m_Character, "Die", OnDie);
            SignalDispatcher.UnregisterSignal<Vector3>(m_Character, "Respawn", OnRespawn);
        }

        private void OnDie(GameObject attacker)
        {
            SetRagdoll(true);
        }

        private void OnRespawn(Vector3 position)
        {
            SetRagdoll(false);
        }

        private void SetRagdoll(bool active)
        {
            for (int i = 0; i < m_Rigidbodies.Length; i++)
            {
                // Kinematic bodies follow the animated bones; non-kinematic ones fall under
                // physics.
                m_Rigidbodies[i].isKinematic = !active;
            }

            for (int i = 0; i < m_Colliders.Length; i++)
            {
                m_Colliders[i].enabled = active;
            }

            // The animator is switched off while the ragdoll is active, so it does not pose the
            // bones over the physics.
            if (m_Animator != null)
            {
                m_Animator.enabled = !active;
            }
        }
    }
}
