using System.Collections.Generic;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// A vehicle that characters board: its seats, doors, camera, ownership and team, as the Board
    /// ability and the seat monitor use them.
    /// </summary>
    public interface IBoardSource
    {
        GameObject GameObject { get; }
        Transform Transform { get; }
        ulong NetworkObjectId { get; }
        NetworkObject NetworkObject { get; }
        GameObject RemoteControlledObject { get; }
        string HintDisplayName { get; }
        Sprite Icon { get; }
        int SeatMonitorUIID { get; }
        float FarClipPlane { get; }
        int TeamID { get; }
        bool ClosestSeatEntry { get; }
        bool GetDidOpenDoor { get; }
        List<Seat> GetSeats { get; }
        List<ulong> GetNetworkPlayersInVehicle { get; }

        bool GetEmptySeat(out int seatIndex);
        bool GetEmptySeat(Vector3 position, out int seatIndex);
        void SetSeatActive(SeatChangeData data);
        void EnterOrExitVehicle(bool enter, Board boardAbility);
        void EnableDisableVehicle(bool enable);
        void EnableDisableVehicleCam(int seatIndex, bool enable, bool useRCCCAMController, bool isEntering, bool isExiting, CameraController cameraController);
        void EnablePlayerCollision(GameObject character, bool enable, bool transmit);
        void OpenCloseDoor(Board board, int seatIndex);
        void TryAddPlayerToList(ulong clientID);
        void TryRemovePlayerFromList(ulong clientID);
        void TrySetDriverOwner(ulong clientId);
        void SetTeamOwner(int teamNumber, bool transmit);

        /// <summary>
        /// Claims the vehicle for a team (0 frees it for any team) and tells the server.
        /// </summary>
        void SetTeamOwner(int teamNumber) => SetTeamOwner(teamNumber, true);
    }
}
