using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// A place beside a vehicle where a character gets in and out. Its collider, when there is
    /// one, is the room the character needs there: the Board ability skips the location while
    /// that room overlaps a solid object.
    /// </summary>
    public class EnterExitLocation : MonoBehaviour
    {
        [Tooltip("The room the character needs at this location (optional; the collider on this object when empty).")]
        [SerializeField] protected Collider m_Collider;

        private Transform m_Transform;

        public Collider Collider => m_Collider;
        public Transform Transform => m_Transform;
        public Vector3 TargetPosition => m_Transform.position;

        private void Awake()
        {
            m_Transform = transform;
            if (m_Collider == null)
            {
                m_Collider = GetComponent<Collider>();
            }
        }
    }
}
