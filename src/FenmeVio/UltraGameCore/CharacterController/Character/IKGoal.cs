namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// The limbs that IK targets can place; Last counts them.
    /// </summary>
    public enum IKGoal
    {
        LeftHand,
        LeftElbow,
        RightHand,
        RightElbow,
        LeftFoot,
        LeftKnee,
        RightFoot,
        RightKnee,
        Last
    }
}
