using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// A point that one limb of a character is placed on, such as a hand on a steering wheel or a
    /// foot on a pedal of a seat.
    /// </summary>
    public class IKTarget : MonoBehaviour
    {
        [Tooltip("The limb placed on this target.")]
        [SerializeField] protected IKGoal m_Goal;

        public IKGoal Goal => m_Goal;
        public Transform Transform => transform;
    }
}
