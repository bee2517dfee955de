using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    /// <summary>
    /// An asset used to define how impacts should behave based on the type of surface they are hitting.
    /// </summary>
    [CreateAssetMenu(menuName = "FenmeVio/Surface System/Impact Type")]
    public class ImpactType : ScriptableObject
    {
        [Tooltip("List of impact responses for different surface types.")]
        [SerializeField] private List<ImpactResponse> m_Responses;

        /// <summary>
        /// Returns the first response whose surface matches, or null. If two responses share a
        /// surface, the later one is never used. Throws if the list is unassigned.
        /// </summary>
        public ImpactResponse GetResponseForSurface(SurfaceType surface)
        {
            return m_Responses.Find(r => r.Surface == surface);
        }

        public void PlayImpact(SurfaceType surface, Vector3 position, Vector3 normal, ulong ownerClientID,
            AudioSource audioSource = null)
        {
            var response = GetResponseForSurface(surface);
            response?.Play(position, normal,ownerClientID, audioSource);
        }
    }
}
