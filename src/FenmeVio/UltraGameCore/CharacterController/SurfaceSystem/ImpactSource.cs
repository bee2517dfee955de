/*
 * Plays impact effects when this rigidbody collides hard enough, at most once per cooldown. It
 * raycasts back onto the first contact to get a RaycastHit, which SurfaceManager needs to identify
 * the hit surface, and then hands that hit to SurfaceManager.SpawnEffects with owner ID 0.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    [RequireComponent(typeof(Rigidbody))]
    public class ImpactSource : MonoBehaviour
    {
        [Tooltip("Required impact type for this object.")]
        [SerializeField] private ImpactType m_ImpactType;

        [Tooltip("Minimum speed to register an impact.")]
        [SerializeField] private float m_MinImpactVelocity = 1f;

        [Tooltip("Cooldown between impact triggers (in seconds).")]
        [SerializeField] private float m_ImpactCooldown = 0.1f;

        [Tooltip("Optional audio source for impact sounds.")]
        [SerializeField] private AudioSource m_AudioSource;

        private float m_LastImpactTime;

        private void OnCollisionEnter(Collision collision)
        {
            if (m_ImpactType == null)
            {
                Debug.LogWarning($"ImpactType is not assigned on {gameObject.name}");
                return;
            }

            // Example: with the last impact at 2.0 s and a 0.1 s cooldown, a collision at 2.05 s
            // is ignored. The field starts at 0, so collisions in the first 0.1 s of play are
            // ignored too.
            if (Time.time - m_LastImpactTime < m_ImpactCooldown)
                return;

            if (collision.relativeVelocity.magnitude < m_MinImpactVelocity)
                return;

            ContactPoint contact = collision.GetContact(0);
            // The ray starts 0.1 units off the contact and travels back along the normal for 1
            // unit against all layers, ignoring triggers. The cooldown restarts even when this ray
            // hits nothing.
            Vector3 rayOrigin = contact.point + contact.normal * 0.1f;
            Vector3 rayDirection = -contact.normal;
            if(Physics.Raycast(rayOrigin,rayDirection, out var hit, 1f,~0, QueryTriggerInteraction.Ignore))
            {
                SurfaceManager.SpawnEffects(
                    m_ImpactType,
                    hit,
                    0,
                    m_AudioSource);
            }
            m_LastImpactTime = Time.time;
        }
    }
}
