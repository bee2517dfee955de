/*
 * Eases non-owner copies of a networked transform toward the latest received position and rotation
 * instead of snapping to them.
 */
using Unity.Netcode.Components;
using UnityEngine;

public class SmoothAnticipationTransform : AnticipatedNetworkTransform
{
    [SerializeField] private float smoothSpeed = 10f;
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    /// <summary>
    /// Holds smoothing back until the first network state has set the targets.
    /// </summary>
    private bool hasReceivedFirstUpdate = false;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (!IsOwner)
        {
            targetPosition = transform.position;
            targetRotation = transform.rotation;
        }
    }

    private void Update()
    {
        if (!IsOwner && hasReceivedFirstUpdate)
        {
            // The factor is smoothSpeed times frame time: at 10 and 0.016 s, 16% of the remaining
            // gap closes each frame; Lerp clamps past 1, so a long frame snaps to the target.
            transform.position = Vector3.Lerp(transform.position, targetPosition, smoothSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Lerp(transform.rotation, targetRotation, smoothSpeed * Time.deltaTime);
        }
    }

    protected override void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
    {
        base.OnNetworkTransformStateUpdated(ref oldState, ref newState);

        if (!IsOwner)
        {
            targetPosition = newState.GetPosition();
            targetRotation = newState.GetRotation();
            hasReceivedFirstUpdate = true;
        }
    }
}
