// Stand-in for the traffic asset's lane: links its child waypoints in order, each facing the next.
using UnityEngine;

public class RTC_Lane : MonoBehaviour
{
    private void Awake()
    {
        RTC_Waypoint[] waypoints = GetComponentsInChildren<RTC_Waypoint>(true);
        for (int i = 0; i < waypoints.Length; i++)
        {
            RTC_Waypoint waypoint = waypoints[i];
            waypoint.connectedLane = this;
            waypoint.lastWaypoint = i == waypoints.Length - 1;
            if (!waypoint.lastWaypoint && waypoint.nextWaypoint == null) waypoint.nextWaypoint = waypoints[i + 1];
            if (waypoint.nextWaypoint != null && waypoint.nextWaypoint.transform.position != waypoint.transform.position)
                waypoint.transform.rotation = Quaternion.LookRotation(waypoint.nextWaypoint.transform.position - waypoint.transform.position);
        }
    }
}
