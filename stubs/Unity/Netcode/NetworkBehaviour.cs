// Stand-in for Netcode for GameObjects' NetworkBehaviour and RPC types: an RPC method runs its body when called,
// since this process is the server and a client.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;
        [NonSerialized] bool variablesBound;

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject != null) return networkObject;
                for (Transform t = transform; t != null && networkObject == null; t = t.parent) networkObject = t.GetComponent<NetworkObject>();
                return networkObject;
            }
        }
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        public virtual void OnNetworkObjectParentChanged(NetworkObject parentNetworkObject) { }
        public virtual void OnReanticipate(double lastRoundTripTime) { }
        public virtual void OnDestroy() { }

        protected NetworkObject GetNetworkObject(ulong networkId)
            => NetworkManager != null && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out NetworkObject no) ? no : null;

        /// <summary>Binds the behaviour's network variables to it, as Netcode does on spawn, so that their permissions apply.</summary>
        internal void InitializeVariables()
        {
            if (variablesBound) return;
            variablesBound = true;
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType) && f.GetValue(this) is NetworkVariableBase v)
                    {
                        v.Initialize(this);
                        v.Name = f.Name;
                    }
        }
    }

    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost }

    /// <summary>
    /// Here the attribute only records its target and ownership flag, and nothing routes the call:
    /// a method marked with it runs its body in this process when called. In Netcode, generated
    /// code sends the call to the targets instead.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public bool RequireOwnership;
        public SendTo Target { get; }
        public RpcAttribute(SendTo target) { Target = target; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public new bool RequireOwnership = true;
        public ServerRpcAttribute() : base(SendTo.Server) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
        public ClientRpcAttribute() : base(SendTo.NotServer) { }
    }

    /// <summary>Who sent an RPC: the local client unless set.</summary>
    public struct ServerRpcReceiveParams
    {
        bool isSet;
        ulong sender;
        public ulong SenderClientId
        {
            // When the field was never set, this falls back to the local client id, or 0 with no
            // manager. In Netcode, Netcode itself fills in the client that sent the RPC.
            get => isSet ? sender : NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
            set { sender = value; isSet = true; }
        }
    }
    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }
    public struct RpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }
    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
