/*
 * Base MonoBehaviour for components driven by StateManager. On Awake it snapshots current values
 * through StateHelper and registers itself for each configured state that has a preset. On destroy
 * it unregisters every entry. Preset and blocker lookups use the first entry whose name matches.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    public abstract class StateMonoBehaviour : MonoBehaviour, IStateObject
    {
        [HideInInspector, SerializeField]
        protected List<StateEntry> m_StateEntries = new();

        protected StateHelper m_Helper;

        protected virtual void Awake()
        {
            m_Helper = new StateHelper(this);
            // Defaults are cached before registering, so a restore returns to the values present
            // at Awake rather than to any preset.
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
            // Requires Awake to have run, because m_Helper is only created there.
            m_Helper.RestoreDefaults(propsToRestore);
        }

        protected virtual void OnDestroy()
        {
            foreach (StateEntry entry in m_StateEntries)
            {
                StateManager.Unregister(entry.StateName, this);
            }
        }
    }

}
