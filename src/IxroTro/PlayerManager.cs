/*
 * Finds the networked player characters by scanning every object Netcode has spawned for a
 * CharacterLocomotionSAPredicted component, and exposes the result as a list of characters or of
 * their positions. The static Instance is assigned only when this object is network-spawned, so it
 * stays null before then. Update copies the list into a serialized field every frame so it can be
 * viewed in the inspector, and OnDrawGizmos marks each player with a cyan sphere.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace IxroTro
{
    public class PlayerManager : NetworkBehaviour
    {
        public static PlayerManager Instance { get; private set; }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            Instance = this;
            Debug.Log("PlayerManager OnNetworkSpawn");
        }


        /// <summary>
        /// Refreshed every frame in play mode by Update; nothing in this class reads it back.
        /// </summary>
        [SerializeField]
        List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted> inspectorPlayers = new List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted>();

        /// <summary>
        /// Gets all spawned players by searching for CharacterLocomotionSAPredicted components.
        /// </summary>
        /// <returns>List of player characters.</returns>
        public List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted> GetAllPlayers()
        {
            // Returning an empty list rather than null lets GetAllPlayerPositions and OnDrawGizmos
            // enumerate the result with no network session running.
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null)
            {
                return new List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted>();
            }

            // Every spawned object is checked, not only player-owned ones, and a new list is built
            // on each call; the order follows SpawnedObjectsList.
            return NetworkManager.Singleton.SpawnManager.SpawnedObjectsList
                .Select(obj => obj.GetComponent<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted>())
                .Where(c => c != null)
                .ToList();
        }

        /// <summary>
        /// Gets all player positions.
        /// </summary>
        /// <returns>List of player positions.</returns>
        public List<Vector3> GetAllPlayerPositions()
        {
            // One position per player, in the same order as GetAllPlayers.
            return GetAllPlayers()
                .Select(p => p.transform.position)
                .ToList();
        }

        private void OnDrawGizmos()
        {
            if (!Application.isPlaying) return;

            Gizmos.color = Color.cyan;
            foreach (var player in GetAllPlayers())
            {
                if (player != null)
                {
                    Gizmos.DrawSphere(player.transform.position, 1f);
                }
            }
        }

        void Update()
        { 
            if (Application.isPlaying)
            {
                // The field is replaced with a fresh list each frame, so edits made to it in the
                // inspector don't last.
                inspectorPlayers = GetAllPlayers();
            }
        }

    }
}
