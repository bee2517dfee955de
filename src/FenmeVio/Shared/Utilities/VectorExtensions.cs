using UnityEngine;

namespace FenmeVio.Shared.Utilities
{
    public static class VectorExtensions
    {
        /// <summary>The vector flattened onto the ground plane (its y set to zero).</summary>
        public static Vector3 HorizontalVector(this Vector3 vector) => new Vector3(vector.x, 0f, vector.z);
    }
}
