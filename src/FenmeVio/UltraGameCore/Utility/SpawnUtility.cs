using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Utility
{
    /// <summary>
    /// Spawns through a pool per prefab: Destroy of an instance made here deactivates it and keeps it
    /// for the next Instantiate of the same prefab; other objects are destroyed as usual.
    /// </summary>
    public static class SpawnUtility
    {
        private static readonly Dictionary<GameObject, Stack<GameObject>> s_Pools = new();
        private static readonly Dictionary<GameObject, GameObject> s_PrefabOfInstance = new();

        public static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject instance = null;
            // Instances destroyed while pooled (with their scene) compare equal to null and are skipped.
            if (s_Pools.TryGetValue(prefab, out Stack<GameObject> pool))
                while (instance == null && pool.Count > 0)
                    instance = pool.Pop();

            if (instance == null)
            {
                instance = Object.Instantiate(prefab, position, rotation);
                s_PrefabOfInstance[instance] = prefab;
                return instance;
            }

            instance.transform.SetPositionAndRotation(position, rotation);
            instance.SetActive(true);
            return instance;
        }

        public static void Destroy(GameObject instance)
        {
            if (!s_PrefabOfInstance.TryGetValue(instance, out GameObject prefab))
            {
                Object.Destroy(instance);
                return;
            }

            instance.SetActive(false);
            if (!s_Pools.TryGetValue(prefab, out Stack<GameObject> pool))
                s_Pools[prefab] = pool = new Stack<GameObject>();
            if (!pool.Contains(instance))
                pool.Push(instance);
        }
    }
}
