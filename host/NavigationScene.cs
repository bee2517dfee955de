using FenmeVio.MiniMap;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>GPS navigation in "Online": NavigationManager with its line and arrow settings, over the traffic lanes, and a one-way
        /// ramp from the west edge into the loop's west side, which no lane leads into.</summary>
        static void Navigation()
        {
            RTC_Waypoint[] ramp = Lane(GameObject.Find("TrafficLanes").transform, "Ramp", (-195, -100), (-175, -100));
            ramp[^1].nextWaypoint = GameObject.Find("TrafficLanes/Loop/Loop_9").GetComponent<RTC_Waypoint>();
            Add<NavigationManager>(Obj("NavigationManager"), ("m_ArrowSprite", new Sprite { name = "Arrow" }), ("m_RouteColor", Color.cyan),
                ("m_RouteWidth", 3f), ("m_RouteHeight", 0.5f), ("m_ArrowRotation", 180f), ("m_ArrivedAtDestination", 25f));
        }
    }
}
