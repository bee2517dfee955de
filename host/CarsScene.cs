using System;
using System.Reflection;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraSeatingController;
using FenmeVio.UltraSeatingController.Demo;
using FenmeVio.UltraSeatingController.RCCP;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>One placeholder car per network controller variant and one with RCCP_NetcodeSync and RCCP_NetworkInputs,
        /// put out by CarSpawner (a BoardSourceSpawner) in a row north of the spawn, 8 apart, facing north.</summary>
        static void Cars()
        {
            var cars = new (string name, Type[] components)[]
            {
                ("CarBase", new[] { typeof(RCCP_NetworkCarController) }),
                ("CarAnticipated", new[] { typeof(AnticipatedNetworkTransform), typeof(RCCP_NetworkCarControllerAnticipated) }),
                ("CarCustom", new[] { typeof(RCCP_NetworkCarController_Custom) }),
                ("CarPredicted", new[] { typeof(RCCP_NetworkCarController_SA_Predicted) }),
                ("CarSA", new[] { typeof(RCCP_NetworkCarControllerSA) }),
                ("CarTransform", new[] { typeof(RCCP_AnticipatedVehicleTransform) }),
                ("CarSync", new[] { typeof(RCCP_NetcodeSync), typeof(RCCP_NetworkInputs) }),
            };
            GameObject spawner = Obj("CarSpawner");
            spawner.AddComponent<NetworkObject>();
            var infos = new BoardSourceSpawner.SpawnInfo[cars.Length];
            for (int i = 0; i < cars.Length; i++)
            {
                infos[i] = new BoardSourceSpawner.SpawnInfo { Unlocked = true };
                Set(infos[i], "m_VehiclePrefab", CarPrefab(cars[i].name, cars[i].components));
                Set(infos[i], "m_SpawnPoint", Obj(cars[i].name + "Point", spawner.transform, new Vector3(-72 + 8 * i, 0, 20)).transform);
            }
            Add<BoardSourceSpawner>(spawner, ("m_SpawnInfos", infos));
        }

        /// <summary>A car prefab as the game builds one: the car controller with its body, its input, a body collider, four
        /// wheel colliders (Wheel_FL...) each with its mesh as a child, DemoWheelFixer, a NetworkObject and the given network
        /// components; a variant that syncs wheels gets the meshes (with an AnticipatedNetworkTransform each where it
        /// looks for one).</summary>
        static GameObject CarPrefab(string name, params Type[] networkComponents)
        {
            GameObject car = Prefab(name);
            car.AddComponent<NetworkObject>();
            car.AddComponent<RCCP_CarController>();
            car.AddComponent<RCCP_Input>();
            Add<BoxCollider>(car, ("center", new Vector3(0, 0.6f, 0)), ("size", new Vector3(1.8f, 1.2f, 4.2f)));
            var colliders = new WheelCollider[4];
            var meshes = new Transform[4];
            string[] wheels = { "FL", "FR", "RL", "RR" };
            for (int i = 0; i < 4; i++)
            {
                GameObject wheel = Obj("Wheel_" + wheels[i], car.transform, new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0.4f, i < 2 ? 1.3f : -1.3f));
                colliders[i] = Add<WheelCollider>(wheel, ("radius", 0.35f));
                wheel.AddComponent<RCCP_WheelCollider>();
                meshes[i] = Obj("Mesh", wheel.transform).transform;
            }
            Add<DemoWheelFixer>(car, ("m_WheelColliders", colliders), ("m_WheelMeshes", meshes));
            foreach (Type type in networkComponents)
            {
                Component component = car.AddComponent(type);
                if (component is RCCP_NetworkCarController_SA_Predicted predicted) predicted.m_WheelTransforms = meshes;
                else if (type.GetField("m_Wheels", BindingFlags.Instance | BindingFlags.NonPublic) != null)
                {
                    foreach (Transform mesh in meshes) mesh.gameObject.AddComponent<AnticipatedNetworkTransform>();
                    Set(component, "m_Wheels", meshes);
                }
            }
            return car;
        }
    }
}
