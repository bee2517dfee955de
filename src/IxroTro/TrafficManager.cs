/*
 * Spawns and recycles networked traffic vehicles around players on the server, drawing them from
 * one ObjectPool per configured prefab. When the object is network-spawned on the server, each
 * pool is created and prewarmed and a PooledPrefabInstanceHandler is registered, so Netcode spawns
 * and despawns of those prefabs go through GetNetworkObject and ReturnNetworkObject. A coroutine
 * then runs at a fixed interval. For each player it fills m_TempWaypoints with nearby waypoints,
 * and SpawnVehiclesAroundPlayer scores them in a parallel job, rejects spots crowded by other
 * traffic and spawns at most one vehicle per call. Vehicles returned to a pool have their
 * per-vehicle state reset, and UpdateTraffic despawns vehicles that are far from every player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Pool;

namespace IxroTro
{
    public class TrafficManager : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in Awake; a second TrafficManager destroys its own GameObject instead.
        /// </summary>
        public static TrafficManager Instance { get; private set; }

        [Serializable]
        public class PoolConfigObject
        {
            public GameObject Prefab;
            /// <summary>
            /// Serves two purposes: the number of instances prewarmed in the pool, and the
            /// per-player cap on live vehicles of this prefab in SpawnVehiclesAroundPlayer.
            /// </summary>
            public int StartAmount;
        }

        [SerializeField] private List<PoolConfigObject> pooledPrefabsList;

        /// <summary>
        /// m_Prefabs is the set of spawn candidates walked by SpawnVehiclesAroundPlayer, and
        /// m_PooledObjects maps each prefab asset to its pool.
        /// </summary>
        private readonly HashSet<GameObject> m_Prefabs = new HashSet<GameObject>(32);
        private readonly Dictionary<GameObject, ObjectPool<NetworkObject>> m_PooledObjects =
            new Dictionary<GameObject, ObjectPool<NetworkObject>>(32);

        [Header("Traffic Settings")]
        public float maxVehiclesPerZone = 10f;
        public float zoneOverlapThreshold = 100f;
        /// <summary>
        /// Used both to collect waypoints in the coroutine and as the job's maximum distance, so
        /// waypoints the job receives already lie within it.
        /// </summary>
        public float spawnRadius = 300f;
        /// <summary>
        /// Compared on the horizontal plane only, in UpdateTraffic.
        /// </summary>
        public float despawnDistance = 500f;
        /// <summary>
        /// Read once, when the coroutine starts; later changes take effect only after a new network
        /// spawn.
        /// </summary>
        public float spawnIntervalSeconds = 1f;
        /// <summary>
        /// A single cooldown shared by all players. With a 1 s interval and a 2 s delay, at most
        /// one vehicle spawns about every 2 s in total.
        /// </summary>
        public float minSpawnDelaySeconds = 2f;
        public float minSpawnDistanceFromPlayer = 50f;
        public float minSpawnDistanceBetweenVehicles = 25f;
        public float spawnHeightOffset = 1f;

        [SerializeField] private List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted>
            debugPlayers = new List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted>();

        /// <summary>
        /// Squared thresholds let distance checks skip a square root. They are computed once in
        /// Awake, after the inspector values have loaded.
        /// </summary>
        private float sqrSpawnRadius;
        private float sqrDespawnDistance;
        private float sqrMinSpawnDistance;
        private float sqrMinVehicleDistance;
        private Transform cachedTransform;
        private float lastGlobalSpawnTime;
        private readonly Vector3 DefaultForward = Vector3.forward;

        /// <summary>
        /// Each player's set of vehicles spawned for them. SpawnVehicle adds entries,
        /// ReturnNetworkObject removes them, and the per-prefab cap counts them.
        /// </summary>
        private readonly Dictionary<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted, HashSet<AIEntity>>
            m_PlayerEntities = new Dictionary<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted, HashSet<AIEntity>>();

        /// <summary>
        /// Scratch list shared by UpdateTraffic and TryGetBestSpawnPoint, and read by OnDrawGizmos,
        /// so the gizmos show whichever of those filled it last.
        /// </summary>
        private readonly List<AIEntity> m_TempEntities = new List<AIEntity>(50);

        /// <summary>
        /// The coroutine fills this list with the current player's nearby waypoints just before
        /// SpawnVehiclesAroundPlayer, and TryGetBestSpawnPoint reads it, so those calls must stay
        /// in that order.
        /// </summary>
        private readonly List<RTC_Waypoint> m_TempWaypoints = new List<RTC_Waypoint>(100);
        private readonly List<NetworkObject> m_TempNetworkObjects = new List<NetworkObject>(20);
        private readonly HashSet<string> m_TempPrefabNames = new HashSet<string>();
        private readonly List<WaypointScore> m_ScoredWaypoints = new List<WaypointScore>(100);
        private Coroutine spawnCoroutine;

        public IReadOnlyList<PoolConfigObject> GetPooledPrefabs() => pooledPrefabsList.AsReadOnly();

        private void Awake()
        {
            cachedTransform = transform;
            sqrSpawnRadius = spawnRadius * spawnRadius;
            sqrDespawnDistance = despawnDistance * despawnDistance;
            sqrMinSpawnDistance = minSpawnDistanceFromPlayer * minSpawnDistanceFromPlayer;
            sqrMinVehicleDistance = minSpawnDistanceBetweenVehicles * minSpawnDistanceBetweenVehicles;

            // The squared values are computed even on a duplicate that is about to be destroyed.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        public void OnValidate()
        {
        }

        public override void OnNetworkSpawn()
        {
            // Clients set up no pools, handler or coroutine here.
            if (!IsServer) return;
            InitializePools();
            spawnCoroutine = StartCoroutine(SpawnVehiclesCoroutine());
        }

        public override void OnNetworkDespawn()
        {
            if (!IsServer) return;
            if (spawnCoroutine != null)
            {
                StopCoroutine(spawnCoroutine);
                spawnCoroutine = null;
            }
            // The coroutine is stopped first so no spawn can run between the despawns and the
            // clearing of the pools.
            CleanupPools();
        }

        private void InitializePools()
        {
            foreach (var config in pooledPrefabsList)
            {
                if (config.Prefab == null) continue;
                RegisterPrefabInternal(config.Prefab, config.StartAmount);
            }
        }

        /// <summary>
        /// Despawns the vehicles still out, which the prefab handlers give back to their pools,
        /// then clears the pools. The pools and player sets are emptied afterwards, so nothing can
        /// be spawned until the pools are registered again.
        /// </summary>
        public void CleanupPools()
        {
            // ToList copies the vehicles first, because Despawn goes through the handler into
            // ReturnNetworkObject, which removes entries from these same sets while they would
            // otherwise be enumerated.
            foreach (var vehicle in m_PlayerEntities.Values.SelectMany(entities => entities).ToList())
            {
                var networkObject = vehicle != null ? vehicle.NetworkObject : null;
                if (networkObject != null && networkObject.IsSpawned)
                {
                    Debug.Log($"Force despawning traffic object: {networkObject.name}");
                    networkObject.Despawn();
                }
            }

            foreach (var pool in m_PooledObjects.Values)
            {
                // Clear destroys the inactive instances through actionOnDestroy; instances still
                // handed out are not tracked by the pool.
                pool.Clear();
            }

            m_PooledObjects.Clear();
            m_Prefabs.Clear();
            m_PlayerEntities.Clear();
        }

        private void RegisterPrefabInternal(GameObject prefab, int prewarmCount)
        {
            m_Prefabs.Add(prefab);
            // Get activates an instance and Release deactivates it. collectionCheck makes a double
            // release throw, and at most 10000 inactive instances are kept.
            m_PooledObjects[prefab] = new ObjectPool<NetworkObject>(
                createFunc: () => Instantiate(prefab).GetComponent<NetworkObject>(),
                actionOnGet: networkObject => networkObject.gameObject.SetActive(true),
                actionOnRelease: networkObject => networkObject.gameObject.SetActive(false),
                actionOnDestroy: networkObject => Destroy(networkObject.gameObject),
                collectionCheck: true,
                defaultCapacity: prewarmCount,
                maxSize: 10000
            );

            m_TempNetworkObjects.Clear();
            // All instances are taken out before any is released, so the pool ends with
            // prewarmCount distinct inactive instances; for example, 5 gives five instantiations.
            // Releasing inside the first loop would reuse one instance.
            for (int i = 0; i < prewarmCount; ++i)
            {
                m_TempNetworkObjects.Add(m_PooledObjects[prefab].Get());
            }

            for (int i = 0; i < m_TempNetworkObjects.Count; ++i)
            {
                m_PooledObjects[prefab].Release(m_TempNetworkObjects[i]);
            }

            // From here on, Netcode creates and destroys this prefab through the pool instead of
            // Instantiate and Destroy.
            NetworkManager.Singleton.PrefabHandler.AddHandler(prefab, new PooledPrefabInstanceHandler(prefab, this));
        }

        public NetworkObject GetNetworkObject(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (!m_PooledObjects.TryGetValue(prefab, out ObjectPool<NetworkObject> pool))
            {
                Debug.LogError($"Prefab {prefab.name} not registered with TrafficManager pool!");
                return null;
            }

            // When the pool holds no inactive instance it instantiates a new one, which is then
            // moved into place.
            var instance = pool.Get();
            var instanceTransform = instance.transform;
            instanceTransform.position = position;
            instanceTransform.rotation = rotation;
            return instance;
        }

        public void ReturnNetworkObject(NetworkObject networkObject, GameObject prefab)
        {
            if (networkObject == null || prefab == null) return;

            if (!m_PooledObjects.TryGetValue(prefab, out ObjectPool<NetworkObject> pool))
            {
                Debug.LogError($"Attempting to return object to non-existent pool for prefab {prefab.name}");
                return;
            }

            // Objects without a TrafficVehicle still go back to the pool, but without any reset.
            var vehicle = networkObject.GetComponent<TrafficVehicle>();
            if (vehicle != null)
            {
                // Removing the vehicle from the player's set and the controller list lowers the
                // count that caps further spawns for that player.
                if (vehicle.AssociatedPlayer != null && m_PlayerEntities.TryGetValue(vehicle.AssociatedPlayer, out var entities))
                {
                    entities.Remove(vehicle);
                }

                if (TrafficController.Instance != null)
                {
                    TrafficController.Instance.vehicles.Remove(vehicle);
                }

                AIManager.Instance.DeregisterEntity(vehicle);
                // Clears route and behaviour flags so a reused instance starts clean; SpawnVehicle
                // sets the waypoints and player again on the next use.
                vehicle.CurrentWaypoint = null;
                vehicle.NextWaypoint = null;
                vehicle.PastWaypoint = null;
                vehicle.AssociatedPlayer = null;
                vehicle.stoppedForReason = false;
                vehicle.interconnecting = false;
                vehicle.willTurnLeft = false;
                vehicle.willTurnRight = false;
                vehicle.stopNow = false;
                vehicle.crashed = false;
                vehicle.passingObstacle = false;
                vehicle.overtakingTimer = 2f;
                vehicle.useSideRaycasts = false;
                vehicle.waitingAtWaypoint = 0f;
            }

            pool.Release(networkObject);
        }

        private IEnumerator SpawnVehiclesCoroutine()
        {
            // The wait object and the waypoint array are both fetched once, so waypoints added to
            // the scene later are never considered.
            var waitInterval = new WaitForSeconds(spawnIntervalSeconds);
            var allWaypoints = RTC_Singleton<RTC_SceneManager>.Instance.allWaypoints;
            while (true)
            {
                // Players come from AIManager.debugPlayers, not from PlayerManager.
                List<FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted> players =
                    AIManager.Instance != null ? AIManager.Instance.debugPlayers : null;
                if (players == null)
                {
                    yield return waitInterval;
                    continue;
                }

                for (int i = 0; i < players.Count; ++i)
                {
                    var player = players[i];
                    if (!player) continue;

                    m_TempWaypoints.Clear();
                    Vector3 playerPos = player.transform.position;

                    for (int j = 0; j < allWaypoints.Count(); ++j)
                    {
                        var waypoint = allWaypoints[j];
                        if (!waypoint) continue;

                        // A full 3D distance, unlike the horizontal check in UpdateTraffic.
                        if ((waypoint.transform.position - playerPos).sqrMagnitude < sqrSpawnRadius)
                        {
                            m_TempWaypoints.Add(waypoint);
                        }
                    }

                    // Skipping players with no nearby waypoint avoids scheduling a job over empty
                    // arrays.
                    if (m_TempWaypoints.Count > 0)
                    {
                        SpawnVehiclesAroundPlayer(player);
                    }
                }

                yield return waitInterval;
            }
        }

        private void SpawnVehiclesAroundPlayer(FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted player)
        {
            // Example: with a 2 s delay and the last spawn at t = 10, every call before t = 12
            // returns at once for every player.
            if (Time.time - lastGlobalSpawnTime < minSpawnDelaySeconds)
                return;

            if (!m_PlayerEntities.TryGetValue(player, out var currentEntities))
            {
                currentEntities = new HashSet<AIEntity>();
                m_PlayerEntities[player] = currentEntities;
            }

            Vector3 playerPos = player.transform.position;

            foreach (var prefab in m_Prefabs)
            {
                // Counts by name prefix because SpawnVehicle names each vehicle starting with its
                // prefab's name.
                int currentCount = currentEntities.Count(e =>
                    e != null && e.GameObjectName.StartsWith(prefab.name));

                var config = GetConfigForPrefab(prefab);
                // The first prefab under its cap that also finds a spawn point is spawned, and the
                // return ends the call, so at most one vehicle is spawned per call.
                if (config != null && currentCount < config.StartAmount)
                {
                    if (TryGetBestSpawnPoint(playerPos, player, out var start, out var end, out var heightAdjustment))
                    {
                        SpawnVehicle(prefab, player, start, end, heightAdjustment);
                        lastGlobalSpawnTime = Time.time;
                        return;
                    }
                }
            }
        }

        private void SpawnVehicle(GameObject prefab,
            FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted player,
            RTC_Waypoint start, RTC_Waypoint end, float heightAdjustment)
        {
            Vector3 spawnPosition = start.transform.position + Vector3.up * heightAdjustment;
            // Faces the vehicle from its raised start point toward the end waypoint.
            Quaternion spawnRotation = Quaternion.LookRotation(end.transform.position - spawnPosition);

            var instance = GetNetworkObject(prefab, spawnPosition, spawnRotation);
            // GetNetworkObject returns null for a prefab with no pool.
            if (!instance) return;

            var vehicle = instance.GetComponent<TrafficVehicle>();
            if (vehicle != null)
            {
                vehicle.CurrentWaypoint = start;
                vehicle.NextWaypoint = end;
                vehicle.PastWaypoint = null;
                vehicle.AssociatedPlayer = player;
                // Its format is what the per-prefab count in SpawnVehiclesAroundPlayer matches
                // against.
                vehicle.GameObjectName = $"{prefab.name} - Player {player.name}";

                AIManager.Instance.RegisterEntity(vehicle);

                // The set exists already, because SpawnVehiclesAroundPlayer creates it before
                // calling here.
                if (m_PlayerEntities.TryGetValue(player, out var entities))
                {
                    entities.Add(vehicle);
                }

                if (TrafficController.Instance != null)
                {
                    TrafficController.Instance.vehicles.Add(vehicle);
                    TrafficController.Instance.ResetVehicleNavigation(vehicle);
                }
            }

            // Spawning after the state is set sends a fully set-up vehicle to Netcode; the check
            // avoids spawning an instance twice.
            if (!instance.IsSpawned)
            {
                instance.Spawn();
            }
        }

        private PoolConfigObject GetConfigForPrefab(GameObject prefab)
        {
            // A linear search that returns the first config whose Prefab matches, or null.
            for (int i = 0; i < pooledPrefabsList.Count; i++)
            {
                if (pooledPrefabsList[i].Prefab == prefab)
                {
                    return pooledPrefabsList[i];
                }
            }
            return null;
        }

        public void UpdateTraffic()
        {
            m_TempEntities.Clear();
            // A copy is iterated because despawning and deregistering change AIManager's entity
            // collection.
            m_TempEntities.AddRange(AIManager.Instance.GetEntitiesOfType(EntityType.Traffic));

            var players = AIManager.Instance != null ? AIManager.Instance.debugPlayers : null;
            if (players == null) return;

            foreach (var entity in m_TempEntities)
            {
                var vehicle = entity as TrafficVehicle;
                // Inactive vehicles are sitting in a pool and are skipped.
                if (vehicle == null || !vehicle.gameObject.activeInHierarchy)
                    continue;

                // A vehicle survives if any player is close, not only its own; e.g. with a 500 m
                // distance, a vehicle 600 m from everyone is despawned.
                bool nearPlayer = players.Any(player =>
                    player != null && IsWithinRange(vehicle.transform.position, player.transform.position, sqrDespawnDistance));

                if (!nearPlayer)
                {
                    var networkObject = vehicle.GetComponent<NetworkObject>();
                    if (networkObject != null && networkObject.IsSpawned)
                    {
                        Debug.Log($"Despawning traffic entity {vehicle.name} because no players are nearby.");
                        networkObject.Despawn();
                    }
                    AIManager.Instance.DeregisterEntity(entity);
                }
            }
        }

        private bool IsWithinRange(Vector3 a, Vector3 b, float sqrDistance)
        {
            // The y axis is ignored, so a vehicle far below a player still counts as close if it
            // is horizontally near.
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= sqrDistance;
        }

        /// <summary>
        /// Produces one score per waypoint index in Scores, with -1 marking a rejected waypoint.
        /// </summary>
        public struct WaypointScoreJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Vector3> WaypointPositions;
            [ReadOnly] public Vector3 PlayerPosition;
            [ReadOnly] public Vector3 PlayerForward;
            [ReadOnly] public float MinSqrDistance;
            [ReadOnly] public float MaxSqrDistance;
            [ReadOnly] public float MaxVehiclesPerZone;
            [ReadOnly] public float MinVehicleDistance;
            [ReadOnly] public NativeArray<bool> HasNextWaypoint;

            public NativeArray<float> Scores;

            /// <summary>
            /// The weights sum to 1, and the two fixed terms add 0.3 to every accepted score. A
            /// waypoint 150 m straight ahead scores 0.35 + 0.25 + 0.3 = 0.9; one 50 m directly
            /// behind scores 0 + 0.083 + 0.3 ≈ 0.38.
            /// </summary>
            public void Execute(int index)
            {
                Vector3 waypointPos = WaypointPositions[index];
                float sqrDistance = (waypointPos - PlayerPosition).sqrMagnitude;

                // Skip if too close, too far, or no next waypoint
                if (sqrDistance < MinSqrDistance || sqrDistance > MaxSqrDistance || !HasNextWaypoint[index])
                {
                    // A negative value is the marker TryGetBestSpawnPoint skips; accepted scores
                    // within 300 m are at least 0.3.
                    Scores[index] = -1f;
                    return;
                }

                // Calculate forward score
                Vector3 toWaypoint = (waypointPos - PlayerPosition).normalized;
                float forwardDot = Vector3.Dot(toWaypoint, PlayerForward);
                // Maps the dot product from [-1, 1] to [0, 1]: 1 straight ahead, 0.5 to the side,
                // 0 behind.
                float forwardScore = Mathf.Clamp01((forwardDot + 1f) * 0.5f);

                // Distance score (peak around 150m)
                float distance = Mathf.Sqrt(sqrDistance);
                // The constant 300 is fixed regardless of spawnRadius. Examples: 150 m gives 1, 0
                // m or 300 m gives 0, and 50 m gives 1 - |0.167 - 0.5| * 2 ≈ 0.33.
                float distanceScore = 1f - Mathf.Abs(distance / 300f - 0.5f) * 2f;

                // Fixed capacity score (can't check other vehicles in job)
                float capacityScore = 0.5f;

                // Height score would need terrain data access in job
                float heightScore = 1f;

                // Combine scores with weights
                Scores[index] =
                    (forwardScore * 0.35f) +
                    (distanceScore * 0.25f) +
                    (capacityScore * 0.2f) +
                    (heightScore * 0.2f);
            }
        }

        private bool TryGetBestSpawnPoint(
            Vector3 playerPos,
            FenmeVio.UltraGameCore.CharacterController.Character.CharacterLocomotionSAPredicted player,
            out RTC_Waypoint startWaypoint,
            out RTC_Waypoint endWaypoint,
            out float heightAdjustment)
        {
            // The outs are assigned up front so every return path leaves them set; on failure both
            // waypoints are null.
            startWaypoint = null;
            endWaypoint = null;
            heightAdjustment = spawnHeightOffset;

            // Prepare data for job
            var waypointCount = m_TempWaypoints.Count;
            // TempJob arrays are read after the job and then disposed in this same call.
            var positions = new NativeArray<Vector3>(waypointCount, Allocator.TempJob);
            var hasNextWaypoint = new NativeArray<bool>(waypointCount, Allocator.TempJob);
            var scores = new NativeArray<float>(waypointCount, Allocator.TempJob);

            // Fill arrays
            for (int i = 0; i < waypointCount; i++)
            {
                positions[i] = m_TempWaypoints[i].transform.position;
                // Only waypoints that lead somewhere can give the vehicle a direction and an end
                // point.
                hasNextWaypoint[i] = m_TempWaypoints[i].nextWaypoint != null ||
                                   m_TempWaypoints[i].interConnectionWaypoint != null;
            }

            // Schedule job
            var job = new WaypointScoreJob
            {
                WaypointPositions = positions,
                PlayerPosition = playerPos,
                PlayerForward = player.transform.forward != Vector3.zero ?
                              player.transform.forward : DefaultForward,
                MinSqrDistance = sqrMinSpawnDistance,
                MaxSqrDistance = sqrSpawnRadius,
                MaxVehiclesPerZone = maxVehiclesPerZone,
                MinVehicleDistance = minSpawnDistanceBetweenVehicles,
                HasNextWaypoint = hasNextWaypoint,
                Scores = scores
            };

            // Batches of 64 indices run across worker threads, but Complete blocks at once, so the
            // method stays synchronous.
            var handle = job.Schedule(waypointCount, 64);
            handle.Complete();

            // Process results
            m_ScoredWaypoints.Clear();
            for (int i = 0; i < waypointCount; i++)
            {
                if (scores[i] < 0) continue;

                var waypoint = m_TempWaypoints[i];
                var waypointPos = positions[i];

                // Check vehicle spacing
                m_TempEntities.Clear();
                // Spacing is checked here on the main thread because the job can't query
                // AIManager. Any Traffic entity within minSpawnDistanceBetweenVehicles rejects the
                // spot, and m_TempEntities is overwritten in the process.
                m_TempEntities.AddRange(AIManager.Instance.GetEntitiesInRange(
                    waypointPos, minSpawnDistanceBetweenVehicles));

                if (m_TempEntities.Any(e => e.Type == EntityType.Traffic))
                    continue;

                // nextWaypoint is preferred, with the interconnection as the fallback.
                var nextWaypoint = waypoint.nextWaypoint ?? waypoint.interConnectionWaypoint;
                m_ScoredWaypoints.Add(new WaypointScore(waypoint, nextWaypoint, scores[i]));
            }

            // Cleanup
            positions.Dispose();
            hasNextWaypoint.Dispose();
            scores.Dispose();

            if (m_ScoredWaypoints.Count == 0)
                return false;

            // Sort by score descending
            m_ScoredWaypoints.Sort((a, b) => b.score.CompareTo(a.score));

            // Select randomly from top 3
            var topCount = Mathf.Min(3, m_ScoredWaypoints.Count);
            // The integer Random.Range excludes its upper bound, so with five candidates one of
            // indices 0 to 2 is picked.
            var selected = m_ScoredWaypoints[UnityEngine.Random.Range(0, topCount)];

            startWaypoint = selected.waypoint;
            endWaypoint = selected.endWaypoint;
            heightAdjustment = spawnHeightOffset;

            return true;
        }

        private void OnDrawGizmos()
        {
            if (!Application.isPlaying) return;

            // The cyan and green rings show the minimum and maximum spawn distances around each
            // player.
            var players = AIManager.Instance != null ? AIManager.Instance.debugPlayers : null;
            if (players == null) return;

            foreach (var player in players)
            {
                if (!player) continue;

                Gizmos.color = new Color(1f, 0f, 0f, 0.2f);
                Gizmos.DrawWireSphere(player.transform.position, minSpawnDistanceFromPlayer);

                Gizmos.color = new Color(0f, 1f, 0f, 0.2f);
                Gizmos.DrawWireSphere(player.transform.position, spawnRadius);

                // The yellow spacing spheres come from whatever last filled m_TempEntities, and
                // they are drawn again once for each player.
                if (m_TempEntities != null)
                {
                    foreach (var vehicle in m_TempEntities)
                    {
                        if (vehicle != null)
                        {
                            Gizmos.color = new Color(1f, 1f, 0f, 0.2f);
                            Gizmos.DrawWireSphere(vehicle.transform.position, minSpawnDistanceBetweenVehicles);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds a candidate start waypoint, the waypoint it leads to, and its score, for sorting in
    /// TryGetBestSpawnPoint.
    /// </summary>
    public class WaypointScore
    {
        public RTC_Waypoint waypoint;
        public RTC_Waypoint endWaypoint;
        public float score;

        public WaypointScore(RTC_Waypoint waypoint, RTC_Waypoint endWaypoint, float score)
        {
            this.waypoint = waypoint;
            this.endWaypoint = endWaypoint;
            this.score = score;
        }
    }

    /// <summary>
    /// Routes Netcode's creation and destruction of one prefab to TrafficManager's pool; the owner
    /// client id is ignored.
    /// </summary>
    class PooledPrefabInstanceHandler : INetworkPrefabInstanceHandler
    {
        readonly GameObject m_Prefab;
        readonly TrafficManager m_Pool;

        public PooledPrefabInstanceHandler(GameObject prefab, TrafficManager pool)
        {
            m_Prefab = prefab;
            m_Pool = pool;
        }

        NetworkObject INetworkPrefabInstanceHandler.Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            // Returns null when the prefab has no pool.
            return m_Pool.GetNetworkObject(m_Prefab, position, rotation);
        }

        void INetworkPrefabInstanceHandler.Destroy(NetworkObject networkObject)
        {
            m_Pool.ReturnNetworkObject(networkObject, m_Prefab);
        }
    }
}
