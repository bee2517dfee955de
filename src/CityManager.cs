using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

[System.Serializable]
public class City
{
    public string cityName;
    public GameObject cityPrefab;
    public GameObject triggerObject;
    public Transform spawnPoint;
    public bool isActive;
    
    [HideInInspector]
    public NetworkObject networkObject;
    
    [HideInInspector]
    public HashSet<ulong> visibleToClients = new HashSet<ulong>();
}

public class CityManager : NetworkBehaviour
{
    [SerializeField] private City[] cities;

    public override void OnNetworkSpawn()
    {
        // Only the server spawns cities and decides who sees them.
        if (!IsServer) return;
        
        // Subscribe to client connection events
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        
        // Spawn all cities but hide them initially
        foreach (City city in cities)
        {
            // Spawn the city
            GameObject cityInstance = Instantiate(city.cityPrefab, city.spawnPoint.position, city.spawnPoint.rotation);
            city.networkObject = cityInstance.GetComponent<NetworkObject>();
            // Spawned with destroyWithScene true, so the city goes away with its scene.
            city.networkObject.Spawn(true);
            
            // Don't initialize visibility here - wait for OnClientConnected
            city.isActive = false;
        }
    }

    /// <summary>
    /// Every city starts hidden for each client that connects, until that player enters its
    /// trigger.
    /// </summary>
    private void OnClientConnected(ulong clientId)
    {
        // The server always sees every city, so a host's own client is left as it is.
        if (clientId == NetworkManager.ServerClientId) return;

        // Initialize all cities as hidden for the new client
        foreach (City city in cities)
        {
            city.networkObject.NetworkHide(clientId);
            Debug.Log($"[CityManager] Forced hide {city.cityName} from new client {clientId}");
        }
    }

    public void OnTriggerDetected(GameObject trigger, bool isEntering, ulong clientId)
    {
        // The server's own client (a host's, or the owner of server-owned objects) sees every city.
        if (!IsServer || clientId == NetworkManager.ServerClientId) return;
        
        // Matches the trigger by its GameObject; triggers not linked to a city are ignored.
        City city = System.Array.Find(cities, c => c.triggerObject == trigger);
        if (city == null || city.networkObject == null) return;

        if (isEntering)
        {
            Debug.Log($"[CityManager] Showing {city.cityName} to client {clientId}");
            // Show and hide are sent on every enter or exit; the set only records the result.
            city.networkObject.NetworkShow(clientId);
            city.visibleToClients.Add(clientId);
        }
        else
        {
            Debug.Log($"[CityManager] Hiding {city.cityName} from client {clientId}");
            city.networkObject.NetworkHide(clientId);
            city.visibleToClients.Remove(clientId);
        }
    }

    public override void OnDestroy()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        }
    }
}
