using System.Collections.Generic;
using FenmeVio.UltraGameCore.Utility;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Objects
{
    /// <summary>
    /// A blast, spawned where something explodes: in its first frame it damages the damageable
    /// objects and pushes the rigidbodies within its radius on the contact layers, both less with
    /// distance, crediting the damage to its source client; after its lifetime it is given back.
    /// </summary>
    public class Explosion : MonoBehaviour, IDamageInflictor
    {
        [Tooltip("The reach of the blast.")]
        [SerializeField] protected float m_Radius = 5f;
        [Tooltip("The damage at the centre of the blast.")]
        [SerializeField] protected float m_DamageAmount = 100f;
        [Tooltip("The push at the centre of the blast.")]
        [SerializeField] protected float m_ImpactForce = 10f;
        [Tooltip("How long the explosion object stays, in seconds.")]
        [SerializeField] protected float m_Lifetime = 3f;

        private ulong m_SourceClientID = ulong.MaxValue;
        private bool m_Exploded;
        private float m_EndTime;

        public LayerMask ContactLayers { get; set; } = ~0;
        public GameObject GameObject => gameObject;

        /// <summary>
        /// The client whose attack caused the blast.
        /// </summary>
        public void SetSource(ulong clientID)
        {
            m_SourceClientID = clientID;
        }

        // Explosions are pooled: each time one is taken out of the pool it explodes again.
        private void OnEnable()
        {
            m_Exploded = false;
            m_EndTime = Time.time + m_Lifetime;
        }

        private void Update()
        {
            if (!m_Exploded)
            {
                m_Exploded = true;
                Explode();
            }

            if (Time.time >= m_EndTime)
            {
                SpawnUtility.Destroy(gameObject);
            }
        }

        private void Explode()
        {
            Vector3 center = transform.position;
            var damaged = new HashSet<IDamageableObject>();
            var pushed = new HashSet<Rigidbody>();
            Collider[] colliders = Physics.OverlapSphere(center, m_Radius, ContactLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < colliders.Length; i++)
            {
                Vector3 point = colliders[i].bounds.ClosestPoint(center);
                float falloff = 1f - Mathf.Clamp01(Vector3.Distance(center, point) / m_Radius);
                Vector3 direction = (point - center).normalized;

                IDamageableObject damageable = colliders[i].GetComponentInParent<IDamageableObject>();
                if (damageable != null && damaged.Add(damageable))
                {
                    damageable.Damage(new IDamageableObject.DamageInfo(m_SourceClientID, m_DamageAmount * falloff, point, direction * (m_ImpactForce * falloff), null, this));
                }

                Rigidbody body = colliders[i].attachedRigidbody;
                if (body != null && !body.isKinematic && pushed.Add(body))
                {
                    body.AddForceAtPosition(direction * (m_ImpactForce * falloff), point, ForceMode.Impulse);
                }
            }
        }
    }
}
