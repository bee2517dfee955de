// Stand-in for the car controller asset's camera rig: follows the car it is given, behind and above it.
using UnityEngine;

public class RCCP_Camera : MonoBehaviour
{
    public bool TPSAutoFocus = true;
    public RCCP_CarController cameraTarget;

    [SerializeField] private float m_Distance = 6f;
    [SerializeField] private float m_Height = 2f;

    public void SetTarget(RCCP_CarController player)
    {
        cameraTarget = player;
    }

    public void RemoveTarget()
    {
        cameraTarget = null;
    }

    private void LateUpdate()
    {
        if (cameraTarget == null) return;
        Transform target = cameraTarget.transform;
        transform.position = target.position - target.forward * m_Distance + Vector3.up * m_Height;
        transform.LookAt(target.position);
    }
}
