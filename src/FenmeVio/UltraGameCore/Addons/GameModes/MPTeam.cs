using System;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes
{
    /// <summary>
    /// A team: its name, the grouping of its players and of its objectives, its colour, and the
    /// character prefab and model index its players take.
    /// </summary>
    [Serializable]
    public class MPTeam
    {
        public string Name;
        public int Grouping;
        public int ObjectiveGrouping;
        public Color Color;
        public GameObject CharacterPrefab;
        public int ModelIndex;

        public MPTeam(string name, int grouping, int objectiveGrouping, Color color, GameObject character, int modelIndex = -1)
        {
            Name = name;
            Grouping = grouping;
            ObjectiveGrouping = objectiveGrouping;
            Color = color;
            CharacterPrefab = character;
            ModelIndex = modelIndex;
        }
    }
}
