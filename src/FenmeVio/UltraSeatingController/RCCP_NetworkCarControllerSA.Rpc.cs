using Unity.Netcode;

namespace FenmeVio.UltraSeatingController
{
    public partial class RCCP_NetworkCarControllerSA
    {
        /// <summary>
        /// The owner's light toggle, run on the server, which writes the light variables.
        /// </summary>
        [ServerRpc]
        private void ToggleLightsServerRpc(LightType lightType)
        {
            ToggleLights(lightType);
        }
    }
}
