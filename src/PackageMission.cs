using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A package mission for one player, run by the server: MissionSpawner starts it, the player picks
/// the package up at its "PickupLocation" trigger and delivers it at its "DropoffLocation" trigger,
/// and MissionManager starts and completes the mission on the backend.
/// </summary>
public class PackageMission : NetworkBehaviour
{
    public enum MissionStage
    {
        Pickup,
        Deliver,
        Completed
    }

    public NetworkVariable<MissionStage> currentStage = new NetworkVariable<MissionStage>(MissionStage.Pickup);
    public NetworkVariable<bool> isPackagePickedUp = new NetworkVariable<bool>(false);

    private int missionId;
    private ulong playerClientId;

    public void InitializeMissionWithID(int missionId, ulong clientId)
    {
        this.missionId = missionId;
        playerClientId = clientId;
        currentStage.Value = MissionStage.Pickup;
        isPackagePickedUp.Value = false;
        MissionManager.Instance.StartMission(missionId);
    }

    /// <summary>
    /// Only the mission's player picks the package up, and only at the pickup stage.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void TryPickupPackageServerRpc(ulong clientId)
    {
        if (clientId != playerClientId || currentStage.Value != MissionStage.Pickup)
            return;

        isPackagePickedUp.Value = true;
        currentStage.Value = MissionStage.Deliver;
        Debug.Log($"[PackageMission] Package of mission {missionId} picked up by client {clientId}");
    }

    /// <summary>
    /// Delivering the picked-up package completes the mission with success.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ValidateDropoffServerRpc(ulong clientId)
    {
        if (clientId != playerClientId || currentStage.Value != MissionStage.Deliver || !isPackagePickedUp.Value)
            return;

        currentStage.Value = MissionStage.Completed;
        Debug.Log($"[PackageMission] Package of mission {missionId} delivered by client {clientId}");
        MissionManager.Instance.CompleteMission(MissionManager.Instance.currentTransactionId, true);
    }
}
