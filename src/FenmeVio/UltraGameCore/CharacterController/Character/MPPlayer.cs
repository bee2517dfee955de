using System.Collections.Generic;
using FenmeVio.UltraGameCore.Addons.GameModes;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// A player character in the game: the client that owns it, its team and its statistics. Every
    /// player, local or remote, is listed in Players by its client id while it exists.
    /// </summary>
    public abstract class MPPlayer : MonoBehaviour
    {
        public static readonly Dictionary<ulong, MPPlayer> Players = new Dictionary<ulong, MPPlayer>();

        public ulong ID { get; private set; }
        public Transform Transform { get; private set; }
        public MPPlayerStats Stats { get; private set; }
        /// <summary>
        /// Given by MPTeamManager, which puts a player without one of its teams in the smallest team.
        /// </summary>
        public MPTeam Team { get; set; }

        protected virtual void Awake()
        {
            Transform = transform;
            ID = GetComponentInParent<NetworkObject>().OwnerClientId;
            Stats = TryGetComponent(out MPPlayerStats stats) ? stats : gameObject.AddComponent<MPPlayerStats>();
            Players[ID] = this;
        }

        protected virtual void OnDestroy()
        {
            if (Players.TryGetValue(ID, out MPPlayer player) && player == this)
            {
                Players.Remove(ID);
            }
        }
    }
}
