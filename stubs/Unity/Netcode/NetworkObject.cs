// Stand-in for Netcode for GameObjects' NetworkObject, spawn manager and prefab handlers: spawning gives ids and
// ownership and runs the behaviours' network callbacks in this process; visibility is kept per client.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);
        void Destroy(NetworkObject networkObject);
    }

    public class NetworkPrefabHandler
    {
        readonly Dictionary<uint, INetworkPrefabInstanceHandler> handlers = new Dictionary<uint, INetworkPrefabInstanceHandler>();

        public bool AddHandler(GameObject networkPrefabAsset, INetworkPrefabInstanceHandler instanceHandler)
            => AddHandler(networkPrefabAsset.GetComponent<NetworkObject>(), instanceHandler);
        public bool AddHandler(NetworkObject prefabAssetNetworkObject, INetworkPrefabInstanceHandler instanceHandler)
            => AddHandler(prefabAssetNetworkObject.GlobalObjectIdHash, instanceHandler);
        public bool AddHandler(uint globalObjectIdHash, INetworkPrefabInstanceHandler instanceHandler)
        {
            if (handlers.ContainsKey(globalObjectIdHash)) return false;
            handlers[globalObjectIdHash] = instanceHandler;
            return true;
        }
        public bool RemoveHandler(GameObject networkPrefabAsset) => RemoveHandler(networkPrefabAsset.GetComponent<NetworkObject>().GlobalObjectIdHash);
        public bool RemoveHandler(NetworkObject networkObject) => RemoveHandler(networkObject.GlobalObjectIdHash);
        public bool RemoveHandler(uint globalObjectIdHash) => handlers.Remove(globalObjectIdHash);

        internal NetworkObject Instantiate(NetworkObject prefab, ulong ownerClientId, Vector3 position, Quaternion rotation)
            => prefab != null && handlers.TryGetValue(prefab.GlobalObjectIdHash, out INetworkPrefabInstanceHandler h) ? h.Instantiate(ownerClientId, position, rotation) : null;
        internal bool TryDestroy(NetworkObject networkObject)
        {
            if (!handlers.TryGetValue(networkObject.GlobalObjectIdHash, out INetworkPrefabInstanceHandler h)) return false;
            h.Destroy(networkObject);
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        readonly NetworkManager manager;
        ulong lastId;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
        internal NetworkSpawnManager(NetworkManager manager) { this.manager = manager; }

        public NetworkObject GetPlayerNetworkObject(ulong clientId)
            => manager.ConnectedClients.TryGetValue(clientId, out NetworkClient c) ? c.PlayerObject : null;
        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(manager.LocalClientId);

        internal void Spawn(NetworkObject no, ulong ownerClientId, bool playerObject, bool sceneObject, bool destroyWithScene)
        {
            if (!manager.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (no.IsSpawned) throw new SpawnStateException("Object is already spawned");
            no.manager = manager;
            no.NetworkObjectId = ++lastId;
            no.OwnerClientId = ownerClientId;
            no.IsPlayerObject = playerObject;
            no.IsSceneObject = sceneObject;
            no.DestroyWithScene = destroyWithScene;
            no.Observers.Clear();
            // In this stub every connected client becomes an observer with no visibility check.
            // Netcode first consults CheckObjectVisibility when one is set.
            no.Observers.UnionWith(manager.ConnectedClientsIds);
            SpawnedObjects[no.NetworkObjectId] = no;
            SpawnedObjectsList.Add(no);
            if (playerObject && manager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client)) client.PlayerObject = no;
            no.IsSpawned = true;
            no.ChildBehaviours = no.GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == no).ToList();
            foreach (NetworkBehaviour b in no.ChildBehaviours) b.InitializeVariables();
            foreach (NetworkBehaviour b in no.ChildBehaviours) NetworkObject.Call(b.OnNetworkSpawn);
        }

        internal void Despawn(NetworkObject no, bool destroy)
        {
            SpawnedObjects.Remove(no.NetworkObjectId);
            SpawnedObjectsList.Remove(no);
            if (no.IsPlayerObject && manager.ConnectedClients.TryGetValue(no.OwnerClientId, out NetworkClient client) && client.PlayerObject == no)
                client.PlayerObject = null;
            no.IsSpawned = false;
            foreach (NetworkBehaviour b in no.ChildBehaviours) NetworkObject.Call(b.OnNetworkDespawn);
            no.Observers.Clear();
            if (destroy && no != null && !manager.PrefabHandler.TryDestroy(no)) UnityEngine.Object.Destroy(no.gameObject);
        }

        /// <summary>Spawns the network objects placed in the loaded scenes that were never spawned, as the server does on start and scene load.</summary>
        internal void SpawnSceneObjects()
        {
            foreach (NetworkObject no in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (no && !no.IsSpawned && no.IsSceneObject == null) Spawn(no, NetworkManager.ServerClientId, false, true, true);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        static uint lastHash;
        /// <summary>Given anew to each object made, copied by Instantiate: the prefab's instances share it.</summary>
        public uint GlobalObjectIdHash = ++lastHash;
        public bool DontDestroyWithOwner;
        public bool AutoObjectParentSync = true;

        [NonSerialized] internal NetworkManager manager;
        [NonSerialized] internal readonly HashSet<ulong> Observers = new HashSet<ulong>();
        [NonSerialized] internal List<NetworkBehaviour> ChildBehaviours = new List<NetworkBehaviour>();

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        [field: NonSerialized] public bool? IsSceneObject { get; internal set; }
        [field: NonSerialized] public bool DestroyWithScene { get; set; }

        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        internal static void Call(Action action)
        {
            try { action(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        NetworkSpawnManager Spawner => (NetworkManager ?? throw new NotListeningException("There is no NetworkManager")).SpawnManager;

        public void Spawn(bool destroyWithScene = false) => Spawner.Spawn(this, NetworkManager.ServerClientId, false, false, destroyWithScene);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => Spawner.Spawn(this, clientId, false, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => Spawner.Spawn(this, clientId, true, false, destroyWithScene);

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("Object is not spawned!");
                return;
            }
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can despawn objects");
            Spawner.Despawn(this, destroy);
        }

        void OnDestroy()
        {
            if (IsSpawned && manager != null) manager.SpawnManager.Despawn(this, false);
        }

        /// <summary>
        /// In this stub OnGainedOwnership and OnLostOwnership run only where the local id matches
        /// the new or previous owner. Nothing is sent to the other clients, which in Netcode
        /// receive the ownership change as a message.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            if (!NetworkManager.IsServer) throw new NotServerException("Only the server can change ownership");
            ulong previous = OwnerClientId;
            if (previous == newOwnerClientId) return;
            OwnerClientId = newOwnerClientId;
            ulong local = NetworkManager.LocalClientId;
            foreach (NetworkBehaviour b in ChildBehaviours)
            {
                if (previous == local) Call(b.OnLostOwnership);
                if (newOwnerClientId == local) Call(b.OnGainedOwnership);
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == null) return TrySetParent((NetworkObject)null, worldPositionStays);
            NetworkObject no = parent.GetComponent<NetworkObject>();
            return no != null && TrySetParent(no, worldPositionStays);
        }
        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            if (!AutoObjectParentSync || NetworkManager == null || !NetworkManager.IsListening || !NetworkManager.IsServer || !IsSpawned) return false;
            if (parent != null && !parent.IsSpawned) return false;
            transform.SetParent(parent == null ? null : parent.transform, worldPositionStays);
            foreach (NetworkBehaviour b in ChildBehaviours) Call(() => b.OnNetworkObjectParentChanged(parent));
            return true;
        }
        public bool TryRemoveParent(bool worldPositionStays = true) => TrySetParent((NetworkObject)null, worldPositionStays);

        public bool IsNetworkVisibleTo(ulong clientId) => Observers.Contains(clientId);

        void CheckVisibilityChange()
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can change visibility");
        }

        /// <summary>
        /// In this stub this only adds the client to the observer set. In Netcode, showing an
        /// object also spawns it on that client.
        /// </summary>
        public void NetworkShow(ulong clientId)
        {
            CheckVisibilityChange();
            if (Observers.Contains(clientId)) throw new VisibilityChangeException("The object is already visible");
            Observers.Add(clientId);
        }

        /// <summary>
        /// In this stub this only drops the client from the observer set. In Netcode, hiding an
        /// object also despawns it on that client.
        /// </summary>
        public void NetworkHide(ulong clientId)
        {
            CheckVisibilityChange();
            if (!Observers.Contains(clientId)) throw new VisibilityChangeException("The object is already hidden");
            if (clientId == NetworkManager.ServerClientId) throw new VisibilityChangeException("Cannot hide an object from the server");
            Observers.Remove(clientId);
        }
    }
}
