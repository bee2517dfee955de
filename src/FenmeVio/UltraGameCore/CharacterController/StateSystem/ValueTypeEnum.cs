namespace FenmeVio.UltraGameCore.CharacterController.StateSystem
{
    /// <summary>
    /// The kind of value a property override holds, naming the typed field that holds it.
    /// </summary>
    public enum ValueTypeEnum
    {
        LayerMask,
        Float,
        Int,
        Bool,
        String,
        Vector2,
        Vector3,
        Quaternion,
        Color,
        GameObject,
        Object
    }
}
