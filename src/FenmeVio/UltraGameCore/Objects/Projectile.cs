using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Utility;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Objects
{
    /// <summary>
    /// A fired projectile: on its first impact with an object on its impact layers it damages that
    /// object (or pushes its rigidbody), plays its impact on the surface hit, and is removed.
    /// </summary>
    public class Projectile : TrajectoryObject, IDamageInflictor
    {
        [Tooltip("The impact played on the surface that the projectile hits.")]
        [SerializeField] protected ImpactType m_ImpactType;
        [Tooltip("The damage dealt to the object hit.")]
        [SerializeField] protected float m_DamageAmount = 10f;
        [Tooltip("The push given to the object hit.")]
        [SerializeField] protected float m_ImpactForce = 2f;

        private LayerMask m_ImpactLayers = ~0;
        private ulong m_OwnerClientID = ulong.MaxValue;

        public ImpactType ImpactType
        {
            get => m_ImpactType;
            set => m_ImpactType = value;
        }

        public GameObject GameObject => gameObject;

        public void Initialize(Vector3 velocity, LayerMask impactLayers, ulong clientID)
        {
            m_ImpactLayers = impactLayers;
            m_OwnerClientID = clientID;
            Initialize(velocity, Vector3.zero, clientID);
        }

        protected override void OnImpact(Collision collision)
        {
            GameObject hitObject = collision.transform.gameObject;
            if ((m_ImpactLayers.value & (1 << hitObject.layer)) == 0)
            {
                return;
            }

            ContactPoint contact = collision.GetContact(0);
            Vector3 force = m_Rigidbody.linearVelocity.normalized * m_ImpactForce;
            IDamageableObject damageable = hitObject.GetComponentInParent<IDamageableObject>();
            if (damageable != null)
            {
                damageable.Damage(new IDamageableObject.DamageInfo(m_OwnerClientID, m_DamageAmount, contact.point, force, null, this));
            }
            else if (hitObject.TryGetComponent(out Rigidbody body) && !body.isKinematic)
            {
                body.AddForceAtPosition(force, contact.point, ForceMode.Impulse);
            }

            // A short ray back into the contact finds the surface, as the surface system reads it
            // from a raycast hit.
            if (m_ImpactType != null && Physics.Raycast(contact.point + contact.normal * 0.1f, -contact.normal, out RaycastHit hit, 1f, m_ImpactLayers, QueryTriggerInteraction.Ignore))
            {
                SurfaceManager.SpawnEffects(m_ImpactType, hit, m_OwnerClientID);
            }

            Detonate();
        }

        protected override void Detonate()
        {
            m_IsActive = false;
            SpawnUtility.Destroy(gameObject);
        }
    }
}
