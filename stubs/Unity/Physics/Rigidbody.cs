// Stand-in for Unity's Rigidbody: velocity, gravity and forces integrated each fixed step by Physics.Step.
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public Rigidbody() { Physics.Register(this); }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // Velocity changes from forces, applied at the next step as Unity does.
        internal Vector3 pendingLinear, pendingAngular;

        internal bool Live => this && (object)gameObject != null && gameObject.InScene && gameObject.activeInHierarchy;
        internal Collider[] Colliders => gameObject.GetComponentsInChildren<Collider>().Where(c => c.attachedRigidbody == this).ToArray();

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => pendingLinear += Change(force, mode, mass);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => pendingAngular += Change(torque, mode, mass);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            // The torque is taken about the transform's position, where Unity uses the body's
            // center of mass, which by default comes from its colliders rather than the pivot.
            AddTorque(Vector3.Cross(position - transform.position, force), mode);
        }

        /// <summary>The velocity change a force gives in one step (the body's inertia taken as its mass).</summary>
        static Vector3 Change(Vector3 f, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force: return f * Time.fixedDeltaTime / mass;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Collider[] cs = Colliders.Where(c => c.Live).ToArray();
            if (cs.Length == 0) return transform.position;
            Bounds b = cs[0].bounds;
            foreach (Collider c in cs) b.Encapsulate(c.bounds);
            return b.ClosestPoint(position);
        }
    }
}
