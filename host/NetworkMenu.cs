using Unity.Netcode.Transports.UTP;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The network manager of "Main Menu" (kept across scenes by its own Awake) and the buttons that start a game.</summary>
        static void NetworkMenu(Transform canvas)
        {
            GameObject go = Obj("NetworkManager");
            var manager = Add<CustomNetworkManager>(go);
            manager.NetworkConfig.NetworkTransport = Add<UnityTransport>(go);
            Transform panel = Obj("NetworkButtons", canvas).transform;
            Button(panel, "StartHostGame", manager.StartHostGame);
            Button(panel, "StartServerGame", manager.StartServerGame);
            Button(panel, "StartClientGame", manager.StartClientGame);
        }
    }
}
