// Stand-in for the traffic asset's scene manager: every waypoint of the loaded scenes.
using UnityEngine;

public class RTC_SceneManager : RTC_Singleton<RTC_SceneManager>
{
    private RTC_Waypoint[] m_AllWaypoints;
    private int m_Version = -1;

    /// <summary>All waypoints in the scenes, inactive ones too, gathered again when waypoints came or went.</summary>
    public RTC_Waypoint[] allWaypoints
    {
        get
        {
            if (m_Version != RTC_Waypoint.version)
            {
                m_AllWaypoints = FindObjectsByType<RTC_Waypoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                m_Version = RTC_Waypoint.version;
            }
            return m_AllWaypoints;
        }
    }
}
