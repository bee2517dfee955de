// Stand-in for the city generator's waypoint container (a field type only).
namespace FCG { public class FCGWaypointsContainer : UnityEngine.MonoBehaviour { } }
