/*
 * An asset describing one state's overrides for a component type. StateManager.ApplyStatePreset
 * compares TargetType with the target's full or assembly-qualified type name. It then writes each
 * PropertyOverride to the matching public member.
 */
using System.Collections.Generic;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    [CreateAssetMenu(menuName = "FenmeVio/State System/State Preset")]
    public class StatePreset : ScriptableObject
    {
        [SerializeField]
        private string m_StateName = "DefaultState";
        [SerializeField]
        private string m_TargetType = "";
        /// <summary>
        /// Entries are applied in list order, so a later entry for the same member wins.
        /// </summary>
        [SerializeField]
        private List<PropertyOverride> m_PropertyOverrides = new List<PropertyOverride>();
        [SerializeField]
        private List<PropertyOverrideList> m_ListOverrides = new List<PropertyOverrideList>();

        public string StateName
        {
            get => m_StateName;
            set => m_StateName = value;
        }

        public string TargetType
        {
            get => m_TargetType;
            set => m_TargetType = value;
        }

        /// <summary>
        /// When a state turns off, StateManager reads only the PropertyName of these entries to
        /// choose which defaults to restore.
        /// </summary>
        public List<PropertyOverride> PropertyOverrides
        {
            get => m_PropertyOverrides;
            set => m_PropertyOverrides = value;
        }

        public List<PropertyOverrideList> ListOverrides
        {
            get => m_ListOverrides;
            set => m_ListOverrides = value;
        }
    }

}
