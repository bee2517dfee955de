// Stand-in for Netcode for GameObjects' transports: UnityTransport keeps the address it is given; nothing is sent.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>In milliseconds; nothing travels in one process, so zero.</summary>
        public virtual ulong GetCurrentRtt(ulong clientId) => 0;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
            => ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
    }
}
