using Unity.Netcode;

namespace FenmeVio.UltraGameCore.Utility
{
    public static class NetworkUtility
    {
        /// <summary>The transport's current round trip to the server, in seconds.</summary>
        public static float GetRTT()
        {
            return NetworkManager.Singleton.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId) / 1000f;
        }
    }
}
