/*
 * The NetworkBehaviour counterpart of StateMonoBehaviour, with the same flow. Awake caches
 * defaults and registers each state entry that has a preset. The lookups take the first entry with
 * a matching name, and OnDestroy unregisters every entry.
 */
using System.Collections.Generic;
using System.Linq;

using Unity.Netcode;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    public abstract class StateNetworkBehaviour : NetworkBehaviour, IStateObject
    {
        [HideInInspector, SerializeField]
        protected List<StateEntry> m_StateEntries = new();

        /// <summary>
        /// Created in Awake; CacheDefaults and RestoreDefaults depend on it.
        /// </summary>
        protected StateHelper m_Helper;

        protected virtual void Awake()
        {
            m_Helper = new StateHelper(this);
            m_Helper.CacheDefaults();

            foreach (StateEntry entry in m_StateEntries)
            {
                if (entry.Preset != null)
                {
                    StateManager.Register(entry.StateName, this);
                }
            }
        }

        public virtual StatePreset GetPresetForState(string stateName)
        {
            return m_StateEntries.FirstOrDefault(e => e.StateName == stateName)?.Preset;
        }

        public virtual List<string> GetBlockersForState(string stateName)
        {
            return m_StateEntries.FirstOrDefault(e => e.StateName == stateName)?.BlockedBy;
        }

        public virtual void CacheDefaults()
        {
            m_Helper.CacheDefaults();
        }

        public virtual void RestoreDefaults(List<string> propsToRestore)
        {
            m_Helper.RestoreDefaults(propsToRestore);
        }

        /// <summary>
        /// Unregisters before calling the base NetworkBehaviour teardown. Entries that were never
        /// registered cause no effect, because Unregister ignores unknown names and absent objects.
        /// </summary>
        public override void OnDestroy()
        {
            foreach (StateEntry entry in m_StateEntries)
            {
                StateManager.Unregister(entry.StateName, this);
            }
            base.OnDestroy();
        }
    }

}
