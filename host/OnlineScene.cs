using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The online world: ground, camera, the player spawner (or, with --spawner=complex, its other form) and the garage cars.</summary>
        static void Online()
        {
            Add<BoxCollider>(Obj("Ground", null, new Vector3(0, -0.5f, 0)), ("size", new Vector3(400, 1, 400)));
            GameObject camera = Obj("MainCamera", null, new Vector3(-10, 5, 0));
            camera.tag = "MainCamera";
            camera.transform.rotation = Quaternion.Euler(20, 90, 0);
            camera.AddComponent<Camera>();
            if (Option("--spawner=complex")) ComplexSpawner();
            else
            {
                GameObject player = Prefab("Player");
                player.AddComponent<NetworkObject>();
                player.AddComponent<SmoothAnticipationTransform>();
                Transform spawnPoint = Obj("PlayerSpawnPoint", null, new Vector3(0, 0, 5)).transform;
                GameObject spawner = Obj("PlayerSpawner");
                spawner.AddComponent<NetworkObject>();
                Add<PlayerSpawner>(spawner, ("playerPrefab", player), ("defaultSpawnPoint", spawnPoint));
            }
            GameObject car = Prefab("GarageCar");
            car.AddComponent<NetworkObject>();
            GameObject garage = Obj("GarageCarSpawner");
            garage.AddComponent<NetworkObject>();
            Add<GarageCarSpawner>(garage, ("carPrefab", car), ("spawnPoints", new[]
            {
                Obj("CarSpawnPoint1", garage.transform, new Vector3(20, 0, 0)).transform,
                Obj("CarSpawnPoint2", garage.transform, new Vector3(20, 0, 6)).transform,
            }));
        }

        /// <summary>PlayerSpawnerComplex with its male and female models and the toggle button; each client that connects asks for its player, as its copy of the spawner does on spawn.</summary>
        static void ComplexSpawner()
        {
            GameObject go = Obj("PlayerSpawnerComplex");
            go.AddComponent<NetworkObject>();
            var spawner = Add<PlayerSpawnerComplex>(go, ("malePlayerPrefab", Character("MalePlayer")), ("femalePlayerPrefab", Character("FemalePlayer")));
            Button(Obj("OnlineCanvas").transform, "TogglePrefab", spawner.OnTogglePrefabButtonClicked);
            MethodInfo request = typeof(PlayerSpawnerComplex).GetMethod("RequestSpawnServerRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            NetworkManager.Singleton.OnClientConnectedCallback += id =>
            {
                if (spawner && spawner.IsSpawned && id != NetworkManager.Singleton.LocalClientId)
                    request.Invoke(spawner, new object[] { new ServerRpcParams { Receive = { SenderClientId = id } } });
            };
        }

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
