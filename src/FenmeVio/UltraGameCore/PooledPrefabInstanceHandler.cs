/*
 * Sends Netcode's spawning and despawning of one prefab through a pool. Instantiate takes an
 * object from the pool and Destroy returns it, and both calls are keyed by the stored prefab.
 */
using Unity.Netcode;
using UnityEngine;
using NetworkObjectPool = IxroTro.TrafficManager;

namespace FenmeVio.UltraGameCore
{
    internal class PooledPrefabInstanceHandler : INetworkPrefabInstanceHandler
    {
        GameObject m_Prefab;
        NetworkObjectPool m_Pool;

        public PooledPrefabInstanceHandler(GameObject prefab, NetworkObjectPool pool)
        {
            m_Prefab = prefab;
            m_Pool = pool;
        }

        NetworkObject INetworkPrefabInstanceHandler.Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            // ownerClientId is not used, and the pool decides which instance to hand out.
            return m_Pool.GetNetworkObject(m_Prefab, position, rotation);
        }

        void INetworkPrefabInstanceHandler.Destroy(NetworkObject networkObject)
        {
            m_Pool.ReturnNetworkObject(networkObject, m_Prefab);
        }
    }
}
