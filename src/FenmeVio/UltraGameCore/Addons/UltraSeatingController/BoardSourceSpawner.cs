/*
 * On the server only, instantiates and network-spawns one vehicle for each unlocked SpawnInfo,
 * placed at that entry's spawn point. SpawnInfo is the inspector record holding the prefab, the
 * placement transform and the unlocked flag. Clients return at once, so only server-side instances
 * are replicated.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    public class BoardSourceSpawner : NetworkBehaviour
    {
        /// <summary>
        /// Unlocked is the only member with a setter, so other code can change which entries spawn.
        /// A change only matters before OnNetworkSpawn runs.
        /// </summary>
        [Serializable]
        public class SpawnInfo
        {
            [SerializeField] private GameObject m_VehiclePrefab;
            [SerializeField] private Transform m_SpawnPoint;
            [SerializeField] private bool m_Unlocked;


            public GameObject VehiclePrefab { get => m_VehiclePrefab; }
            public Transform SpawnPoint { get => m_SpawnPoint; }
            public bool Unlocked { get => m_Unlocked; set => m_Unlocked = value; }
        }

        [SerializeField] private SpawnInfo[] m_SpawnInfos;

        public override void OnNetworkSpawn()
        {
            // Returning on non-servers leaves clients to receive the vehicles through Netcode
            // replication rather than creating their own copies.
            if(!IsServer)
            {
                return;
            }


            // Entries are handled in array order. Any configuration problem below returns from the
            // whole method, so entries after a bad one are not spawned either.
            for(int i = 0; i < m_SpawnInfos.Length; i++)
            {
                if (m_SpawnInfos[i].Unlocked)
                {
                    Vector3 spawnPosition;
                    Quaternion spawnRotation;

                    if (m_SpawnInfos[i].SpawnPoint != null)
                    {
                        spawnPosition = m_SpawnInfos[i].SpawnPoint.position;
                        spawnRotation = m_SpawnInfos[i].SpawnPoint.rotation;
                    }
                    else
                    {
                        Debug.LogWarning("Spawn point is null. Please assign a spawn point to the vehicle prefab in the inspector.");
                        return;
                    }


                    if (m_SpawnInfos[i].VehiclePrefab == null)
                    {
                        Debug.LogWarning("Vehicle prefab is null. Please assign a vehicle prefab to the vehicle prefab in the inspector.");
                        return;
                    }


                    GameObject carInstance = Instantiate(m_SpawnInfos[i].VehiclePrefab, spawnPosition, spawnRotation);


                    // A prefab saved inactive gives an inactive instance, which is logged and
                    // abandoned here without being spawned or destroyed.
                    if (carInstance == null || !carInstance.activeInHierarchy)
                    {
                        string instanceName = carInstance ? carInstance.name : "null";
                        bool isActive = carInstance ? carInstance.activeInHierarchy : false;
                        Debug.LogWarning(string.Format("Failed to instantiate the vehicle prefab {0}. Please check the vehicle prefab in the inspector. ACTIVE = {1}", instanceName, isActive));
                        return;
                    }


                    // The prefab needs a NetworkObject on its root. Spawn on the server is what
                    // makes the instance appear on connected clients.
                    carInstance.GetComponent<NetworkObject>().Spawn();
                }

            }
        }

    }
}
