namespace IxroTro
{
    /// <summary>
    /// The kind of an AI entity, by which AIManager's queries filter.
    /// </summary>
    public enum EntityType
    {
        Traffic,
        Pedestrian,
        PoliceCar
    }
}
