namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// The player character of another client, listed in MPPlayer.Players like the local one.
    /// </summary>
    public class MPRemotePlayer : MPPlayer
    {
    }
}
