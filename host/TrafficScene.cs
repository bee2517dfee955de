using System.Linq;
using FCG;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraSeatingController.RCCP;
using IxroTro;
using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>Layers the traffic controller stops for: the traffic lights' stop colliders, obstacles, and the players and their cars
        /// (traffic cars stay on the default layer and stop for each other through the AI registry).</summary>
        public const int StopLayer = 8, ObstacleLayer = 9, CarPlayerLayer = 10;

        /// <summary>Traffic in "Online": waypoint lanes (a loop south of the spawn whose north side runs west through the crossing, and a branch
        /// that leaves its south side and crosses northward, turning into it), the AI registry
        /// with its pedestrian and police managers, the traffic manager with two pooled car prefabs, the traffic controller, the player list,
        /// a pedestrian and a police car.</summary>
        static void Traffic()
        {
            Transform lanes = Obj("TrafficLanes").transform;
            RTC_Waypoint[] loop = Lane(lanes, "Loop", (150, -37), (110, -37), (70, -37), (35, -37), (-20, -37), (-60, -37), (-100, -37), (-150, -37),
                (-150, -80), (-150, -120), (-150, -150), (-100, -150), (-50, -150), (0, -150), (50, -150), (100, -150), (150, -150), (150, -110), (150, -70));
            loop[^1].nextWaypoint = loop[0];
            RTC_Waypoint[] branch = Lane(lanes, "Branch", (3.5f, -125), (3.5f, -100), (3.5f, -75), (3.5f, -55), (3.5f, -37));
            loop[13].interConnectionWaypoint = branch[0];
            branch[^1].nextWaypoint = loop[4];
            // The crossing's stop colliders become triggers; the east lamp's, on the stop layer, holds the loop's westbound cars at their stop line,
            // the south one the branch's northbound cars (the north and west lamps serve no lane).
            Transform crossing = GameObject.Find("Crossing").transform;
            foreach (TrafficLight light in crossing.GetComponentsInChildren<TrafficLight>())
                light.StopCollider.GetComponent<BoxCollider>().isTrigger = light.StopPedestrianCollider.GetComponent<BoxCollider>().isTrigger = true;
            foreach (var (arm, at) in new[] { ("E", new Vector3(15.5f, 0, 3)), ("S", new Vector3(3.5f, 0, -9)) })
            {
                GameObject stop = crossing.Find("TrafficLight_" + arm).GetComponent<TrafficLight>().StopCollider;
                stop.transform.position = crossing.position + at;
                stop.layer = StopLayer;
            }

            GameObject ai = Obj("AIManager");
            Add<AIManager>(ai, ("m_PedestrianManager", ai.AddComponent<PedestrianManager>()), ("m_PoliceManager", ai.AddComponent<PoliceManager>()));
            GameObject traffic = Obj("TrafficManager");
            traffic.AddComponent<NetworkObject>();
            Add<TrafficManager>(traffic, ("pooledPrefabsList", new[] { ("Sedan", 3), ("Van", 2) }
                .Select(c => new TrafficManager.PoolConfigObject { Prefab = TrafficCar(c.Item1), StartAmount = c.Item2 }).ToList()));
            Add<TrafficController>(Obj("TrafficController"), ("RedLightlayersToStopFor", (LayerMask)(1 << StopLayer)),
                ("ObjectlayersToStopFor", (LayerMask)(1 << ObstacleLayer)), ("CarPlayerlayersToStopFor", (LayerMask)(1 << CarPlayerLayer)));
            Obj("PlayerManager").AddComponent<NetworkObject>().gameObject.AddComponent<PlayerManager>();
            Obj("Pedestrian", null, new Vector3(20, 0, -15)).AddComponent<NetworkObject>().gameObject.AddComponent<PedestrianAI>();
            GameObject police = Obj("PoliceCar", null, new Vector3(-30, 0, -15));
            police.AddComponent<NetworkObject>();
            police.AddComponent<PoliceCarController>();
        }

        /// <summary>A lane of waypoints at the given (x, z) points, linked in order by the lane.</summary>
        static RTC_Waypoint[] Lane(Transform parent, string name, params (float x, float z)[] points)
        {
            GameObject lane = Obj(name, parent);
            RTC_Waypoint[] waypoints = points.Select((p, i) => Obj(name + "_" + i, lane.transform, new Vector3(p.x, 0, p.z)).AddComponent<RTC_Waypoint>()).ToArray();
            lane.AddComponent<RTC_Lane>();
            return waypoints;
        }

        /// <summary>A traffic car prefab: body collider, the car controller with its input, the network car controller and TrafficVehicle.</summary>
        static GameObject TrafficCar(string name)
        {
            GameObject car = Prefab(name);
            car.AddComponent<NetworkObject>();
            Add<BoxCollider>(car, ("center", new Vector3(0, 0.75f, 0)), ("size", new Vector3(2, 1.5f, 4.5f)));
            car.AddComponent<RCCP_CarController>();
            car.AddComponent<RCCP_Input>();
            car.AddComponent<RCCP_NetworkCarController_SA_Predicted>();
            car.AddComponent<TrafficVehicle>();
            return car;
        }
    }
}
