using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// What the animator, footsteps and weapons read from the character that moves them.
    /// </summary>
    public interface ICharacterLocomotion
    {
        /// <summary>
        /// How the character turns: tank control turns it by the look input, adventure turns it
        /// toward its movement, combat keeps it facing the camera.
        /// </summary>
        public enum MovementStyle
        {
            ThirdPersonTankControl = 0,
            ThirdPersonAdventure,
            ThirdPersonCombat
        }

        MovementStyle GetMoveStyle { get; }
        bool Enabled { get; }
        bool Dead { get; }
        GameObject GameObject { get; }
        Transform Transform { get; }
        Transform CharactersParentTransform { get; }
        PlayerInput PlayerInput { get; }
        Camera.CameraController CameraController { get; }
        UnityEngine.Camera Camera { get; }
        Vector3 CameraForward { get; }
        Vector3 Up { get; }
        Vector3 Velocity { get; }
        Vector3 RawMoveInput { get; }
        Vector3 MoveDirection { get; }
        Vector3 LookPosition { get; }
        bool IsGrounded { get; }
        bool IsSprinting { get; }
        bool IsCrouching { get; }
        bool IsAiming { get; set; }
        bool IsFiring { get; set; }
        bool FaceAimDirection { get; }
        bool AllowMovementInput { get; }
        bool AllowWeaponInput { get; }
    }
}
