using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraSeatingController.RCCP
{
    /// <summary>
    /// The pose of one wheel, as the network car controllers share it.
    /// </summary>
    public struct WheelData : INetworkSerializable
    {
        public Vector3 Position;
        public Quaternion Rotation;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Rotation);
        }
    }
}
