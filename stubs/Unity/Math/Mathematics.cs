// Stand-in for the Unity.Mathematics package: float3, as the project uses it.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is float3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <summary>
        /// Formats with the invariant culture, whereas the package's ToString uses the current
        /// culture.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"float3({x}f, {y}f, {z}f)");
    }
}
