using System.Text;
using FenmeVio.UltraGameCore.CharacterController.Character;
using TMPro;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes.UI
{
    /// <summary>
    /// The scoreboard: each team with its score and its players with theirs. The panel shows only
    /// while the mode uses a scoreboard (UseScoreBoard) and asks for it (ShowScore), and is drawn
    /// afresh when shown.
    /// </summary>
    public class MPScoreBoard : MonoBehaviour
    {
        [SerializeField] private GameObject m_Panel;
        [SerializeField] private TMP_Text m_Text;

        private static MPScoreBoard s_Instance;
        private static bool s_UseScoreBoard;
        private static bool s_ShowScore;

        /// <summary>
        /// Turning it off also hides the panel.
        /// </summary>
        public static bool UseScoreBoard
        {
            get => s_UseScoreBoard;
            set
            {
                s_UseScoreBoard = value;
                if (!value)
                {
                    ShowScore = false;
                }
            }
        }

        public static bool ShowScore
        {
            get => s_ShowScore;
            set
            {
                s_ShowScore = value && s_UseScoreBoard;
                if (s_Instance != null)
                {
                    s_Instance.m_Panel.SetActive(s_ShowScore);
                }
                if (s_ShowScore)
                {
                    Refresh();
                }
            }
        }

        private void Awake()
        {
            s_Instance = this;
            m_Panel.SetActive(s_ShowScore);
        }

        public static void Refresh()
        {
            if (s_Instance == null || MPTeamManager.Instance == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            foreach (MPTeam team in MPTeamManager.Instance.Teams)
            {
                text.AppendLine(team is MPDMTeam scoredTeam ? $"{team.Name}: {scoredTeam.Score}" : team.Name);
                foreach (MPPlayer player in MPPlayer.Players.Values)
                {
                    if (player != null && player.Team == team)
                    {
                        text.AppendLine($"  Player {player.ID}: {player.Stats.Get("Score")}");
                    }
                }
            }
            s_Instance.m_Text.text = text.ToString();
        }
    }
}
