using Unity.Netcode;

namespace FenmeVio.UltraSeatingController.RCCP
{
    public partial class RCCP_NetworkCarController_SA_Predicted
    {
        /// <summary>
        /// The owner's light toggle, run on the server. An owner that is the server (a host) has
        /// already toggled the lights, and its anticipation set the server's values too.
        /// </summary>
        [ServerRpc]
        private void ToggleLightsServerRpc(LightType lightType)
        {
            if (IsOwner)
                return;

            ToggleLights(lightType);
        }

        /// <summary>
        /// The owner's input for one tick: the server queues it for its next tick and notes how
        /// long it took to arrive.
        /// </summary>
        [ServerRpc]
        private void SendToServerRpc(InputPayload input)
        {
            m_ClientToServerLatency = (float)(NetworkManager.ServerTime.Time - input.timestamp);
            m_ServerInputQueue.Enqueue(input);
        }

        /// <summary>
        /// The server's state after its latest input: every client keeps it and that input for
        /// smoothing and reconciliation, with the time the state took to arrive and the time since
        /// the input was made.
        /// </summary>
        [ClientRpc]
        private void SendToClientRpc(StatePayload statePayload, InputPayload serverInput, double serverTime)
        {
            double now = NetworkManager.ServerTime.Time;
            m_ServerToClientLatency = (float)(now - serverTime);
            m_TotalLatency = (float)(now - serverInput.timestamp);

            m_LastServerState = statePayload;
            m_LastServerInput = serverInput;
            m_HasFreshState = true;
        }
    }
}
