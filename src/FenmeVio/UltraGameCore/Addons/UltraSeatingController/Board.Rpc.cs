using Unity.Netcode;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    public partial class Board
    {
        /// <summary>
        /// The owner's board state, kept by the server.
        /// </summary>
        [ServerRpc]
        private void TransmitSetBoardStateServerRpc(BoardState state)
        {
            m_BoardState = state;
        }
    }
}
