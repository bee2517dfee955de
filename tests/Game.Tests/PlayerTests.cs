using FenmeVio.UltraGameCore.CharacterController.Character;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    public class PlayerTests
    {
        /// <summary>A connected client's update reaching the server: the pose and move input its character's owner writes.</summary>
        internal static void Report(ulong clientId, Vector3 position, Vector3 moveInput = default)
        {
            var locomotion = Player(clientId).GetComponent<CharacterLocomotionSAPredicted>();
            Build.Set(Build.Get<object>(locomotion, "m_NetworkedOwnerPosition"), "value", position);
            Build.Set(Build.Get<object>(locomotion, "m_NetworkedMoveInput"), "value", moveInput);
        }
    }
}
