using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Reports players crossing a city border to the CityManager above it, keyed by the owner of the
/// entering object on one of the trigger layers.
/// </summary>
public class CityTrigger : MonoBehaviour
{
    /// <summary>
    /// Bits 6 and 8 select layers 6 and 8; colliders on other layers are ignored.
    /// </summary>
    [SerializeField] private LayerMask triggerLayers = (1 << 6) | (1 << 8);
    public CityManager cityManager;

    void Start()
    {
        cityManager = GetComponentInParent<CityManager>();
        Debug.Log($"[CityTrigger {gameObject.name}] Started. CityManager found: {cityManager != null}");
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!cityManager || (triggerLayers.value & (1 << other.gameObject.layer)) == 0) return;

        NetworkObject netObj = other.GetComponent<NetworkObject>();
        // The collider can sit on a child of the networked object, so parents are searched too.
        if (!netObj) netObj = other.GetComponentInParent<NetworkObject>();
        
        if (netObj != null)
        {
            // A networked object on the trigger layers counts, so a vehicle reports its owner's
            // client id; the CityManager leaves the server's, that of server-owned objects, alone.
            ulong clientId = netObj.OwnerClientId;
            Debug.Log($"[CityTrigger {gameObject.name}] NetworkObject found. ClientId: {clientId}");
            cityManager.OnTriggerDetected(gameObject, true, clientId);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!cityManager || (triggerLayers.value & (1 << other.gameObject.layer)) == 0) return;

        NetworkObject netObj = other.GetComponent<NetworkObject>();
        if (!netObj) netObj = other.GetComponentInParent<NetworkObject>();
        
        if (netObj != null)
        {
            ulong clientId = netObj.OwnerClientId;
            cityManager.OnTriggerDetected(gameObject, false, clientId);
        }
    }
}
