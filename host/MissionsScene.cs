using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The player's layer (Default), the one the mission zone and the package triggers answer.</summary>
        const int PlayerLayers = 1 << 0;

        /// <summary>A mission zone west of the spawn and two package missions of the backend's "Delivery Run" (id 1), each with its
        /// own spawn point further west: the first picks the package up 8 m north of it and drops it off 8 m south, the second the
        /// other way round.</summary>
        static void Missions()
        {
            var drawn = new Material(Shader.Find("Standard")) { name = "PackageZone" };
            var valid = new Material(Shader.Find("Standard")) { name = "Valid", color = Color.green };
            var invalid = new Material(Shader.Find("Standard")) { name = "Invalid", color = Color.red };
            GameObject zone = Obj("MissionSpawner", null, new Vector3(-10, 1, 5));
            zone.AddComponent<NetworkObject>();
            Add<BoxCollider>(zone, ("isTrigger", true), ("size", new Vector3(4, 2, 4)));
            var mappings = new MissionPrefabMapping[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject mission = Prefab("PackageMission" + (i + 1));
                mission.AddComponent<NetworkObject>();
                mission.AddComponent<PackageMission>();
                foreach (var (name, z) in new[] { ("PickupLocation", 8f - 16 * i), ("DropoffLocation", 16 * i - 8f) })
                {
                    GameObject location = Obj(name, mission.transform, new Vector3(0, 1, z));
                    Add<BoxCollider>(location, ("isTrigger", true), ("size", new Vector3(3, 2, 3)));
                    Add<MeshRenderer>(location, ("m_Materials", new[] { drawn }));
                    Add<PackageTrigger>(location, ("validMaterial", valid), ("invalidMaterial", invalid), ("triggerLayers", (LayerMask)PlayerLayers),
                        ("validationEffect", Obj("Effect", location.transform).AddComponent<ParticleSystem>()));
                }
                mappings[i] = new MissionPrefabMapping();
                Set(mappings[i], "m_MissionPrefab", mission);
                Set(mappings[i], "m_MissionId", 1);
                Set(mappings[i], "m_SpawnPoint", Obj("MissionSpawnPoint" + (i + 1), null, new Vector3(-22 - 12 * i, 0, 5)).transform);
            }
            Add<MissionSpawner>(zone, ("triggerLayers", (LayerMask)PlayerLayers), ("m_MissionPrefabs", mappings));
        }
    }
}
