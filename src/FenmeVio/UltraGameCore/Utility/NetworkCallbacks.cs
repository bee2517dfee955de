/*
 * Relays Unity Netcode connection and server start/stop callbacks from NetworkManager.Singleton
 * through static events. Subscription happens once, either from the static constructor or from a
 * hidden helper object created before the first scene loads, which polls each frame until the
 * singleton exists.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Utility
{
    public static class NetworkCallbacks
    {
        /// <summary>
        /// Set only after a successful subscription, so handlers are never attached twice.
        /// </summary>
        private static bool m_IsInitialized;

        public static event Action<ulong> OnClientConnected;

        public static event Action OnClientDisconnected;

        public static event Action OnServerStarted;

        public static event Action OnServerStopped;

        static NetworkCallbacks() { TryInitialize(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AutoInitialize()
        {
            var go = new GameObject("NetworkCallbacksInitializer");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<NetworkCallbacksInitializer>();
        }

        internal static void TryInitialize()
        {
            // A call made before the singleton exists leaves the flag false, so a later call can
            // still subscribe.
            if (m_IsInitialized || NetworkManager.Singleton == null) return;

            m_IsInitialized = true;

            NetworkManager.Singleton.OnClientConnectedCallback += HandleClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback += HandleClientDisconnected;
            NetworkManager.Singleton.OnServerStarted += HandleServerStarted;
            NetworkManager.Singleton.OnServerStopped += HandleServerStopped;
        }

        private static void HandleClientConnected(ulong clientId) => OnClientConnected?.Invoke(clientId);

        /// <summary>
        /// The client id is dropped, so subscribers learn only that some client disconnected.
        /// </summary>
        private static void HandleClientDisconnected(ulong clientId) => OnClientDisconnected?.Invoke();

        private static void HandleServerStarted() => OnServerStarted?.Invoke();

        private static void HandleServerStopped(bool wasHost) => OnServerStopped?.Invoke();
    }

    internal class NetworkCallbacksInitializer : MonoBehaviour
    {
        void Update()
        {
            // 持续尝试初始化，直到成功为止
            if (NetworkManager.Singleton != null)
            {
                NetworkCallbacks.TryInitialize();
                // Removes the helper once the singleton exists, which ends the polling.
                Destroy(gameObject);
            }
        }
    }
}
