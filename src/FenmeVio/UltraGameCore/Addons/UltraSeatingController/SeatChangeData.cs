using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// The seat change data
    /// </summary>
    public struct SeatChangeData
    {
        /// <summary>
        /// The board source that is changing the seat
        /// </summary>
        public IBoardSource BoardSource;

        /// <summary>
        /// The character GameObject that is changing the seat
        /// </summary>
        public GameObject Character;

        /// <summary>
        /// The index of the seat
        /// </summary>
        public int SeatIndex;

        /// <summary>
        /// Is the seat active
        /// </summary>
        public bool SeatActive;

        /// <summary>
        /// Is the character entering the seat
        /// </summary>
        public bool IsEntering;

        /// <summary>
        /// Is the character exiting the seat
        /// </summary>
        public bool IsExiting;


        /// <summary>
        /// The client ID of the seat player
        /// </summary>
        public ulong ClientId;


        /// <summary>
        /// The client network object ID of the seat player
        /// </summary>
        public ulong ClientNetworkObjectID;


        /// <summary>
        /// Should the seat data be transmitted to the remote client
        /// </summary>
        public bool Transmit;


        /// <summary>
        /// Seat change data constructor, set the seat data as it will be relayed across the network.
        /// </summary>
        public SeatChangeData(IBoardSource boardSource, GameObject character, int seatIndex, bool isEntering, bool isExiting, ulong clientID, ulong clientNetworkObjectID, bool transmit)
        {
            BoardSource = boardSource;
            Character = character;
            ClientNetworkObjectID = clientNetworkObjectID;
            SeatIndex = seatIndex;
            ClientId = clientID;
            IsEntering = isEntering;
            IsExiting = isExiting;

            // Occupancy comes from the client id alone: ulong.MaxValue means an empty seat and any
            // other id an occupied one. IsEntering and IsExiting do not affect this.
            if (clientID < ulong.MaxValue)
            {
                SeatActive = true;
            }
            else
            {
                SeatActive = false;
            }

            Transmit = transmit;
        }
    }
}
