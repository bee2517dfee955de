/*
 * Keeps each wheel mesh Transform aligned with its WheelCollider by copying the collider's world
 * pose onto the mesh with the same index. Start places the meshes once before the first frame, and
 * Update repeats this every frame. The arrays are paired by index: a length mismatch logs a
 * warning and skips every wheel for that call, while an unassigned entry skips only its own pair.
 */
using UnityEngine;

namespace FenmeVio.UltraSeatingController.Demo
{
    public class DemoWheelFixer : MonoBehaviour
    {
        [SerializeField]
        protected WheelCollider[] m_WheelColliders;
        [SerializeField]
        protected Transform[] m_WheelMeshes;

        void Start()
        {
            // This check runs before the loop because the loop indexes m_WheelMeshes with collider
            // indices, which would go out of range if the mesh array were shorter.
            if (m_WheelColliders.Length != m_WheelMeshes.Length)
            {
                Debug.LogWarning("The Wheel Mesh array is not the same length as the Wheel Collider array! please check your values");
                return;
            }

            for (int i = 0; i < m_WheelColliders.Length; i++)
            {
                if (!m_WheelColliders[i])
                {
                    Debug.LogWarning("The Wheel Collider has not been set!");
                    continue;
                }
                if (!m_WheelMeshes[i])
                {
                    Debug.LogWarning("The Wheel Mesh has not been set!");
                    continue;
                }

                Vector3 pos;
                Quaternion rot;
                // GetWorldPose gives the wheel's world position and rotation, including suspension
                // travel, steering and spin, so the mesh follows them.
                m_WheelColliders[i].GetWorldPose(out pos, out rot);
                m_WheelMeshes[i].SetPositionAndRotation(pos, rot);
            }
        }

        // Update is called once per frame
        void Update()
        {
            // This is the same check as in Start, so a mismatch logs a warning on every frame.
            if (m_WheelColliders.Length != m_WheelMeshes.Length)
            {
                Debug.LogWarning("The Wheel Mesh array is not the same length as the Wheel Collider array! please check your values");
                return;
            }

            for (int i = 0; i < m_WheelColliders.Length; i++)
            {
                if (!m_WheelColliders[i])
                {
                    Debug.LogWarning("The Wheel Collider has not been set!");
                    continue;
                }
                if (!m_WheelMeshes[i])
                {
                    Debug.LogWarning("The Wheel Mesh has not been set!");
                    continue;
                }

                Vector3 pos;
                Quaternion rot;
                m_WheelColliders[i].GetWorldPose(out pos, out rot);
                m_WheelMeshes[i].SetPositionAndRotation(pos, rot);
            }
        }
    }
}
