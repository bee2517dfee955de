/*
 * Spawns a networked player object for each client, on the server only. When it spawns on a host,
 * it first creates the host's own player and then listens for later connections. It skips the
 * host's id there so the host is not given two players. Every spawn places the prefab at the spawn
 * point, or at the origin with no rotation when none is set, and hands ownership to the client.
 */
using UnityEngine;
using Unity.Netcode;

public class PlayerSpawner : NetworkBehaviour
{
    [SerializeField] private GameObject playerPrefab;
    [SerializeField] private Transform defaultSpawnPoint;

    public override void OnNetworkSpawn()
    {
        // Clients return before subscribing, so only the server ever instantiates and spawns
        // players.
        if (!IsServer) return;

        if (IsHost)
        {
            Debug.Log("Spawning player for host.");
            SpawnPlayerForClient(NetworkManager.Singleton.LocalClientId);
        }

        NetworkManager.Singleton.OnClientConnectedCallback += HandleClientConnected;
    }

    public override void OnNetworkDespawn()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= HandleClientConnected;
        }
    }

    private void HandleClientConnected(ulong clientId)
    {
        // Avoid duplicate spawn for the host
        if (NetworkManager.Singleton.IsHost && clientId == NetworkManager.Singleton.LocalClientId)
        {
            return;
        }

        Debug.Log($"Client connected: {clientId}");
        SpawnPlayerForClient(clientId);
    }

    private void SpawnPlayerForClient(ulong clientId)
    {
        if (playerPrefab == null)
        {
            Debug.LogError("PlayerPrefab is not assigned in the Inspector.");
            return;
        }

        // Use the assigned spawn point or default position and rotation
        Vector3 spawnPosition = defaultSpawnPoint != null ? defaultSpawnPoint.position : Vector3.zero;
        Quaternion spawnRotation = defaultSpawnPoint != null ? defaultSpawnPoint.rotation : Quaternion.identity;

        // Instantiate the player prefab
        GameObject playerInstance = Instantiate(playerPrefab, spawnPosition, spawnRotation);

        // Ensure the player prefab has a NetworkObject component
        NetworkObject networkObject = playerInstance.GetComponent<NetworkObject>();
        // SpawnAsPlayerObject makes the object that client's player object, and the second
        // argument ties its lifetime to the scene. Without a NetworkObject, the instance is
        // destroyed rather than left unsynchronized.
        if (networkObject != null)
        {
            // Spawn the player with ownership
            networkObject.SpawnAsPlayerObject(clientId, true);


            Debug.Log($"Player spawned for client {clientId} at {spawnPosition}");
        }
        else
        {
            Debug.LogError("The player prefab does not have a NetworkObject component. Destroying instance.");
            Destroy(playerInstance);
        }
    }
}
