/*
 * Streams additive scenes around the local player, one scene path per grid cell. A server-only
 * instance loads every mapped scene in turn, while clients and hosts run StreamLoop, which calls
 * UpdateChunks every checkInterval seconds. UpdateChunks measures the distance to each cell and
 * starts LoadSceneAsync or UnloadSceneAsync calls, capped per tick. State is kept per scene path,
 * not per coord: completed callbacks move a path from _loadingOps into _loadedScenes, and out of
 * _loadedScenes and _unloadingScenes once its unload finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.Shared;
using Unity.Netcode;

public class SceneChunkStreamer : MonoBehaviour
{
    /// <summary>
    /// Several coords may name the same scene path. Awake drops null or empty paths, and when a
    /// coord repeats, the last entry's path wins.
    /// </summary>
    [System.Serializable]
    public struct ChunkDefinition
    {
        public Vector2Int coord;
        public string scenePath;
    }

    [Header("Chunk Setup")]
    public List<ChunkDefinition> chunkDefinitions = new();
    /// <summary>
    /// Added to the player's position before measuring, not to the cells, so cell corners stay at
    /// coord times chunkSize.
    /// </summary>
    public Vector2 offset = Vector2.zero;
    public float chunkSize = 400f;

    [Header("Streaming Settings")]
    public float loadDistance = 200f;
    public float unloadDistance = 250f;
    public float checkInterval = 0.5f;
    /// <summary>
    /// By default each tick starts at most one scene load and one unload; leftovers are
    /// re-evaluated on the next tick.
    /// </summary>
    public int maxLoadsPerTick = 1;
    public int maxUnloadsPerTick = 1;

    private Dictionary<Vector2Int, string> _coordToScene = new();
    /// <summary>
    /// A path is added here only by a load's completed callback or by ServerLoadAllScenes after the
    /// operation is done.
    /// </summary>
    private HashSet<string> _loadedScenes = new();
    /// <summary>
    /// Pending load operations keyed by path; each entry is removed by its own completed callback.
    /// </summary>
    private Dictionary<string, AsyncOperation> _loadingOps = new();
    /// <summary>
    /// Paths whose unload has started but not completed; UpdateChunks neither loads nor unloads
    /// them again in the meantime.
    /// </summary>
    private HashSet<string> _unloadingScenes = new();

    private Transform _player;
    private bool _isRunning = false;

    /// <summary>
    /// Builds the path map before OnEnable starts streaming. On a server-only instance it starts
    /// ServerLoadAllScenes and returns.
    /// </summary>
    void Awake()
    {
        Debug.Log("[SceneChunkStreamer] Awake called");
        
        // Only run in play mode, not editor preview
        if (!Application.isPlaying) return;

        // Build scene path dictionary
        _coordToScene.Clear();
        foreach (var def in chunkDefinitions)
        {
            if (!string.IsNullOrEmpty(def.scenePath))
            {
                _coordToScene[def.coord] = def.scenePath;
            }
        }
        
        Debug.Log($"[SceneChunkStreamer] Built {_coordToScene.Count} chunk mappings");
        Debug.Log($"[SceneChunkStreamer] Chunk mappings: {string.Join(", ", System.Linq.Enumerable.Select(_coordToScene, kvp => $"{kvp.Key} -> {kvp.Value}"))}");

        // Check if we're on dedicated server
        if (IsDedicatedServer())
        {
            Debug.Log("[SceneChunkStreamer] Dedicated server - loading all scenes");
            StartCoroutine(ServerLoadAllScenes());
            return;
        }

        // For clients/hosts, start streaming
        Debug.Log("[SceneChunkStreamer] Client/Host - will stream chunks based on proximity");
    }

    void OnEnable()
    {
        Debug.Log("[SceneChunkStreamer] OnEnable called");
        TryAssignPlayer();
        // Re-checks the current network state. On a client or host, each enable starts one
        // StreamLoop, which exits after OnDisable clears _isRunning.
        if (Application.isPlaying && !IsDedicatedServer())
        {
            _isRunning = true;
            StartCoroutine(StreamLoop());
            Debug.Log("[SceneChunkStreamer] Started StreamLoop");
        }
    }

    void OnDisable()
    {
        Debug.Log("[SceneChunkStreamer] OnDisable called");
        _isRunning = false;
    }

    void TryAssignPlayer()
    {
        Debug.Log("[SceneChunkStreamer] TryAssignPlayer called");
        // May be null early on; StreamLoop retries on every tick until a player Transform is
        // found.
        var localPlayer = MPLocalPlayer.Instance;
        if (localPlayer != null)
        {
            _player = localPlayer.Transform;
            Debug.Log("[SceneChunkStreamer] Player assigned: " + _player.name);
        }
        else
        {
            Debug.LogWarning("[SceneChunkStreamer] MPLocalPlayer.Instance is null");
        }
    }

    static bool IsDedicatedServer()
    {
        try
        {
            // A host is both server and client, so only a server-only process returns true.
            // Exceptions fall back to false, which leads to streaming.
            var isServer = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsClient;
            Debug.Log($"[SceneChunkStreamer] IsDedicatedServer: {isServer}");
            return isServer;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SceneChunkStreamer] IsDedicatedServer error: " + ex.Message);
            return false;
        }
    }

    private IEnumerator StreamLoop()
    {
        Debug.Log("[SceneChunkStreamer] StreamLoop started");
        yield return new WaitForSeconds(checkInterval);
        while (_isRunning)
        {
            // A failing pass is logged and the loop continues. The waits stay outside the try
            // because C# forbids yield return in a try block that has a catch clause.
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
                Debug.LogError("[SceneChunkStreamer] StreamLoop error: " + ex.Message);
            }
            
            yield return new WaitForSeconds(checkInterval);
        }
    }

    /// <summary>
    /// Classifies each cell, then starts loads and unloads up to the per-tick caps. Classification
    /// is per coord, but every lookup and record uses the scene path.
    /// </summary>
    void UpdateChunks()
    {
        try
        {
            if (_player == null)
            {
                Debug.Log("[SceneChunkStreamer] UpdateChunks: _player is null");
                return;
            }

            // Example: with offset (400, 0), a player at x 100 is measured as if at x 500, which
            // is inside cell (1, 0) when chunkSize is 400. The logged player position is this
            // shifted one.
            Vector3 playerPos = _player.position + new Vector3(offset.x, 0f, offset.y);
            List<string> toLoad = new();
            List<string> toUnload = new();
            // A path shared by several coords stays loaded while any of them is within unload distance.
            HashSet<string> inRange = new();

            // Track which chunks need loading/unloading
            foreach (var kvp in _coordToScene)
            {
                var coord = kvp.Key;
                var scenePath = kvp.Value;

                Vector3 chunkPos = new(coord.x * chunkSize, 0f, coord.y * chunkSize);
                // The tile spans chunkSize from that corner, so the distance is to its nearest point,
                // which is zero anywhere above the tile.
                Vector3 nearest = new(Mathf.Clamp(playerPos.x, chunkPos.x, chunkPos.x + chunkSize), 0f, Mathf.Clamp(playerPos.z, chunkPos.z, chunkPos.z + chunkSize));
                // nearest has y 0, so the player's height adds to the distance; a player 30 units
                // above a cell is 30 away from it.
                float distance = Vector3.Distance(playerPos, nearest);
                
                Debug.Log($"[SceneChunkStreamer] Chunk {coord} at {chunkPos}, distance: {distance:F1}, loadDist: {loadDistance}, unloadDist: {unloadDistance}");
                
                bool isLoaded = _loadedScenes.Contains(scenePath);
                bool isLoading = _loadingOps.ContainsKey(scenePath);
                bool isUnloading = _unloadingScenes.Contains(scenePath);
                // Collected with unloadDistance, the same threshold the unload rule uses.
                if (distance <= unloadDistance) inRange.Add(scenePath);

                // Load chunk if within load distance and not already loaded/loading
                if (distance <= loadDistance && !isLoaded && !isLoading && !isUnloading)
                {
                    toLoad.Add(scenePath);
                    Debug.Log($"[SceneChunkStreamer] Queueing load for chunk {coord} at distance {distance:F1}");
                }
                // Unload chunk if outside unload distance and currently loaded
                else if (distance > unloadDistance && isLoaded && !isUnloading)
                {
                    toUnload.Add(scenePath);
                    Debug.Log($"[SceneChunkStreamer] Queueing unload for chunk {coord} at distance {distance:F1}");
                }
            }

            // Process loading (limited per tick)
            int loadCount = 0;
            foreach (var scenePath in toLoad)
            {
                if (loadCount >= maxLoadsPerTick) break;
                
                // Additive mode keeps the already open scenes. Until the completed callback fires,
                // the path is only in _loadingOps, so it is not queued again.
                var asyncOp = SceneManager.LoadSceneAsync(scenePath, LoadSceneMode.Additive);
                if (asyncOp != null)
                {
                    _loadingOps[scenePath] = asyncOp;
                    // Fires when the operation finishes, possibly several ticks later, and moves
                    // the path from _loadingOps to _loadedScenes.
                    asyncOp.completed += (asyncOp) => 
                    {
                        _loadedScenes.Add(scenePath);
                        _loadingOps.Remove(scenePath);
                        Debug.Log($"[SceneChunkStreamer] Successfully loaded scene: {scenePath}");
                    };
                    loadCount++;
                }
            }

            // Process unloading (limited per tick)
            toUnload.RemoveAll(inRange.Contains);
            // After the filter, a path is unloaded only when every coord mapping to it is beyond
            // unloadDistance. Example: path P at (0, 0) and (1, 0) with chunkSize 400. A player at
            // x 100 is 300 from (1, 0) but 0 from (0, 0), so P stays loaded.
            int unloadCount = 0;
            foreach (var scenePath in toUnload)
            {
                if (unloadCount >= maxUnloadsPerTick) break;
                
                // If the operation is null, nothing is recorded, so the path stays in
                // _loadedScenes and is queued again on the next tick.
                var asyncOp = SceneManager.UnloadSceneAsync(scenePath);
                if (asyncOp != null)
                {
                    _unloadingScenes.Add(scenePath);
                    // On completion the path leaves both sets, after which it can be loaded again.
                    asyncOp.completed += (asyncOp) => 
                    {
                        _loadedScenes.Remove(scenePath);
                        _unloadingScenes.Remove(scenePath);
                        Debug.Log($"[SceneChunkStreamer] Successfully unloaded scene: {scenePath}");
                    };
                    unloadCount++;
                }
            }

            // Debug logging
            Debug.Log($"[SceneChunkStreamer] Player at {playerPos}, Status: {_loadedScenes.Count} loaded, {_loadingOps.Count} loading, {_unloadingScenes.Count} unloading");
            
            if (_loadedScenes.Count > 0)
            {
                Debug.Log($"[SceneChunkStreamer] Loaded scenes: {string.Join(", ", _loadedScenes)}");
            }
            
            // Log ALL loaded scenes in the game
            var allLoadedScenes = new List<string>();
            // Lists every loaded scene SceneManager knows about, including ones this component did
            // not load.
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (scene.isLoaded)
                {
                    allLoadedScenes.Add(scene.name);
                }
            }
            Debug.Log($"[SceneChunkStreamer] ALL loaded scenes in game: {string.Join(", ", allLoadedScenes)}");
            
            Debug.Log($"[SceneChunkStreamer] Defined chunks: {string.Join(", ", System.Linq.Enumerable.Select(_coordToScene.Keys, k => k.ToString()))}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError("[SceneChunkStreamer] UpdateChunks error: " + ex.Message);
        }
    }

    // Server-side: Load all scenes
    private IEnumerator ServerLoadAllScenes()
    {
        // Loads the mapped scenes one at a time and waits 0.1 seconds after each. The
        // _loadedScenes check skips a path already loaded for an earlier coord.
        Debug.Log("[SceneChunkStreamer] Server loading all scenes...");
        
        // Load all chunks that are defined
        foreach (var kvp in _coordToScene)
        {
            var coord = kvp.Key;
            var scenePath = kvp.Value;
            
            if (string.IsNullOrEmpty(scenePath)) continue;
            if (_loadedScenes.Contains(scenePath)) continue;
            
            var op = SceneManager.LoadSceneAsync(scenePath, LoadSceneMode.Additive);
            if (op != null)
            {
                // Polling isDone each frame takes the place of the completed callback used in
                // UpdateChunks, so the path is recorded only after its load finishes. A null
                // operation is skipped without recording anything.
                while (!op.isDone)
                {
                    yield return null;
                }
                _loadedScenes.Add(scenePath);
                Debug.Log($"[SceneChunkStreamer] Server loaded: {scenePath}");
            }
            
            // Small delay to prevent frame drops
            yield return new WaitForSeconds(0.1f);
        }
        
        Debug.Log("[SceneChunkStreamer] Server finished loading all scenes");
    }
}
