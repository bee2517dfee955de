using System;
using UnityEngine.Events;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// Raised by the Board ability with false when the character's own components should be
    /// switched off as it boards, and with true when they should come back as it leaves.
    /// </summary>
    [Serializable]
    public class UnityBoardEvent : UnityEvent<bool>
    {
    }
}
