namespace FCG
{
    /// <summary>The phases of a crossing's cycle, in order: each direction's green, then its yellow.</summary>
    public enum LightPhase
    {
        NorthSouthGreen,
        NorthSouthYellow,
        EastWestGreen,
        EastWestYellow
    }
}
