/*
 * Exercises the traffic system in a hosted game. Pooled TrafficVehicle objects spawn around
 * players and register with AIManager and TrafficController. They follow RTC_Waypoint lanes, stop
 * for red lights and obstacles, reverse when stuck and go back to the pool. Most tests start a
 * host session through Start from OnlineTests and use the helpers at the top: Cars lists vehicles
 * out on the road, RunUntilCars waits for new ones and checks each once, and Drive pins a single
 * car onto a chosen lane. The last tests call WaypointScoreJob and SpatialGrid directly with
 * hand-placed positions, so their results can be worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenmeVio.UltraGameCore.CharacterController.Character;
using IxroTro;
using Unity.Collections;
using Unity.Jobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.OnlineTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class TrafficTests
    {
        /// <summary>
        /// Counts only vehicles spawned on the network, leaving out inactive copies waiting in the
        /// pool.
        /// </summary>
        static TrafficVehicle[] Cars() => Object.FindObjectsByType<TrafficVehicle>(FindObjectsSortMode.None).Where(v => v.IsSpawned).ToArray();
        /// <summary>
        /// Includes inactive objects, so this sees the whole pool, spawned or not.
        /// </summary>
        static TrafficVehicle[] Pooled() => Object.FindObjectsByType<TrafficVehicle>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        /// <summary>
        /// Distance in the horizontal plane, so height differences between cars, waypoints and
        /// players are ignored.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// Picks, from every waypoint the scene manager holds, the one closest in the horizontal
        /// plane.
        /// </summary>
        static RTC_Waypoint Nearest(Vector3 at) => RTC_Singleton<RTC_SceneManager>.Instance.allWaypoints.OrderBy(w => Flat(w.transform.position, at)).First();

        /// <summary>Runs until that many cars are out, checking each as it appears.</summary>
        static List<TrafficVehicle> RunUntilCars(GameRun run, int count, Action<TrafficVehicle> check = null)
        {
            var seen = new List<TrafficVehicle>();
            Assert.True(run.Host.RunUntil(() =>
            {
                // Except drops cars already seen, so each car is checked only once although the
                // condition runs every step. ToList takes a snapshot before seen is changed.
                foreach (TrafficVehicle car in Cars().Except(seen).ToList())
                {
                    check?.Invoke(car);
                    seen.Add(car);
                }
                return seen.Count >= count;
            }, 30));
            return seen;
        }

        /// <summary>One car only, put on a lane at a waypoint facing the next.</summary>
        static TrafficVehicle Drive(GameRun run, string from)
        {
            // With the first pooled prefab set to one and the second to zero, exactly one car
            // spawns.
            TrafficManager.Instance.GetPooledPrefabs()[0].StartAmount = 1;
            TrafficManager.Instance.GetPooledPrefabs()[1].StartAmount = 0;
            TrafficVehicle car = RunUntilCars(run, 1)[0];
            RTC_Waypoint w = GameObject.Find(from).GetComponent<RTC_Waypoint>();
            // The car is placed on waypoint w, facing the next waypoint, with its velocity
            // cleared, so it starts at rest on the lane.
            car.transform.SetPositionAndRotation(w.transform.position, Quaternion.LookRotation(w.nextWaypoint.transform.position - w.transform.position));
            car.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            // Because the car already sits on w, its targets are the two waypoints after it.
            car.CurrentWaypoint = w.nextWaypoint;
            car.NextWaypoint = w.nextWaypoint.nextWaypoint;
            run.Host.Wait(0.1f);
            return car;
        }

        static GameObject Obstacle(Vector3 at, int layer)
        {
            var go = new GameObject("Obstacle") { layer = layer };
            go.transform.position = at;
            // A 4 by 2 by 10 box on the layer the caller gives: the obstacle layer in one test,
            // layer 0 in the reversing test.
            go.AddComponent<BoxCollider>().size = new Vector3(4, 2, 10);
            return go;
        }

        /// <summary>
        /// True while the stop collider under the east light exists; the red-light test reads this
        /// as the light being red.
        /// </summary>
        static bool Red => GameObject.Find("Crossing/TrafficLight_E/StopCollider") != null;

        [Fact]
        public void CarsSpawnFromThePoolOnLanesBetweenTheDistancesAroundThePlayerApartAndFacingAlong()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle[] pooled = Pooled();
            // Five pooled vehicles exist and all are inactive before anything spawns.
            Assert.Equal(5, pooled.Length);
            Assert.All(pooled, v => Assert.False(v.gameObject.activeSelf));
            Vector3 player = Player(0).transform.position;
            List<TrafficVehicle> cars = RunUntilCars(run, 5, car =>
            {
                Assert.Contains(car, pooled);
                // Each new car is 50 to 300 units from the player and within 0.5 of a waypoint. It
                // faces along that waypoint's lane, with a dot product above 0.99 (within about 8
                // degrees), and is at least 25 units from every other car out.
                Assert.InRange(Flat(car.transform.position, player), 50f, 300f);
                RTC_Waypoint start = Nearest(car.transform.position);
                Assert.True(Flat(start.transform.position, car.transform.position) < 0.5f);
                Vector3 lane = (start.nextWaypoint.transform.position - start.transform.position).normalized;
                Assert.True(Vector3.Dot(car.transform.forward, lane) > 0.99f);
                Assert.All(Cars().Where(other => other != car), other => Assert.True(Flat(other.transform.position, car.transform.position) >= 25f));
            });
            // Four seconds later there are still five cars, so the count does not grow past the
            // pool.
            run.Host.Wait(4f);
            Assert.Equal(5, Cars().Length);
            // Sorted by name there are three sedans and two vans, each with the same player
            // suffix.
            Assert.Equal(new[] { "Sedan", "Sedan", "Sedan", "Van", "Van" }.Select(n => n + " - Player Player(Clone)"), cars.Select(c => c.name).OrderBy(n => n));
            // The same five cars are registered with AIManager as traffic.
            Assert.Equal(cars.OrderBy(c => c.EntityID), AIManager.Instance.GetEntitiesOfType(EntityType.Traffic).OrderBy(c => c.EntityID));
        }

        [Fact]
        public void CarsFarFromEveryPlayerGoBackToThePoolAndShuttingDownEmptiesIt()
        {
            using var run = Start("StartHostGame");
            List<TrafficVehicle> cars = RunUntilCars(run, 5);
            // At z 900 the player is far from every car, and half a second is enough for all five
            // to be returned to the pool and dropped from both managers.
            Player(0).transform.position = new Vector3(0, 0, 900);
            run.Host.Wait(0.5f);
            Assert.Empty(Cars());
            Assert.All(cars, c => Assert.False(c.gameObject.activeSelf));
            Assert.Empty(AIManager.Instance.GetEntitiesOfType(EntityType.Traffic));
            Assert.Empty(TrafficController.Instance.vehicles);
            // When the player comes back, the same five objects spawn again, matched by EntityID.
            Player(0).transform.position = new Vector3(0, 0, 5);
            Assert.Equal(cars.OrderBy(c => c.EntityID), RunUntilCars(run, 5).OrderBy(c => c.EntityID));
            run.Run("call NetworkManager CustomNetworkManager.Shutdown false");
            // Shutdown force-despawns each of the five, and afterwards no pooled objects exist at
            // all.
            Assert.Equal(5, run.Log.Count(l => l.StartsWith("Force despawning traffic object: ")));
            Assert.Empty(Pooled());
        }

        [Fact]
        public void CarsSpawnAndGoWithinTheDistancesSetOnTheManager()
        {
            using var run = new GameRun();
            // Reads the private static scene builder so the Online scene can run it and then
            // change the manager's distances before play starts.
            MethodInfo online = typeof(GameHost.Scenes).GetMethod("Online", BindingFlags.NonPublic | BindingFlags.Static);
            SceneManager.RegisterScene("Online", () =>
            {
                online.Invoke(null, null);
                TrafficManager manager = GameObject.Find("TrafficManager").GetComponent<TrafficManager>();
                manager.spawnRadius = 100f;
                manager.despawnDistance = 150f;
            });
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Host.Wait(0.1f);
            run.Run("click MainMenuCanvas/NetworkButtons/StartHostGame");
            Vector3 player = new Vector3(0, 0, 5);
            // Cars now land 50 to 100 units away: the upper bound follows spawnRadius while the
            // lower one stays at 50.
            RunUntilCars(run, 3, car => Assert.InRange(Flat(car.transform.position, player), 50f, 100f));
            // 200 units is past the 150 despawn distance.
            Player(0).transform.position = new Vector3(0, 0, 200);
            run.Host.Wait(0.5f);
            Assert.Empty(Cars());
        }

        [Theory]
        [InlineData("IxroTro.PooledPrefabInstanceHandler")]
        [InlineData("FenmeVio.UltraGameCore.PooledPrefabInstanceHandler")]
        public void ThePrefabHandlersHandOutAndTakeBackPooledCars(string handler)
        {
            using var run = Start("StartHostGame");
            GameObject van = TrafficManager.Instance.GetPooledPrefabs()[1].Prefab;
            // The handler type is looked up by name in the TrafficManager assembly and built with
            // the van prefab and the manager as arguments.
            var pool = (INetworkPrefabInstanceHandler)Activator.CreateInstance(typeof(TrafficManager).Assembly.GetType(handler), van, TrafficManager.Instance);
            NetworkObject car = pool.Instantiate(1, new Vector3(1, 2, 3), Quaternion.identity);
            Assert.Contains(car.GetComponent<TrafficVehicle>(), Pooled());
            Assert.True(car.gameObject.activeSelf);
            Assert.Equal(new Vector3(1, 2, 3), car.transform.position);
            pool.Destroy(car);
            Assert.False(car.gameObject.activeSelf);
            // After Destroy deactivates the car, the next Instantiate hands back the same object,
            // and the pool still counts five.
            Assert.Same(car, pool.Instantiate(1, Vector3.zero, Quaternion.identity));
            Assert.Equal(5, Pooled().Length);
        }

        [Fact]
        public void EntitiesRegisterWithTheirManagersAndDeregisterWhenDisabled()
        {
            using var run = Start("StartHostGame");
            AIManager ai = AIManager.Instance;
            var pedestrian = Object.FindObjectOfType<PedestrianAI>();
            var police = Object.FindObjectOfType<PoliceCarController>();
            Assert.Equal(new AIEntity[] { pedestrian }, ai.GetEntitiesOfType(EntityType.Pedestrian));
            Assert.Equal(new AIEntity[] { police }, ai.GetEntitiesOfType(EntityType.PoliceCar));
            Assert.Equal(new[] { pedestrian }, GameHost.Build.Get<List<PedestrianAI>>(ai.m_PedestrianManager, "pedestrians"));
            Assert.Equal(new[] { police }, GameHost.Build.Get<List<PoliceCarController>>(ai.m_PoliceManager, "policeCars"));
            // The pedestrian is moved and one frame passes before the range query, which finds it
            // exactly 10 units from the query point.
            pedestrian.transform.position = new Vector3(-120, 0, 90);
            run.Host.Frame();
            Assert.Equal(new AIEntity[] { pedestrian }, ai.GetEntitiesInRange(new Vector3(-120, 0, 80), 10));
            // Disabling deregisters at once, with no frame in between: from AIManager's type
            // lookup, from its range queries and from the pedestrian manager's list.
            pedestrian.enabled = false;
            Assert.Empty(ai.GetEntitiesOfType(EntityType.Pedestrian));
            Assert.Empty(ai.GetEntitiesInRange(new Vector3(-120, 0, 80), 10));
            Assert.Empty(GameHost.Build.Get<List<PedestrianAI>>(ai.m_PedestrianManager, "pedestrians"));
        }

        [Fact]
        public void TrafficSpawnsAroundEveryPlayerThatPlayerManagerLists()
        {
            using var run = Start("StartHostGame");
            // A client joins, so there are two players.
            run.Run("connect");
            var players = new[] { Player(0), Player(1) }.Select(p => p.GetComponent<CharacterLocomotionSAPredicted>()).ToList();
            Assert.Equal(players, PlayerManager.Instance.GetAllPlayers());
            Assert.Equal(players.Select(p => p.transform.position), PlayerManager.Instance.GetAllPlayerPositions());
            Assert.Equal(players, AIManager.Instance.debugPlayers);
            List<TrafficVehicle> cars = RunUntilCars(run, 10);
            // The ten cars split five per player, going by AssociatedPlayer.
            Assert.Equal(new[] { 5, 5 }, players.Select(p => cars.Count(c => c.AssociatedPlayer == p)));
        }
    
        [Fact]
        public void ACarFollowsItsLaneAtItsSpeedAndIsHeldAtTheRedLightUntilGreen()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle car = Drive(run, "Loop_2");
            var route = new List<string>();
            bool Step(Func<bool> until) => run.Host.RunUntil(() =>
            {
                // Records each waypoint name once, when the car moves on to it.
                if (route.LastOrDefault() != car.CurrentWaypoint.name) route.Add(car.CurrentWaypoint.name);
                // When the car is more than 12 units from its waypoint, desired speed must be 30
                // if a turn is flagged and 50 otherwise, to three decimals.
                if (Flat(car.transform.position, car.CurrentWaypoint.transform.position) > 12f)
                    Assert.Equal(car.willTurnLeft || car.willTurnRight ? 30f : 50f, car.desiredSpeed, 3);
                return until();
            }, 20);
            // The first stop is at the red light, between x 17.5 and 30.
            Assert.True(Step(() => car.stoppedForReason && car.m_CarController.speed < 0.5f));
            Assert.True(Red);
            Assert.InRange(car.transform.position.x, 17.5f, 30f);
            Assert.True(Step(() =>
            {
                // While held at red the car must not count as stuck: it does not reverse and its
                // waiting timer stays at zero.
                Assert.True(car.stoppedForReason && !car.reversingNow && car.waitingAtWaypoint == 0f);
                return !Red;
            }));
            // The light turns green only after 13.4 s of game time.
            Assert.True(Time.time > 13.4f);
            Assert.True(Step(() => car.CurrentWaypoint.name == "Loop_9"));
            // The route is the next seven loop waypoints in order, with none skipped.
            Assert.Equal(new[] { "Loop_3", "Loop_4", "Loop_5", "Loop_6", "Loop_7", "Loop_8", "Loop_9" }, route);
            // This car is the only one in the controller's update queue.
            Assert.Equal(new[] { car }, TrafficController.Instance.updateQueue);
        }

        [Fact]
        public void ACarThatDrawsTheInterconnectionTurnsOntoTheBranch()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle car = Drive(run, "Loop_11");
            // Setting interconnecting sends the car onto the branch, which heads along +z.
            car.interconnecting = true;
            Assert.True(run.Host.RunUntil(() => car.CurrentWaypoint.name == "Branch_1", 20));
            Assert.True(Vector3.Dot(car.transform.forward, Vector3.forward) > 0.9f);
        }

        [Fact]
        public void ACarStopsBehindAnObstacleAndGoesOnOnceItIsGone()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle car = Drive(run, "Loop_0");
            // The obstacle sits on the scene's obstacle layer, ahead of the car, which drives
            // toward smaller x.
            GameObject obstacle = Obstacle(new Vector3(80, 1, -37), GameHost.Scenes.ObstacleLayer);
            Assert.True(run.Host.RunUntil(() => car.stoppedForReason && car.m_CarController.speed < 0.5f, 20));
            run.Host.Wait(3f);
            // The car is stopped short of the obstacle, between x 84 and 95, and still not counted
            // as stuck after three seconds.
            Assert.InRange(car.transform.position.x, 84f, 95f);
            Assert.True(car.stoppedForReason && !car.reversingNow && car.waitingAtWaypoint == 0f);
            Object.Destroy(obstacle);
            run.Host.Wait(3f);
            // Once the obstacle is destroyed the car drives on past x 75.
            Assert.True(car.transform.position.x < 75f);
        }

        [Fact]
        public void AStuckCarReversesOnceItsTimerReachesOneUntilItIsFastOrTheTimerReachesTwoAndAHalf()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle car = Drive(run, "Loop_0");
            Obstacle(new Vector3(80, 1, -37), 0);
            // Stalled here means past x 86 and below speed 1. The time and x at that moment are
            // kept for the checks below.
            Assert.True(run.Host.RunUntil(() => car.transform.position.x < 86f && car.m_CarController.speed < 1f, 20));
            float stuck = Time.time, x = car.transform.position.x;
            Assert.True(run.Host.RunUntil(() => car.reversingNow, 5));
            // Reversing begins 0.35 to 0.5 s after the car first stalls.
            Assert.InRange(Time.time - stuck, 0.35f, 0.5f);
            Assert.True(run.Host.RunUntil(() => !car.reversingNow, 5));
            // Reversing moves the car back toward larger x by more than 0.5, and the waiting timer
            // is zero when it ends.
            Assert.True(car.transform.position.x > x + 0.5f);
            Assert.True(Mathf.Abs(car.m_CarController.speed) >= 10f || car.waitingAtWaypoint == 0f);
            Assert.Equal(0f, car.waitingAtWaypoint);
        }
    
        [Fact]
        public void ACarFollowingATargetSlowsWithTheDistanceAndStaysShortOfIt()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle car = Drive(run, "Loop_0");
            Transform leader = new GameObject("Leader").transform;
            // The leader sits 20 units ahead, and closest tracks the smallest gap seen.
            leader.position = car.transform.position + car.transform.forward * 20f;
            car.targetChase = leader;
            car.navigationMode = TrafficController.NavigationMode.FollowTarget;
            float closest = 20f;
            // RunUntil must time out: within a limit of 6 the gap never drops below 3, yet it does
            // close to under 8.
            Assert.False(run.Host.RunUntil(() => (closest = Mathf.Min(closest, Flat(car.transform.position, leader.position))) < 3f, 6));
            Assert.True(closest < 8f);
        }

        [Fact]
        public void ASecondControllerRemovesItselfWithoutAnError()
        {
            using var run = Start("StartHostGame");
            TrafficController first = TrafficController.Instance;
            int logged = run.Log.Count;
            // The second controller removes itself within one frame. Unity's overloaded == reports
            // the destroyed component as null.
            TrafficController second = new GameObject("TrafficController").AddComponent<TrafficController>();
            run.Host.Frame();
            Assert.True(second == null);
            Assert.Same(first, TrafficController.Instance);
            // No exception is logged after the second controller is added.
            Assert.DoesNotContain(run.Log.Skip(logged), l => l.StartsWith("Exception"));
        }

        [Fact]
        public void SpawnPointsScoreOnlyFromTheMinimumToTheMaximumDistanceWithAWayOnBestAheadAtMidRange()
        {
            // Seven points along z around a player at the origin facing +z. Only the last point
            // has no next waypoint.
            float[] at = { 49f, 50f, 150f, 300f, 301f, -150f, 150f };
            var positions = new NativeArray<Vector3>(at.Length, Allocator.TempJob);
            var onward = new NativeArray<bool>(at.Length, Allocator.TempJob);
            var scores = new NativeArray<float>(at.Length, Allocator.TempJob);
            for (int i = 0; i < at.Length; i++)
            {
                positions[i] = new Vector3(0, 0, at[i]);
                onward[i] = i < at.Length - 1;
            }
            new TrafficManager.WaypointScoreJob
            {
                // The distance bounds are squared: 2500 and 90000 stand for 50 and 300.
                WaypointPositions = positions, PlayerPosition = Vector3.zero, PlayerForward = Vector3.forward,
                MinSqrDistance = 50f * 50f, MaxSqrDistance = 300f * 300f, HasNextWaypoint = onward, Scores = scores,
            }.Schedule(at.Length, 64).Complete();
            // Points at 49 and 301 are out of range and score -1, as does 150 without a next
            // waypoint. The same 150 with one scores 0.9, ahead of 50 at 0.7333, 300 at 0.65 and
            // 150 behind the player at 0.55.
            float[] expected = { -1f, 0.7333f, 0.9f, 0.65f, -1f, 0.55f, -1f };
            for (int i = 0; i < at.Length; i++) Assert.Equal(expected[i], scores[i], 4);
        }

        [Fact]
        public void TheGridAnswersRangesByTypeCellsDensityAndCrowdingFromThePositions()
        {
            using var run = Start("StartHostGame");
            var pedestrian = Object.FindObjectOfType<PedestrianAI>();
            var police = Object.FindObjectOfType<PoliceCarController>();
            // Grid cells are 50 units wide.
            var grid = new SpatialGrid(50f);
            pedestrian.transform.position = new Vector3(-10, 0, 10);
            police.transform.position = new Vector3(-40, 0, 20);
            grid.UpdateEntityPosition(pedestrian);
            grid.UpdateEntityPosition(police);
            Vector3 at = new Vector3(-10, 0, 20);
            // From (-10,0,20) the pedestrian is exactly 10 away and counts. The police car is 30
            // away and only enters the result at range 30.
            Assert.Equal(new AIEntity[] { pedestrian }, grid.GetEntitiesInRange(at, 10f));
            Assert.Equal(new AIEntity[] { police }, grid.GetEntitiesInRange(at, 30f, EntityType.PoliceCar));
            Assert.Equal(2, grid.GetEntitiesInRange(at, 30f).Count);
            // (-49,0,49) shares a cell with both entities, while (1,0,1) lies in another cell.
            Assert.Equal(2, grid.GetEntitiesInCell(new Vector3(-49, 0, 49)).Count);
            Assert.Empty(grid.GetEntitiesInCell(new Vector3(1, 0, 1)));
            // Density is the count over the circle's area: 2 over pi times 30 squared.
            Assert.Equal(2f / (Mathf.PI * 900f), grid.GetDensity(at, 30f), 6);
            // Two entities meet a limit of 2, but counting pedestrians alone gives only one.
            Assert.True(grid.IsAreaOvercrowded(at, 30f, 2));
            Assert.False(grid.IsAreaOvercrowded(at, 30f, 2, EntityType.Pedestrian));
            // Updating after the move takes the police car out of its old cell and puts it into
            // the other one.
            police.transform.position = new Vector3(10, 0, 10);
            grid.UpdateEntityPosition(police);
            Assert.Equal(new AIEntity[] { pedestrian }, grid.GetEntitiesInCell(new Vector3(-49, 0, 49)));
            Assert.Equal(new AIEntity[] { police }, grid.GetEntitiesInCell(new Vector3(1, 0, 1)));
            // Removing the pedestrian empties its cell.
            grid.RemoveEntity(pedestrian);
            Assert.Empty(grid.GetEntitiesInCell(new Vector3(-49, 0, 49)));
        }
    }
}
