/*
 * Scene-wide singleton that holds the SurfaceType database, works out which surface a raycast hit,
 * and routes impacts to the matching ImpactResponse. Awake sets Instance and builds the two ID
 * maps, and every static method reads Instance, so they need an active manager to have woken
 * first. GetHitSurface tries an override component first, then the material of the hit submesh,
 * then the renderer's material, then the collider's physics material. The SpawnEffects overloads
 * differ in how they get the surface and the rotation before calling
 * ImpactType.GetResponseForSurface and ImpactResponse.Play.
 */
using System.Collections.Generic;
using FenmeVio.UltraGameCore.Utility;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.SurfaceSystem
{
    public class SurfaceManager : MonoBehaviour
    {
        [SerializeField] private List<SurfaceType> m_SurfaceDatabase;

        /// <summary>
        /// Filled only in Awake, and only with surfaces that have a non-negative, unique ID, so
        /// lookups for any other surface give null or -1.
        /// </summary>
        private Dictionary<int, SurfaceType> m_IDToSurface = new();
        private Dictionary<SurfaceType, int> m_SurfaceToID = new();

        public static SurfaceManager Instance { get; private set; }

        private void Awake()
        {
            // A second manager destroys its own GameObject, while Instance keeps pointing at the
            // first.
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }

            // Build maps
            m_IDToSurface.Clear();
            m_SurfaceToID.Clear();

            foreach (SurfaceType surface in m_SurfaceDatabase)
            {
                if (surface == null)
                    continue;

                int id = surface.ID;
                // SurfaceType's serialized ID defaults to -1, so any surface whose ID was never
                // assigned is skipped here.
                if (id < 0)
                {
                    Debug.LogWarning($"SurfaceType '{surface.name}' has no valid ID!");
                    continue;
                }

                // The first surface with a given ID wins: if A and then B both use ID 3, B is
                // logged and left out, and GetSurfaceByID(3) returns A.
                if (m_IDToSurface.ContainsKey(id))
                {
                    Debug.LogError(
                        $"Duplicate Surface ID {id} used by '{surface.name}' and '{m_IDToSurface[id].name}'!");
                    continue;
                }

                m_IDToSurface[id] = surface;
                m_SurfaceToID[surface] = id;
            }
        }

        /// <summary>
        /// Uses the normal-only Play overload, so effects face out of the surface and the decal
        /// faces into it. When no surface is found, the surface-based overload returns without
        /// doing anything.
        /// </summary>
        public static void SpawnEffects(ImpactType impactType, RaycastHit hit, ulong ownerClientID,
            AudioSource audioSource = null)
        {
            SurfaceType surface = Instance.GetHitSurface(hit);

            SpawnEffects(impactType, surface, hit.point, hit.normal, ownerClientID, audioSource);
        }

        public static void SpawnEffects(ImpactType impactType, RaycastHit hit, Transform forwardSource,
            ulong ownerClientID, AudioSource audioSource = null)
        {
            // Footstep path: the decal is left out unless the surface allows footstep decals; audio
            // and effects play either way.
            SurfaceType surface = Instance.GetHitSurface(hit);

            if (surface == null)
                return;

            // Project forward source's forward onto the impact normal plane
            Vector3 projectedForward =
                Vector3.ProjectOnPlane(forwardSource.forward, hit.normal).normalized;
            // The decal looks into the surface, with its up direction along the walker's forward
            // laid flat on the surface. On flat ground with normal (0,1,0) and forward (0,0,1),
            // the decal faces down and its top points along +Z.
            Quaternion decalRotation = Quaternion.LookRotation(-hit.normal, projectedForward);

            SpawnEffectsInternal(impactType, surface, hit.point, hit.normal, decalRotation,
                ownerClientID, audioSource, surface.AllowFootstepDecals);
        }

        /// <summary>
        /// Does nothing when the impact type or the surface is null, or when the impact type has no
        /// response for that surface.
        /// </summary>
        public static void SpawnEffects(ImpactType impactType, SurfaceType surface, Vector3 position, Vector3 normal,
            ulong ownerClientID, AudioSource audioSource = null)
        {
            if (impactType == null || surface == null)
                return;

            var response = impactType.GetResponseForSurface(surface);
            response?.Play(position, normal, ownerClientID, audioSource);
        }

        /// <summary>
        /// Called only by the footstep overload; it is the one path that passes a caller-built
        /// rotation and a decal flag through to Play.
        /// </summary>
        private static void SpawnEffectsInternal(
            ImpactType impactType,
            SurfaceType surface,
            Vector3 position,
            Vector3 normal,
            Quaternion rotation,
            ulong ownerClientID,
            AudioSource audioSource = null,
            bool spawnDecal = true)
        {
            if (impactType == null || surface == null)
                return;

            var response = impactType.GetResponseForSurface(surface);
            response?.Play(position, normal, rotation, ownerClientID, audioSource, spawnDecal);
        }


        /// <summary>
        /// When a surface is given, the hit is used only for rotation; the position and normal
        /// arguments always decide where things spawn and which way the decal is offset. The
        /// rotation comes from rotationOverride if set, otherwise from forwardSource projected onto
        /// the hit normal when both are given, otherwise from facing along -normal. The decal flag
        /// is left at its default of true.
        /// </summary>
        public static void SpawnEffects(
            ImpactType impactType,
            Vector3 position,
            Vector3 normal,
            SurfaceType surface = null,
            RaycastHit? hit = null,
            Transform forwardSource = null,
            Quaternion? rotationOverride = null,
            ulong ownerClientID = 0,
            AudioSource audioSource = null)
        {
            if (impactType == null)
                return;

            // Determine surface if not given
            if (surface == null && hit.HasValue)
                surface = Instance.GetHitSurface(hit.Value);

            if (surface == null)
                return;

            // Compute final rotation
            Quaternion finalRotation;

            if (rotationOverride.HasValue)
            {
                finalRotation = rotationOverride.Value;
            }
            else if (forwardSource != null && hit.HasValue)
            {
                // Project forwardSource's forward onto impact normal
                Vector3 projectedForward =
                    Vector3.ProjectOnPlane(forwardSource.forward, hit.Value.normal).normalized;
                finalRotation = Quaternion.LookRotation(-hit.Value.normal, projectedForward);
            }
            else
            {
                finalRotation = Quaternion.LookRotation(-normal);
            }

            var response = impactType.GetResponseForSurface(surface);
            response?.Play(position, normal, finalRotation, ownerClientID, audioSource);
        }

        /// <summary>
        /// The steps run in order and the first one that resolves returns.
        /// </summary>
        public SurfaceType GetHitSurface(RaycastHit hit)
        {
            // Check for SurfaceTypeOverride
            SurfaceTypeOverride surfaceOverride = hit.collider.GetComponent<SurfaceTypeOverride>();

            // An override component with no surface assigned does not stop the search; it falls
            // through to material detection.
            if (surfaceOverride && surfaceOverride.OverrideSurface)
                return surfaceOverride.OverrideSurface;

            // Check for MeshCollider-based triangle material detection
            Renderer renderer = hit.collider.GetComponent<Renderer>();
            MeshCollider meshCollider = hit.collider as MeshCollider;

            // The submesh search runs only for MeshCollider hits on an object that also has a
            // Renderer with at least one material.
            if (meshCollider && renderer && renderer.sharedMaterials.Length > 0)
            {
                Mesh mesh = meshCollider.sharedMesh;
                int triangleIndex = hit.triangleIndex;

                // Triangle k takes entries 3k to 3k+2 of the index array, so triangleIndex 5 needs
                // more than 17 entries. A negative index, meaning the hit has no triangle, skips
                // the search.
                if (triangleIndex >= 0 && triangleIndex * 3 + 2 < mesh.triangles.Length)
                {
                    // Determine which submesh contains the hit triangle
                    for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
                    {
                        var submeshTriangles = mesh.GetTriangles(subMeshIndex);

                        // Check if the hit triangle is in this submesh
                        for (int i = 0; i < submeshTriangles.Length; i += 3)
                        {
                            // Matches all three vertex indices, since a vertex can be shared with a
                            // triangle of an earlier submesh. mesh.triangles copies the array on each
                            // access, which makes this loop costly on large meshes.
                            if (submeshTriangles[i] == mesh.triangles[triangleIndex * 3]
                                && submeshTriangles[i + 1] == mesh.triangles[triangleIndex * 3 + 1]
                                && submeshTriangles[i + 2] == mesh.triangles[triangleIndex * 3 + 2])
                            {
                                // Found the submesh containing the hit triangle
                                Material submeshMaterial = renderer.sharedMaterials[subMeshIndex];
                                // The material slot with the same index as the submesh decides the
                                // surface, and its result is returned even when it is null.
                                return MatchSurfaceFromMaterial(submeshMaterial);
                            }
                        }
                    }
                }
            }

            // Fall back to overall renderer material
            if (renderer && renderer.sharedMaterial != null)
                return MatchSurfaceFromMaterial(renderer.sharedMaterial);

            // Fall back to collider physics material
            PhysicsMaterial physMat = hit.collider.sharedMaterial;

            // A renderer with a material returns before reaching this step, even if no surface
            // matched, so physics materials are checked only for colliders without one. Here the
            // whole database list is scanned in order, including entries that Awake left out of
            // the ID maps.
            if (physMat != null)
            {
                foreach (SurfaceType surface in m_SurfaceDatabase)
                {
                    if (surface.AssociatedPhysicsMaterials != null &&
                        System.Array.Exists(surface.AssociatedPhysicsMaterials, m => m == physMat))
                    {
                        return surface;
                    }
                }
            }

            // No match found
            return null;
        }

        /// <summary>
        /// For each surface in database order, it checks the main texture first and then the
        /// material itself; the first surface that matches either one is returned, and null is
        /// returned when none do.
        /// </summary>
        private SurfaceType MatchSurfaceFromMaterial(Material mat)
        {
            if (mat == null)
                return null;

            foreach (SurfaceType surface in m_SurfaceDatabase)
            {
                // Check texture match
                if (surface.AssociatedTextures != null && mat.HasProperty("_MainTex"))
                {
                    Texture tex = mat.mainTexture;
                    if (tex != null && System.Array.Exists(surface.AssociatedTextures, t => t == tex))
                        return surface;
                }

                // Check material match
                if (surface.AssociatedMaterials != null &&
                    System.Array.Exists(surface.AssociatedMaterials, m => m == mat))
                {
                    return surface;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for any ID that was not registered in Awake, including negative and
        /// duplicate IDs.
        /// </summary>
        public static SurfaceType GetSurfaceByID(int id)
        {
            if (Instance.m_IDToSurface.TryGetValue(id, out var surface))
                return surface;

            return null;
        }

        /// <summary>
        /// For any registered surface s, GetSurfaceByID(GetSurfaceID(s)) returns s. Null or
        /// unregistered surfaces give -1, the same value as an unassigned ID.
        /// </summary>
        public static int GetSurfaceID(SurfaceType surface)
        {
            if (surface == null)
                return -1;

            if (Instance.m_SurfaceToID.TryGetValue(surface, out int id))
                return id;

            return -1;
        }
    }
}
