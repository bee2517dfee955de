/*
 * Drives the Netcode session by starting a client, host or server on the shared
 * NetworkManager.Singleton. When a server or host starts, it switches to the online scene.
 * Starting as a client first downloads an ip and port from a web endpoint. It writes them into the
 * UnityTransport and calls StartClient only when the ip is non-empty and the port positive. Host
 * and server start with whatever transport settings are already present. A set of cleanup
 * coroutines despawns and destroys leftover NetworkObjects before reloading the online scene,
 * falling back to a full shutdown when objects stay spawned, and they share the isReloading flag.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Networking;
using Unity.Netcode.Transports.UTP;
using UnityEngine.SceneManagement;

public class CustomNetworkManager : NetworkManager
{
    public static CustomNetworkManager Instance { get; private set; }
    private string phpEndpoint = "https://games.example/crime-city/php/serverlist.php";
    private string onlineSceneName = "Online"; // Name of your online scene
    /// <summary>
    /// The fields match the JSON reply by name. JsonUtility leaves any missing field at its
    /// default, which the validation in the fetch coroutine rejects.
    /// </summary>
    [System.Serializable]
    private class ServerDetails
    {
        public string ip;
        public int port;
    }

    /// <summary>
    /// The first instance claims Instance and survives scene loads; any later copy destroys its own
    /// GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {    
        // The handlers are attached to the singleton rather than to this object, and OnDestroy
        // detaches the same three again.
        NetworkManager.Singleton.OnServerStarted += HandleServerStarted;
        NetworkManager.Singleton.OnClientConnectedCallback += HandleClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += HandleClientDisconnected;
        Debug.LogWarning("Running outside server mode.");
    }

    public void StartClientGame()
    {
        StartCoroutine(FetchServerDetailsAndConnect()); // Automatically fetches server details
    }

    public void StartHostGame()
    {
        Debug.Log("Starting Host...");
        if (NetworkManager.Singleton.StartHost())
        {
            Debug.Log("Host started successfully.");
        }
        else
        {
            Debug.LogError("Failed to start Host.");
        }
    }

    public void StartServerGame()
    {
        Debug.Log("Starting Server...");
        if (NetworkManager.Singleton.StartServer())
        {
            Debug.Log("Server started successfully.");
        }
        else
        {
            Debug.LogError("Failed to start Server.");
        }
    }

    private IEnumerator FetchServerDetailsAndConnect()
    {
        Debug.Log($"Fetching server details from {phpEndpoint}");
        using (UnityWebRequest request = UnityWebRequest.Get(phpEndpoint))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Error fetching server details: {request.error}");
                // A failed request stops the coroutine here, leaving the transport untouched and
                // no client started.
                yield break;
            }

            Debug.Log($"Server details received: {request.downloadHandler.text}");

            try
            {
                ServerDetails serverDetails = JsonUtility.FromJson<ServerDetails>(request.downloadHandler.text);
                // Both checks must pass before connecting: an empty ip or a port of 0 or less is
                // logged, and the client is not started.
                if (serverDetails != null && !string.IsNullOrEmpty(serverDetails.ip) && serverDetails.port > 0) {
                    ConfigureUnityTransport(serverDetails.ip, serverDetails.port);
                } else {
                    Debug.LogError("Invalid server details received.");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to parse server details: {e.Message}");
            }
        }
    }

    private void ConfigureUnityTransport(string ip, int port)
    {
        var unityTransport = NetworkManager.Singleton.GetComponent<UnityTransport>();
        if (unityTransport != null)
        {
            // The cast keeps only the low 16 bits of the port. For example, 7777 passes unchanged,
            // while 70000 would become 4464.
            unityTransport.SetConnectionData(ip, (ushort)port); // SetConnectionData takes string and ushort
            Debug.Log($"UnityTransport configured to connect to {ip}:{port}");
            NetworkManager.Singleton.StartClient();
        }
        else
        {
            Debug.LogError("UnityTransport component not found!");
        }
    }


    private void HandleServerStarted()
    {
        Debug.Log("Server started, loading online scene...");
        // OnServerStarted fires when a server or host starts, so the scene switch is issued from
        // the side that owns networked scene loading.
        LoadOnlineScene();
    }

    private void HandleClientConnected(ulong clientId)
    {
        Debug.Log($"Client {clientId} connected.");
    }

    private void HandleClientDisconnected(ulong clientId)
    {
        Debug.Log($"Client {clientId} disconnected.");
        LogNetworkObjects(); // Log remaining NetworkObjects for debugging
    }

    private void LoadOnlineScene()
    {
        // LoadSceneMode.Single replaces the current scenes. A status of Started means the
        // networked scene event was accepted and has begun; any other status is logged as an
        // error.
        var sceneSwitchStatus = NetworkManager.Singleton.SceneManager.LoadScene(onlineSceneName, LoadSceneMode.Single);
        if (sceneSwitchStatus == SceneEventProgressStatus.Started)
        {
            Debug.Log("Online scene loaded successfully.");
        }
        else
        {
            Debug.LogError($"Failed to load online scene. Status: {sceneSwitchStatus}");
        }
    }

    /// <summary>
    /// Shared by the reload coroutines. It is cleared at the end of each reload path: three seconds
    /// after a successful cleanup, after the one-second wait in ReloadOnlineScene, and after the
    /// wait in RestartServer.
    /// </summary>
    private bool isReloading = false;

    /// <summary>
    /// Works in three passes with waits between them. First it despawns every spawned
    /// NetworkObject, then it destroys any that remain after a frame, then after half a second it
    /// counts those still spawned. Any survivor sends control to ForceNetworkReset and the scene is
    /// not loaded. Otherwise the online scene loads and the reloading flag clears three seconds
    /// later.
    /// </summary>
    private IEnumerator CleanupAndReloadScene()
    {
        // First attempt to despawn and destroy all NetworkObjects
        Debug.Log("Starting thorough cleanup of network objects...");


        NetworkObject[] objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
        int despawnedCount = 0;
        
        // Process all objects
        foreach (var obj in objects)
        {
            if (obj != null && obj.IsSpawned)
            {
                try {
                    // Debug information
                    Debug.Log($"Despawning: {obj.name} (IsSceneObject: {obj.IsSceneObject})");
                    
                    // Despawn the object properly
                    obj.Despawn(true);
                    despawnedCount++;
                    
                    // Add explicit destruction as an extra safety measure
                    if (obj != null && obj.gameObject != null)
                    {
                        Debug.Log($"Additionally destroying GameObject: {obj.name}");
                        // Despawn(true) already asks Netcode to destroy the object; this Destroy
                        // covers the case where the GameObject is still present afterwards.
                        Destroy(obj.gameObject);
                    }
                }
                catch (System.Exception ex) {
                    // A failing despawn still ends in Destroy, and any error from that is
                    // swallowed so one bad object does not stop the loop.
                    Debug.LogError($"Error despawning {obj.name}: {ex.Message}");
                    // Try to destroy anyway
                    try {
                        if (obj != null && obj.gameObject != null)
                        {
                            Destroy(obj.gameObject);
                        }
                    } catch {}
                }
            }
        }
        
        Debug.Log($"Despawned {despawnedCount} network objects");
        
        // Wait a frame to ensure proper cleanup
        yield return null;
        
        // Double-check all NetworkObjects are processed
        objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
        if (objects.Length > 0)
        {
            Debug.Log($"Found {objects.Length} remaining NetworkObjects after cleanup, destroying them");
            
            // Force destroy any remaining objects that weren't despawned
            foreach (var obj in objects)
            {
                if (obj != null && obj.gameObject != null)
                {
                    Destroy(obj.gameObject);
                }
            }
        }
        
        // Additional wait to ensure destroyed objects are actually gone
        yield return new WaitForSeconds(0.5f);
        
        // Check again for any remaining spawned objects
        objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
        int remainingSpawnedCount = 0;
        foreach (var obj in objects)
        {
            if (obj != null && obj.IsSpawned)
            {
                remainingSpawnedCount++;
            }
        }
        
        // If we still have spawned objects, try a more aggressive approach
        if (remainingSpawnedCount > 0)
        {
            Debug.Log($"WARNING: Still found {remainingSpawnedCount} spawned objects. Using emergency network reset!");
            ForceNetworkReset();
            yield break;
        }
        
        // If we've cleaned up successfully, proceed with scene load
        LoadOnlineScene();

        StartCoroutine(ResetReloadingFlag());
    }

    private IEnumerator ReloadOnlineScene()
    {
        // The flag is raised for the one-second wait and cleared as soon as LoadOnlineScene
        // returns, not when the scene finishes loading.
        isReloading = true;
        yield return new WaitForSeconds(1f); // Wait for connection to stabilize
        LoadOnlineScene();
        isReloading = false;
    }

    private IEnumerator ResetReloadingFlag()
    {
        yield return new WaitForSeconds(3);
        isReloading = false;
        Debug.Log("Reset reloading flag");
    }

    private void LogNetworkObjects()
    {
        NetworkObject[] objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
        Debug.Log($"Current network objects in scene: {objects.Length}");
        
        foreach (var obj in objects)
        {
            Debug.Log($"Network Object: {obj.name}, IsSpawned: {obj.IsSpawned}, " +
                    $"IsSceneObject: {obj.IsSceneObject}, NetworkObjectId: {obj.NetworkObjectId}");
        }
    }

    private void ForceNetworkReset()
    {
        // Shutdown(false) keeps the queued messages rather than discarding them. The follow-up
        // coroutine waits a frame so the shutdown can take effect before objects are cleared.
        Debug.Log("EMERGENCY: Force resetting NetworkManager...");
        
        // First try a complete shutdown of the NetworkManager
        NetworkManager.Singleton.Shutdown(false);
        
        // Wait for shutdown to complete before restarting
        StartCoroutine(RestartServer());
    }

    private IEnumerator RestartServer()
    {
        // Wait a frame for the shutdown to complete
        yield return null;
        
        // Clear any leftover objects that might prevent starting
        GameObject[] objectsToNuke = FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        foreach (var obj in objectsToNuke)
        {
            // Objects tagged MainCamera or SceneEssential, and any whose name contains Manager or
            // System, are kept. Of the rest, only those carrying a NetworkObject are destroyed, so
            // an object named PlayerManager survives even with one.
            if (!obj.CompareTag("MainCamera") && // Don't destroy the main camera
                !obj.CompareTag("SceneEssential") && // Don't destroy marked essential objects
                !obj.name.Contains("Manager") && !obj.name.Contains("System")) // Don't destroy managers
            {
                if (obj.GetComponent<NetworkObject>() != null)
                {
                    Debug.Log($"Destroying leftover network object: {obj.name}");
                    Destroy(obj);
                }
            }
        }
        
        // Wait for cleanup to complete
        yield return new WaitForSeconds(1f);
        
        Debug.Log("Restarting server...");
        
        // isReloading is cleared only after the one-second wait that follows this cleanup.
        isReloading = false;

    }

    private void OnDestroy()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnServerStarted -= HandleServerStarted;
            NetworkManager.Singleton.OnClientConnectedCallback -= HandleClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback -= HandleClientDisconnected;
        }
    }
}
