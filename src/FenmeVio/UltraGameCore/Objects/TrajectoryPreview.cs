/*
 * Samples a launch under gravity at fixed time steps into a LineRenderer and stops at the first
 * hit on the collision layers. DrawTrajectory rebuilds the whole line on each call, and
 * ClearTrajectory empties it; both rely on Awake having cached the renderer.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Objects
{
    /// <summary>
    /// Draws the path that a thrown object would take, from its start and launch velocity under
    /// gravity, up to the first solid object on the path.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class TrajectoryPreview : MonoBehaviour
    {
        [Tooltip("The time between two points of the path, in seconds.")]
        [SerializeField] protected float m_TimeStep = 0.05f;
        [Tooltip("The most points the path has.")]
        [SerializeField] protected int m_MaxPoints = 60;
        [Tooltip("The layers that end the path.")]
        [SerializeField] protected LayerMask m_CollisionLayers = 1;

        private LineRenderer m_Line;

        private void Awake()
        {
            m_Line = GetComponent<LineRenderer>();
            m_Line.useWorldSpace = true;
        }

        public void DrawTrajectory(Vector3 start, Vector3 velocity)
        {
            Vector3[] points = new Vector3[m_MaxPoints];
            points[0] = start;
            int count = 1;
            while (count < m_MaxPoints)
            {
                float time = count * m_TimeStep;
                // The position at time t is start + v·t + ½·g·t². With the 0.05 s step, the third
                // point (count 2, t 0.1) lies at start + velocity·0.1 + gravity·0.005.
                Vector3 point = start + velocity * time + Physics.gravity * (0.5f * time * time);
                // Each segment is cast from the previous point, so a hit ends the path at the
                // contact point instead of at the sampled point beyond it.
                if (Physics.Linecast(points[count - 1], point, out RaycastHit hit, m_CollisionLayers, QueryTriggerInteraction.Ignore))
                {
                    points[count++] = hit.point;
                    break;
                }

                points[count++] = point;
            }

            m_Line.positionCount = count;
            m_Line.SetPositions(points);
        }

        public void ClearTrajectory()
        {
            m_Line.positionCount = 0;
        }
    }
}
