/*
 * Streams a grid of prefab tiles around the local player. Awake turns the serialized definitions
 * into a coord-to-prefab map; a server-only instance then instantiates every tile, while clients
 * and hosts run StreamLoop from OnEnable. Every checkInterval seconds StreamLoop calls
 * UpdateChunks, which measures the player's distance to each tile and starts LoadChunkAsync or
 * UnloadChunkAsync coroutines, capped per tick. The four collections are shared state: a coord
 * sits in _loadingChunks or _unloadingChunks while its coroutine runs, so UpdateChunks does not
 * queue a tile that already has a coroutine in flight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.Shared;
using Unity.Netcode;

public class PrefabChunkStreamer : MonoBehaviour
{
    /// <summary>
    /// One grid cell and the prefab placed there. Awake drops entries whose chunkPrefab is null,
    /// and when a coord repeats, the last entry's prefab wins.
    /// </summary>
    [System.Serializable]
    public struct ChunkDefinition
    {
        public Vector2Int coord;
        public GameObject chunkPrefab;
        public string addressableKey;
    }

    [Header("Chunk Setup")]
    public List<ChunkDefinition> chunkDefinitions = new();
    /// <summary>
    /// Shifts each tile's corner in world X and Z when distances are measured; the instantiation
    /// positions in LoadChunkAsync and ServerLoadAllChunks use coord times chunkSize without it.
    /// </summary>
    public Vector2 offset = Vector2.zero;
    /// <summary>
    /// Side length of one square tile in world units; with 400, coord (2, -1) has its corner at x
    /// 800, z -400.
    /// </summary>
    public float chunkSize = 400f;

    [Header("Streaming Settings")]
    public float loadDistance = 200f;
    public float unloadDistance = 250f;
    public float checkInterval = 0.5f;
    /// <summary>
    /// Caps the coroutines started in one UpdateChunks pass; candidates beyond the cap are not
    /// marked and are found again on a later tick.
    /// </summary>
    public int maxLoadsPerTick = 2;
    public int maxUnloadsPerTick = 2;

    /// <summary>
    /// Built once in Awake and only read afterwards.
    /// </summary>
    private Dictionary<Vector2Int, GameObject> _coordToPrefab = new();
    /// <summary>
    /// Live instances keyed by coord, filled by LoadChunkAsync or ServerLoadAllChunks;
    /// UnloadChunkAsync destroys them and removes their entries.
    /// </summary>
    private Dictionary<Vector2Int, GameObject> _loadedChunks = new();
    private HashSet<Vector2Int> _loadingChunks = new();
    private HashSet<Vector2Int> _unloadingChunks = new();

    private Transform _player;
    /// <summary>
    /// Cleared by OnDisable; StreamLoop checks it once per interval and exits. Each OnEnable sets
    /// it again and starts a new loop.
    /// </summary>
    private bool _isRunning = false;

    /// <summary>
    /// Runs before OnEnable on this component, so the map is built before StreamLoop first calls
    /// UpdateChunks.
    /// </summary>
    void Awake()
    {
        Debug.Log("[PrefabChunkStreamer] Awake called");
        
        // Only run in play mode, not editor preview
        if (!Application.isPlaying) return;

        // Build prefab dictionary
        _coordToPrefab.Clear();
        foreach (var def in chunkDefinitions)
        {
            if (def.chunkPrefab != null)
            {
                _coordToPrefab[def.coord] = def.chunkPrefab;
            }
        }
        
        Debug.Log($"[PrefabChunkStreamer] Built {_coordToPrefab.Count} chunk mappings");

        // Check if we're on dedicated server
        if (IsDedicatedServer())
        {
            Debug.Log("[PrefabChunkStreamer] Dedicated server - loading all chunks");
            // A server-only process instantiates every tile regardless of any player position and
            // skips proximity streaming.
            StartCoroutine(ServerLoadAllChunks());
            return;
        }

        // For clients/hosts, start streaming
        Debug.Log("[PrefabChunkStreamer] Client/Host - will stream chunks based on proximity");
    }

    void OnEnable()
    {
        Debug.Log("[PrefabChunkStreamer] OnEnable called");
        TryAssignPlayer();
        // The dedicated-server check reads the current NetworkManager state again; on a client or
        // host, each enable starts one StreamLoop.
        if (Application.isPlaying && !IsDedicatedServer())
        {
            _isRunning = true;
            StartCoroutine(StreamLoop());
            Debug.Log("[PrefabChunkStreamer] Started StreamLoop");
        }
    }

    void OnDisable()
    {
        Debug.Log("[PrefabChunkStreamer] OnDisable called");
        _isRunning = false;
    }

    void TryAssignPlayer()
    {
        Debug.Log("[PrefabChunkStreamer] TryAssignPlayer called");
        // Instance may still be null here; StreamLoop calls this again on every tick until a
        // player Transform is found.
        var localPlayer = MPLocalPlayer.Instance;
        if (localPlayer != null)
        {
            _player = localPlayer.Transform;
            Debug.Log("[PrefabChunkStreamer] Player assigned: " + _player.name);
        }
        else
        {
            Debug.LogWarning("[PrefabChunkStreamer] MPLocalPlayer.Instance is null");
        }
    }

    static bool IsDedicatedServer()
    {
        try
        {
            // Server and not client means server-only; a host is both, so it counts as not
            // dedicated and streams like a client. A missing NetworkManager also gives false.
            var isServer = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsClient;
            Debug.Log($"[PrefabChunkStreamer] IsDedicatedServer: {isServer}");
            return isServer;
        }
        catch (System.Exception ex)
        {
            // Any exception is treated as not dedicated, so the component falls back to streaming.
            Debug.LogWarning("[PrefabChunkStreamer] IsDedicatedServer error: " + ex.Message);
            return false;
        }
    }

    private IEnumerator StreamLoop()
    {
        Debug.Log("[PrefabChunkStreamer] StreamLoop started");
        // The first check waits one full interval after the loop starts.
        yield return new WaitForSeconds(checkInterval);
        while (_isRunning)
        {
            // A failing pass is logged and the loop keeps running. The waits sit outside the try
            // because C# does not allow yield return inside a try block that has a catch clause.
            try
            {
                if (_player == null)
                {
                    TryAssignPlayer();
                }

                if (_player != null)
                {
                    UpdateChunks();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[PrefabChunkStreamer] StreamLoop error: " + ex.Message);
            }
            
            yield return new WaitForSeconds(checkInterval);
        }
    }

    /// <summary>
    /// Works in two phases: it first classifies every defined tile against the player's current
    /// position, then starts at most maxLoadsPerTick loads and maxUnloadsPerTick unloads. The order
    /// follows the dictionary's enumeration.
    /// </summary>
    void UpdateChunks()
    {
        try
        {
            if (_player == null)
            {
                return;
            }

            Vector3 playerPos = _player.position;
            List<Vector2Int> toLoad = new();
            List<Vector2Int> toUnload = new();

            // Track which chunks need loading/unloading
            foreach (var kvp in _coordToPrefab)
            {
                var coord = kvp.Key;
                var prefab = kvp.Value;

                // Corner of the tile in world space: coord times chunkSize, with y fixed at 0.
                Vector3 chunkPos = new(coord.x * chunkSize, 0f, coord.y * chunkSize);
                chunkPos += new Vector3(offset.x, 0f, offset.y);
                // The tile spans chunkSize from that corner, so the distance is to its nearest point,
                // which is zero anywhere above the tile.
                Vector3 nearest = new(Mathf.Clamp(playerPos.x, chunkPos.x, chunkPos.x + chunkSize), 0f, Mathf.Clamp(playerPos.z, chunkPos.z, chunkPos.z + chunkSize));

                // nearest has y 0, so the player's height adds to the distance. Example with
                // chunkSize 400 and no offset: tile (1, 0) spans x 400..800 and z 0..400. A player
                // at (150, 0, 100) is 250 from (400, 0, 100); that is beyond loadDistance 200 but
                // not beyond unloadDistance 250, so nothing changes. At x 210 the distance is 190,
                // and the tile is queued for load.
                float distance = Vector3.Distance(playerPos, nearest);
                
                Debug.Log($"[PrefabChunkStreamer] Chunk {coord} at {chunkPos}, distance: {distance:F1}, loadDist: {loadDistance}, unloadDist: {unloadDistance}");
                
                bool isLoaded = _loadedChunks.ContainsKey(coord);
                bool isLoading = _loadingChunks.Contains(coord);
                bool isUnloading = _unloadingChunks.Contains(coord);

                // Load chunk if within load distance and not already loaded/loading
                if (distance <= loadDistance && !isLoaded && !isLoading && !isUnloading)
                {
                    // A tile that is still unloading is skipped here; it can be queued again once
                    // UnloadChunkAsync has cleared it.
                    toLoad.Add(coord);
                    Debug.Log($"[PrefabChunkStreamer] Queueing load for chunk {coord} at distance {distance:F1}");
                }
                // Unload chunk if outside unload distance and currently loaded
                else if (distance > unloadDistance && isLoaded && !isUnloading)
                {
                    // Only tiles recorded in _loadedChunks qualify, so a tile whose load coroutine
                    // has not yet recorded it is left alone.
                    toUnload.Add(coord);
                    Debug.Log($"[PrefabChunkStreamer] Queueing unload for chunk {coord} at distance {distance:F1}");
                }
            }

            // Process loading (limited per tick)
            int loadCount = 0;
            foreach (var coord in toLoad)
            {
                if (loadCount >= maxLoadsPerTick) break;
                
                if (_coordToPrefab.TryGetValue(coord, out var prefab))
                {
                    // Marking the coord before the coroutine starts keeps later passes from
                    // queueing it while the load is pending.
                    _loadingChunks.Add(coord);
                    StartCoroutine(LoadChunkAsync(coord, prefab));
                    loadCount++;
                }
            }

            // Process unloading (limited per tick)
            int unloadCount = 0;
            foreach (var coord in toUnload)
            {
                if (unloadCount >= maxUnloadsPerTick) break;
                
                if (_loadedChunks.TryGetValue(coord, out var chunk))
                {
                    _unloadingChunks.Add(coord);
                    StartCoroutine(UnloadChunkAsync(coord, chunk));
                    unloadCount++;
                }
            }

            // Debug logging
            Debug.Log($"[PrefabChunkStreamer] Player at {playerPos}, Status: {_loadedChunks.Count} loaded, {_loadingChunks.Count} loading, {_unloadingChunks.Count} unloading");
            
            if (_loadedChunks.Count > 0)
            {
                Debug.Log($"[PrefabChunkStreamer] Loaded chunks: {string.Join(", ", System.Linq.Enumerable.Select(_loadedChunks.Keys, k => k.ToString()))}");
            }
            
            Debug.Log($"[PrefabChunkStreamer] Defined chunks: {string.Join(", ", System.Linq.Enumerable.Select(_coordToPrefab.Keys, k => k.ToString()))}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError("[PrefabChunkStreamer] UpdateChunks error: " + ex.Message);
        }
    }

    /// <summary>
    /// Instantiates the prefab at once, then waits one frame before recording the tile in
    /// _loadedChunks; during that frame the coord is only in _loadingChunks. The instance is named
    /// prefabName_x_y.
    /// </summary>
    private IEnumerator LoadChunkAsync(Vector2Int coord, GameObject prefab)
    {
        Debug.Log($"[PrefabChunkStreamer] Loading chunk {coord}...");
        
        Vector3 position = new(coord.x * chunkSize, 0f, coord.y * chunkSize);
        
        GameObject chunk = null;
        
        // Instantiate in try block
        try
        {
            chunk = Object.Instantiate(prefab, position, Quaternion.identity);
            chunk.name = $"{prefab.name}_{coord.x}_{coord.y}";
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PrefabChunkStreamer] LoadChunkAsync instantiation error for {coord}: {ex.Message}");
            // On failure the coord leaves the loading set and stays unloaded, so the next
            // UpdateChunks pass queues it again.
            _loadingChunks.Remove(coord);
            yield break;
        }

        // Yield outside try block
        yield return null;

        // Clean up in separate block
        try
        {
            _loadedChunks[coord] = chunk;
            _loadingChunks.Remove(coord);
            Debug.Log($"[PrefabChunkStreamer] Successfully loaded chunk {coord}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PrefabChunkStreamer] LoadChunkAsync finalization error for {coord}: {ex.Message}");
            _loadingChunks.Remove(coord);
        }
    }

    /// <summary>
    /// Waits one frame, destroys the instance, then drops the coord from both _loadedChunks and
    /// _unloadingChunks, after which the tile can be loaded again. An instance already destroyed
    /// elsewhere compares equal to null under Unity's rules and is skipped, but its bookkeeping is
    /// still cleared.
    /// </summary>
    private IEnumerator UnloadChunkAsync(Vector2Int coord, GameObject chunk)
    {
        Debug.Log($"[PrefabChunkStreamer] Unloading chunk {coord}...");
        
        yield return null; // Small delay for smooth unloading
        
        try
        {
            if (chunk != null)
            {
                // Unity's Destroy takes effect at the end of the current frame, not immediately.
                Destroy(chunk);
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PrefabChunkStreamer] UnloadChunkAsync destroy error for {coord}: {ex.Message}");
        }

        try
        {
            _loadedChunks.Remove(coord);
            _unloadingChunks.Remove(coord);
            Debug.Log($"[PrefabChunkStreamer] Successfully unloaded chunk {coord}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PrefabChunkStreamer] UnloadChunkAsync cleanup error for {coord}: {ex.Message}");
            _unloadingChunks.Remove(coord);
        }
    }

    // Server-side: Load all chunks
    private IEnumerator ServerLoadAllChunks()
    {
        // Instantiates every mapped tile, one every 0.1 seconds, without touching _loadingChunks;
        // the null and already-loaded checks skip entries that need no work.
        Debug.Log("[PrefabChunkStreamer] Server loading all chunks...");
        
        // Load all chunks that are defined
        foreach (var kvp in _coordToPrefab)
        {
            var coord = kvp.Key;
            var prefab = kvp.Value;
            
            if (prefab == null) continue;
            if (_loadedChunks.ContainsKey(coord)) continue;
            
            Vector3 position = new(coord.x * chunkSize, 0f, coord.y * chunkSize);
            var chunk = Object.Instantiate(prefab, position, Quaternion.identity);
            chunk.name = $"{prefab.name}_{coord.x}_{coord.y}";
            
            _loadedChunks[coord] = chunk;
            Debug.Log($"[PrefabChunkStreamer] Server loaded chunk: {coord}");
            
            // Small delay to prevent frame drops
            yield return new WaitForSeconds(0.1f);
        }
        
        Debug.Log("[PrefabChunkStreamer] Server finished loading all chunks");
    }
}
