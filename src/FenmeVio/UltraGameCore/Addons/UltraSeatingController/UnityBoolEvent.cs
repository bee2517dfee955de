using System;
using UnityEngine.Events;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// An inspector event with a bool, such as a seat being set active or inactive.
    /// </summary>
    [Serializable]
    public class UnityBoolEvent : UnityEvent<bool>
    {
    }
}
