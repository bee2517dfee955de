using System;
using UnityEngine;

namespace FenmeVio.MiniMap
{
    /// <summary>
    /// A waypoint as the route cache file stores it: its position and the index of its lane. It
    /// resolves back to the scene's waypoint at that position.
    /// </summary>
    [Serializable]
    public class SerializableWaypoint
    {
        public SerializableVector3 position;
        public int laneIndex;

        /// <summary>
        /// The scene waypoint within 0.1 units of the stored position, or null when none is.
        /// </summary>
        public RTC_Waypoint ToRTCWaypoint(RTC_SceneManager sceneManager)
        {
            Vector3 stored = position.ToVector3();
            foreach (RTC_Waypoint waypoint in sceneManager.allWaypoints)
            {
                if ((waypoint.transform.position - stored).sqrMagnitude < 0.01f)
                {
                    return waypoint;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A position in a form that binary serialization can store.
    /// </summary>
    [Serializable]
    public struct SerializableVector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, z);
        }
    }
}
