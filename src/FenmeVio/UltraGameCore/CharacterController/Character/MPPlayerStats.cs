using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// A player's statistics by name, such as "Score" and "Shots". A statistic never set reads as 0.
    /// </summary>
    public class MPPlayerStats : MonoBehaviour
    {
        private readonly Dictionary<string, object> m_Stats = new Dictionary<string, object>();

        public object Get(string name)
        {
            return m_Stats.TryGetValue(name, out object value) ? value : 0;
        }

        public void Set(string name, object value)
        {
            m_Stats[name] = value;
        }
    }
}
