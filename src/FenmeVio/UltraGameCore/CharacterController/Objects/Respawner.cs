/*
 * Moves a networked object back into the world after its health reports death or, optionally,
 * after it is disabled. Awake caches components and may gather every SpawnPoint in the scene.
 * OnNetworkSpawn records the start location and, on the server only, subscribes to the death
 * event. A death picks a delay and schedules RespawnAfterDelay, which chooses a position from the
 * positioning mode and passes it to Respawn. Respawn moves and reactivates the object, restores
 * NetworkTransform interpolation and raises OnRespawn and a "Respawn" signal, and when run on the
 * server it repeats the move on clients through a ClientRpc.
 */
using System;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Objects;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Events;

namespace FenmeVio.UltraGameCore.CharacterController.Objects
{
    /// <summary>
    /// Returns an object to its spawn location or spawn point(s) when it dies or is disabled.
    /// </summary>
    public class Respawner : NetworkBehaviour
    {
        /// <summary>
        /// Chooses how RespawnAfterDelay picks a position; the two random modes fall back to
        /// SpawnPointManager when no spawn points are assigned or found.
        /// </summary>
        public enum SpawnPositioningMode
        {
            StartLocation = 0,
            RandomSpawnPoint = 1,
            RandomSpawnArea = 2
        }

        [Tooltip("Should the object respawn when disabled?")]
        [SerializeField]
        protected bool m_RespawnOnDisable;

        [Tooltip("Should the object respawn at the start location?")]
        [SerializeField]
        protected SpawnPositioningMode m_SpawnPositioningMode;

        [Tooltip(
            "Array of designated respawn points, can be null for automatic behaviour.\nIMPORTANT: Should NOT be filled for players or anything using MPTeamManager or SpawnPointManager etc.")]
        [SerializeField]
        protected SpawnPoint[] m_SpawnPoints;

        [Tooltip("Should the object find all spawn points in the scene?\nIMPORTANT: Should NOT be true for players or anything using MPTeamManager or SpawnPointManager etc.")]
        [SerializeField]
        protected bool m_FindAllSpawnPoints;

        [Tooltip("Minimum delay before respawning.\nTIP: Set MinimumRespawnDelay and MaximumRespawnDelay equally if you don't want random delay times.")]
        [SerializeField]
        protected float m_MinimumRespawnDelay = 5f;

        [Tooltip("Maximum delay before respawning.\nTIP: Set MinimumRespawnDelay and MaximumRespawnDelay equally if you don't want random delay times.")]
        [SerializeField]
        protected float m_MaximumRespawnDelay = 10f;

        public event UnityAction<Vector3> OnRespawn;
        public bool RespawnOnDisable { get => m_RespawnOnDisable; set => m_RespawnOnDisable = value; }
        /// <summary>
        /// Passed unchanged to SpawnPointManager.GetSafePlacement; it defaults to -1.
        /// </summary>
        private int m_Grouping = -1;
        public int Grouping { get => m_Grouping; set => m_Grouping = value; }
        public SpawnPositioningMode PositioningMode { get => m_SpawnPositioningMode; set => m_SpawnPositioningMode = value; }
        public GameObject GameObject => m_GameObject;
        public Transform Transform => m_Transform;
        private GameObject m_GameObject;
        /// <summary>
        /// Captured in OnNetworkSpawn, so it holds the position when the object joined the network,
        /// not when it was created.
        /// </summary>
        private Vector3 m_StartLocation;
        private IDamageableObject m_Health;
        private Transform m_Transform;
        private NetworkTransform m_NetworkTransform;

        private void Awake()
        {
            // An inspector-filled array takes precedence; the scene search runs only when the
            // array is null or empty.
            if (m_FindAllSpawnPoints && (m_SpawnPoints == null || m_SpawnPoints.Length == 0))
            {
                m_SpawnPoints = FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            }
            m_Transform = transform;
            m_GameObject = gameObject;
            m_Health = GetComponent<IDamageableObject>();
            m_GameObject.transform.TryGetComponent(out m_NetworkTransform);
        }

        public override void OnNetworkSpawn()
        {
            // Only the server listens for death, so clients respawn only through the ClientRpc or
            // direct calls.
            if (IsServer)
            {
                if (m_Health != null)
                {
                    m_Health.OnDeath += OnDeath;
                }
            }
            m_StartLocation = m_Transform.position;
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer)
            {
                if (m_Health != null)
                {
                    m_Health.OnDeath -= OnDeath;
                }
            }
        }

        void OnDeath()
        {
            if(m_NetworkTransform)
            {
                // Interpolation is turned off for the wait so the teleport is not smoothed across
                // the map. Only a respawn turns it back on, so CancelRespawn leaves it off.
                m_NetworkTransform.Interpolate = false;
            }
            // Equal bounds skip the random call. Otherwise the float Random.Range returns a value
            // between the bounds, which is 5 to 10 seconds with the defaults.
            var respawnDelay = m_MinimumRespawnDelay == m_MaximumRespawnDelay
                ? m_MinimumRespawnDelay
                : UnityEngine.Random.Range(m_MinimumRespawnDelay, m_MaximumRespawnDelay);
            Invoke(nameof(RespawnAfterDelay), respawnDelay);
        }

        void OnDisable()
        {
            if (m_RespawnOnDisable)
            {
                // Reuses the death path, so disabling schedules the same delayed respawn.
                OnDeath();
            }
        }

        void RespawnAfterDelay()
        {
            // Rotation keeps its current value in every branch except GetSafePlacement, which may
            // overwrite it.
            var position = m_Transform.position;
            var rotation = m_Transform.rotation;
            if (m_SpawnPositioningMode == SpawnPositioningMode.StartLocation)
            {
                position = m_StartLocation;
            }
            else if (m_SpawnPoints == null || m_SpawnPoints.Length == 0)
            {
                SpawnPointManager.GetSafePlacement(m_GameObject, m_Grouping, ref position, ref rotation);
            }
            else if (m_SpawnPositioningMode == SpawnPositioningMode.RandomSpawnArea)
            {
                // The integer Random.Range excludes its maximum, so the index stays within 0 to
                // Length - 1.
                var point = m_SpawnPoints[UnityEngine.Random.Range(0, m_SpawnPoints.Length)].Position;
                // Scatters the position within a 2 by 2 square around the point while keeping its
                // height; a point at (10, 0, 4) yields x from 9 to 11 and z from 3 to 5.
                position = new Vector3(
                    UnityEngine.Random.Range(point.x - 1f, point.x + 1f),
                    point.y,
                    UnityEngine.Random.Range(point.z - 1f, point.z + 1f)
                );
            }
            else if (m_SpawnPositioningMode == SpawnPositioningMode.RandomSpawnPoint)
            {
                position = m_SpawnPoints[UnityEngine.Random.Range(0, m_SpawnPoints.Length)].Position;
            }

            Respawn(position, rotation);
        }

        private void Respawn(Vector3 position, Quaternion rotation)
        {
            Respawn(position, rotation, false);
        }

        [ClientRpc]
        void UpdatePositionClientRpc(Vector3 newPosition, Quaternion rotation)
        {
            m_Transform.SetPositionAndRotation(newPosition, rotation);
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // On clients the event fires after reactivation, whereas the server-side Respawn
            // raises it before the object is set active.
            OnRespawn?.Invoke(newPosition);
            if(m_NetworkTransform)
            {
                m_NetworkTransform.Interpolate = true;
            }
            SignalDispatcher.DispatchSignal(m_GameObject, "Respawn", newPosition);
        }

        public void Respawn(Vector3 position, Quaternion rotation, bool transformChange)
        {
            m_Transform.SetPositionAndRotation(position, rotation);
            OnRespawn?.Invoke(position);
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            if(m_NetworkTransform)
            {
                m_NetworkTransform.Interpolate = true;
            }
            // A client calling this moves only its local copy; only the server broadcasts the
            // move.
            if(IsServer)
            {
                UpdatePositionClientRpc(position, rotation);
            }
            SignalDispatcher.DispatchSignal(m_GameObject, "Respawn", position);
        }

        /// <summary>
        /// Respawns at the start position.
        /// </summary>
        public void Respawn()
        {
            // Unlike the StartLocation mode, which keeps the current rotation, this resets
            // rotation to identity.
            Respawn(m_StartLocation, Quaternion.identity, false);
        }

        /// <summary>
        /// Cancels any requests to respawn.
        /// </summary>
        public void CancelRespawn()
        {
            // Cancels only a respawn still waiting on its delay; one that has already run is not
            // undone.
            CancelInvoke(nameof(RespawnAfterDelay));
        }
    }
}
