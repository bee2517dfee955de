using UnityEngine;

namespace FenmeVio.UltraGameCore.Objects
{
    /// <summary>
    /// The visible line of a hitscan shot, from where it is spawned to the point the shot reached;
    /// it removes itself after its duration.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class Tracer : MonoBehaviour
    {
        [Tooltip("How long the line stays, in seconds.")]
        [SerializeField] protected float m_Duration = 0.5f;

        public void Initialize(Vector3 hitPoint)
        {
            LineRenderer line = GetComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPositions(new[] { transform.position, hitPoint });
            Destroy(gameObject, m_Duration);
        }
    }
}
