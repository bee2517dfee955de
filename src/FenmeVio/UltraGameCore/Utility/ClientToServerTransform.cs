using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Utility
{
    /// <summary>
    /// Shares the local pose of a part that a player moves on their own client (such as a weapon
    /// the player aims) while the object is owned by someone else: the peer with ownership sends
    /// the pose to the server, and every other peer takes it from the server.
    /// </summary>
    public class ClientToServerTransform : NetworkBehaviour
    {
        private readonly NetworkVariable<Vector3> m_LocalPosition = new NetworkVariable<Vector3>();
        private readonly NetworkVariable<Quaternion> m_LocalRotation = new NetworkVariable<Quaternion>(Quaternion.identity);

        private Transform m_Transform;

        /// <summary>
        /// True on the peer whose player moves the part.
        /// </summary>
        public bool HasOwnership { get; set; }

        private void Awake()
        {
            m_Transform = transform;
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                m_LocalPosition.Value = m_Transform.localPosition;
                m_LocalRotation.Value = m_Transform.localRotation;
            }
        }

        private void LateUpdate()
        {
            if (!IsSpawned)
            {
                return;
            }

            if (!HasOwnership)
            {
                m_Transform.SetLocalPositionAndRotation(m_LocalPosition.Value, m_LocalRotation.Value);
                return;
            }

            if (m_Transform.localPosition != m_LocalPosition.Value || m_Transform.localRotation != m_LocalRotation.Value)
            {
                SubmitLocalPoseServerRpc(m_Transform.localPosition, m_Transform.localRotation);
            }
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void SubmitLocalPoseServerRpc(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition.Value = localPosition;
            m_LocalRotation.Value = localRotation;
        }
    }
}
