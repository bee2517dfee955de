// Stand-in for the traffic asset's waypoint: one point of a lane, linked to the next and, at a junction, to another lane.
using UnityEngine;

public class RTC_Waypoint : MonoBehaviour
{
    /// <summary>Raised whenever a waypoint comes or goes, so that RTC_SceneManager gathers them again.</summary>
    internal static int version;

    public RTC_Waypoint nextWaypoint;
    public RTC_Waypoint interConnectionWaypoint;
    public bool lastWaypoint;
    public RTC_Lane connectedLane;
    /// <summary>Speed for traffic at this point, in km/h.</summary>
    public float targetSpeed = 50f;
    public float radius = 2f;
    /// <summary>Seconds a car waits here.</summary>
    public float wait;

    private void Awake() { version++; }

    private void OnDestroy() { version++; }
}
