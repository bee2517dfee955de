/*
 * Spawns a randomly chosen networked mission on the server whenever an object on one of the
 * configured layers enters this trigger, tracking at most one mission per owning client. On entry,
 * it first despawns and destroys that client's previous mission. It then instantiates a prefab at
 * its mapping's spawn point, spawns it over the network and records it under the owner's client
 * ID. If the prefab has a PackageMission, it receives the mapping's ID and that client, and
 * finally every client is asked to play the trigger effect.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

public class MissionSpawner : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance; any later duplicate destroys its own GameObject.
    /// </summary>
    public static MissionSpawner Instance { get; private set; }

    [SerializeField]
    private LayerMask triggerLayers;
    [SerializeField]
    private MissionPrefabMapping[] m_MissionPrefabs;

    /// <summary>
    /// Keyed by the owning client ID of the object that entered the trigger, and written only on
    /// the server.
    /// </summary>
    private Dictionary<ulong, GameObject> activeMissions = new Dictionary<ulong, GameObject>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    public override void OnNetworkSpawn()
    {
        if (!IsServer) return;

        if (m_MissionPrefabs == null || m_MissionPrefabs.Length == 0)
        {
            Debug.LogError("[MissionSpawner] No mission prefabs assigned!");
            return;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!IsServer) return;

        // For a layer index of 8 the bit tested is 1 << 8 = 256, so the collider counts only when
        // bit 256 is set in the mask.
        if ((triggerLayers.value & (1 << other.gameObject.layer)) != 0)
        {
            Debug.Log("[MissionSpawner] Player entered trigger zone");

            if (other.TryGetComponent<NetworkObject>(out var networkObject))
            {
                CleanupExistingMission(networkObject.OwnerClientId);

                // Spawn the prefab
                int randomIndex = Random.Range(0, m_MissionPrefabs.Length);
                MissionPrefabMapping mapping = m_MissionPrefabs[randomIndex];
                GameObject missionInstance = Instantiate(mapping.MissionPrefab, mapping.SpawnPoint.position, mapping.SpawnPoint.rotation);
                missionInstance.GetComponent<NetworkObject>().Spawn();

                // Track the active mission for this player
                activeMissions[networkObject.OwnerClientId] = missionInstance;

                // Initialize mission logic on server
                if (missionInstance.TryGetComponent<PackageMission>(out var missionLogic))
                {
                    missionLogic.InitializeMissionWithID(mapping.MissionId, networkObject.OwnerClientId);
                }

                // Tell all clients to play effects
                ShowEffectClientRpc();
            }
        }
    }

    [ClientRpc]
    private void ShowEffectClientRpc()
    {
        Debug.Log("[MissionSpawner] Mission trigger effect played");
    }

    /// <summary>
    /// Cleans up any existing mission for a specific client
    /// </summary>
    public void CleanupExistingMission(ulong clientId)
    {
        // A client with no entry, or whose stored object Unity already reports as destroyed, is
        // left as it is and nothing is despawned.
        if (!activeMissions.TryGetValue(clientId, out GameObject existingMission))
            return;

        if (!existingMission)
            return;

        if (existingMission.TryGetComponent<NetworkObject>(out var networkObject))
        {
            networkObject.Despawn(true);
        }

        Destroy(existingMission);

        activeMissions.Remove(clientId);
    }
}

[System.Serializable]
public class MissionPrefabMapping
{
    [SerializeField]
    private GameObject m_MissionPrefab;
    [SerializeField]
    private int m_MissionId;
    [SerializeField]
    private Transform m_SpawnPoint;

    public GameObject MissionPrefab => m_MissionPrefab;

    public int MissionId => m_MissionId;
    public Transform SpawnPoint => m_SpawnPoint;
}
