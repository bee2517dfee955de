/*
 * Lets each connected client have a player object built from one of two prefabs and switch between
 * them on request. When the spawner spawns on a client, it asks the server by RPC to spawn that
 * client's player. The UI button sends a second RPC that flips a server-side per-client index and
 * respawns. Both paths end in SpawnPlayerPrefab, which despawns the client's current player object
 * and spawns the chosen prefab at the same position and rotation as the new player object.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Unity.Netcode;

public class PlayerSpawnerComplex : NetworkBehaviour
{
    public GameObject malePlayerPrefab; // Male player prefab
    public GameObject femalePlayerPrefab; // Female player prefab
    /// <summary>
    /// Only the server writes this; a client with no entry counts as 0, the male prefab.
    /// </summary>
    private Dictionary<ulong, int> currentModelIndex = new Dictionary<ulong, int>(); // Per client on the server: 0 for male, 1 for female

    public override void OnNetworkSpawn()
    {
        Debug.Log($"[{Time.time}] OnNetworkSpawn called. IsServer: {IsServer}, IsClient: {IsClient}, OwnerClientId: {OwnerClientId}");
        if (IsServer)
        {
            // The server only logs connections; spawning is driven by client RPCs.
            NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        }
        if (IsClient)
        {
            // Runs on every client, including the host, so each asks for its own player once this
            // spawner spawns.
            RequestSpawnServerRpc();
        }
    }

    private void OnClientConnected(ulong clientId)
    {
        Debug.Log($"[{Time.time}] Client connected: {clientId}");
    }

    /// <summary>
    /// RequireOwnership = false lets any client call this on the server-owned spawner; the sender
    /// id comes from rpcParams, not from a parameter.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestSpawnServerRpc(ServerRpcParams rpcParams = default)
    {
        // TryGetValue leaves modelIndex at 0 when there is no entry and does not store anything,
        // so a first request spawns the male prefab.
        currentModelIndex.TryGetValue(rpcParams.Receive.SenderClientId, out int modelIndex);
        SpawnPlayerPrefab(modelIndex, rpcParams.Receive.SenderClientId);
    }

    // This method is called by the button click via UnityEvent
    public void OnTogglePrefabButtonClicked()
    {
        Debug.Log($"[{Time.time}] OnTogglePrefabButtonClicked called. IsClient: {IsClient}, ClientId: {NetworkManager.Singleton.LocalClientId}");
        RequestPrefabChangeServerRpc();
    }



    [ServerRpc(RequireOwnership = false)]
    private void RequestPrefabChangeServerRpc(ServerRpcParams rpcParams = default)
    {
        Debug.Log($"[{Time.time}] RequestPrefabChangeServerRpc called. SenderClientId: {rpcParams.Receive.SenderClientId}");

        

        // Toggle the sender's model index (0 = male, 1 = female)
        currentModelIndex.TryGetValue(rpcParams.Receive.SenderClientId, out int modelIndex);
        // A first toggle finds no entry and reads 0, so it stores 1 (female); the next toggle
        // stores 0.
        currentModelIndex[rpcParams.Receive.SenderClientId] = modelIndex == 0 ? 1 : 0;

        SpawnPlayerPrefab(currentModelIndex[rpcParams.Receive.SenderClientId], rpcParams.Receive.SenderClientId);
    }

    private void SpawnPlayerPrefab(int modelIndex, ulong clientId)
    {
        Debug.Log($"[{Time.time}] SpawnPlayerPrefab called. ModelIndex: {modelIndex}, ClientId: {clientId}, IsServer: {IsServer}");
        if (!IsServer)
        {
            Debug.LogError($"[{Time.time}] SpawnPlayerPrefab called on client. This should only be called on the server.");
            return;
        }

        // Any index other than 0 selects the female prefab.
        GameObject prefabToSpawn = modelIndex == 0 ? malePlayerPrefab : femalePlayerPrefab;
        if (prefabToSpawn == null)
        {
            Debug.LogError($"[{Time.time}] Prefab to spawn is null. Assign male and female prefabs in the inspector.");
            return;
        }

        NetworkClient networkClient;
        if (NetworkManager.Singleton.ConnectedClients.TryGetValue(clientId, out networkClient))
        {
            Vector3 currentPosition = Vector3.zero;
            Quaternion currentRotation = Quaternion.identity;

            // Get the current player object's transform before despawning
            if (networkClient.PlayerObject != null)
            {
                // The pose is captured before the despawn, which destroys the old object.
                currentPosition = networkClient.PlayerObject.transform.position;
                currentRotation = networkClient.PlayerObject.transform.rotation;

                Debug.Log($"[{Time.time}] Despawning existing player object for ClientId: {clientId}");
                networkClient.PlayerObject.Despawn(destroy: true);
            }

            // Instantiate the new prefab
            GameObject newPlayer = Instantiate(prefabToSpawn, currentPosition, currentRotation);
            NetworkObject networkObject = newPlayer.GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                // Makes the new object the client's PlayerObject, so the next swap finds and
                // replaces it.
                networkObject.SpawnAsPlayerObject(clientId);
                Debug.Log($"[{Time.time}] Spawned new player prefab (modelIndex: {modelIndex}) for ClientId: {clientId}");
            }
            else
            {
                Debug.LogError($"[{Time.time}] New player prefab does not have a NetworkObject component.");
                // The instance is destroyed so it does not linger unspawned in the server scene.
                Destroy(newPlayer);
            }
        }
        else
        {
            Debug.LogError($"[{Time.time}] No NetworkClient found for ClientId: {clientId}");
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsServer)
        {
            // Matches the subscription in OnNetworkSpawn so the callback does not outlive this
            // spawner.
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        }
    }
}
