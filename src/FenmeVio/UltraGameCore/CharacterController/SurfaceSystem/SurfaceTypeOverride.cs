using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    /// <summary>
    /// A component that allows overriding the surface type of an object.
    /// This is useful for objects that need to have a specific surface type regardless of the environment.
    /// </summary>
    public class SurfaceTypeOverride : MonoBehaviour
    {
        [Tooltip("Override the surface type for this object. This is useful for objects that need to have a specific surface type regardless of the environment.")]
        [SerializeField] private SurfaceType m_OverrideSurface;

        /// <summary>
        /// The manager takes this surface before any material lookup; while it is null, normal
        /// detection applies.
        /// </summary>
        public SurfaceType OverrideSurface
        {
            get => m_OverrideSurface;
            set => m_OverrideSurface = value;
        }
    }
}
