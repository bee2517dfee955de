/*
 * Swaps each base team for an MPDMTeam copy when the manager starts. Each refresh recomputes every
 * team score as its extra score plus the "Score" stat of each non-null player on it. The
 * scoreboard is refreshed only if it is currently shown.
 */
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.Addons.GameModes.UI;
using System.Collections.Generic;

namespace FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch;

public class MPDMTeamManager : MPTeamManager
{
    protected override void Start()
    {
        base.Start();
        List<MPDMTeam> newList = [];
        // Copying backwards and then re-adding backwards keeps the original team order.
        for (int i = Teams.Count - 1; i > -1; i--)
        {
            MPDMTeam newTeam = new(Teams[i].Name, Teams[i].Grouping, Teams[i].ObjectiveGrouping,
                Teams[i].Color, Teams[i].CharacterPrefab, Teams[i].ModelIndex);
            newList.Add(newTeam);
        }
        Teams.Clear();
        for (int i = newList.Count - 1; i > -1; i--)
        {
            Teams.Add(newList[i]);
        }
    }

    public void AddExtraScore(MPDMTeam team, int score)
    {
        team.ExtraScore += score;
    }

    public override void RefreshTeams()
    {
        base.RefreshTeams();
        foreach(MPTeam team in Teams)
        {
            (team as MPDMTeam).Score = (team as MPDMTeam).ExtraScore;
        }
        foreach(MPPlayer player in MPPlayer.Players.Values)
        {
            if(player != null)
                (player.Team as MPDMTeam).Score += (int)player.Stats.Get("Score");
        }

        if (MPScoreBoard.ShowScore)
            MPScoreBoard.Refresh();
    }
}
