using System.Collections.Generic;
using System.Linq;
using FenmeVio.UltraGameCore.CharacterController.Character;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes
{
    /// <summary>
    /// The scene's teams. The teams are refreshed every frame: a player without one of these teams
    /// joins the one with the fewest players (the first of them on a tie).
    /// </summary>
    public class MPTeamManager : MonoBehaviour
    {
        public static MPTeamManager Instance { get; private set; }

        public List<MPTeam> Teams = new List<MPTeam>();

        protected virtual void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Derived managers set their teams up here, before the first refresh.
        /// </summary>
        protected virtual void Start()
        {
        }

        private void Update()
        {
            RefreshTeams();
        }

        public virtual void RefreshTeams()
        {
            if (Teams.Count == 0)
            {
                return;
            }
            foreach (MPPlayer player in MPPlayer.Players.Values)
            {
                if (player != null && !Teams.Contains(player.Team))
                {
                    player.Team = Teams.OrderBy(team => MPPlayer.Players.Values.Count(p => p != null && p.Team == team)).First();
                }
            }
        }

        /// <summary>
        /// The colour of the team at that index, white when there is no such team.
        /// </summary>
        public static Color GetTeamColor(int teamId)
        {
            if (Instance == null || teamId < 0 || teamId >= Instance.Teams.Count)
            {
                return Color.white;
            }
            return Instance.Teams[teamId].Color;
        }
    }
}
