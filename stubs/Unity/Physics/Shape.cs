// Stand-in for the collision geometry of Unity's physics engine: world-space boxes and rounded segments (spheres,
// capsules) with closest points, penetration and sweeps.
using System;

namespace UnityEngine
{
    /// <summary>A world-space solid: an oriented box, or the points within r of the segment a-b (sphere when a == b).</summary>
    internal struct Shape
    {
        public bool box;
        public Vector3 c, half, a, b;
        public Quaternion rot;
        public float r;

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) => new Shape { box = true, c = c, rot = rot, half = half, a = c, b = c };
        public static Shape Round(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, c = (a + b) * 0.5f, rot = Quaternion.identity };

        public float Reach => box ? half.magnitude : (b - a).magnitude * 0.5f + r;
        public Bounds Bounds
        {
            get
            {
                if (!box) { Bounds bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return bb; }
                Vector3 x = rot * new Vector3(half.x, 0, 0), y = rot * new Vector3(0, half.y, 0), z = rot * new Vector3(0, 0, half.z);
                return new Bounds(c, 2f * new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)));
            }
        }

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>The point of the solid nearest to p (p itself when inside).</summary>
        public Vector3 Closest(Vector3 p)
        {
            if (box)
            {
                Vector3 l = Quaternion.Inverse(rot) * (p - c);
                return c + rot * new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            }
            Vector3 s = OnSegment(a, b, p), d = p - s;
            return d.sqrMagnitude <= r * r ? p : s + d.normalized * r;
        }

        /// <summary>Nearest points: s on this shape's segment, q on the solid o.</summary>
        void Nearest(Shape o, out Vector3 s, out Vector3 q)
        {
            s = OnSegment(a, b, o.c);
            q = o.Closest(s);
            for (int i = 0; i < 8; i++)
            {
                Vector3 s2 = OnSegment(a, b, q);
                if ((s2 - s).sqrMagnitude < 1e-12f) break;
                s = s2;
                q = o.Closest(s);
            }
        }

        /// <summary>How deep this shape sinks into o (negative: the gap), the normal pushing this out of o, and a contact point.</summary>
        public float Penetrate(Shape o, out Vector3 normal, out Vector3 point)
        {
            if (box && !o.box) { float d = o.Penetrate(this, out normal, out point); normal = -normal; return d; }
            if (box) return BoxBox(o, out normal, out point);
            Nearest(o, out Vector3 s, out Vector3 q);
            Vector3 gap = s - q;
            float len = gap.magnitude;
            point = q;
            if (len > 1e-6f) { normal = gap / len; return r - len; }
            if (o.box)
            {
                Vector3 l = Quaternion.Inverse(o.rot) * (s - o.c);
                int axis = 0;
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                    if (o.half[i] - Math.Abs(l[i]) < best) { best = o.half[i] - Math.Abs(l[i]); axis = i; }
                Vector3 n = Vector3.zero;
                n[axis] = l[axis] < 0 ? -1f : 1f;
                normal = o.rot * n;
                return r + best;
            }
            Vector3 core = OnSegment(o.a, o.b, s), away = s - core;
            len = away.magnitude;
            normal = len > 1e-6f ? away / len : Vector3.up;
            return r + o.r - len;
        }

        float BoxBox(Shape o, out Vector3 normal, out Vector3 point)
        {
            Vector3[] ax = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            Vector3[] bx = { o.rot * Vector3.right, o.rot * Vector3.up, o.rot * Vector3.forward };
            Vector3 d = o.c - c;
            float best = float.MaxValue;
            normal = Vector3.up;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? ax[i] : i < 6 ? bx[i - 3] : Vector3.Cross(ax[(i - 6) / 3], bx[(i - 6) % 3]);
                if (axis.sqrMagnitude < 1e-8f) continue;
                axis = axis.normalized;
                float ra = 0f, rb = 0f;
                for (int k = 0; k < 3; k++) { ra += Math.Abs(half[k] * Vector3.Dot(ax[k], axis)); rb += Math.Abs(o.half[k] * Vector3.Dot(bx[k], axis)); }
                float dist = Vector3.Dot(d, axis), overlap = ra + rb - Math.Abs(dist);
                if (overlap < best) { best = overlap; normal = dist > 0 ? -axis : axis; }
            }
            point = (o.Closest(c) + Closest(o.c)) * 0.5f;
            return best;
        }

        /// <summary>Sweeps this shape along dir (unit) up to max against o; a shape that overlaps o at the start is not hit.</summary>
        public bool Sweep(Vector3 dir, float max, Shape o, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            if (o.box && r == 0f && (b - a).sqrMagnitude < 1e-12f) return RayBox(dir, max, o, out t, out point, out normal);
            // Skip to where the bounding spheres meet, then advance by the gap, which the sweep cannot overshoot.
            Vector3 m = c - o.c;
            float reach = Reach + o.Reach, bq = Vector3.Dot(m, dir), cq = m.sqrMagnitude - reach * reach;
            if (cq > 0f)
            {
                float disc = bq * bq - cq;
                if (bq > 0f || disc < 0f) return false;
                t = -bq - (float)Math.Sqrt(disc);
            }
            for (int i = 0; i < 200 && t <= max; i++)
            {
                Shape moved = this;
                moved.a += dir * t; moved.b += dir * t; moved.c += dir * t;
                moved.Nearest(o, out Vector3 s, out Vector3 q);
                float gap = (s - q).magnitude - r;
                if (gap <= 1e-4f)
                {
                    if (t == 0f) return false;
                    point = q;
                    if ((s - q).sqrMagnitude > 1e-12f) normal = (s - q).normalized;
                    else moved.Penetrate(o, out normal, out _);
                    return true;
                }
                t += gap;
            }
            return false;
        }

        bool RayBox(Vector3 dir, float max, Shape o, out float t, out Vector3 point, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(o.rot);
            Vector3 p = inv * (a - o.c), d = inv * dir;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            t = 0f; point = normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(p[i]) > o.half[i]) return false; continue; }
                float t1 = (-o.half[i] - p[i]) / d[i], t2 = (o.half[i] - p[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f || near > max) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            t = near;
            point = a + dir * t;
            normal = o.rot * n;
            return true;
        }
    }
}
