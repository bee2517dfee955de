/*
 * Describes how impacts look and sound on one kind of surface, and plays them at a hit point. Each
 * Play call picks a random clip and plays it once on the given AudioSource, spawns every assigned
 * effect prefab, and places the decal slightly above the surface. The two Play overloads differ
 * only in where the rotation comes from: one takes the caller's rotation and a decal flag, the
 * other builds the rotation from the surface normal. m_PoolFX chooses between
 * SpawnUtility.Instantiate and Object.Instantiate for both the effects and the decal.
 */
using FenmeVio.UltraGameCore.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    [System.Serializable]
    public class ImpactResponse
    {
        [Tooltip("The type of surface this response is associated with.")]
        [SerializeField] private SurfaceType m_Surface;

        [Tooltip("Audio clips to play on impact.")]
        [SerializeField] private AudioClip[] m_AudioClips;

        [Tooltip("Whether to use random pitch for audio clips.")]
        [SerializeField] private bool m_UseRandomPitch = true;

        [Tooltip("Range of pitch values to use for audio clips when random pitch is enabled.")]
        [SerializeField] private Vector2 m_PitchRange = new Vector2(0.95f, 1.05f);

        [Tooltip("Effect prefabs to spawn on impact.")]
        [SerializeField] private GameObject[] m_EffectPrefabs;

        [Tooltip("Prefab for the decal to spawn on impact.")]
        [SerializeField] private GameObject m_DecalPrefab;

        [Tooltip("Offset amount to raise the decal above the surface. This prevents z-fighting with the surface.")]
        [SerializeField] private float m_DecalOffset = 0.01f;

        [Tooltip("Whether to use random rotation for decals.")]
        [SerializeField] private bool m_UseRandomDecalRotation = true;

        /// <summary>
        /// Affects both the effect prefabs and the decal prefab in both Play overloads.
        /// </summary>
        [Tooltip("Whether to pool the effect prefabs for performance optimization.")]
        [SerializeField] private bool m_PoolFX = true;

        // Public accessors
        public SurfaceType Surface => m_Surface;
        public AudioClip[] AudioClips => m_AudioClips;
        public GameObject[] EffectPrefabs => m_EffectPrefabs;
        public GameObject DecalPrefab => m_DecalPrefab;

        public float DecalOffset => m_DecalOffset;
        public bool UseRandomPitch => m_UseRandomPitch;
        public Vector2 PitchRange => m_PitchRange;
        public bool UseRandomDecalRotation => m_UseRandomDecalRotation;

        /// <summary>
        /// Plays one impact with a rotation the caller chooses, used by the footstep and override
        /// paths. Audio, effects and decal are each skipped on their own when unset, so any subset
        /// can be configured; the decal also when the caller leaves it out.
        /// </summary>
        public void Play(Vector3 position, Vector3 normal, Quaternion rotation, ulong ownerClientID, AudioSource audioSource, bool spawnDecal = true)
        {
            // Play audio
            if (m_AudioClips != null && m_AudioClips.Length > 0 && audioSource != null)
            {
                // The integer Random.Range excludes its upper bound, so three clips give an index
                // of 0, 1 or 2.
                var clip = m_AudioClips[UnityEngine.Random.Range(0, m_AudioClips.Length)];
                // The pitch is set on the shared AudioSource rather than passed per clip, so it
                // remains set for anything that source plays later.
                audioSource.pitch = m_UseRandomPitch ? UnityEngine.Random.Range(m_PitchRange.x, m_PitchRange.y) : 1f;
                audioSource.PlayOneShot(clip);
            }

            // Play particle effects
            if (m_EffectPrefabs != null)
            {
                if (m_PoolFX)
                {
                    for (int i = 0; i < m_EffectPrefabs.Length; i++)
                    {
                        var prefab = m_EffectPrefabs[i];
                        // Unity's bool conversion skips empty or destroyed slots in the array, so
                        // gaps in the inspector list are allowed.
                        if(prefab)
                            SpawnUtility.Instantiate(prefab, position, rotation);
                    }
                }
                else
                {
                    for (int i = 0; i < m_EffectPrefabs.Length; i++)
                    {
                        var prefab = m_EffectPrefabs[i];
                        if (prefab)
                            Object.Instantiate(prefab, position, rotation);
                    }
                }
                
            }

            // The decal needs both an assigned prefab and the caller's permission; the footstep
            // path passes the surface's AllowFootstepDecals here.
            if (m_DecalPrefab && spawnDecal)
            {
                // Spawn decal
                Vector3 raisedPosition = position + normal * m_DecalOffset;
                // Here the caller's rotation is used unchanged. For example, a hit at (2,0,5) with
                // normal (0,1,0) and an offset of 0.01 places the decal at (2,0.01,5).
                Quaternion decalRotation = rotation;

                if (m_PoolFX)
                {
                    var decalObj = SpawnUtility.Instantiate(m_DecalPrefab, raisedPosition, decalRotation);

                    if (m_UseRandomDecalRotation)
                    {
                        // Spinning about the normal in world space keeps the decal flat on the
                        // surface while giving it a random angle from 0 to 360 degrees.
                        decalObj.transform.Rotate(normal, UnityEngine.Random.Range(0f, 360f), Space.World);
                    }
                }
                else
                {
                    var decalObj = Object.Instantiate(m_DecalPrefab, raisedPosition, decalRotation);

                    if (m_UseRandomDecalRotation)
                    {
                        decalObj.transform.Rotate(normal, UnityEngine.Random.Range(0f, 360f), Space.World);
                    }
                }
            }
        }

        /// <summary>
        /// This overload has no decal flag, so the decal spawns whenever a prefab is set. The audio
        /// source is optional, and leaving it null skips only the sound.
        /// </summary>
        public void Play(Vector3 position, Vector3 normal, ulong ownerClientID, AudioSource audioSource = null)
        {
            // Play audio
            if (m_AudioClips != null && m_AudioClips.Length > 0 && audioSource != null)
            {
                var clip = m_AudioClips[Random.Range(0, m_AudioClips.Length)];
                audioSource.pitch = m_UseRandomPitch ? Random.Range(m_PitchRange.x, m_PitchRange.y) : 1f;
                audioSource.PlayOneShot(clip);
            }
            // Play particle effects
            if (m_EffectPrefabs != null)
            {
                if(m_PoolFX)
                {
                    for (int i = 0; i < m_EffectPrefabs.Length; i++)
                    {
                        var prefab = m_EffectPrefabs[i];
                        if (prefab)
                            SpawnUtility.Instantiate(prefab, position, Quaternion.LookRotation(normal));
                    }
                }
                else
                {
                    for (int i = 0; i < m_EffectPrefabs.Length; i++)
                    {
                        var prefab = m_EffectPrefabs[i];
                        if (prefab)
                            Object.Instantiate(prefab, position, Quaternion.LookRotation(normal));
                    }
                }
                
            }
            if (m_DecalPrefab)
            {
                // Spawn decal
                Vector3 raisedPosition = position + normal * m_DecalOffset;
                // Unlike the effects, the decal faces into the surface along -normal.
                Quaternion decalRotation = Quaternion.LookRotation(-normal);

                if (m_PoolFX)
                {
                    var decalObj = SpawnUtility.Instantiate(m_DecalPrefab, raisedPosition, decalRotation);

                    if (m_UseRandomDecalRotation)
                    {
                        decalObj.transform.Rotate(normal, UnityEngine.Random.Range(0f, 360f), Space.World);
                    }
                }
                else
                {
                    var decalObj = Object.Instantiate(m_DecalPrefab, raisedPosition, decalRotation);

                    if (m_UseRandomDecalRotation)
                    {
                        decalObj.transform.Rotate(normal, UnityEngine.Random.Range(0f, 360f), Space.World);
                    }
                }
            }
        }
    }
}
