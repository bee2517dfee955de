using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{

    /// <summary>
    /// Base network pickup. Only the server decides a pickup, then tells every client and the host
    /// to hide their copy, or destroys it, which removes every copy. Subclasses override CanPickup
    /// to apply the effect and report whether it was taken.
    /// </summary>
    public class MPPickup : NetworkBehaviour
    {
        [Tooltip("Should the pickup be destroyed on pickup?")]
        [SerializeField] bool m_DestroyOnPickup = true;
        [Tooltip("Should the pickup be disabled on pickup?")]
        [SerializeField] bool m_DisableOnPickup = true;

        [Tooltip("The audio clip to play when the pickup is picked up.")]
        [SerializeField] AudioClip m_PickupAudioClip;


        private GameObject m_GameObject;
        /// <summary>
        /// Caches the GameObject lazily and hands it back on later reads.
        /// </summary>
        public GameObject GameObject
        {
            get
            {
                if (m_GameObject == null) m_GameObject = this.gameObject;
                return m_GameObject;
            }
        }
        bool m_DestroyLocalOnly;
        void OnTriggerEnter(Collider other)
        {
            // Clients ignore the trigger so that only the server can grant a pickup; otherwise
            // each peer would apply the effect.
            if (!IsServer) return;
            if (other.CompareTag("Player") && other.TryGetComponent(out NetworkObject networkObject))
                ProcessPickup(networkObject);
        }
        void ProcessPickup(NetworkObject playerNetworkObject)
        {
            // The RPC is sent before the server's own Pickup, because destroying the object first
            // would stop the message from going out.
            if (CanPickup(playerNetworkObject))
            {
                // The id sent is that of the client whose player walked into it. Only that client
                // plays the sound.
                PickupClientRpc(playerNetworkObject.OwnerClientId);
                Pickup();
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        void PickupClientRpc(ulong clientId)
        {
            // Guards against an RPC arriving after the network has shut down.
            if (!NetworkManager.IsListening) return;
            if (clientId == NetworkManager.LocalClientId)
            {
                if (m_PickupAudioClip != null)
                    AudioSource.PlayClipAtPoint(m_PickupAudioClip, this.transform.position);

                // Nothing in the shown code ever sets this flag, so the local-only branch is
                // skipped and every peer reaches the shared removal below.
                if (m_DestroyLocalOnly)
                {
                    if (m_DestroyOnPickup)
                    {
                        Destroy(this.gameObject);
                        return;
                    }
                    else if (m_DisableOnPickup)
                    {
                        GameObject.SetActive(false);
                        return;
                    }
                }
            }

            // Destroy takes priority over disable; with both flags false the pickup stays visible
            // after it is taken. Only the server destroys the spawned pickup; its despawn removes
            // the clients' copies.
            if (m_DestroyOnPickup)
            {
                if (IsServer) Destroy(this.gameObject);
            }
            else if (m_DisableOnPickup)
            {
                GameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Default accepts every player and applies no effect.
        /// </summary>
        protected virtual bool CanPickup(NetworkObject playerNetworkObject)
        {
            return true;
        }

        /// <summary>
        /// Server-side removal. It follows the same flag priority as the client RPC so the server
        /// and the clients agree.
        /// </summary>
        protected virtual void Pickup()
        {
            if (m_DestroyOnPickup)
            {
                Destroy(this.gameObject);
            }
            else if (m_DisableOnPickup)
            {
                GameObject.SetActive(false);
            }
        }
    }

}
