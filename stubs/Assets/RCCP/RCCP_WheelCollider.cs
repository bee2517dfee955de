// Stand-in for the car controller asset's wheel component: one wheel of the car, over the engine's WheelCollider.
using UnityEngine;

[RequireComponent(typeof(WheelCollider))]
public class RCCP_WheelCollider : MonoBehaviour
{
    private WheelCollider m_WheelCollider;

    public WheelCollider WheelCollider
    {
        get
        {
            if (m_WheelCollider == null) m_WheelCollider = GetComponent<WheelCollider>();
            return m_WheelCollider;
        }
    }
}
