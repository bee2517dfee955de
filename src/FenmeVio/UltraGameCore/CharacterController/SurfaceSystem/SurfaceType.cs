using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    /// <summary>
    /// An asset that is used to define properties about a surface type.
    /// This is used to determine what sounds, effects, and behaviors should be applied when a player or object interacts with a surface of this type.
    /// </summary>
    [CreateAssetMenu(menuName = "FenmeVio/Surface System/Surface Type")]
    public class SurfaceType : ScriptableObject
    {
        [SerializeField] private string m_SurfaceName = "Default";

        [SerializeField] private Material[] m_AssociatedMaterials;

        [SerializeField] private Texture[] m_AssociatedTextures;

        [SerializeField] private PhysicsMaterial[] m_AssociatedPhysicsMaterials;

        /// <summary>
        /// Stays -1 until assigned. The manager only maps IDs of 0 or more and requires each one to
        /// be unique.
        /// </summary>
        [SerializeField, HideInInspector] int m_ID = -1;

        [SerializeField] private bool m_AllowDecals = true;

        /// <summary>
        /// Checked only by the footstep SpawnEffects overload; when false, that path spawns no
        /// decal.
        /// </summary>
        [SerializeField] private bool m_AllowFootstepDecals = true;

        public string SurfaceName => m_SurfaceName;
        public int ID => m_ID;
        public bool AllowDecals => m_AllowDecals;
        public bool AllowFootstepDecals => m_AllowFootstepDecals;

        public Material[] AssociatedMaterials => m_AssociatedMaterials;

        public Texture[] AssociatedTextures => m_AssociatedTextures;

        public PhysicsMaterial[] AssociatedPhysicsMaterials => m_AssociatedPhysicsMaterials;
    }
}
