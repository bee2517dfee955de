using Unity.Netcode;

namespace FenmeVio.UltraSeatingController.RCCP
{
    public partial class RCCP_AnticipatedVehicleTransform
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
    }
}
