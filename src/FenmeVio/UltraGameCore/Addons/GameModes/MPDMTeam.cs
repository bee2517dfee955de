/*
 * Extends the base team with two public integer score counters; the constructor only forwards
 * every argument, including the optional model index of -1, to the base.
 */
using System;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes
{
    [Serializable]
    public class MPDMTeam : MPTeam
    {
        public int Score;
        public int ExtraScore;

        public MPDMTeam(string name, int grouping, int objectiveGrouping, Color color, GameObject character, int modelIndex = -1) : base(name, grouping, objectiveGrouping, color, character, modelIndex) { }
    }
}
