using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Reports players crossing a city border to the CityManager above it, keyed by the owner of the
/// entering object.
/// </summary>
public class CityTrigger : MonoBehaviour
{
    /// <summary>
    /// Bits 6 and 8 select layers 6 and 8; the trigger handlers below never check this mask.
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
        if (!cityManager) return;

        NetworkObject netObj = other.GetComponent<NetworkObject>();
        // The collider can sit on a child of the networked object, so parents are searched too.
        if (!netObj) netObj = other.GetComponentInParent<NetworkObject>();
        
        if (netObj != null)
        {
            // Any networked object counts, so a vehicle reports its owner's client id, which is
            // the server's for server-owned objects.
            ulong clientId = netObj.OwnerClientId;
            Debug.Log($"[CityTrigger {gameObject.name}] NetworkObject found. ClientId: {clientId}");
            cityManager.OnTriggerDetected(gameObject, true, clientId);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!cityManager) return;

        NetworkObject netObj = other.GetComponent<NetworkObject>();
        if (!netObj) netObj = other.GetComponentInParent<NetworkObject>();
        
        if (netObj != null)
        {
            ulong clientId = netObj.OwnerClientId;
            cityManager.OnTriggerDetected(gameObject, false, clientId);
        }
    }
}
