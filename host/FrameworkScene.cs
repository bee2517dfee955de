using System.Collections.Generic;
using System.Linq;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Extras;
using FenmeVio.UltraGameCore.Utility;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The shared framework at work: a state object, surfaces under falling balls, items, a hosted game.</summary>
        static void Framework()
        {
            Obj("FrameworkPanel").AddComponent<FrameworkPanel>();

            // Sprint turns the state object's colour green, unless Crouch is active.
            var sprint = Asset<StatePreset>("SprintPreset", ("m_StateName", "Sprint"), ("m_TargetType", typeof(StateObjectBoilerPlate).FullName),
                ("m_PropertyOverrides", new List<PropertyOverride> { new PropertyOverride { PropertyName = "SomeTestColor", ValueType = ValueTypeEnum.Color, ColorValue = Color.green } }));
            Add<StateObjectBoilerPlate>(Obj("StateObject"), ("m_StateEntries", new List<StateEntry> {
                new StateEntry { StateName = "Sprint", Preset = sprint, BlockedBy = new List<string> { "Crouch" } }, new StateEntry { StateName = "Crouch" } }));

            // Four floors, each known by another rule (override, material, texture, physics material), a ball above each.
            var concrete = new Material(Shader.Find("Standard")) { name = "Concrete" };
            var painted = new Material(Shader.Find("Standard")) { name = "Painted", mainTexture = new Texture2D(8, 8) { name = "MetalTexture" } };
            var wood = new PhysicsMaterial { name = "Wood" };
            SurfaceType[] surfaces = {
                Asset<SurfaceType>("Concrete", ("m_SurfaceName", "Concrete"), ("m_ID", 0), ("m_AssociatedMaterials", new[] { concrete })),
                Asset<SurfaceType>("Metal", ("m_SurfaceName", "Metal"), ("m_ID", 1), ("m_AssociatedTextures", new Texture[] { painted.mainTexture })),
                Asset<SurfaceType>("Wood", ("m_SurfaceName", "Wood"), ("m_ID", 2), ("m_AssociatedPhysicsMaterials", new[] { wood })),
                Asset<SurfaceType>("Carpet", ("m_SurfaceName", "Carpet"), ("m_ID", 3)) };
            Add<SurfaceManager>(Obj("SurfaceManager"), ("m_SurfaceDatabase", surfaces.ToList()));
            GameObject decal = Prefab("Decal");
            var impact = Asset<ImpactType>("BallImpact", ("m_Responses", surfaces.Select(s => Response(s, decal)).ToList()));
            (string name, Material material, PhysicsMaterial physics, SurfaceType over)[] floors = {
                ("ConcreteFloor", concrete, null, null), ("MetalFloor", painted, null, null), ("WoodFloor", null, wood, null), ("CarpetFloor", concrete, wood, surfaces[3]) };
            for (int i = 0; i < floors.Length; i++)
            {
                GameObject floor = Obj(floors[i].name, null, new Vector3(i * 5f, 0f, 0f));
                Add<BoxCollider>(floor, ("size", new Vector3(4f, 0.2f, 4f)), ("center", new Vector3(0f, -0.1f, 0f)), ("sharedMaterial", floors[i].physics));
                if (floors[i].material != null) Add<MeshRenderer>(floor, ("m_Materials", new[] { floors[i].material }));
                if (floors[i].over != null) Add<SurfaceTypeOverride>(floor, ("m_OverrideSurface", floors[i].over));
                GameObject ball = Obj("Ball" + i, null, new Vector3(i * 5f, 2f, 0f));
                Add<SphereCollider>(ball, ("radius", 0.25f));
                Add<ImpactSource>(ball, ("m_ImpactType", impact), ("m_AudioSource", ball.AddComponent<AudioSource>()));
            }

            // Items under a root, found by their ids.
            Transform items = Obj("Items").transform;
            foreach (var (name, id) in new[] { ("Pistol", 7), ("Rifle", 8) }) Add<ItemIdentifier>(Obj(name, items), ("m_ItemID", id));

            // A game to host, and a plain object that the server spawns once it runs.
            GameObject network = Obj("NetworkManager");
            network.AddComponent<NetworkManager>().NetworkConfig.NetworkTransport = network.AddComponent<UnityTransport>();
            Add<NetworkizeOnAwake>(Obj("Crate", null, new Vector3(0f, 0f, 5f)), ("m_AssignToFirstClient", true));
        }

        static T Asset<T>(string name, params (string field, object value)[] fields) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            foreach (var (field, value) in fields) Set(asset, field, value);
            return asset;
        }

        /// <summary>A surface's response: its own clip and dust effect, and the shared decal.</summary>
        static ImpactResponse Response(SurfaceType surface, GameObject decal)
        {
            var response = new ImpactResponse();
            Set(response, "m_Surface", surface);
            Set(response, "m_AudioClips", new[] { AudioClip.Create(surface.name + "Hit", 4410, 1, 44100, false) });
            Set(response, "m_EffectPrefabs", new[] { Prefab(surface.name + "Dust") });
            Set(response, "m_DecalPrefab", decal);
            return response;
        }
    }

    /// <summary>
    /// The framework scene's panel: what the game's own UI would call into the shared framework, as
    /// public methods for `call`; it logs the chat signals and network relays it hears.
    /// </summary>
    public class FrameworkPanel : MonoBehaviour
    {
        void Awake()
        {
            SignalDispatcher.RegisterSignal<string, bool>("ChatMessage", OnChat);
            NetworkCallbacks.OnServerStarted += OnServerStarted;
            NetworkCallbacks.OnClientConnected += OnClientConnected;
            NetworkCallbacks.OnClientDisconnected += OnClientDisconnected;
            NetworkCallbacks.OnServerStopped += OnServerStopped;
        }

        void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<string, bool>("ChatMessage", OnChat);
            NetworkCallbacks.OnServerStarted -= OnServerStarted;
            NetworkCallbacks.OnClientConnected -= OnClientConnected;
            NetworkCallbacks.OnClientDisconnected -= OnClientDisconnected;
            NetworkCallbacks.OnServerStopped -= OnServerStopped;
        }

        void OnChat(string message, bool _) => Debug.Log("Chat: " + message);
        void OnServerStarted() => Debug.Log("NetworkCallbacks: server started");
        void OnClientConnected(ulong clientId) => Debug.Log("NetworkCallbacks: client " + clientId + " connected");
        void OnClientDisconnected() => Debug.Log("NetworkCallbacks: a client disconnected");
        void OnServerStopped() => Debug.Log("NetworkCallbacks: server stopped");

        public void SetState(string stateName, bool active) => StateManager.SetState(stateName, active);

        public void Chat(string message) => MPDebug.Log(message);

        public string FindItem(string rootPath, int id) => ItemIdentifierManager.GetItemInRootByID(Host.Find(rootPath).transform, id)?.name;
    }
}
