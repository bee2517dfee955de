using System.Collections.Generic;
using System.Reflection;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Objects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>What the player meets in "Online": the surface manager, a pavement and a grass strip north of the spawn, a wall
        /// far ahead, two respawn points, a health pickup, the prefab and scene tile streamers (tiles every 40 m northward), the
        /// state tester, and the look requests of the clients that connect.</summary>
        static void PlayerWorld()
        {
            if (s_Surfaces == null) MakeSurfaces();
            GameObject surfaces = Obj("SurfaceManager");
            Add<SurfaceManager>(surfaces, ("m_SurfaceDatabase", new List<SurfaceType>(s_Surfaces)));
            Patch("Pavement", new Vector3(0, -0.49f, 10), new Vector3(20, 1, 40), s_Surfaces[0]);
            Patch("Grass", new Vector3(0, -0.49f, 50), new Vector3(20, 1, 40), s_Surfaces[1]);
            Add<BoxCollider>(Obj("Wall", null, new Vector3(0, 2, 95)), ("size", new Vector3(40, 4, 1)));
            Obj("RespawnPoint1", null, new Vector3(-6, 0, 0)).AddComponent<SpawnPoint>();
            Obj("RespawnPoint2", null, new Vector3(6, 0, 0)).AddComponent<SpawnPoint>();

            GameObject pickup = Obj("HealthPickup", null, new Vector3(4, 0, 5));
            pickup.AddComponent<NetworkObject>();
            Add<BoxCollider>(pickup, ("isTrigger", true), ("center", new Vector3(0, 1, 0)), ("size", new Vector3(1, 2, 1)));
            pickup.AddComponent<HealthPickup>();

            var tiles = new List<PrefabChunkStreamer.ChunkDefinition>();
            var sceneTiles = new List<SceneChunkStreamer.ChunkDefinition>();
            for (int z = 0; z < 4; z++)
            {
                GameObject tile = Prefab("Tile");
                Obj("Marker", tile.transform, new Vector3(0, 0.5f, 0));
                tiles.Add(new PrefabChunkStreamer.ChunkDefinition { coord = new Vector2Int(0, z), chunkPrefab = tile });
                string scene = "SceneTile_1_" + z;
                Vector3 at = new Vector3(40, 0, z * 40);
                SceneManager.RegisterScene(scene, () => Obj(scene, null, at));
                sceneTiles.Add(new SceneChunkStreamer.ChunkDefinition { coord = new Vector2Int(1, z), scenePath = scene });
            }
            // The scene tiles lie one column east, so the scene streamer's offset brings the player's x onto that column.
            Streamer<PrefabChunkStreamer>(("chunkDefinitions", tiles));
            Streamer<SceneChunkStreamer>(("chunkDefinitions", sceneTiles), ("offset", new Vector2(40, 0)));
            Obj("StateTester").AddComponent<StateTester>();

            // Each client that connects asks for the stored looks from its copies of the characters already there, as their
            // customizers do when they spawn on that client.
            MethodInfo request = typeof(NetworkCharacterCustomizer).GetMethod("RequestCharacterDataServerRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            NetworkManager.Singleton.OnClientConnectedCallback += id =>
            {
                if (!surfaces) return;
                foreach (var customizer in Object.FindObjectsByType<NetworkCharacterCustomizer>(FindObjectsSortMode.None))
                    if (customizer.IsSpawned && customizer.OwnerClientId != id)
                        request.Invoke(customizer, new object[] { new ServerRpcParams { Receive = { SenderClientId = id } } });
            };
        }

        static void Patch(string name, Vector3 at, Vector3 size, SurfaceType surface)
        {
            GameObject patch = Obj(name, null, at);
            Add<BoxCollider>(patch, ("size", size));
            Add<SurfaceTypeOverride>(patch, ("m_OverrideSurface", surface));
        }

        /// <summary>A tile streamer on a 40 m grid: tiles load within 30 m and unload beyond 45 m, checked every half second.</summary>
        static void Streamer<T>(params (string field, object value)[] fields) where T : MonoBehaviour
        {
            T streamer = Add<T>(Obj(typeof(T).Name), fields);
            foreach (var (field, value) in new (string, object)[] { ("chunkSize", 40f), ("loadDistance", 30f), ("unloadDistance", 45f) })
                Set(streamer, field, value);
        }
    }
}
