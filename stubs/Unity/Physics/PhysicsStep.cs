// Stand-in for Unity's physics simulation step: rigidbodies move by velocity and gravity and are pushed out of
// colliders, with collision and trigger enter/stay/exit messages; wheels spin with the body's speed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal Collider other;
        internal ContactPoint[] contacts;
        public Vector3 relativeVelocity { get; internal set; }
        public Transform transform => other.attachedRigidbody != null ? other.attachedRigidbody.transform : other.transform;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static partial class Physics
    {
        const float contactOffset = 0.01f;
        static Dictionary<(Collider, Collider), (Collision, Collision)> touching = new Dictionary<(Collider, Collider), (Collision, Collision)>();
        static HashSet<(Collider, Collider)> overlapping = new HashSet<(Collider, Collider)>();

        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        /// <summary>Sends a physics message to the scripts on the collider's object and on its rigidbody's object, disabled ones too.</summary>
        static void Send(Collider c, string message, object arg)
        {
            if (!c || !c.gameObject.activeInHierarchy) return;
            Rigidbody rb = c.attachedRigidbody;
            foreach (GameObject go in rb != null && rb.gameObject != c.gameObject ? new[] { c.gameObject, rb.gameObject } : new[] { c.gameObject })
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                    if (mb.awoken) EngineLoop.CallMessage(mb, message, arg);
        }

        static bool Collides(Collider c) => !(c is WheelCollider) && !(c is CharacterController cc && !cc.detectCollisions);

        /// <summary>One fixed step of the simulation; EngineLoop runs it after FixedUpdate.</summary>
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            bodies.RemoveAll(b => b.destroyed);
            var solids = Solids().Where(Collides).Select(c => (c, bounds: c.bounds)).ToList();
            var now = new Dictionary<(Collider, Collider), (Collision, Collision)>();
            foreach (Rigidbody rb in bodies.ToList())
            {
                if (!rb.Live) continue;
                Vector3 v = rb.linearVelocity + rb.pendingLinear, w = rb.angularVelocity + rb.pendingAngular;
                rb.pendingLinear = rb.pendingAngular = Vector3.zero;
                if (rb.isKinematic) continue;
                if (rb.useGravity) v += gravity * dt;
                // Angular damping is fixed at 0.05 per second, Unity's default, with no per-body
                // damping setting as Unity's Rigidbody has.
                w *= 1f - 0.05f * dt;
                rb.transform.position += v * dt;
                if (w.sqrMagnitude > 0f) rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * rb.transform.rotation;
                foreach (Collider own in rb.Colliders)
                {
                    if (!own.Live || own.isTrigger || !Collides(own)) continue;
                    foreach (var (other, bounds) in solids)
                    {
                        Shape shape = own.World();
                        if (!new Bounds(shape.c, shape.Bounds.size + Vector3.one * 2f * contactOffset).Intersects(bounds)) continue;
                        Rigidbody orb = other.attachedRigidbody;
                        if (orb == rb || Ignored(own, other)) continue;
                        float depth = shape.Penetrate(other.World(), out Vector3 n, out Vector3 point);
                        if (depth < -contactOffset) continue;
                        bool dynamic = orb != null && !orb.isKinematic;
                        Vector3 rel = v - (orb != null ? orb.linearVelocity : Vector3.zero);
                        if (depth > 0f) rb.transform.position += n * (dynamic ? depth * 0.5f : depth);
                        float into = Vector3.Dot(v, n);
                        // Only the velocity into the surface is cancelled: no friction or
                        // bounciness is applied and the other body's velocity is left as it is,
                        // whereas Unity's solver applies material friction and passes momentum
                        // between dynamic bodies.
                        if (into < 0f) v -= n * into;
                        var key = Key(own, other);
                        if (now.ContainsKey(key)) continue;
                        // Each collision carries a single contact point, where Unity can report
                        // several for one pair.
                        Collision forOwn = new Collision { other = other, relativeVelocity = rel, contacts = new[] { new ContactPoint { point = point, normal = n } } };
                        Collision forOther = new Collision { other = own, relativeVelocity = -rel, contacts = new[] { new ContactPoint { point = point, normal = -n } } };
                        now[key] = key.Item1 == own ? (forOwn, forOther) : (forOther, forOwn);
                    }
                }
                rb.linearVelocity = v;
                rb.angularVelocity = w;
            }
            foreach (var pair in now)
            {
                string message = touching.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(pair.Key.Item1, message, pair.Value.Item1);
                Send(pair.Key.Item2, message, pair.Value.Item2);
            }
            foreach (var pair in touching)
                if (!now.ContainsKey(pair.Key))
                {
                    Send(pair.Key.Item1, "OnCollisionExit", pair.Value.Item1);
                    Send(pair.Key.Item2, "OnCollisionExit", pair.Value.Item2);
                }
            touching = now;
            Triggers();
            foreach (Collider c in colliders.ToList())
                if (c is WheelCollider wheel && wheel.Live) wheel.Advance(dt);
        }

        /// <summary>A Rigidbody, or else a CharacterController, that the collider moves with.</summary>
        static Component Body(Collider c) => (Component)c.attachedRigidbody ?? c.gameObject.GetComponentInParent<CharacterController>(true);

        static void Triggers()
        {
            var live = All().Where(Collides).Select(c => (c, shape: c.World())).Select(x => (x.c, x.shape, bounds: x.shape.Bounds, body: Body(x.c))).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in live.Where(x => x.c.isTrigger))
                foreach (var o in live)
                {
                    if (o.c == t.c || t.body == null && o.body == null || t.body != null && t.body == o.body || Ignored(t.c, o.c)) continue;
                    if (t.bounds.Intersects(o.bounds) && t.shape.Penetrate(o.shape, out _, out _) >= 0f) now.Add(Key(t.c, o.c));
                }
            foreach (var pair in now)
            {
                string message = overlapping.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.Item1, message, pair.Item2);
                Send(pair.Item2, message, pair.Item1);
            }
            foreach (var pair in overlapping)
                if (!now.Contains(pair))
                {
                    Send(pair.Item1, "OnTriggerExit", pair.Item2);
                    Send(pair.Item2, "OnTriggerExit", pair.Item1);
                }
            overlapping = now;
        }
    }
}
