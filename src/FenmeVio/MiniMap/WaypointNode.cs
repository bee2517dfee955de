namespace FenmeVio.MiniMap
{
    /// <summary>
    /// A waypoint reached by the route search: the cost so far (gCost), the estimate to the end
    /// (hCost), and the node it was reached from.
    /// </summary>
    public class WaypointNode
    {
        public RTC_Waypoint waypoint;
        public float gCost;
        public float hCost;
        public WaypointNode parent;

        public float FCost => gCost + hCost;
    }
}
