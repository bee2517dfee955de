// Stand-in for Unity's WheelCollider: the wheel hangs from its transform down to the ground within the suspension
// and spins with its body's speed along the ground.
using System.Linq;

namespace UnityEngine
{
    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        public float rpm { get; private set; }
        float spin;

        /// <summary>Distance from the wheel's pivot down to the ground, or -1 when the ground is beyond the suspension.</summary>
        float Ground()
        {
            Rigidbody rb = attachedRigidbody;
            RaycastHit[] hits = Physics.Sweep(Physics.Point(transform.position), -transform.up, suspensionDistance + radius,
                Physics.Solids().Where(c => rb == null || c.attachedRigidbody != rb));
            return hits.Length > 0 ? hits[0].distance : -1f;
        }

        internal void Advance(float dt)
        {
            Rigidbody rb = attachedRigidbody;
            if (rb != null && Ground() >= 0f)
            {
                Vector3 v = rb.linearVelocity + Vector3.Cross(rb.angularVelocity, transform.position - rb.transform.position);
                rpm = Vector3.Dot(v, transform.forward) / (2f * Mathf.PI * radius) * 60f;
            }
            spin = (spin + rpm * 6f * dt) % 360f;
        }

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            float ground = Ground();
            pos = transform.position - transform.up * (ground < 0f ? suspensionDistance : Mathf.Clamp(ground - radius, 0f, suspensionDistance));
            quat = transform.rotation * Quaternion.Euler(spin, 0f, 0f);
        }
    }
}
