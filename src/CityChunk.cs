using UnityEngine;
using Unity.Netcode;

/// <summary>
/// One spawned city region whose network visibility the server controls separately for each client.
/// </summary>
public class CityChunk : NetworkBehaviour
{
    [Header("Chunk Settings")]
    [SerializeField] private float visibilityDistance = 1000f;
    [SerializeField] private Vector2Int chunkCoordinates;

    private NetworkObject networkObject;
    private Collider chunkBounds;

    public override void OnNetworkSpawn()
    {
        // Components are looked up only on the server, so calls that use networkObject are valid
        // only there.
        if (!IsServer) return;
        
        networkObject = GetComponent<NetworkObject>();
        chunkBounds = GetComponent<Collider>();
        
        if (chunkBounds == null)
        {
            Debug.LogWarning($"No collider found on chunk {gameObject.name}. Adding a BoxCollider.");
            // A box collider is added so the chunk always has bounds.
            chunkBounds = gameObject.AddComponent<BoxCollider>();
        }
    }

    // Get chunk coordinates in the grid
    public Vector2Int GetCoordinates()
    {
        return chunkCoordinates;
    }

    // Set chunk coordinates in the grid
    public void SetCoordinates(Vector2Int coords)
    {
        chunkCoordinates = coords;
    }

    // Check if a player is within range of this chunk
    public bool IsPlayerInRange(Vector3 playerPosition)
    {
        // Measures from the chunk origin, not from its collider, so large cities count as in range
        // only near their pivot.
        return Vector3.Distance(transform.position, playerPosition) <= visibilityDistance;
    }

    // Network visibility control for this specific chunk
    public void UpdateVisibilityForPlayer(ulong clientId, bool shouldBeVisible)
    {
        if (!IsServer) return;

        if (shouldBeVisible)
        {
            networkObject.NetworkShow(clientId);
        }
        else
        {
            networkObject.NetworkHide(clientId);
        }
    }
}
