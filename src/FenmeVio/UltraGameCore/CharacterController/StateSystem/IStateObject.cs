using System.Collections.Generic;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem
{
    /// <summary>
    /// An object that StateManager applies state presets to and restores.
    /// </summary>
    public interface IStateObject
    {
        StatePreset GetPresetForState(string stateName);
        List<string> GetBlockersForState(string stateName);
        void CacheDefaults();
        void RestoreDefaults(List<string> propsToRestore);
    }
}
