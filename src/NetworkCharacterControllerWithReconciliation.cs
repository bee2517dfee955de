using Unity.Netcode.Components;
using UnityEngine;
using Unity.Netcode;

[AddComponentMenu("Netcode/Character Controller with Reconciliation")]
[DisallowMultipleComponent]
[DefaultExecutionOrder(100000)]
public class NetworkCharacterControllerWithReconciliation : NetworkTransform
{
    public CharacterController characterController;
    /// <summary>
    /// Positions within 0.5 units of the server are accepted; larger client deviations are eased
    /// back.
    /// </summary>
    private const float MaxAllowedDeviation = 0.5f;
    /// <summary>
    /// Beyond 5 units the owner snaps instead of easing.
    /// </summary>
    private const float HardResetThreshold = 5f;
    /// <summary>
    /// The fastest a claim may move the character since the last accepted one: 5 units per second
    /// across plus gravity's 9.81 per second down, rounded up.
    /// </summary>
    private const float MaxSpeed = 15f;
    private float lastAcceptedTime;

    private void Update()
    {
        if (IsOwner)
        {
            HandleMovement();
        }
        else if (IsServer)
        {
            HandleServerControlledMovement();
        }
    }

    private void HandleMovement()
    {
        if (characterController == null) return;

        Vector2 movementInput = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
        Vector3 move = new Vector3(movementInput.x, 0, movementInput.y);

        // Movement relative to camera
        Transform camTransform = Camera.main.transform;
        Vector3 forward = camTransform.forward;
        Vector3 right = camTransform.right;

        forward.y = 0f;
        right.y = 0f;

        forward.Normalize();
        right.Normalize();

        // Normalizing makes diagonal input as fast as straight input; zero input stays zero.
        Vector3 movementDirection = (forward * move.z + right * move.x).normalized;
        // Horizontal speed is 5 units per second.
        Vector3 movement = movementDirection * Time.deltaTime * 5f;
        // Gravity is applied as a constant per-frame step, not accumulated velocity.
        movement.y += Physics.gravity.y * Time.deltaTime;

        characterController.Move(movement);

        // Rotate to face the movement direction
        if (movementDirection != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(movementDirection);
        }

        // Submit claimed position to the server for validation
        SubmitMovementToServerRpc(transform.position, transform.rotation);
    }

    private void HandleServerControlledMovement()
    {
    }

    [ServerRpc]
    private void SubmitMovementToServerRpc(Vector3 clientPosition, Quaternion clientRotation)
    {
        if (!IsServer) return;

        // The server compares the claim with its own last accepted transform, so a step over 0.5
        // units, or further than MaxSpeed allows in the time since that claim, is rejected.
        if (!VerifyClientPosition(clientPosition))
        {
            Debug.LogWarning($"Invalid client state detected. Correcting... Server: {transform.position}, Client: {clientPosition}");
            // On rejection the server keeps its transform and sends it back unchanged.
            BroadcastReconciliationClientRpc(transform.position, transform.rotation);
        }
        else
        {
            transform.position = clientPosition;
            transform.rotation = clientRotation;
            lastAcceptedTime = Time.time;
            BroadcastReconciliationClientRpc(clientPosition, clientRotation);
        }
    }

    [ClientRpc]
    private void BroadcastReconciliationClientRpc(Vector3 serverPosition, Quaternion serverRotation)
    {
        // Only the owning client reconciles; other clients ignore the broadcast.
        if (!IsOwner) return;

        float deviation = Vector3.Distance(transform.position, serverPosition);

        if (deviation > HardResetThreshold)
        {
            Debug.LogError($"Hard reset triggered! Server: {serverPosition}, Client: {transform.position}");
            transform.position = serverPosition;
            transform.rotation = serverRotation;
        }
        else if (deviation > MaxAllowedDeviation)
        {
            Debug.Log($"Reconciliation triggered. Server: {serverPosition}, Client: {transform.position}");
            // Lerping by deltaTime * 10 closes part of the gap per frame, e.g. about 17% at 60
            // fps.
            transform.position = Vector3.Lerp(transform.position, serverPosition, Time.deltaTime * 10f);
            transform.rotation = Quaternion.Slerp(transform.rotation, serverRotation, Time.deltaTime * 10f);
        }
    }

    private bool VerifyClientPosition(Vector3 clientPosition)
    {
        // Verify client position to avoid cheating
        return Vector3.Distance(clientPosition, transform.position) <= Mathf.Min(MaxAllowedDeviation, MaxSpeed * (Time.time - lastAcceptedTime));
    }

    /// <summary>
    /// Reports the transform as server authoritative, so replication follows the server's values.
    /// </summary>
    protected override bool OnIsServerAuthoritative() => true;
}
