// Stand-in for Netcode for GameObjects' NetworkManager: one process is the server and its clients, no sockets;
// ConnectFakeClient/DisconnectFakeClient play further clients.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public enum ConnectionEvent { ClientConnected, PeerConnected, ClientDisconnected, PeerDisconnected }
    public struct ConnectionEventData
    {
        public ConnectionEvent EventType;
        public ulong ClientId;
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }
    public class VisibilityChangeException : Exception { public VisibilityChangeException(string message) : base(message) { } }

    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    [Serializable]
    public class NetworkPrefabs
    {
        [SerializeField] List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
        public void Add(NetworkPrefab prefab) => prefabs.Add(prefab);
    }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = 30;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        static NetworkManager singleton;

        /// <summary>The running manager: set when one is enabled or started, else the first one in the loaded scenes.</summary>
        public static NetworkManager Singleton
        {
            get
            {
                if (singleton == null) singleton = FindFirstObjectByType<NetworkManager>();
                return singleton;
            }
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        [NonSerialized] readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] ulong nextClientId = 1;
        [NonSerialized] NetworkSpawnManager spawnManager;
        [NonSerialized] NetworkSceneManager sceneManager;
        [NonSerialized] NetworkPrefabHandler prefabHandler;
        [NonSerialized] NetworkTickSystem tickSystem;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsApproved { get; private set; }
        public ulong LocalClientId { get; private set; }

        public NetworkSpawnManager SpawnManager => spawnManager ??= new NetworkSpawnManager(this);
        public NetworkSceneManager SceneManager => sceneManager ??= new NetworkSceneManager(this);
        public NetworkPrefabHandler PrefabHandler => prefabHandler ??= new NetworkPrefabHandler();
        public NetworkTickSystem NetworkTickSystem => tickSystem ??= new NetworkTickSystem(NetworkConfig.TickRate);
        public NetworkTime ServerTime => NetworkTickSystem.ServerTime;
        public NetworkTime LocalTime => NetworkTickSystem.LocalTime;

        /// <summary>
        /// In this stub the dictionary is readable on any side, including a client. In Netcode,
        /// reading ConnectedClients on a client throws NotServerException.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => clients.Values.ToList();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<NetworkManager, ConnectionEventData> OnConnectionEvent;

        void OnEnable()
        {
            if (singleton == null) singleton = this;
        }

        public bool StartHost() => StartNetwork(true, true);
        public bool StartServer() => StartNetwork(true, false);
        public bool StartClient() => StartNetwork(false, true);

        /// <summary>
        /// In this stub there is no transport or handshake. A client counts as connected and
        /// approved as soon as this returns, and its connected callbacks run before the method
        /// ends. A client-only start takes id 1 here instead of an id the server assigns.
        /// </summary>
        bool StartNetwork(bool server, bool client)
        {
            if (IsListening)
            {
                Debug.LogError("Cannot start " + (server ? client ? "Host" : "Server" : "Client") + " while an instance is already running");
                return false;
            }
            singleton = this;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            nextClientId = 1;
            // With server false this gives 1 and moves nextClientId to 2. Fake clients on a server
            // start from 1.
            LocalClientId = server ? ServerClientId : nextClientId++;
            tickSystem = new NetworkTickSystem(NetworkConfig.TickRate);
            EngineLoop.BeforeUpdate += NetworkUpdate;
            if (client)
            {
                IsApproved = IsConnectedClient = true;
                clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                if (server) SpawnPlayer(LocalClientId);
            }
            if (server) SpawnManager.SpawnSceneObjects();
            if (server) OnServerStarted?.Invoke();
            if (client)
            {
                OnClientStarted?.Invoke();
                RaiseConnected(LocalClientId);
            }
            return true;
        }

        void SpawnPlayer(ulong clientId)
        {
            GameObject prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null) return;
            NetworkObject no = PrefabHandler.Instantiate(prefab.GetComponent<NetworkObject>(), clientId, Vector3.zero, Quaternion.identity)
                ?? Instantiate(prefab).GetComponent<NetworkObject>();
            no.SpawnAsPlayerObject(clientId, false);
        }

        void RaiseConnected(ulong clientId)
        {
            OnConnectionEvent?.Invoke(this, new ConnectionEventData { EventType = ConnectionEvent.ClientConnected, ClientId = clientId });
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Plays a further client connecting to this server: returns its new client id.</summary>
        public ulong ConnectFakeClient()
        {
            if (!IsServer || !IsListening) throw new NotServerException("Only a running server can accept clients");
            ulong id = nextClientId++;
            clients[id] = new NetworkClient { ClientId = id };
            foreach (NetworkObject no in SpawnManager.SpawnedObjectsList) no.Observers.Add(id);
            SpawnPlayer(id);
            RaiseConnected(id);
            return id;
        }

        /// <summary>Plays a client leaving: its player and the objects destroyed with it despawn, then the callbacks run.</summary>
        public void DisconnectFakeClient(ulong clientId)
        {
            if (!IsServer) throw new NotServerException("Only the server can disconnect clients");
            if (clientId == ServerClientId || !clients.ContainsKey(clientId)) throw new ArgumentException("No connected client " + clientId);
            foreach (NetworkObject no in SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == clientId).ToList())
            {
                if (!no.IsSpawned) continue;
                if (no.DontDestroyWithOwner) no.RemoveOwnership();
                else no.Despawn(true);
            }
            foreach (NetworkObject no in SpawnManager.SpawnedObjectsList) no.Observers.Remove(clientId);
            clients.Remove(clientId);
            OnConnectionEvent?.Invoke(this, new ConnectionEventData { EventType = ConnectionEvent.ClientDisconnected, ClientId = clientId });
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>
        /// In this stub the shutdown completes during the call. discardMessageQueue is ignored
        /// because there is no message queue. In Netcode, pending messages are flushed unless it is
        /// true.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            bool wasServer = IsServer, wasClient = IsClient;
            foreach (NetworkObject no in SpawnManager.SpawnedObjectsList.ToList())
                if (no.IsSpawned) SpawnManager.Despawn(no, no.IsSceneObject != true);
            EngineLoop.BeforeUpdate -= NetworkUpdate;
            clients.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = IsApproved = false;
            if (wasClient) OnClientStopped?.Invoke(wasServer);
            if (wasServer) OnServerStopped?.Invoke(wasClient);
        }

        void NetworkUpdate()
        {
            if (this == null)
            {
                EngineLoop.BeforeUpdate -= NetworkUpdate;
                IsListening = false;
                return;
            }
            if (NetworkTickSystem.Advance(Time.deltaTime))
                foreach (Components.NetworkTransform nt in SpawnedTransforms()) nt.PushState();
            foreach (Components.NetworkTransform nt in SpawnedTransforms()) nt.OnUpdate();
        }

        IEnumerable<Components.NetworkTransform> SpawnedTransforms()
            => SpawnManager.SpawnedObjectsList.ToList().Where(o => o && o.IsSpawned)
                .SelectMany(o => o.ChildBehaviours.OfType<Components.NetworkTransform>()).Where(t => t && t.isActiveAndEnabled);
    }

    public class NetworkTickSystem
    {
        double time;
        public uint TickRate { get; }
        public NetworkTime LocalTime => new NetworkTime(TickRate, time);
        /// <summary>
        /// In this stub both times come from one clock, so they never differ. In Netcode, a
        /// client's local time runs ahead of the server time.
        /// </summary>
        public NetworkTime ServerTime => new NetworkTime(TickRate, time);
        internal NetworkTickSystem(uint tickRate) { TickRate = tickRate == 0 ? 30 : tickRate; }

        /// <summary>Moves network time on; true when a new tick began.</summary>
        internal bool Advance(float deltaTime)
        {
            int before = LocalTime.Tick;
            time += deltaTime;
            return LocalTime.Tick != before;
        }
    }

    public struct NetworkTime
    {
        readonly double time;
        public uint TickRate { get; }
        public NetworkTime(uint tickRate, double timeSec) { TickRate = tickRate; time = timeSec; }
        public double Time => time;
        public int Tick => (int)Math.Floor(time * TickRate + 1e-9);
    }

    public enum SceneEventProgressStatus { None, Started, SceneNotLoaded, SceneEventInProgress, InvalidSceneName, SceneFailedVisibilityCheck, InternalNetcodeError, SceneManagementNotEnabled, ServerOnlyAction }

    public class NetworkSceneManager
    {
        readonly NetworkManager manager;
        bool loading;
        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>The server loads the scene through the engine's scene manager; its placed network objects spawn when it is loaded.</summary>
        public SceneEventProgressStatus LoadScene(string sceneName, UnityEngine.SceneManagement.LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (loading) return SceneEventProgressStatus.SceneEventInProgress;
            if (loadSceneMode == UnityEngine.SceneManagement.LoadSceneMode.Single)
                foreach (NetworkObject no in manager.SpawnManager.SpawnedObjectsList.ToList())
                {
                    if (!no.DestroyWithScene) { if (no.transform.parent == null) UnityEngine.Object.DontDestroyOnLoad(no.gameObject); }
                    else no.Despawn();
                }
            AsyncOperation op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, loadSceneMode);
            if (op == null) return SceneEventProgressStatus.InvalidSceneName;
            loading = true;
            op.completed += _ =>
            {
                loading = false;
                if (manager.IsServer && manager.IsListening) manager.SpawnManager.SpawnSceneObjects();
            };
            return SceneEventProgressStatus.Started;
        }
    }
}
