// Stand-in for Unity's CharacterController: an upright capsule that Move slides along the colliders of the scene,
// kept skinWidth off them, grounded when something lies just below.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>
    /// Only the collider is filled in. Unity's hit also carries the contact point, normal, move
    /// direction, move length and the controller.
    /// </summary>
    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float skinWidth { get; set; } = 0.08f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override Shape World() => Capsule(center, radius, height, 1);

        Shape Skin(Vector3 offset)
        {
            Shape s = World();
            s.r += skinWidth;
            s.a += offset; s.b += offset; s.c += offset;
            return s;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) { Debug.LogError("CharacterController.Move called on inactive controller"); return CollisionFlags.None; }
            Vector3 start = transform.position;
            Bounds reach = Skin(Vector3.zero).Bounds;
            reach.Encapsulate(Skin(motion).Bounds);
            reach = new Bounds(reach.center, reach.size + Vector3.one * 2f * skinWidth);
            Collider[] others = Physics.Solids().Where(c => !(c is WheelCollider) && c.bounds.Intersects(reach) && !c.transform.IsChildOf(transform) && !Physics.Ignored(this, c)
                && !(c is CharacterController cc && !cc.detectCollisions)).ToArray();
            var hits = new List<Collider>();
            CollisionFlags flags = CollisionFlags.None;
            int steps = Math.Max(1, Mathf.CeilToInt(motion.magnitude / Math.Max(0.01f, radius * 0.5f)));
            Vector3 step = motion / steps;
            for (int i = 0; i < steps; i++)
            {
                transform.position += step;
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    foreach (Collider o in others)
                    {
                        float depth = Skin(Vector3.zero).Penetrate(o.World(), out Vector3 n, out _);
                        if (depth <= 0f) continue;
                        // The capsule is pushed straight out along the contact normal. There is no
                        // slope limit or step offset, so unlike Unity's controller it neither
                        // climbs steps nor is held back on steep slopes.
                        transform.position += n * depth;
                        pushed = true;
                        if (!hits.Contains(o)) hits.Add(o);
                        flags |= n.y > 0.5f ? CollisionFlags.Below : n.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                        float into = Vector3.Dot(step, n);
                        if (into < 0f) step -= n * into;
                    }
                    if (!pushed) break;
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0
                || others.Any(o => Skin(Vector3.down * skinWidth).Penetrate(o.World(), out Vector3 n, out _) > 0f && n.y > 0f);
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            foreach (Collider o in hits)
                foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                    EngineLoop.CallMessage(mb, "OnControllerColliderHit", new ControllerColliderHit { collider = o });
            return flags;
        }
    }
}
