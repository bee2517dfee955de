/*
 * Builds the "Online" scene in code. Online lays down the ground and camera and picks one of two
 * player spawners. It then adds the garage car spawner and the traffic-light clock, and calls the
 * other builders in a fixed order. Crossing, Radio and Cities create child objects and wire them
 * into components by field name through Add and Set. Station and Character supply the radio's
 * track lists and the spawnable character prefabs. ComplexSpawner subscribes to NetworkManager's
 * client-connected event so each newly connected client gets a spawn request sent on its behalf.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FCG;
using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The online world: ground, camera, the player spawner (or, with --spawner=complex, its other form), the garage cars,
        /// the traffic-light clock and a crossing, the radio and the cities.</summary>
        static void Online()
        {
            // A 400 × 400 box one metre thick, centred at y = -0.5, so its top face lies at y = 0,
            // where every spawn point below sits.
            Add<BoxCollider>(Obj("Ground", null, new Vector3(0, -0.5f, 0)), ("size", new Vector3(400, 1, 400)));
            GameObject camera = Obj("MainCamera", null, new Vector3(-10, 5, 0));
            camera.tag = "MainCamera";
            // The camera sits 10 m west and 5 m up, pitched 20° down with a yaw of 90°, so it
            // faces the +x direction.
            camera.transform.rotation = Quaternion.Euler(20, 90, 0);
            camera.AddComponent<Camera>();
            // Only the exact argument "--spawner=complex" picks this branch. It skips
            // PlayerPrefab, so no surfaces exist yet. PlayerWorld then makes them itself because
            // s_Surfaces is still null.
            if (Option("--spawner=complex")) ComplexSpawner();
            else
            {
                GameObject player = PlayerPrefab();
                Transform spawnPoint = Obj("PlayerSpawnPoint", null, new Vector3(0, 0, 5)).transform;
                GameObject spawner = Obj("PlayerSpawner");
                // The NetworkObject goes on before the spawner component, since Netcode network
                // behaviours need one on their object.
                spawner.AddComponent<NetworkObject>();
                Add<PlayerSpawner>(spawner, ("playerPrefab", player), ("defaultSpawnPoint", spawnPoint));
            }
            GameObject car = Prefab("GarageCar");
            car.AddComponent<NetworkObject>();
            GameObject garage = Obj("GarageCarSpawner");
            garage.AddComponent<NetworkObject>();
            // Two car spawn points, 6 m apart along z, parented to the garage so they belong to
            // that spawner.
            Add<GarageCarSpawner>(garage, ("carPrefab", car), ("spawnPoints", new[]
            {
                Obj("CarSpawnPoint1", garage.transform, new Vector3(20, 0, 0)).transform,
                Obj("CarSpawnPoint2", garage.transform, new Vector3(20, 0, 6)).transform,
            }));
            // The component is added through the returned NetworkObject's gameObject, so the clock
            // and its NetworkObject share one object.
            Obj("TrafficLightTimeSync").AddComponent<NetworkObject>().gameObject.AddComponent<TrafficLightTimeSync>();
            // Crossing must run before Traffic, which finds "Crossing" by name and moves its stop
            // colliders.
            Crossing();
            Radio();
            Cities();
            PlayerWorld();
            // Modes runs only for the deathmatch or ctf option. Every other builder runs in either
            // case.
            if (Option("--mode=deathmatch") || Option("--mode=ctf")) Modes();
            Cars();
            Missions();
            Weapons();
            Traffic();
            Navigation();
            Seats();
        }

        /// <summary>A crossing south of the spawn: TrafficLights2 with four arms, each with its lamps and stop colliders.</summary>
        static void Crossing()
        {
            // The crossing centre is 40 m south of the origin.
            GameObject crossing = Obj("Crossing", null, new Vector3(0, 0, -40));
            var lights = crossing.AddComponent<TrafficLights2>();
            // Each arm sits 8 m from the centre, one per compass direction.
            foreach (var (arm, offset) in new[] { ("N", new Vector3(0, 0, 8)), ("S", new Vector3(0, 0, -8)), ("E", new Vector3(8, 0, 0)), ("W", new Vector3(-8, 0, 0)) })
            {
                GameObject go = Obj("TrafficLight_" + arm, crossing.transform, offset);
                // A local function capturing this iteration's go. It makes a 4 × 2 × 1 box
                // collider child of the current arm and returns its GameObject.
                GameObject Stop(string name) => Add<BoxCollider>(Obj(name, go.transform), ("size", new Vector3(4, 2, 1))).gameObject;
                // The field name is built as "trafficLight_" plus the arm letter. The letters N,
                // S, E and W must therefore match TrafficLights2's field names exactly.
                Set(lights, "trafficLight_" + arm, Add<TrafficLight>(go, ("Green", Obj("Green", go.transform)), ("Yellow", Obj("Yellow", go.transform)),
                    ("Red", Obj("Red", go.transform)), ("Pedestrians", Obj("Pedestrians", go.transform)),
                    ("StopCollider", Stop("StopCollider")), ("StopPedestrianCollider", Stop("StopPedestrianCollider"))));
            }
        }

        /// <summary>RadioManager with two stations of placeholder tracks, its two audio sources and texts, and a RadioController with its own.</summary>
        static void Radio()
        {
            Transform canvas = Obj("RadioCanvas").transform;
            GameObject manager = Obj("RadioManager");
            manager.AddComponent<NetworkObject>();
            // Each station's tracks come from Station, and both audio sources live on the manager
            // object itself.
            Add<RadioManager>(manager, ("RadioStations", new List<RadioStation>
            {
                Station("Station A", ("Artist 1", "Track A1", 6), ("Artist 2", "Track A2", 8)),
                Station("Station B", ("Artist 3", "Track B1", 10), ("Artist 4", "Track B2", 7)),
            }), ("radioAudioSource", manager.AddComponent<AudioSource>()), ("radioAudioSource2", manager.AddComponent<AudioSource>()),
                ("stationNameText", Text(canvas, "Station")), ("artistNameText", Text(canvas, "Artist")), ("trackNameText", Text(canvas, "Track")));
            // The controller's texts go under a separate "Controller" child of the same canvas, so
            // they don't share text objects with the manager.
            Transform texts = Obj("Controller", canvas).transform;
            GameObject controller = Obj("RadioController");
            controller.AddComponent<NetworkObject>();
            Add<RadioController>(controller, ("radioAudioSource", controller.AddComponent<AudioSource>()), ("radioAudioSource2", controller.AddComponent<AudioSource>()),
                ("stationNameText", Text(texts, "Station")), ("trackNameText", Text(texts, "Track")), ("artistNameText", Text(texts, "Artist")));
        }

        /// <summary>
        /// Each clip is made at 1000 samples per second with seconds × 1000 samples and no sample
        /// data set. For example, ("Track A1", 6) gives 6000 samples, a 6-second mono clip.
        /// </summary>
        static RadioStation Station(string name, params (string artist, string track, int seconds)[] tracks)
            => new RadioStation
            {
                StationName = name,
                Tracks = tracks.Select(t => new RadioTrack { ArtistName = t.artist, TrackName = t.track, TrackClip = AudioClip.Create(t.track, t.seconds * 1000, 1, 1000, false) }).ToList(),
            };

        /// <summary>CityManager with one city east of the spawn, its spawn point and its trigger, which answers the player's layer; and a CityChunkCreator for the same city.</summary>
        static void Cities()
        {
            GameObject city = Obj("City");
            city.AddComponent<NetworkObject>();
            // Each block's centre height is half its height: 4 tall at y = 2 and 6 tall at y = 3.
            // Both therefore rest on the ground at y = 0.
            foreach (var (at, size) in new[] { (new Vector3(-8, 2, -8), new Vector3(6, 4, 6)), (new Vector3(8, 3, 8), new Vector3(6, 6, 6)) })
            {
                GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.transform.SetParent(city.transform, false);
                block.transform.localPosition = at;
                block.transform.localScale = size;
            }
            EngineLoop.MakeAsset(city);
            GameObject manager = Obj("CityManager");
            manager.AddComponent<NetworkObject>();
            // The trigger is a 40 × 10 × 40 box 60 m east, matching the city spawn point's
            // position.
            GameObject trigger = Obj("CityTrigger", manager.transform, new Vector3(60, 0, 0));
            Add<BoxCollider>(trigger, ("isTrigger", true), ("size", new Vector3(40, 10, 40)));
            // The player layer mask is cast to LayerMask because the trigger's field has that
            // type.
            Add<CityTrigger>(trigger, ("triggerLayers", (LayerMask)PlayerLayers));
            Add<CityManager>(manager, ("cities", new[] { new City { cityName = "East City", cityPrefab = city, triggerObject = trigger, spawnPoint = Obj("CitySpawnPoint", manager.transform, new Vector3(60, 0, 0)).transform } }));
            // The chunk creator is handed the same city prefab object as CityManager's entry.
            Add<CityChunkCreator>(Obj("CityChunkCreator"), ("cityPrefab", city));
        }

        /// <summary>PlayerSpawnerComplex with its male and female models and the toggle button; each client that connects asks for its player, as its copy of the spawner does on spawn.</summary>
        static void ComplexSpawner()
        {
            GameObject go = Obj("PlayerSpawnerComplex");
            go.AddComponent<NetworkObject>();
            var spawner = Add<PlayerSpawnerComplex>(go, ("malePlayerPrefab", Character("MalePlayer")), ("femalePlayerPrefab", Character("FemalePlayer")));
            Button(Obj("OnlineCanvas").transform, "TogglePrefab", spawner.OnTogglePrefabButtonClicked);
            // The RPC is non-public, so it is found by reflection and called directly. Its
            // ServerRpcParams carry the new client's id as the sender, so the request is handled
            // as though that client had sent it.
            MethodInfo request = typeof(PlayerSpawnerComplex).GetMethod("RequestSpawnServerRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            NetworkManager.Singleton.OnClientConnectedCallback += id =>
            {
                // This skips the call if the spawner has been destroyed or isn't spawned, and
                // skips the local client's own id.
                if (spawner && spawner.IsSpawned && id != NetworkManager.Singleton.LocalClientId)
                    request.Invoke(spawner, new object[] { new ServerRpcParams { Receive = { SenderClientId = id } } });
            };
        }

        /// <summary>
        /// A spawnable character prefab: a NetworkObject, a CharacterController centred 1 m up, and
        /// the reconciliation component pointed at that same controller.
        /// </summary>
        static GameObject Character(string name)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<NetworkObject>();
            var controller = Add<CharacterController>(prefab, ("center", new Vector3(0, 1, 0)));
            Add<NetworkCharacterControllerWithReconciliation>(prefab, ("characterController", controller));
            return prefab;
        }
    }
}
