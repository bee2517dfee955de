using UnityEngine;
using Unity.Netcode;

public class GarageCarSpawner : NetworkBehaviour
{
    public GameObject carPrefab; // Assign the base car prefab in the Inspector
    public Transform[] spawnPoints; // Assign the spawn points in the Inspector

    private void Awake()
    {
        // Ensure the NetworkObject is spawned; only a running server can, and it spawns the
        // scene's objects when it starts
        if (IsServer && !NetworkObject.IsSpawned)
        {
            NetworkObject.Spawn();
        }
    }

    public override void OnNetworkSpawn()
    {
        // Only the server spawns cars, so each spawn point gets one car rather than one per peer.
        if (IsServer)
        {
            SpawnPlayerCars();
        }
    }

    private void SpawnPlayerCars()
    {
        if (carPrefab == null)
        {
            Debug.LogError("Car prefab is not assigned in the GarageCarSpawner script.");
            return;
        }

        // An empty or missing list stops all spawning, not just one car.
        if (spawnPoints == null || spawnPoints.Length == 0)
        {
            Debug.LogError("Spawn points are not assigned in the GarageCarSpawner script.");
            return;
        }

        foreach (var spawnPoint in spawnPoints)
        {
            // A null entry is logged and skipped, and the remaining points still get cars.
            if (spawnPoint == null)
            {
                Debug.LogError("One of the spawn points is null. Please assign all spawn points.");
                continue;
            }

            Vector3 spawnPosition = spawnPoint.position;
            Quaternion rotation = spawnPoint.rotation;

            GameObject playerCarInstance = Instantiate(carPrefab, spawnPosition, rotation, transform);
            NetworkObject networkObject = playerCarInstance.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                Debug.LogError("The car prefab does not have a NetworkObject component. Please add one.");
                // Without a NetworkObject the copy cannot be spawned over the network, so it is
                // destroyed and the loop moves on.
                Destroy(playerCarInstance);
                continue;
            }

            networkObject.Spawn(); // Ensure the instance is properly networked
        }
    }
}
