using UnityEngine;

namespace FenmeVio.UltraGameCore.Objects
{
    /// <summary>
    /// A place where characters respawn. Its grouping ties it to one team (-1: any); its radius is
    /// the room that must hold no other collider for a safe placement.
    /// </summary>
    public class SpawnPoint : MonoBehaviour
    {
        [SerializeField] private int m_Grouping = -1;
        [SerializeField] private float m_Radius = 1f;

        public Vector3 Position => transform.position;
        public int Grouping => m_Grouping;
        public float Radius => m_Radius;
    }
}
