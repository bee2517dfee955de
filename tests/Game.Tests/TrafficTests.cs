using System;
using System.Collections.Generic;
using System.Linq;
using FenmeVio.UltraGameCore.CharacterController.Character;
using IxroTro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class TrafficTests
    {
        static TrafficVehicle[] Cars() => Object.FindObjectsByType<TrafficVehicle>(FindObjectsSortMode.None).Where(v => v.IsSpawned).ToArray();
        static TrafficVehicle[] Pooled() => Object.FindObjectsByType<TrafficVehicle>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        static RTC_Waypoint Nearest(Vector3 at) => RTC_Singleton<RTC_SceneManager>.Instance.allWaypoints.OrderBy(w => Flat(w.transform.position, at)).First();

        /// <summary>Runs until that many cars are out, checking each as it appears.</summary>
        static List<TrafficVehicle> RunUntilCars(GameRun run, int count, Action<TrafficVehicle> check = null)
        {
            var seen = new List<TrafficVehicle>();
            Assert.True(run.Host.RunUntil(() =>
            {
                foreach (TrafficVehicle car in Cars().Except(seen).ToList())
                {
                    check?.Invoke(car);
                    seen.Add(car);
                }
                return seen.Count >= count;
            }, 30));
            return seen;
        }

        [Fact]
        public void CarsSpawnFromThePoolOnLanesBetweenTheDistancesAroundThePlayerApartAndFacingAlong()
        {
            using var run = Start("StartHostGame");
            TrafficVehicle[] pooled = Pooled();
            Assert.Equal(5, pooled.Length);
            Assert.All(pooled, v => Assert.False(v.gameObject.activeSelf));
            Vector3 player = Player(0).transform.position;
            List<TrafficVehicle> cars = RunUntilCars(run, 5, car =>
            {
                Assert.Contains(car, pooled);
                Assert.InRange(Flat(car.transform.position, player), 50f, 300f);
                RTC_Waypoint start = Nearest(car.transform.position);
                Assert.True(Flat(start.transform.position, car.transform.position) < 0.5f);
                Vector3 lane = (start.nextWaypoint.transform.position - start.transform.position).normalized;
                Assert.True(Vector3.Dot(car.transform.forward, lane) > 0.99f);
                Assert.All(Cars().Where(other => other != car), other => Assert.True(Flat(other.transform.position, car.transform.position) >= 25f));
            });
            run.Host.Wait(4f);
            Assert.Equal(5, Cars().Length);
            Assert.Equal(new[] { "Sedan", "Sedan", "Sedan", "Van", "Van" }.Select(n => n + " - Player Player(Clone)"), cars.Select(c => c.name).OrderBy(n => n));
            Assert.Equal(cars.OrderBy(c => c.EntityID), AIManager.Instance.GetEntitiesOfType(EntityType.Traffic).OrderBy(c => c.EntityID));
        }

        [Theory]
        [InlineData("IxroTro.PooledPrefabInstanceHandler")]
        [InlineData("FenmeVio.UltraGameCore.PooledPrefabInstanceHandler")]
        public void ThePrefabHandlersHandOutAndTakeBackPooledCars(string handler)
        {
            using var run = Start("StartHostGame");
            GameObject van = TrafficManager.Instance.GetPooledPrefabs()[1].Prefab;
            var pool = (INetworkPrefabInstanceHandler)Activator.CreateInstance(typeof(TrafficManager).Assembly.GetType(handler), van, TrafficManager.Instance);
            NetworkObject car = pool.Instantiate(1, new Vector3(1, 2, 3), Quaternion.identity);
            Assert.Contains(car.GetComponent<TrafficVehicle>(), Pooled());
            Assert.True(car.gameObject.activeSelf);
            Assert.Equal(new Vector3(1, 2, 3), car.transform.position);
            pool.Destroy(car);
            Assert.False(car.gameObject.activeSelf);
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
            pedestrian.transform.position = new Vector3(-120, 0, 90);
            run.Host.Frame();
            Assert.Equal(new AIEntity[] { pedestrian }, ai.GetEntitiesInRange(new Vector3(-120, 0, 80), 10));
            pedestrian.enabled = false;
            Assert.Empty(ai.GetEntitiesOfType(EntityType.Pedestrian));
            Assert.Empty(ai.GetEntitiesInRange(new Vector3(-120, 0, 80), 10));
            Assert.Empty(GameHost.Build.Get<List<PedestrianAI>>(ai.m_PedestrianManager, "pedestrians"));
        }

        [Fact]
        public void TrafficSpawnsAroundEveryPlayerThatPlayerManagerLists()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            var players = new[] { Player(0), Player(1) }.Select(p => p.GetComponent<CharacterLocomotionSAPredicted>()).ToList();
            Assert.Equal(players, PlayerManager.Instance.GetAllPlayers());
            Assert.Equal(new[] { new Vector3(0, 0, 5), new Vector3(0, 0, 5) }, PlayerManager.Instance.GetAllPlayerPositions());
            Assert.Equal(players, AIManager.Instance.debugPlayers);
            List<TrafficVehicle> cars = RunUntilCars(run, 10);
            Assert.Equal(new[] { 5, 5 }, players.Select(p => cars.Count(c => c.AssociatedPlayer == p)));
        }
    }
}
