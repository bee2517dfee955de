// Stand-in for Unity's Physics queries: raycasts, sweeps and overlaps against the live colliders of the loaded scenes,
// with layer masks and QueryTriggerInteraction, results nearest first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider == null ? null : hitCollider.attachedRigidbody;
        public Transform transform => hitCollider == null ? null : hitCollider.attachedRigidbody != null ? hitCollider.attachedRigidbody.transform : hitCollider.transform;
        /// <summary>
        /// Always -1 in this stub; Unity gives the triangle's index when a MeshCollider is hit, and
        /// -1 only for other colliders.
        /// </summary>
        public int triangleIndex => -1;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        internal static void Register(Collider c) => colliders.Add(c);
        internal static void Register(Rigidbody rb) => bodies.Add(rb);

        /// <summary>Forgets every collider and body, those of prefab assets too, as a new play session starts with none.</summary>
        internal static void Reset() { colliders.Clear(); bodies.Clear(); ignored.Clear(); touching.Clear(); overlapping.Clear(); }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        internal static bool Ignored(Collider a, Collider b) => ignored.Contains((a, b));

        /// <summary>Colliders that queries see: live, on a layer of the mask, triggers as asked.</summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            colliders.RemoveAll(c => c.destroyed);
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return colliders.ToList().Where(c => c.Live && !(c is WheelCollider) && ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));
        }

        internal static IEnumerable<Collider> Solids() => Candidates(AllLayers, QueryTriggerInteraction.Ignore);
        internal static IEnumerable<Collider> All() => Candidates(AllLayers, QueryTriggerInteraction.Collide);

        static RaycastHit[] Sweep(Shape s, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Sweep(s, direction, maxDistance, Candidates(layerMask, q));

        internal static RaycastHit[] Sweep(Shape s, Vector3 direction, float maxDistance, IEnumerable<Collider> among)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in among)
                if (s.Sweep(dir, maxDistance, c.World(), out float t, out Vector3 point, out Vector3 normal))
                    hits.Add(new RaycastHit { hitCollider = c, point = point, normal = normal, distance = t });
            // Hits are sorted nearest first, so the NonAlloc variants fill results in that order,
            // which Unity does not promise for RaycastNonAlloc.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        static bool First(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        static int Fill<T>(T[] all, T[] results)
        {
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        internal static Shape Point(Vector3 p, float r = 0f) => Shape.Round(p, p, r);

        // ---- rays ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(Point(origin), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(Point(origin), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- sweeps ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(Point(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(Shape.Round(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        // ---- overlaps ----
        static Collider[] Overlap(Shape s, int layerMask, QueryTriggerInteraction q)
            => Candidates(layerMask, q).Where(c => s.Penetrate(c.World(), out _, out _) >= 0f).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Point(position, radius), layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Point(position, radius), layerMask, queryTriggerInteraction);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Shape.Round(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction), results);
    }
}
