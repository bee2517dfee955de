using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Pool;

namespace FenmeVio.UltraGameCore.Utility
{
    /// <summary>
    /// Spawns through a pool per prefab: Destroy of an instance made here deactivates it and gives it
    /// back for the next Instantiate of the same prefab; other objects are destroyed as usual (a
    /// spawned network object despawns with it).
    /// </summary>
    public static class SpawnUtility
    {
        private static readonly Dictionary<GameObject, ObjectPool<GameObject>> s_Pools = new();
        private static readonly Dictionary<GameObject, ObjectPool<GameObject>> s_PoolOfInstance = new();

        public static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (!s_Pools.TryGetValue(prefab, out ObjectPool<GameObject> pool))
            {
                pool = new ObjectPool<GameObject>(() => Object.Instantiate(prefab), actionOnRelease: go => go.SetActive(false));
                s_Pools[prefab] = pool;
            }

            // Instances destroyed while pooled (with their scene) compare equal to null and are dropped.
            GameObject instance;
            do instance = pool.Get(); while (instance == null);

            s_PoolOfInstance[instance] = pool;
            instance.transform.SetPositionAndRotation(position, rotation);
            instance.SetActive(true);
            return instance;
        }

        /// <summary>On the server: a new instance spawned for every client, owned by the given client.</summary>
        public static GameObject NetworkInstantiate(GameObject prefab, Vector3 position, Quaternion rotation, ulong ownerClientId)
        {
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            instance.GetComponent<NetworkObject>().SpawnWithOwnership(ownerClientId);
            return instance;
        }

        public static void Destroy(GameObject instance)
        {
            if (s_PoolOfInstance.TryGetValue(instance, out ObjectPool<GameObject> pool))
                pool.Release(instance);
            else
                Object.Destroy(instance);
        }
    }
}
