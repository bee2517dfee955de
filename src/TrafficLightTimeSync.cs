using UnityEngine;
using Unity.Netcode;
using System.Collections;
/// <summary>
/// Shares a traffic-light clock that counts up and wraps at cycleLength, so every peer sees the
/// same phase.
/// </summary>
public class TrafficLightTimeSync : NetworkBehaviour
{
    public NetworkVariable<float> syncedTime = new NetworkVariable<float>();
    public float syncInterval = 2f;
    public float cycleLength = 45f;

    private NetworkObject networkObject;

    void Awake()
    {
        networkObject = GetComponent<NetworkObject>();
        if (IsServer && !networkObject.IsSpawned)
        {
            networkObject.Spawn(); // Ensure it's spawned once on the server
        }
    }

    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            syncedTime.Value = 0f; // Initialize to 0 at the start
            StartCoroutine(PeriodicTimeSync());
        }
    }

    private IEnumerator PeriodicTimeSync()
    {
        // Start the timer at the beginning of the session
        float startTime = Time.time;  // Initial timestamp

        while (true)
        {
            // Clients only receive a new value every syncInterval seconds. With the defaults, they
            // see 0, 2, 4 … 44, then 1, since 46 % 45 = 1.
            yield return new WaitForSeconds(syncInterval);

            // Calculate the elapsed time from the session start
            float elapsedTime = Time.time - startTime;

            // Sync the time as a continuous timer based on the cycle length
            syncedTime.Value = elapsedTime % cycleLength;
        }
    }


    private void OnSyncedTimeChanged(float oldTime, float newTime)
    {
    }

    private void OnEnable()
    {
        syncedTime.OnValueChanged += OnSyncedTimeChanged;
    }

    private void OnDisable()
    {
        // The coroutine runs only on the server, so only the server has anything to stop.
        if (IsServer)
            StopAllCoroutines();

        syncedTime.OnValueChanged -= OnSyncedTimeChanged;
    }
}
