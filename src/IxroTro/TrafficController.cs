/*
 * Drives AI traffic cars each physics step. One vehicle per fixed step is taken from updateQueue
 * and run through navigation, obstacle checks, target speed and finally steer, throttle, brake and
 * handbrake inputs. Alongside that, each fixed step copies a snapshot of every registered vehicle
 * into persistent native arrays and schedules a Burst parallel job over them. LateUpdate completes
 * that job and writes its stop flags back to the vehicles, pairing them by enumeration order.
 * Per-vehicle state such as waypoints, waitingAtWaypoint, reversingNow and the turn flags lives on
 * TrafficVehicle and is shared between the steps, so the order of calls inside UpdateVehicle
 * matters.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;

namespace IxroTro
{
    /// <summary>
    /// Scene-wide singleton. Vehicles must be added both to vehicles, which feeds the job snapshot,
    /// and to updateQueue, which feeds the per-vehicle driving logic; a vehicle only in the set is
    /// snapshotted but never driven.
    /// </summary>
    public class TrafficController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake and read through Instance; later instances
        /// destroy their own GameObject.
        /// </summary>
        private static TrafficController _instance;

        [Header("Traffic Management")]
        public HashSet<TrafficVehicle> vehicles = new HashSet<TrafficVehicle>();
        /// <summary>
        /// Rotation of vehicles awaiting their single-vehicle update; FixedUpdate dequeues one
        /// entry per fixed step and puts it back at the tail.
        /// </summary>
        public ConcurrentQueue<TrafficVehicle> updateQueue = new ConcurrentQueue<TrafficVehicle>();
        public float updateInterval = 0.1f;
        public float optimizationDistance = 100f;

        [Header("Global Traffic Settings")]
        public float globalSpeedLimit = 160f;
        public float safetyDistance = 10f;
        /// <summary>
        /// Radius of the overlap spheres, centred on the vehicle, used by all four obstacle checks
        /// and copied into the job.
        /// </summary>
        public float detectionRadius = 10f;
        /// <summary>
        /// Full width of the forward cone; the player, static-object and AI checks compare against
        /// half of it, so the default of 40 accepts objects within 20 degrees of straight ahead.
        /// </summary>
        public float frontDetectionAngle = 40f;
        public float sideDetectionAngle = 90f;
        public float sideDetectionDistance = 10f;

        [Header("Layer Configuration")]
        public LayerMask RedLightlayersToStopFor;
        public LayerMask ObjectlayersToStopFor;
        public LayerMask CarPlayerlayersToStopFor;

        [Header("Job System Settings")]
        [Tooltip("Batch size for parallel vehicle updates.")]
        [Range(1, 256)]
        public int jobBatchSize = 64;

        public static TrafficController Instance => _instance;

        // Use NativeArray for Burst compatibility
        private NativeArray<VehicleData> _vehicleData;
        /// <summary>
        /// Output of the job, one flag per snapshot index; ApplyJobResults copies it back onto the
        /// vehicles.
        /// </summary>
        private NativeArray<bool> _stoppedFlags;

        // Use NativeList of JobHandle
        private NativeList<JobHandle> _jobHandles;

        /// <summary>
        /// Set when FixedUpdate has scheduled a job, so LateUpdate applies results only in frames
        /// where a job exists.
        /// </summary>
        private bool _jobsScheduled = false;

        /// <summary>
        /// Selects the branch UpdateVehicle runs; Off returns before obstacle checks and input
        /// calculation, so the car's inputs are not touched.
        /// </summary>
        public enum NavigationMode
        {
            FollowWaypoints,
            ChaseTarget,
            FollowTarget,
            Off
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            _instance = this;
            // Persistent allocation lives until OnDestroy; only the surviving instance reaches
            // this line.
            _jobHandles = new NativeList<JobHandle>(Allocator.Persistent);
        }

        private void OnDestroy()
        {
            // Jobs must finish before the arrays they use are disposed, so completion comes first.
            CompleteJobs();
            if (_jobHandles.IsCreated)
                _jobHandles.Dispose();
            if (_vehicleData.IsCreated)
                _vehicleData.Dispose();
            if (_stoppedFlags.IsCreated)
                _stoppedFlags.Dispose();
        }

        private void FixedUpdate()
        {
            // Complete previous jobs before scheduling new ones
            CompleteJobs();

            // With no vehicles, no job is scheduled and the queue is not touched.
            if (vehicles.Count == 0)
                return;

            // Process one vehicle from the queue per frame
            if (updateQueue.Count > 0 && updateQueue.TryDequeue(out TrafficVehicle vehicle))
            {
                // A destroyed or inactive vehicle is skipped for this turn but may still be
                // re-queued below if it remains in vehicles.
                if (vehicle != null && vehicle.gameObject.activeInHierarchy)
                {
                    UpdateVehicle(vehicle);
                }
                // The vehicle goes back to the tail while it is still driven and not queued again
                // meanwhile, so each driven vehicle gets one turn in rotation; with N vehicles,
                // each one is updated once every N fixed steps.
                if (vehicles.Contains(vehicle) && !updateQueue.Contains(vehicle))
                    updateQueue.Enqueue(vehicle);
            }

            // Prepare and schedule vehicle update jobs
            PrepareVehicleData();
            ScheduleVehicleJob();
            _jobsScheduled = true;
        }

        private void LateUpdate()
        {
            // Apply job results after all physics and logic have completed
            if (_jobsScheduled)
            {
                CompleteJobs();
                ApplyJobResults();
                _jobsScheduled = false;
            }
        }

        /// <summary>
        /// Builds the job input by walking vehicles in enumeration order; ApplyJobResults walks the
        /// same set again and pairs entries by position, which holds while the set is not modified
        /// between the two walks.
        /// </summary>
        private void PrepareVehicleData()
        {
            int count = vehicles.Count;
            // The arrays are reallocated only when the vehicle count changes; otherwise the old
            // buffers are overwritten in place each fixed step.
            if (!_vehicleData.IsCreated || _vehicleData.Length != count)
            {
                if (_vehicleData.IsCreated) _vehicleData.Dispose();
                if (_stoppedFlags.IsCreated) _stoppedFlags.Dispose();
                _vehicleData = new NativeArray<VehicleData>(count, Allocator.Persistent);
                _stoppedFlags = new NativeArray<bool>(count, Allocator.Persistent);
            }

            int idx = 0;
            foreach (var vehicle in vehicles)
            {
                if (vehicle == null) continue;
                _vehicleData[idx] = new VehicleData
                {
                    position = vehicle.transform.position,
                    forward = vehicle.transform.forward,
                    speed = vehicle.m_CarController != null ? vehicle.m_CarController.speed : 0f,
                    desiredSpeed = vehicle.desiredSpeed,
                    stoppedForReason = vehicle.stoppedForReason,
                    crashed = vehicle.crashed,
                    enabled = vehicle.enabled
                };
                // Seeds the output array with the current flag, so the job's result starts from
                // each vehicle's present state.
                _stoppedFlags[idx] = vehicle.stoppedForReason;
                idx++;
            }
        }

        /// <summary>
        /// Runs one parallel job over every snapshot entry; its handle is kept so CompleteJobs can
        /// wait on it before the arrays are read or rebuilt.
        /// </summary>
        private void ScheduleVehicleJob()
        {
            _jobHandles.Clear();

            var job = new VehicleUpdateJob
            {
                vehicleData = _vehicleData,
                stoppedFlags = _stoppedFlags,
                detectionRadius = detectionRadius,
                frontDetectionAngle = frontDetectionAngle,
                RedLightMask = RedLightlayersToStopFor,
                ObjectMask = ObjectlayersToStopFor,
                CarPlayerMask = CarPlayerlayersToStopFor
            };

            // Scheduling with the snapshot length gives one Execute call per vehicle index.
            JobHandle handle = job.Schedule(_vehicleData.Length, jobBatchSize);
            _jobHandles.Add(handle);
        }

        private void CompleteJobs()
        {
            // The list holds every handle scheduled this step; it is cleared after completion so
            // the same handle is never completed twice. A second controller, removed in Awake,
            // never creates it.
            if (!_jobHandles.IsCreated)
                return;
            for (int i = 0; i < _jobHandles.Length; i++)
            {
                _jobHandles[i].Complete();
            }
            _jobHandles.Clear();
        }

        /// <summary>
        /// Completion must come before this runs, as LateUpdate does; reading a native array still
        /// in use by a scheduled job is rejected by Unity's job safety checks.
        /// </summary>
        private void ApplyJobResults()
        {
            // Apply the computed stoppedForReason flags back to vehicles
            int idx = 0;
            foreach (var vehicle in vehicles)
            {
                // Null entries and indices past the array end still advance idx, so later vehicles
                // keep their positions in the enumeration.
                if (vehicle == null || idx >= _stoppedFlags.Length)
                {
                    idx++;
                    continue;
                }
                vehicle.stoppedForReason = _stoppedFlags[idx];
                idx++;
            }
        }

        /// <summary>
        /// Runs the full driving pipeline for one vehicle: reset and reverse check, navigation by
        /// mode, obstacle checks, waypoint speed, then inputs. Disabled or crashed vehicles return
        /// before any of it.
        /// </summary>
        private void UpdateVehicle(TrafficVehicle vehicle)
        {
            if (!vehicle.enabled || vehicle.crashed)
                return;

            // Runs before navigation so reversingNow is already settled when
            // UpdateVehicleWaypoints decides whether to advance.
            CheckReset(vehicle);

            switch (vehicle.navigationMode)
            {
                case NavigationMode.FollowWaypoints:
                    UpdateVehicleWaypoints(vehicle);
                    LookAheadForTurns(vehicle);
                    UpdateNavigatorPosition(vehicle);
                    break;
                case NavigationMode.ChaseTarget:
                    if (vehicle.targetChase != null)
                    {
                        vehicle.Navigator.LookAt(vehicle.targetChase.position);
                        // Only the yaw is kept, so the navigator points at the target's heading on
                        // the flat plane regardless of height difference.
                        vehicle.Navigator.localEulerAngles = new Vector3(0, vehicle.Navigator.localEulerAngles.y, 0);

                        float distanceToTarget = Vector3.Distance(vehicle.transform.position, vehicle.targetChase.position);

                        // Speed comes from the current waypoint, or 80 without one, capped by
                        // globalSpeedLimit; the distance to the target does not change it in this
                        // mode.
                        vehicle.desiredSpeed = Mathf.Min(vehicle.CurrentWaypoint ? vehicle.CurrentWaypoint.targetSpeed : 80, globalSpeedLimit);
                    }
                    else
                    {
                        // Without a target the vehicle falls back to waypoints; the switch applies
                        // from this call, since the check after the switch reads the new mode.
                        vehicle.navigationMode = NavigationMode.FollowWaypoints;
                    }
                    break;
                case NavigationMode.FollowTarget:
                    if (vehicle.targetChase != null)
                    {
                        vehicle.Navigator.LookAt(vehicle.targetChase.position);
                        vehicle.Navigator.localEulerAngles = new Vector3(0, vehicle.Navigator.localEulerAngles.y, 0);

                        float distanceToTarget = Vector3.Distance(vehicle.transform.position, vehicle.targetChase.position);

                        float followSpeed = vehicle.CurrentWaypoint ? vehicle.CurrentWaypoint.targetSpeed : 80;
                        if (distanceToTarget < 30f)
                        {
                            // Scales speed down inside 30 m: at 17.5 m InverseLerp gives 0.5, so
                            // 80 becomes 40; at 5 m or closer the factor is 0 and the car aims to
                            // stop.
                            followSpeed *= Mathf.InverseLerp(5f, 30f, distanceToTarget);
                        }
                        vehicle.desiredSpeed = Mathf.Min(followSpeed, globalSpeedLimit);
                    }
                    else
                    {
                        vehicle.navigationMode = NavigationMode.FollowWaypoints;
                    }
                    break;
                case NavigationMode.Off:
                    return;
            }

            // Call obstacle checks after navigation logic
            CheckForObstacles(vehicle);

            // Only waypoint following takes its speed from the current waypoint here; the chase
            // and follow modes keep the speed they set above.
            if (vehicle.navigationMode == NavigationMode.FollowWaypoints)
                UpdateDesiredSpeed(vehicle);
            CalculateInputs(vehicle);
        }

        /// <summary>
        /// Tracks how long the car has crawled at 5 or less. waitingAtWaypoint rises by 2.5 per
        /// second of such calls and falls by 3 per second once moving; at 1, about 0.4 s of slow
        /// calls, reversing starts if nothing is directly ahead. Reversing ends once speed reaches
        /// 10 or the counter reaches 2.5, about 0.6 s more.
        /// </summary>
        private void CheckReset(TrafficVehicle vehicle)
        {
            // While stopped on purpose the stuck timer and reversal are cleared, so waiting at a
            // light or obstacle never counts as being stuck.
            if (vehicle.crashed || vehicle.stoppedForReason || vehicle.stopNow)
            {
                vehicle.waitingAtWaypoint = 0f;
                vehicle.reversingNow = false;
                return;
            }

            float currentSpeed = Mathf.Abs(vehicle.m_CarController.speed);
            float speedThreshold = 5f;

            if (currentSpeed <= speedThreshold)
            {
                vehicle.waitingAtWaypoint += Time.deltaTime * 2.5f;

                if (vehicle.waitingAtWaypoint >= 1f && !vehicle.reversingNow)
                {
                    // Reversing starts only when the probe finds no collider ahead on the stop
                    // layers.
                    if (!CheckIfObstructed(vehicle))
                    {
                        vehicle.reversingNow = true;
                    }
                }
            }
            else
            {
                vehicle.waitingAtWaypoint = Mathf.Max(0f, vehicle.waitingAtWaypoint - Time.deltaTime * 3f);

                if (vehicle.reversingNow && currentSpeed >= 10f)
                {
                    vehicle.reversingNow = false;
                    vehicle.waitingAtWaypoint = 0f;
                }
            }

            if (vehicle.reversingNow && vehicle.waitingAtWaypoint >= 2.5f)
            {
                vehicle.reversingNow = false;
                vehicle.waitingAtWaypoint = 0f;
            }
        }

        /// <summary>
        /// Probes a 5 m sphere centred 3 m ahead of the vehicle on all three stop layer masks
        /// combined; any overlap counts as obstructed.
        /// </summary>
        private bool CheckIfObstructed(TrafficVehicle vehicle)
        {
            Vector3 origin = vehicle.transform.position;
            Vector3 direction = vehicle.transform.forward;
            float radius = 5f;
            int layerMask = RedLightlayersToStopFor | ObjectlayersToStopFor | CarPlayerlayersToStopFor;

            Collider[] colliders = Physics.OverlapSphere(origin + direction * 3f, radius, layerMask);
            return colliders.Length > 0;
        }

        /// <summary>
        /// Advances along the waypoint chain. The capture radius grows with speed: a waypoint of
        /// radius 2 gives 6 m at rest, 10 m at speed 25 and 14 m at 50 or more.
        /// </summary>
        private void UpdateVehicleWaypoints(TrafficVehicle vehicle)
        {
            if (vehicle == null || vehicle.CurrentWaypoint == null)
                return;

            // While reversing, the current waypoint is held so backing up cannot skip past it.
            if (vehicle.reversingNow)
                return;

            Vector3 vehiclePosition = vehicle.transform.position;
            Vector3 waypointPosition = vehicle.CurrentWaypoint.transform.position;
            float distanceToWaypoint = Vector3.Distance(vehiclePosition, waypointPosition);

            float speedFactor = Mathf.Clamp01(vehicle.m_CarController.speed / 50f);
            float dynamicTransitionRadius = vehicle.CurrentWaypoint.radius * (3f + speedFactor * 4f);

            if (distanceToWaypoint < dynamicTransitionRadius)
            {
                TransitionToNextWaypoint(vehicle);
            }
            else if (vehicle.NextWaypoint != null)
            {
                float distanceToNext = Vector3.Distance(vehiclePosition, vehicle.NextWaypoint.transform.position);

                Vector3 vehicleForward = vehicle.transform.forward;
                Vector3 toCurrentWaypoint = (waypointPosition - vehiclePosition).normalized;
                float dotProduct = Vector3.Dot(vehicleForward, toCurrentWaypoint);

                // Skips the current waypoint when it lies behind the car (dot below -0.05) and the
                // next is closer, or when the car is within three radii of the next while still
                // more than 2.5 radii from the current.
                if ((dotProduct < -0.05f && distanceToNext < distanceToWaypoint) ||
                    (distanceToNext < vehicle.NextWaypoint.radius * 3f && distanceToWaypoint > vehicle.CurrentWaypoint.radius * 2.5f))
                {
                    vehicle.PastWaypoint = vehicle.CurrentWaypoint;
                    vehicle.CurrentWaypoint = vehicle.NextWaypoint;
                    if (vehicle.CurrentWaypoint.nextWaypoint != null)
                    {
                        vehicle.NextWaypoint = vehicle.CurrentWaypoint.nextWaypoint;
                    }
                    else
                    {
                        vehicle.NextWaypoint = null;
                    }

                    LookAheadForTurns(vehicle);
                }
            }

            // Uses the distance measured at the start of this call; beyond 200 m the car is
            // assumed off its route and re-attached to the nearest waypoint.
            if (distanceToWaypoint > 200f)
            {
                FindAndSetClosestWaypoint(vehicle);
            }
        }

        /// <summary>
        /// Scans every waypoint in the scene manager. Those within about 60 degrees of the car's
        /// heading (dot above 0.5) have their distance halved, so one 80 m ahead scores 40 and
        /// beats one 50 m behind.
        /// </summary>
        private void FindAndSetClosestWaypoint(TrafficVehicle vehicle)
        {
            if (RTC_Singleton<RTC_SceneManager>.Instance == null || RTC_Singleton<RTC_SceneManager>.Instance.allWaypoints == null)
                return;

            RTC_Waypoint[] allWaypoints = RTC_Singleton<RTC_SceneManager>.Instance.allWaypoints;
            RTC_Waypoint closest = null;
            float minDistance = float.MaxValue;

            foreach (var waypoint in allWaypoints)
            {
                if (waypoint == null) continue;

                float distance = Vector3.Distance(vehicle.transform.position, waypoint.transform.position);
                Vector3 directionToWP = (waypoint.transform.position - vehicle.transform.position).normalized;
                float dot = Vector3.Dot(vehicle.transform.forward, directionToWP);
                if (dot > 0.5f)
                {
                    distance *= 0.5f;
                }

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closest = waypoint;
                }
            }

            if (closest != null)
            {
                // PastWaypoint is cleared because the new waypoint is not connected to the
                // previous one.
                vehicle.PastWaypoint = null;
                vehicle.CurrentWaypoint = closest;
                vehicle.NextWaypoint = closest.nextWaypoint;
                LookAheadForTurns(vehicle);
            }
        }

        /// <summary>
        /// Moves to the following waypoint when the current one is reached. Any wait value is
        /// written into waitingAtWaypoint, the same field CheckReset uses as its stuck timer. An
        /// interconnection is taken when the flag was set on an earlier transition, which happens
        /// with a 2 in 10 chance.
        /// </summary>
        private void TransitionToNextWaypoint(TrafficVehicle vehicle)
        {
            if (vehicle.CurrentWaypoint == null)
                return;

            vehicle.PastWaypoint = vehicle.CurrentWaypoint;

            if (vehicle.CurrentWaypoint.wait > 0f)
            {
                vehicle.waitingAtWaypoint = vehicle.CurrentWaypoint.wait;
            }

            RTC_Waypoint nextWP = null;
            if (vehicle.interconnecting && vehicle.CurrentWaypoint.interConnectionWaypoint != null)
            {
                nextWP = vehicle.CurrentWaypoint.interConnectionWaypoint;
                vehicle.interconnecting = false;
            }
            else if (vehicle.CurrentWaypoint.nextWaypoint != null)
            {
                nextWP = vehicle.CurrentWaypoint.nextWaypoint;
                // Random.Range with integers excludes the upper bound, so values 0 to 9 come out
                // and 0 or 1 sets the flag.
                if (nextWP.interConnectionWaypoint != null && UnityEngine.Random.Range(0, 10) < 2)
                {
                    vehicle.interconnecting = true;
                }
            }
            else
            {
                // At the end of a chain the vehicle stays on its current waypoint and stopNow
                // makes CalculateInputs brake and hold.
                vehicle.stopNow = true;
                return;
            }

            vehicle.CurrentWaypoint = nextWP;
            // When the flag has just been set, the next waypoint already points down the
            // interconnection, and the following transition takes it and clears the flag.
            vehicle.NextWaypoint = (vehicle.interconnecting && nextWP.interConnectionWaypoint != null)
                ? nextWP.interConnectionWaypoint
                : nextWP.nextWaypoint;
        }

        /// <summary>
        /// Classifies the coming segment by the signed angle about the up axis between the car's
        /// forward and the current-to-next waypoint direction. Above 25 degrees sets willTurnLeft,
        /// below -25 sets willTurnRight, beyond 120 either way sets both, and all flags are cleared
        /// when the current waypoint is over 60 m away.
        /// </summary>
        private void LookAheadForTurns(TrafficVehicle vehicle)
        {
            vehicle.willTurnLeft = false;
            vehicle.willTurnRight = false;

            if (vehicle.CurrentWaypoint == null || vehicle.NextWaypoint == null)
                return;

            Vector3 vehicleForward = vehicle.transform.forward;
            Vector3 directionToNext = (vehicle.NextWaypoint.transform.position - vehicle.CurrentWaypoint.transform.position).normalized;

            float angle = Vector3.SignedAngle(vehicleForward, directionToNext, Vector3.up);

            if (angle > 25f)
                vehicle.willTurnLeft = true;
            else if (angle < -25f)
                vehicle.willTurnRight = true;

            if (Mathf.Abs(angle) > 120f)
            {
                vehicle.willTurnLeft = true;
                vehicle.willTurnRight = true;
            }

            float distanceToCurrentWP = Vector3.Distance(vehicle.transform.position, vehicle.CurrentWaypoint.transform.position);
            if (distanceToCurrentWP > 60f)
            {
                vehicle.willTurnLeft = false;
                vehicle.willTurnRight = false;
            }
        }

        private void UpdateNavigatorPosition(TrafficVehicle vehicle)
        {
            if (vehicle.CurrentWaypoint == null || vehicle.Navigator == null)
                return;

            Vector3 target;
            // Look-ahead is half the speed, clamped to 5–30: speed 40 gives 20 m, and anything at
            // or below 10 gives 5 m.
            float lookAheadDistance = Mathf.Clamp(vehicle.m_CarController.speed * 0.5f, 5f, 30f);

            if (vehicle.willTurnLeft || vehicle.willTurnRight)
            {
                if (vehicle.NextWaypoint != null)
                {
                    Vector3 directionToNextWP = (vehicle.NextWaypoint.transform.position - vehicle.CurrentWaypoint.transform.position).normalized;
                    // For a flagged turn the aim point sits past the current waypoint along the
                    // next segment by half the look-ahead, 10 m at speed 40.
                    target = vehicle.CurrentWaypoint.transform.position + directionToNextWP * lookAheadDistance * 0.5f;
                }
                else
                {
                    target = vehicle.CurrentWaypoint.transform.position;
                }
            }
            else
            {
                if (vehicle.NextWaypoint != null)
                {
                    Vector3 directionToNextWP = (vehicle.NextWaypoint.transform.position - vehicle.CurrentWaypoint.transform.position).normalized;
                    // On straights the aim point is offset from the car itself along the segment
                    // direction, so the car holds that heading.
                    target = vehicle.transform.position + directionToNextWP * lookAheadDistance;
                }
                else
                {
                    target = vehicle.CurrentWaypoint.transform.position;
                }
            }

            vehicle.Navigator.LookAt(target);
            vehicle.Navigator.localEulerAngles = new Vector3(0, vehicle.Navigator.localEulerAngles.y, 0);

            if (vehicle.NavigatorPoint != null)
            {
                vehicle.NavigatorPoint.position = target;
            }
        }

        /// <summary>
        /// Converts the yaw angle to the navigator into a steer value in -1..1. The divisor shrinks
        /// from 50 to 30 as the angle grows: 20 degrees gives about 0.42, 45 degrees gives 1. A
        /// flagged turn multiplies by 1.2, and reversing flips the sign.
        /// </summary>
        private float CalculateSteerInput(TrafficVehicle vehicle)
        {
            if (vehicle.Navigator == null)
                return 0f;

            float relativeAngle = Vector3.SignedAngle(vehicle.transform.forward, vehicle.Navigator.forward, Vector3.up);

            float turnSeverity = Mathf.Abs(relativeAngle) / 180f;
            float adjustedSteeringSensitivity = Mathf.Lerp(50f, 30f, turnSeverity);

            float steer = Mathf.Clamp(relativeAngle / adjustedSteeringSensitivity, -1f, 1f);

            if (vehicle.willTurnLeft || vehicle.willTurnRight)
            {
                steer *= 1.2f;
                steer = Mathf.Clamp(steer, -1f, 1f);
            }

            int reverseMultiplier = vehicle.reversingNow ? -1 : 1;
            steer *= reverseMultiplier;

            return steer;
        }

        /// <summary>
        /// Used only in FollowWaypoints mode. Example: target 60 with one turn flag becomes 36; at
        /// 2.5 radii from the waypoint the factor is 0.5, Lerp gives 0.85, so the result is 30.6,
        /// then capped by globalSpeedLimit.
        /// </summary>
        private void UpdateDesiredSpeed(TrafficVehicle vehicle)
        {
            if (vehicle.CurrentWaypoint == null)
                return;

            float desiredSpeed = vehicle.CurrentWaypoint.targetSpeed;

            float distanceToWaypoint = Vector3.Distance(vehicle.transform.position, vehicle.CurrentWaypoint.transform.position);

            // Adjust desired speed while turning
            if (vehicle.willTurnLeft || vehicle.willTurnRight)
            {
                // Both flags are set only for turns beyond 120 degrees, which get the stronger
                // reduction.
                if (vehicle.willTurnLeft && vehicle.willTurnRight)
                {
                    desiredSpeed *= 0.4f;
                }
                else
                {
                    desiredSpeed *= 0.6f;
                }
            }

            // Reduce desired speed when approaching the waypoint
            if (distanceToWaypoint < vehicle.CurrentWaypoint.radius * 5f)
            {
                float speedReductionFactor = Mathf.Clamp01(distanceToWaypoint / (vehicle.CurrentWaypoint.radius * 5f));
                desiredSpeed *= Mathf.Lerp(0.7f, 1f, speedReductionFactor);
            }

            vehicle.desiredSpeed = Mathf.Min(desiredSpeed, globalSpeedLimit);
        }

        /// <summary>
        /// Turns desired speed into pedal values with a 20-unit band. For desired 50 at speed 40
        /// the throttle is 0.5, halved to 0.25 above speed 30 when a turn flag is set. Being 10
        /// over the target gives brake 0.5, or 0.75 when turning.
        /// </summary>
        private void CalculateInputs(TrafficVehicle vehicle)
        {
            float steer = CalculateSteerInput(vehicle);
            float throttle = 0f;
            float brake = 0f;
            float handbrake = 0f;

            if (!vehicle.stoppedForReason && !vehicle.stopNow && !vehicle.reversingNow)
            {
                float speedDifference = vehicle.desiredSpeed - vehicle.m_CarController.speed;

                if (speedDifference > 0f)
                {
                    throttle = Mathf.Clamp01(speedDifference / 20f);
                    brake = 0f;

                    if (vehicle.m_CarController.speed > 30f && (vehicle.willTurnLeft || vehicle.willTurnRight))
                    {
                        throttle *= 0.5f;
                    }
                }
                else
                {
                    throttle = 0f;
                    brake = Mathf.Clamp01(-speedDifference / 20f);

                    if (vehicle.willTurnLeft || vehicle.willTurnRight)
                    {
                        brake = Mathf.Clamp01(brake * 1.5f);
                    }
                }

                handbrake = 0f;
            }
            else if (vehicle.reversingNow)
            {
                // While reversing, only full brake is sent; the steer value from
                // CalculateSteerInput is already inverted.
                throttle = 0f;
                brake = 1f;
                handbrake = 0f;
            }
            else
            {
                throttle = 0f;
                // When stopped for a reason or stopNow, the handbrake holds the car once speed is
                // 1 or less; above that the footbrake is applied fully.
                if (vehicle.m_CarController.speed <= 1f)
                {
                    brake = 0f;
                    handbrake = 1f;
                }
                else
                {
                    brake = 1f;
                    handbrake = 0f;
                }
            }

            var inputs = new RCCP_Inputs
            {
                steerInput = steer,
                throttleInput = throttle,
                brakeInput = brake,
                handbrakeInput = handbrake
            };

            vehicle.SetInputs(inputs);
        }

        /// <summary>
        /// Clears the stop flag, then runs the checks in priority order: red lights, players,
        /// static objects, AI entities. It stops at the first that sets the flag.
        /// </summary>
        private void CheckForObstacles(TrafficVehicle vehicle)
        {
            vehicle.stoppedForReason = false;

            CheckRedLights(vehicle);
            if (vehicle.stoppedForReason)
                return;

            CheckPlayers(vehicle);
            if (vehicle.stoppedForReason)
                return;

            CheckStaticObstacles(vehicle);
            if (vehicle.stoppedForReason)
                return;

            CheckAIEntities(vehicle);
        }

        private void CheckRedLights(TrafficVehicle vehicle)
        {
            Vector3 origin = vehicle.transform.position;
            Vector3 forward = vehicle.transform.forward;
            float radius = detectionRadius;
            int layerMask = RedLightlayersToStopFor;

            Collider[] hits = Physics.OverlapSphere(origin, radius, layerMask);
            foreach (var collider in hits)
            {
                Vector3 toObject = (collider.transform.position - origin).normalized;
                float dot = Vector3.Dot(forward, toObject);
                // Red lights use a wider test than the other checks: a dot above 0.5 accepts
                // anything within about 60 degrees of forward.
                if (dot > 0.5f)
                {
                    vehicle.stoppedForReason = true;
                    break;
                }
            }
        }

        private void CheckPlayers(TrafficVehicle vehicle)
        {
            Vector3 origin = vehicle.transform.position;
            Vector3 forward = vehicle.transform.forward;
            float radius = detectionRadius;
            int layerMask = CarPlayerlayersToStopFor;

            Collider[] hits = Physics.OverlapSphere(origin, radius, layerMask);
            foreach (var collider in hits)
            {
                Vector3 toObject = (collider.transform.position - origin).normalized;
                // The angle from the dot product of two unit vectors is compared with half of
                // frontDetectionAngle.
                float angle = Mathf.Acos(Vector3.Dot(forward, toObject)) * Mathf.Rad2Deg;
                if (angle < frontDetectionAngle / 2f)
                {
                    vehicle.stoppedForReason = true;
                    break;
                }
            }
        }

        private void CheckStaticObstacles(TrafficVehicle vehicle)
        {
            Vector3 origin = vehicle.transform.position;
            Vector3 forward = vehicle.transform.forward;
            float radius = detectionRadius;
            int layerMask = ObjectlayersToStopFor;

            Collider[] hits = Physics.OverlapSphere(origin, radius, layerMask);
            foreach (var collider in hits)
            {
                Vector3 toObject = (collider.transform.position - origin).normalized;
                float angle = Mathf.Acos(Vector3.Dot(forward, toObject)) * Mathf.Rad2Deg;
                if (angle < frontDetectionAngle / 2f)
                {
                    vehicle.stoppedForReason = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Queries AIManager for entities within detectionRadius instead of using physics overlaps,
        /// and ignores an entry equal to the vehicle itself.
        /// </summary>
        private void CheckAIEntities(TrafficVehicle vehicle)
        {
            if (AIManager.Instance == null)
                return;

            Vector3 origin = vehicle.transform.position;
            Vector3 forward = vehicle.transform.forward;
            float radius = detectionRadius;

            var hitEntities = AIManager.Instance.GetEntitiesInRange(origin, radius);
            foreach (var entity in hitEntities)
            {
                if (entity == vehicle)
                    continue;

                Vector3 toEntity = (entity.transform.position - origin).normalized;
                float angle = Mathf.Acos(Vector3.Dot(forward, toEntity)) * Mathf.Rad2Deg;
                if (angle < frontDetectionAngle / 2f)
                {
                    vehicle.stoppedForReason = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the child objects the steering code relies on. Navigator is the transform whose
        /// heading CalculateSteerInput follows, NavigatorPoint marks the aim point, and Projector
        /// is a 2×1×1 trigger box 2.5 m ahead of the car's origin.
        /// </summary>
        public void CreateNavigator(TrafficVehicle vehicle)
        {
            GameObject navigator = new GameObject("RCCP_Navigator");
            navigator.transform.SetParent(vehicle.transform);
            vehicle.Navigator = navigator.transform;
            vehicle.Navigator.localPosition = Vector3.zero;
            vehicle.Navigator.localRotation = Quaternion.identity;

            GameObject navigatorPoint = new GameObject("RCCP_NavTarget");
            navigatorPoint.transform.SetParent(vehicle.transform);
            vehicle.NavigatorPoint = navigatorPoint.transform;
            vehicle.NavigatorPoint.localPosition = Vector3.zero;
            vehicle.NavigatorPoint.localRotation = Quaternion.identity;

            GameObject projection = new GameObject("Projector");
            projection.transform.SetParent(vehicle.transform);
            vehicle.Projection = projection.AddComponent<BoxCollider>();
            vehicle.Projection.isTrigger = true;
            vehicle.Projection.transform.localPosition = new Vector3(0, 0, 2.5f);
            vehicle.Projection.transform.localRotation = Quaternion.identity;
            vehicle.Projection.transform.localScale = new Vector3(2, 1, 1);
        }

        /// <summary>
        /// Clears stop, turn, crash and waiting state so a respawned or reassigned vehicle starts
        /// driving again, then points the navigator at the current waypoint with yaw only.
        /// </summary>
        public void ResetVehicleNavigation(TrafficVehicle vehicle)
        {
            if (vehicle == null)
                return;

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

            if (vehicle.Navigator != null && vehicle.CurrentWaypoint != null)
            {
                vehicle.Navigator.LookAt(vehicle.CurrentWaypoint.transform);
                vehicle.Navigator.localEulerAngles = new Vector3(0, vehicle.Navigator.localEulerAngles.y, 0);
                if (vehicle.NavigatorPoint != null)
                {
                    vehicle.NavigatorPoint.position = vehicle.transform.position;
                }
            }
        }

        // Burst-compiled job for vehicle update
        [BurstCompile]
        private struct VehicleUpdateJob : IJobParallelFor
        {
            /// <summary>
            /// Per-vehicle snapshot; each Execute reads only its own index.
            /// </summary>
            [ReadOnly] public NativeArray<VehicleData> vehicleData;
            /// <summary>
            /// Written only at the index being executed, as IJobParallelFor permits without extra
            /// attributes.
            /// </summary>
            public NativeArray<bool> stoppedFlags;
            [ReadOnly] public float detectionRadius;
            [ReadOnly] public float frontDetectionAngle;
            [ReadOnly] public LayerMask RedLightMask;
            [ReadOnly] public LayerMask ObjectMask;
            [ReadOnly] public LayerMask CarPlayerMask;

            /// <summary>
            /// Copies each entry's snapshot flag into stoppedFlags, so after completion the array
            /// holds the values taken in PrepareVehicleData.
            /// </summary>
            public void Execute(int index)
            {
                var data = vehicleData[index];

                stoppedFlags[index] = data.stoppedForReason;
            }
        }

        // Struct for job data (Burst compatible)
        [BurstCompile]
        private struct VehicleData
        {
            /// <summary>
            /// Filled from Vector3 through the implicit conversion Unity.Mathematics provides.
            /// </summary>
            public float3 position;
            public float3 forward;
            public float speed;
            public float desiredSpeed;
            public bool stoppedForReason;
            public bool crashed;
            public bool enabled;
        }
    }
}
