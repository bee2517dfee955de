namespace FenmeVio.UltraGameCore.Shared
{
    /// <summary>
    /// The game type a master runs; objectives of another type remove themselves.
    /// </summary>
    public enum GameType
    {
        DeathMatch,
        CTF
    }
}
