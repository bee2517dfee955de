/*
 * Gives its GameObject a NetworkObject when it wakes and spawns it on the network from the server
 * side, optionally first waiting until the NetworkManager is listening and, on a client,
 * connected. Awake records whether the object is scene-placed or runtime-created, ensures the
 * component exists, then runs the spawn path either at once or from a per-frame coroutine. On the
 * server, runtime objects may be added to the prefab list before spawning, with ownership
 * optionally given to the first connected client. On a non-server instance, runtime objects are
 * destroyed when m_DestroyIfNotServer is set, and scene objects are left alone.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Extras
{
    /// <summary>
    /// One instance per GameObject keeps the spawn path from running twice for the same
    /// NetworkObject.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkizeOnAwake : MonoBehaviour
    {
        [Tooltip("Assign ownership to the first connected client?")]
        public bool m_AssignToFirstClient = false;

        [Tooltip("Should this object destroy itself if not spawned by the server?")]
        public bool m_DestroyIfNotServer = true;

        [Tooltip("Register this prefab dynamically if not in NetworkConfig?")]
        public bool m_AutoRegisterPrefab = true;

        [Tooltip("Wait for the network to be ready before spawning.")]
        public bool m_WaitForNetworkReady = true;

        private NetworkObject m_NetworkObject;
        /// <summary>
        /// Set once in Awake, then read to skip prefab registration and client-side destruction for
        /// scene objects.
        /// </summary>
        private bool m_IsSceneObject;

        private void Awake()
        {
            // Must come first, because both spawn paths read m_IsSceneObject.
            DetectIfSceneObject();

            // Always ensure a NetworkObject exists
            if (!TryGetComponent(out m_NetworkObject))
            {
                m_NetworkObject = gameObject.AddComponent<NetworkObject>();
                Debug.Log($"[NetworkizeOnAwake] Added NetworkObject to '{name}'.");
            }

            // An object that is already spawned needs no further work.
            if (m_NetworkObject.IsSpawned)
                return;

            if (m_WaitForNetworkReady)
                StartCoroutine(WaitAndSpawn());
            else
                TrySpawnNow();
        }

        /// <summary>
        /// Determines if this object was placed in a scene (not DontDestroyOnLoad): it wakes while its
        /// scene is still loading, where one instantiated at runtime wakes in a loaded scene.
        /// </summary>
        private void DetectIfSceneObject()
        {
            m_IsSceneObject = gameObject.scene.IsValid()
                && !gameObject.scene.isLoaded
                && gameObject.scene.name != null
                && gameObject.scene.name != "DontDestroyOnLoad"
                && transform.root.gameObject.scene == gameObject.scene;

            if (m_IsSceneObject)
                Debug.Log($"[NetworkizeOnAwake] Auto-detected scene object: '{name}'");
        }

        /// <summary>
        /// Polls once per frame with no timeout, so it waits for as long as the component lives if
        /// the manager never starts listening. A host also counts as a client here, so it waits for
        /// its own connection as well.
        /// </summary>
        private IEnumerator WaitAndSpawn()
        {
            // Wait until NetworkManager exists and is running
            while (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening)
                yield return null;

            // Wait for client handshake if applicable
            while (NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsConnectedClient)
                yield return null;

            TrySpawnNow();
        }

        private void TrySpawnNow()
        {
            // Unity's bool conversion also treats a destroyed manager as missing.
            if (!NetworkManager.Singleton)
            {
                Debug.LogWarning("[NetworkizeOnAwake] No NetworkManager present.");
                return;
            }

            // Checked again because the coroutine can resume several frames after Awake.
            if (m_NetworkObject.IsSpawned)
                return;

            if (NetworkManager.Singleton.IsServer)
            {
                // Skip prefab registration for scene objects
                if (!m_IsSceneObject)
                    TryRegisterPrefab();

                // For example, with clients 5 then 7 in the list, client 5 becomes the owner; with
                // no clients connected, it falls back to a plain Spawn owned by the server.
                if (m_AssignToFirstClient && NetworkManager.Singleton.ConnectedClientsList.Count > 0)
                {
                    var ownerId = NetworkManager.Singleton.ConnectedClientsList[0].ClientId;
                    m_NetworkObject.SpawnWithOwnership(ownerId);
                }
                else
                {
                    m_NetworkObject.Spawn();
                }

                NotifySpawnClientRpc(transform.position, transform.rotation);

                Debug.Log($"[NetworkizeOnAwake] Spawned {(m_IsSceneObject ? "scene" : "runtime")} object '{name}'");
            }
            else
            {
                // Only destroy non-scene objects that the server didn't spawn
                if (m_DestroyIfNotServer && !m_IsSceneObject)
                {
                    Debug.Log($"[NetworkizeOnAwake] Destroying unspawned '{name}' on client.");
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Adds this prefab to the NetworkManager prefab list at runtime if not already registered.
        /// </summary>
        private void TryRegisterPrefab()
        {
            if (!m_AutoRegisterPrefab || m_IsSceneObject)
                return;

            var config = NetworkManager.Singleton.NetworkConfig;
            bool alreadyInConfig = false;

            // Linear scan that stops at the first entry whose Prefab equals this GameObject.
            foreach (var prefab in config.Prefabs.Prefabs)
            {
                if (prefab.Prefab == gameObject)
                {
                    alreadyInConfig = true;
                    break;
                }
            }

            if (!alreadyInConfig)
            {
                config.Prefabs.Add(new NetworkPrefab { Prefab = gameObject });
                Debug.Log($"[NetworkizeOnAwake] Auto-registered prefab '{name}'");
            }
        }

        /// <summary>
        /// Runs on each receiving instance, and only instances that are not the server log the
        /// position.
        /// </summary>
        [ClientRpc]
        private void NotifySpawnClientRpc(Vector3 pos, Quaternion rot)
        {
            if (!NetworkManager.Singleton.IsServer)
                Debug.Log($"[NetworkizeOnAwake] Server spawned '{name}' at {pos}");
        }
    }
}
