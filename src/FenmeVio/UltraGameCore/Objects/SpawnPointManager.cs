using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Objects
{
    /// <summary>
    /// Places a respawning character at a spawn point of its grouping (any point when the grouping
    /// is -1, and points of grouping -1 for anyone): a random one that is free, or a random one when
    /// none is. With no such point the placement is left unchanged.
    /// </summary>
    public static class SpawnPointManager
    {
        private static readonly List<SpawnPoint> s_Candidates = new List<SpawnPoint>();

        public static void GetSafePlacement(GameObject character, int grouping, ref Vector3 position, ref Quaternion rotation)
        {
            s_Candidates.Clear();
            foreach (SpawnPoint point in Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
            {
                if (grouping == -1 || point.Grouping == -1 || point.Grouping == grouping)
                {
                    s_Candidates.Add(point);
                }
            }
            if (s_Candidates.Count == 0)
            {
                return;
            }

            int start = Random.Range(0, s_Candidates.Count);
            SpawnPoint chosen = s_Candidates[start];
            for (int i = 0; i < s_Candidates.Count; i++)
            {
                SpawnPoint point = s_Candidates[(start + i) % s_Candidates.Count];
                if (IsFree(point, character))
                {
                    chosen = point;
                    break;
                }
            }
            position = chosen.Position;
            rotation = chosen.transform.rotation;
        }

        /// <summary>
        /// True when no collider but the character's own lies within the point's radius.
        /// </summary>
        private static bool IsFree(SpawnPoint point, GameObject character)
        {
            foreach (Collider collider in Physics.OverlapSphere(point.Position, point.Radius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (!collider.transform.IsChildOf(character.transform))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
