/*
 * Turns an object entering this trigger volume into a package-mission request: the GameObject's
 * name picks pickup or dropoff, the parent PackageMission's current stage gates it, and the
 * matching server RPC gets the entering object's owner client ID. Clients then see a material swap
 * and particle effect, and leaving the volume restores the material saved in Start.
 */
using Unity.Netcode;
using UnityEngine;

public class PackageTrigger : NetworkBehaviour
{
    [Header("Visual Feedback")]
    [SerializeField] private Material validMaterial;
    [SerializeField] private Material invalidMaterial;
    [SerializeField] private ParticleSystem validationEffect;
    
    [SerializeField] private LayerMask triggerLayers;
    private PackageMission packageMission;
    private MeshRenderer meshRenderer;
    private Material defaultMaterial;

    private void Start()
    {
        packageMission = GetComponentInParent<PackageMission>();
        meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer != null)
        {
            // This material is cached so ResetVisualsClientRpc can restore it after the feedback
            // swaps it.
            defaultMaterial = meshRenderer.material;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // A non-server only goes on for objects it owns; an object without a NetworkObject gives
        // null, which is not equal to false, so it passes here and is stopped by TryGetComponent
        // below.
        if (!IsServer && other.GetComponent<NetworkObject>()?.IsOwner == false)
            return;

        // The object's layer bit must be set in the mask: layer 8 gives 1 << 8 = 256.
        if ((triggerLayers.value & (1 << other.gameObject.layer)) != 0 &&
            other.TryGetComponent<NetworkObject>(out var networkObject))
        {
            // The role comes from the exact GameObject name, so any other name matches neither
            // branch.
            bool isPickup = gameObject.name == "PickupLocation";
            bool isDropoff = gameObject.name == "DropoffLocation";

            Debug.Log($"[PackageTrigger] Trigger {gameObject.name} - Stage: {packageMission.currentStage.Value}, IsPickedUp: {packageMission.isPackagePickedUp.Value}");
        
            if (isPickup && packageMission.currentStage.Value == PackageMission.MissionStage.Pickup)
            {
                Debug.Log("[PackageTrigger] Attempting Pickup");
                packageMission.TryPickupPackageServerRpc(networkObject.OwnerClientId);
                ShowValidationFeedbackClientRpc(true);
            }
            else if (isDropoff && packageMission.currentStage.Value == PackageMission.MissionStage.Deliver)
            {
                Debug.Log("[PackageTrigger] Attempting Dropoff");
                packageMission.ValidateDropoffServerRpc(networkObject.OwnerClientId);
                ShowValidationFeedbackClientRpc(true);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if ((triggerLayers.value & (1 << other.gameObject.layer)) != 0)
        {
            ResetVisualsClientRpc();
        }
    }

    [ClientRpc]
    private void ShowValidationFeedbackClientRpc(bool isValid)
    {
        if (meshRenderer != null)
        {
            meshRenderer.material = isValid ? validMaterial : invalidMaterial;
        }
        if (validationEffect != null)
        {
            validationEffect.Play();
        }
    }

    [ClientRpc]
    private void ResetVisualsClientRpc()
    {
        if (meshRenderer != null)
        {
            meshRenderer.material = defaultMaterial;
        }
    }
}
