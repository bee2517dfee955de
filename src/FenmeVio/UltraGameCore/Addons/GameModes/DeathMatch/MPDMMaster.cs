/*
 * Keeps the scoreboard flagged for use only while this master is enabled, and shows the score
 * while play is frozen.
 */
using FenmeVio.UltraGameCore.Addons.GameModes.UI;

namespace FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch;

public class MPDMMaster : Master.MPMaster
{
    public override void OnEnable()
    {
        base.OnEnable();
        MPScoreBoard.UseScoreBoard = true;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        MPScoreBoard.UseScoreBoard = false;
    }

    /// <summary>
    /// Base freeze handling runs first, then the score is shown until the matching unfreeze hides
    /// it.
    /// </summary>
    public override void ReceiveFreezeRpc()
    {
        base.ReceiveFreezeRpc();
        MPScoreBoard.ShowScore = true;
    }
    
    public override void ReceiveUnFreezeRpc()
    {
        base.ReceiveUnFreezeRpc();
        MPScoreBoard.ShowScore = false;
    }
}
