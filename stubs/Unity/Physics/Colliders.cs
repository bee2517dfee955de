// Stand-in for Unity's Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider and PhysicsMaterial:
// world-space shapes from the transform's position, rotation and lossy scale.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PhysicsMaterial carries friction, bounciness and combine modes; this one has none of
    /// them.
    /// </summary>
    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public Collider() { Physics.Register(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject == null ? null : gameObject.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => World().Bounds;

        internal virtual Shape World() => Shape.Box(transform.position, transform.rotation, Vector3.zero);

        internal bool Live => this && (object)gameObject != null && enabled && gameObject.InScene && gameObject.activeInHierarchy;

        internal static Vector3 AbsScale(Transform t) { Vector3 s = t.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }

        internal Shape Capsule(Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = AbsScale(transform), axis = Vector3.zero;
            axis[direction] = 1f;
            float r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            Vector3 half = transform.rotation * axis * Math.Max(0f, height * s[direction] * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            return Shape.Round(c - half, c + half, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape World() => Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size, AbsScale(transform)) * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape World()
        {
            Vector3 s = AbsScale(transform), c = transform.TransformPoint(center);
            return Shape.Round(c, c, radius * Math.Max(s.x, Math.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape World() => Capsule(center, radius, height, direction);
    }

    /// <summary>A mesh collider by its bounds: a unit box around the pivot, scaled and turned by the transform.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Shape World()
        {
            // Without a mesh this falls back to a unit box, whereas a Unity MeshCollider with no
            // sharedMesh has no shape and hits nothing.
            Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            return Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(AbsScale(transform), b.extents));
        }
    }
}
