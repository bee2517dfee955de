using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Objects
{
    /// <summary>
    /// An object thrown or fired along a ballistic path: its rigidbody carries the launch velocity
    /// and spin under gravity, its first collision while it flies is its impact, and it detonates
    /// at the end of its lifetime if nothing else ended its flight.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public abstract class TrajectoryObject : MonoBehaviour
    {
        [Tooltip("The longest time the object flies before it detonates, in seconds.")]
        [SerializeField] protected float m_MaxLifetime = 10f;

        protected bool m_IsActive;
        protected Rigidbody m_Rigidbody;
        private float m_EndTime;

        public virtual void Initialize(Vector3 velocity, Vector3 torque, ulong clientID)
        {
            m_Rigidbody = GetComponent<Rigidbody>();
            m_Rigidbody.isKinematic = false;
            m_Rigidbody.linearVelocity = velocity;
            m_Rigidbody.angularVelocity = torque;
            m_EndTime = Time.time + m_MaxLifetime;
            m_IsActive = true;
        }

        protected virtual void FixedUpdate()
        {
            if (m_IsActive && Time.time >= m_EndTime)
            {
                Detonate();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (m_IsActive)
            {
                OnImpact(collision);
            }
        }

        protected abstract void OnImpact(Collision collision);

        protected abstract void Detonate();
    }
}
