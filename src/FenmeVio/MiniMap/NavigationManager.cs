/*
 * Builds a route over the scene's RTC waypoints from the local player to a destination and draws
 * it as a line with pooled arrow sprites. Awake loads a table of stored routes from disk, and
 * Start sorts every waypoint into a grid of 50-unit cells that the neighbour lookups rely on.
 * StartNavigation snaps the player and the destination to their nearest waypoints, then a
 * coroutine tries the stored table, joining short A* searches onto either end, and otherwise runs
 * an A* search that expands one node per frame. Update, throttled to m_UpdatesPerSecond, trims the
 * drawn route to the player's position, detects arrival or straying, and starts a new search when
 * needed.
 */
using FenmeVio.Shared.Debugging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using FenmeVio.UltraGameCore.CharacterController.Character;
using UnityEngine;

namespace FenmeVio.MiniMap
{
    /// <summary>
    /// Only one instance is kept through m_Instance; all route state lives in its fields and is
    /// changed on the main thread by Update, the coroutines and the public calls.
    /// </summary>
    public class NavigationManager : MonoBehaviour
    {
        /// <summary>
        /// Update calls OnDestinationReached once the player is within this distance of
        /// m_DestinationPOI, inclusive.
        /// </summary>
        [Header("Navigation Settings")]
        [SerializeField] private float m_ArrivedAtDestination = 25.0f;
        /// <summary>
        /// Number of Update ticks per second that do work; 10 gives a tick every 0.1 seconds.
        /// </summary>
        [SerializeField][Range(1, 60)] private int m_UpdatesPerSecond = 10;
        /// <summary>
        /// Time before which Update skips its work, unless the route key is pressed that frame.
        /// </summary>
        private float m_NextUpdateTime = 0f;
        
        /// <summary>
        /// The Range attribute keeps the divisor at 1 or more in the inspector, so the interval is
        /// at most one second.
        /// </summary>
        private float m_UpdateInterval => 1.0f / m_UpdatesPerSecond;
        /// <summary>
        /// When true, the player position comes from MPLocalPlayer.Instance.Transform; when false,
        /// from m_PlayerLocator, which is only assigned in MPLocalPlayer_OnLocalPlayerInitialized.
        /// </summary>
        public bool UseMPLocalPlayerInsteadOfLocator = true;
        private static NavigationManager m_Instance;
        public static NavigationManager Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Current target; null means nothing is being navigated, and the deviation check in Update
        /// only runs while it is set.
        /// </summary>
        [SerializeField] private Transform m_DestinationPOI;
        [SerializeField] private Sprite m_ArrowSprite;
        private RTC_SceneManager m_RTC_SceneManager;
        private CharacterLocomotionSAPredicted m_PlayerLocator;
        private LineRenderer m_RouteLine;
        /// <summary>
        /// Ordered from start to destination; replaced by each search and read by
        /// UpdateRouteDisplay and HasDeviatedFromPath.
        /// </summary>
        private List<RTC_Waypoint> m_CurrentRoute;
        /// <summary>
        /// Filled in Start with each waypoint's candidates from FindValidConnections.
        /// </summary>
        private Dictionary<RTC_Waypoint, List<RTC_Waypoint>> m_WaypointConnections;
        /// <summary>
        /// Keys are (start, end) pairs; values are the stored waypoint sequences between them.
        /// </summary>
        private Dictionary<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>> m_RouteCache;
        /// <summary>
        /// Maps x/z cells of size MIN_CONNECTION_DISTANCE to the waypoints inside them; null until
        /// BuildSpatialGrid runs.
        /// </summary>
        private Dictionary<Vector2Int, List<RTC_Waypoint>> m_SpatialGrid;

        private const float START_HEIGHT_TOLERANCE = 3.5f;
        private const float MAX_CONNECTION_DISTANCE = 500f;
        /// <summary>
        /// Also used as the cell size of m_SpatialGrid, so the two values change together.
        /// </summary>
        private const float MIN_CONNECTION_DISTANCE = 50f;
        private const float MAX_ANGLE_DIFFERENCE = 135f;
        /// <summary>
        /// Upper limit on the list FindValidConnections returns, keeping the nearest ones.
        /// </summary>
        private const int MAX_CONNECTIONS = 500;
        /// <summary>
        /// Set while a search coroutine runs; Update does nothing until UpdateRouteDisplay or
        /// CancelNavigation clears it.
        /// </summary>
        private bool m_IsCalculatingRoute = false;
        /// <summary>
        /// The off-route distance in HasDeviatedFromPath.
        /// </summary>
        private const float MAX_DISTANCE = 30f;
        /// <summary>
        /// Gates the deviation check separately from m_NextUpdateTime, using the same interval.
        /// </summary>
        private float m_NextAllowedUpdateTime;

        [Space]
        [Header("Navigation Controls")]
        [SerializeField] KeyCode m_UpdateRouteKey = KeyCode.Period;
        [SerializeField] private Color m_RouteColor = Color.blue;
        [SerializeField] private float m_RouteWidth = 2f;
        /// <summary>
        /// Vertical lift added to each line point.
        /// </summary>
        [SerializeField] private float m_RouteHeight = 0.5f;

        /// <summary>
        /// Filled with 20 inactive arrows in InitializeRouteRenderer; arrows are reused, never
        /// created per frame.
        /// </summary>
        private List<GameObject> m_ArrowPool = new List<GameObject>();
        /// <summary>
        /// Z rotation in degrees given to every arrow alike.
        /// </summary>
        [SerializeField] private float m_ArrowRotation = 180f;

        /// <summary>
        /// The route cache is loaded here so it exists before Start can call StartNavigation.
        /// </summary>
        private void Awake()
        {
            if (m_Instance == null)
            {
                m_Instance = this;
            }
            else
            {
                // Destroy takes effect at the end of the frame, so the rest of this Awake still
                // runs on the duplicate.
                Destroy(gameObject);
            }
            
            m_WaypointConnections = new Dictionary<RTC_Waypoint, List<RTC_Waypoint>>();
            m_CurrentRoute = new List<RTC_Waypoint>();
            
            LoadRouteCache();
        }

        /// <summary>
        /// Reads the whole table from a fixed path under Application.dataPath. Any failure, such as
        /// a missing file, a type rejected by RouteCacheBinder or a root object of the wrong type,
        /// lands in the catch, so the field holds a dictionary either way.
        /// </summary>
        private void LoadRouteCache()
        {
            string cachePath = Path.Combine(Application.dataPath, "FenmeVio/UltraGameCore/AddOns/MiniMap/Cache/City1Cache.dat");
            try
            {
                using (FileStream fs = new FileStream(cachePath, FileMode.Open))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder is consulted for every type named in the stream and throws for
                    // any type it does not admit, which ends the load in the catch below.
                    formatter.Binder = new RouteCacheBinder();
                    m_RouteCache = (Dictionary<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>)formatter.Deserialize(fs);
                    Debug.Log($"Loaded {m_RouteCache.Count} cached routes");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to load route cache: {e.Message}");
                m_RouteCache = new Dictionary<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>();
            }
        }

        /// <summary>
        /// Looks for a stored route whose start lies within 10 units of the start waypoint and
        /// scores it by that start distance plus the distance from its stored end to the
        /// destination. For example, an entry starting 3 units away and ending 40 units from the
        /// destination costs 43. The lowest cost wins, and null is returned when no entry qualifies
        /// or no stored end lies within 10 units of the destination.
        /// </summary>
        private List<RTC_Waypoint> GetCachedRoute(RTC_Waypoint start, RTC_Waypoint end)
        {
            if (m_RouteCache == null) return null;
            
            var startLaneRoutes = new Dictionary<int, List<KeyValuePair<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>>>();
            foreach (var route in m_RouteCache)
            {
                // Entries are grouped by the lane index of their stored start; only starts within
                // 10 units are kept.
                if (Vector3.Distance(route.Key.Item1.position.ToVector3(), start.transform.position) < 10f)
                {
                    int lane = route.Key.Item1.laneIndex;
                    if (!startLaneRoutes.ContainsKey(lane))
                        startLaneRoutes[lane] = new List<KeyValuePair<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>>();
                    startLaneRoutes[lane].Add(route);
                }
            }
            
            // endLaneRoutes only controls how often the scoring loop below repeats; the scoring
            // itself reads only the start groups.
            var endLaneRoutes = new Dictionary<int, List<KeyValuePair<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>>>();
            foreach (var route in m_RouteCache)
            {
                // Same grouping for stored ends within 10 units of the destination; if this set is
                // empty the scoring loops below never run and the result is null.
                if (Vector3.Distance(route.Key.Item2.position.ToVector3(), end.transform.position) < 10f)
                {
                    int lane = route.Key.Item2.laneIndex;
                    if (!endLaneRoutes.ContainsKey(lane))
                        endLaneRoutes[lane] = new List<KeyValuePair<(SerializableWaypoint, SerializableWaypoint), List<SerializableWaypoint>>>();
                    endLaneRoutes[lane].Add(route);
                }
            }
            
            List<RTC_Waypoint> bestRoute = null;
            float bestRouteCost = float.MaxValue;
            
            foreach (var startLane in startLaneRoutes)
            {
                foreach (var endLane in endLaneRoutes)
                {
                    foreach (var startRoute in startLane.Value)
                    {
                        float startDist = Vector3.Distance(startRoute.Key.Item1.position.ToVector3(), start.transform.position);
                        // This end distance is not limited to 10 units, so an entry whose end is
                        // far off can still win if nothing better exists.
                        float endDist = Vector3.Distance(startRoute.Key.Item2.position.ToVector3(), end.transform.position);
                        float routeCost = startDist + endDist;
                        
                        if (routeCost < bestRouteCost)
                        {
                            // The cost is recorded before the conversion check, so an entry
                            // skipped for bad waypoints still sets the bar later entries must
                            // beat.
                            bestRouteCost = routeCost;
                            
                            List<RTC_Waypoint> completeRoute = new List<RTC_Waypoint>(startRoute.Value.Count);
                            
                            for (int i = 0; i < startRoute.Value.Count; i++)
                            {
                                // Each stored waypoint is turned back into a scene waypoint
                                // through the scene manager; an entry is used only if every one of
                                // them resolves.
                                RTC_Waypoint waypoint = startRoute.Value[i].ToRTCWaypoint(m_RTC_SceneManager);
                                completeRoute.Add(waypoint);
                            }
                            
                            bool hasInvalidWaypoints = false;
                            for (int i = 0; i < completeRoute.Count; i++)
                            {
                                if (completeRoute[i] == null)
                                {
                                    hasInvalidWaypoints = true;
                                    break;
                                }
                            }
                            
                            if (hasInvalidWaypoints)
                            {
                                Debug.LogWarning("Found invalid waypoints in cached route - skipping");
                                continue;
                            }
                            
                            bestRoute = completeRoute;
                            Debug.Log($"Found better route with {bestRoute.Count} waypoints, cost: {bestRouteCost}");
                        }
                    }
                }
            }
            
            if (bestRoute != null)
                Debug.Log($"Returning cached route with {bestRoute.Count} waypoints");
            
            return bestRoute;
        }

        /// <summary>
        /// The order matters: the scene manager must be fetched before the grid is built, and the
        /// grid must exist before StartNavigation, whose neighbour lookups read it.
        /// </summary>
        private void Start()
        {
            m_RTC_SceneManager = RTC_Singleton<RTC_SceneManager>.Instance;
            InitializeRouteRenderer();
            CacheWaypointConnections();
            
            // This first attempt returns early if the player is not yet available; the event
            // handler below retries once the player appears.
            if (m_DestinationPOI != null)
            {
                StartNavigation(m_DestinationPOI.position);
            }
            
            MPLocalPlayer.OnLocalPlayerInitialized += MPLocalPlayer_OnLocalPlayerInitialized;
        }

        /// <summary>
        /// Runs once: it unsubscribes itself after picking up the player locator and restarting
        /// navigation toward any set destination.
        /// </summary>
        private void MPLocalPlayer_OnLocalPlayerInitialized()
        {
            if (!UseMPLocalPlayerInsteadOfLocator)
            {
                m_PlayerLocator = MPLocalPlayer.Instance.GetComponent<CharacterLocomotionSAPredicted>();
                if (m_PlayerLocator != null)
                    OnScreenDebug.Log("Found local player easily via MPLocalPlayer");    
            }
            
            if (m_DestinationPOI != null)
            {
                StartNavigation(m_DestinationPOI.position);
            }
            MPLocalPlayer.OnLocalPlayerInitialized -= MPLocalPlayer_OnLocalPlayerInitialized;
        }

        /// <summary>
        /// Creates the route line and the arrow pool; the line is tinted with the route colour at
        /// half alpha on a sprite shader material.
        /// </summary>
        private void InitializeRouteRenderer()
        {
            var lineObj = new GameObject("RouteRenderer");
            m_RouteLine = lineObj.AddComponent<LineRenderer>();
            
            Material lineMaterial = new Material(Shader.Find("Sprites/Default"));
            lineMaterial.color = m_RouteColor;
            m_RouteLine.material = lineMaterial;
            
            Color color = m_RouteColor;
            color.a = 0.5f;
            m_RouteLine.startColor = color;
            m_RouteLine.endColor = color;
            
            // The line faces the object's Z axis, and turning the object's up axis to world
            // forward points that axis vertically, so the strip lies flat on the x/z plane.
            m_RouteLine.alignment = LineAlignment.TransformZ;
            lineObj.transform.up = Vector3.forward;
            
            m_RouteLine.numCapVertices = 8;
            m_RouteLine.numCornerVertices = 8;
            
            m_RouteLine.startWidth = m_RouteWidth;
            m_RouteLine.endWidth = m_RouteWidth;
            m_RouteLine.useWorldSpace = true;

            // Twenty arrows is the most the display can show; UpdateRouteDisplay hides any it does
            // not use.
            for (int i = 0; i < 20; i++)
            {
                GameObject arrow = new GameObject("Arrow");
                arrow.SetActive(false);
                SpriteRenderer sr = arrow.AddComponent<SpriteRenderer>();
                sr.sprite = m_ArrowSprite;
                sr.sortingOrder = 1;
                m_ArrowPool.Add(arrow);
            }
        }

        /// <summary>
        /// If the scene manager or its waypoint list is missing, this returns before the grid is
        /// built, and m_SpatialGrid stays null.
        /// </summary>
        private void CacheWaypointConnections()
        {
            if (!m_RTC_SceneManager || m_RTC_SceneManager.allWaypoints == null)
                return;
            
            BuildSpatialGrid();
            
            foreach (RTC_Waypoint waypoint in m_RTC_SceneManager.allWaypoints)
            {
                m_WaypointConnections[waypoint] = FindValidConnections(waypoint);
            }
            
            Debug.Log($"Cached connections for {m_WaypointConnections.Count} waypoints.");
        }

        /// <summary>
        /// Each waypoint lands in exactly one cell, chosen from its x and z; height is ignored.
        /// </summary>
        private void BuildSpatialGrid()
        {
            m_SpatialGrid = new Dictionary<Vector2Int, List<RTC_Waypoint>>();
            
            foreach (RTC_Waypoint waypoint in m_RTC_SceneManager.allWaypoints)
            {
                Vector2Int cell = GetGridCell(waypoint.transform.position, MIN_CONNECTION_DISTANCE);
                if (!m_SpatialGrid.ContainsKey(cell))
                {
                    m_SpatialGrid[cell] = new List<RTC_Waypoint>();
                }
                m_SpatialGrid[cell].Add(waypoint);
            }
        }

        /// <summary>
        /// Floors the x and z coordinates divided by the cell size. For example, position (120, y,
        /// -30) with size 50 gives cell (2, -1), since -0.6 floors to -1.
        /// </summary>
        private Vector2Int GetGridCell(Vector3 position, float cellSize)
        {
            int x = Mathf.FloorToInt(position.x / cellSize);
            int z = Mathf.FloorToInt(position.z / cellSize);
            return new Vector2Int(x, z);
        }

        /// <summary>
        /// Collects waypoints from the 3 by 3 block of cells around this one, so candidates lie
        /// less than 100 units away on each of x and z. It keeps those passing IsValidConnection,
        /// sorts them nearest first by squared distance, and cuts the list to MAX_CONNECTIONS.
        /// </summary>
        private List<RTC_Waypoint> FindValidConnections(RTC_Waypoint waypoint)
        {
            Vector2Int gridCell = GetGridCell(waypoint.transform.position, MIN_CONNECTION_DISTANCE);
            
            List<RTC_Waypoint> nearbyWaypoints = new List<RTC_Waypoint>();
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    Vector2Int checkCell = new Vector2Int(gridCell.x + x, gridCell.y + z);
                    if (m_SpatialGrid.TryGetValue(checkCell, out List<RTC_Waypoint> cellWaypoints))
                    {
                        nearbyWaypoints.AddRange(cellWaypoints);
                    }
                }
            }

            List<RTC_Waypoint> validConnections = new List<RTC_Waypoint>();
            Vector3 waypointPos = waypoint.transform.position;

            foreach (RTC_Waypoint other in nearbyWaypoints)
            {
                if (other == waypoint) continue;
                
                if (IsValidConnection(waypoint, other))
                {
                    validConnections.Add(other);
                }
            }

            validConnections.Sort((a, b) =>
            {
                float distA = (waypointPos - a.transform.position).sqrMagnitude;
                float distB = (waypointPos - b.transform.position).sqrMagnitude;
                return distA.CompareTo(distB);
            });

            if (validConnections.Count > MAX_CONNECTIONS)
            {
                validConnections = validConnections.GetRange(0, MAX_CONNECTIONS);
            }
            
            return validConnections;
        }

        /// <summary>
        /// Accepts a pair whose straight-line distance is from 50 to 500 inclusive; 49 is rejected
        /// and 50 accepted.
        /// </summary>
        private bool IsValidConnection(RTC_Waypoint from, RTC_Waypoint to)
        {
            float distance = Vector3.Distance(from.transform.position, to.transform.position);
            if (distance > MAX_CONNECTION_DISTANCE || distance < MIN_CONNECTION_DISTANCE)
                return false;
            
            return true;
        }

        /// <summary>
        /// Grid-based radius query: it scans enough cells to cover the radius, for example ceil(25
        /// / 50) = 1 gives a 3 by 3 block, and keeps active waypoints whose squared distance is
        /// within the squared radius. m_SpatialGrid must already be built.
        /// </summary>
        private List<RTC_Waypoint> FindNearbyWaypoints(Vector3 position, float radius)
        {
            List<RTC_Waypoint> nearbyWaypoints = new List<RTC_Waypoint>();
            float radiusSqr = radius * radius;
            
            Vector2Int centerCell = GetGridCell(position, MIN_CONNECTION_DISTANCE);
            int cellRadius = Mathf.CeilToInt(radius / MIN_CONNECTION_DISTANCE);
            
            for (int x = -cellRadius; x <= cellRadius; x++)
            {
                for (int z = -cellRadius; z <= cellRadius; z++)
                {
                    Vector2Int checkCell = new Vector2Int(centerCell.x + x, centerCell.y + z);
                    if (m_SpatialGrid.TryGetValue(checkCell, out List<RTC_Waypoint> cellWaypoints))
                    {
                        foreach (RTC_Waypoint waypoint in cellWaypoints)
                        {
                            if (waypoint.gameObject.activeInHierarchy && 
                                (waypoint.transform.position - position).sqrMagnitude <= radiusSqr)
                            {
                                nearbyWaypoints.Add(waypoint);
                            }
                        }
                    }
                }
            }
            
            return nearbyWaypoints;
        }

        /// <summary>
        /// Needs the scene manager and the chosen player source; otherwise it returns without
        /// starting anything. A missing destination waypoint is reported and ends the call, and the
        /// search itself runs in a coroutine.
        /// </summary>
        public void StartNavigation(Vector3 destination)
        {
            if (!m_RTC_SceneManager || (UseMPLocalPlayerInsteadOfLocator ? !MPLocalPlayer.Instance : !m_PlayerLocator))
                return;
            
            OnScreenDebug.Log("Starting navigation...");
            // The start waypoint is the one nearest the player under FindNearestWaypoint's
            // height-weighted measure.
            RTC_Waypoint startWaypoint = FindNearestWaypoint(UseMPLocalPlayerInsteadOfLocator ? MPLocalPlayer.Instance.Transform.position : m_PlayerLocator.transform.position);
            RTC_Waypoint destWaypoint = FindNearestWaypoint(destination);

            if (destWaypoint == null)
            {
                OnScreenDebug.LogWarning("Destination waypoint not found");
                return;
            }
            
            StartCoroutine(CalculateRouteAsync(startWaypoint, destWaypoint));
        }

        /// <summary>
        /// m_IsCalculatingRoute pauses Update until UpdateRouteDisplay clears it; with no path found
        /// the display clears the previous route.
        /// </summary>
        private IEnumerator CalculateRouteAsync(RTC_Waypoint startWaypoint, RTC_Waypoint destWaypoint)
        {
            // Set first so that Update cannot start a second search while this one is pending.
            m_IsCalculatingRoute = true;
            
            List<RTC_Waypoint> cachedRoute = GetCachedRoute(startWaypoint, destWaypoint);
            
            if (cachedRoute != null && cachedRoute.Count > 0)
            {
                OnScreenDebug.Log("Using cached route");
                // m_CurrentRoute and cachedRoute now refer to the same list, so the inserts and
                // appends below change both.
                m_CurrentRoute = cachedRoute;
            
                // If the player is more than one unit from the start waypoint, a synchronous
                // search from the start waypoint to the first stored point is put in front of the
                // route.
                if (Vector3.Distance(UseMPLocalPlayerInsteadOfLocator ? MPLocalPlayer.Instance.Transform.position : m_PlayerLocator.transform.position, startWaypoint.transform.position) > 1.0f)
                {
                    var startToRoute = CalculateRoute(startWaypoint, cachedRoute[0]);
                    m_CurrentRoute.InsertRange(0, startToRoute);
                }
            
                // Likewise, a gap of more than one unit between the stored end and the destination
                // waypoint is closed by a search appended at the end.
                if (cachedRoute.Count > 0 && Vector3.Distance(cachedRoute[cachedRoute.Count - 1].transform.position, destWaypoint.transform.position) > 1.0f)
                {
                    var routeToEnd = CalculateRoute(cachedRoute[cachedRoute.Count - 1], destWaypoint);
                    m_CurrentRoute.AddRange(routeToEnd);
                }
            
                UpdateRouteDisplay();
                yield break;
            }
            
            OnScreenDebug.Log("No cached route found, calculating new route");
            m_CurrentRoute = new List<RTC_Waypoint>(); 
            // Waits for the nested search to finish, which may take one frame per expanded node.
            yield return StartCoroutine(CalculateRouteCoroutine(startWaypoint, destWaypoint));
            
            UpdateRouteDisplay();
        }

        /// <summary>
        /// A* search that yields after each expanded node, spreading the work over frames. The open
        /// set is a plain list scanned for the lowest FCost, keeping the earliest entry on ties.
        /// The goal is any waypoint within 20 units of the end, so the route may stop short of it.
        /// An exhausted open set leaves an empty route.
        /// </summary>
        private IEnumerator CalculateRouteCoroutine(RTC_Waypoint start, RTC_Waypoint end)
        {
            List<WaypointNode> openSet = new List<WaypointNode>();
            HashSet<RTC_Waypoint> closedSet = new HashSet<RTC_Waypoint>();
            Dictionary<RTC_Waypoint, float> bestCostSoFar = new Dictionary<RTC_Waypoint, float>();

            float proximityThreshold = 20.0f;
            float proximityThresholdSqr = proximityThreshold * proximityThreshold;

            WaypointNode startNode = new WaypointNode
            {
                waypoint = start,
                gCost = 0f,
                hCost = GetHeuristicCost(start, end),
                parent = null
            };

            openSet.Add(startNode);
            bestCostSoFar[start] = 0f;

            while (openSet.Count > 0)
            {
                int currentIndex = 0;
                float lowestFCost = openSet[0].FCost;
    
                for (int i = 1; i < openSet.Count; i++)
                {
                    if (openSet[i].FCost < lowestFCost)
                    {
                        lowestFCost = openSet[i].FCost;
                        currentIndex = i;
                    }
                }
    
                WaypointNode current = openSet[currentIndex];
                openSet.RemoveAt(currentIndex);
                closedSet.Add(current.waypoint);

                Vector3 diff = current.waypoint.transform.position - end.transform.position;
                // Comparing squared distances avoids a square root: 20 squared is 400.
                if (diff.sqrMagnitude <= proximityThresholdSqr)
                {
                    m_CurrentRoute = ReconstructPath(current);
                    yield break;
                }

                foreach (RTC_Waypoint neighbor in GetValidConnections(current.waypoint))
                {
                    if (closedSet.Contains(neighbor)) continue;

                    float tentativeGCost = current.gCost + GetConnectionCost(current.waypoint, neighbor);

                    // A neighbour is queued again only when this path to it is cheaper than any
                    // seen so far.
                    if (bestCostSoFar.TryGetValue(neighbor, out float neighborCostSoFar) &&
                        tentativeGCost >= neighborCostSoFar)
                        continue;

                    bestCostSoFar[neighbor] = tentativeGCost;

                    WaypointNode neighborNode = new WaypointNode
                    {
                        waypoint = neighbor,
                        gCost = tentativeGCost,
                        hCost = GetHeuristicCost(neighbor, end),
                        parent = current
                    };
                    openSet.Add(neighborNode);
                }

                // One node per frame keeps a long search from stalling a frame.
                yield return null;
            }

            m_CurrentRoute = new List<RTC_Waypoint>();
        }

        /// <summary>
        /// Draws the part of the route from the point nearest the player to its end. For example,
        /// with 10 points and the nearest at index 3, points 3 to 9 become 7 line positions lifted
        /// by m_RouteHeight. Arrows go on those points in order until the 20-arrow pool runs out,
        /// and unused arrows are hidden.
        /// </summary>
        private void UpdateRouteDisplay()
        {
            // Cleared here rather than in the coroutines, so every finished search, successful or
            // not, lets Update run again.
            m_IsCalculatingRoute = false;
            
            // Fewer than two points cannot make a line, so the line and the arrows are cleared.
            if (m_CurrentRoute == null || m_CurrentRoute.Count < 2)
            {
                OnScreenDebug.LogWarning("UpdateRouteDisplay: Invalid route");
                m_RouteLine.positionCount = 0;
                m_ArrowPool.ForEach(arrow => arrow.SetActive(false));
                return;
            }

            Vector3 playerPos = UseMPLocalPlayerInsteadOfLocator ? MPLocalPlayer.Instance.Transform.position : m_PlayerLocator.transform.position;
            int closestIndex = 0;
            float closestDist = float.MaxValue;
            // A full scan of the route; ties keep the earlier index because the comparison is
            // strict.
            for (int i = 0; i < m_CurrentRoute.Count; i++)
            {
                float dist = Vector3.Distance(playerPos, m_CurrentRoute[i].transform.position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestIndex = i;
                }
            }
            
            int displayCount = m_CurrentRoute.Count - closestIndex;
            Vector3[] positions = new Vector3[displayCount];
            float heightOffset = m_RouteHeight;
    
            for (int i = 0; i < displayCount; i++)
            {
                Vector3 pos = m_CurrentRoute[i + closestIndex].transform.position;
                pos.y += heightOffset;
                positions[i] = pos;
            }

            m_RouteLine.positionCount = displayCount;
            m_RouteLine.SetPositions(positions);

            int arrowIndex = 0;
            for (int i = closestIndex; i < m_CurrentRoute.Count; i++)
            {
                if (arrowIndex >= m_ArrowPool.Count) break;
                GameObject arrow = m_ArrowPool[arrowIndex];
                arrow.transform.position = m_CurrentRoute[i].transform.position + Vector3.up * 0.5f;
                arrow.transform.rotation = Quaternion.Euler(0, 0, m_ArrowRotation);
                arrow.SetActive(true);
                arrowIndex++;
            }

            for (int i = arrowIndex; i < m_ArrowPool.Count; i++)
            {
                m_ArrowPool[i].SetActive(false);
            }
        }

        /// <summary>
        /// Sums GetConnectionCost over consecutive pairs; a route of zero or one point costs 0.
        /// </summary>
        private float CalculateRouteCost(List<RTC_Waypoint> route)
        {
            float totalCost = 0f;
            for (int i = 0; i < route.Count - 1; i++)
            {
                totalCost += GetConnectionCost(route[i], route[i + 1]);
            }
            return totalCost;
        }

        /// <summary>
        /// Picks the active waypoint with the lowest distance plus height difference. For example,
        /// a point 10 units away at the same height scores 10, while one 10 units away but 8 higher
        /// scores 18. Null is returned when no waypoint is active.
        /// </summary>
        private RTC_Waypoint FindNearestWaypoint(Vector3 position)
        {
            float minDistance = float.MaxValue;
            RTC_Waypoint nearest = null;
            
            foreach (RTC_Waypoint waypoint in m_RTC_SceneManager.allWaypoints)
            {
                if (!waypoint.gameObject.activeInHierarchy) continue;
                
                float distance = Vector3.Distance(waypoint.transform.position, position);
                float heightPenalty = Mathf.Abs(waypoint.transform.position.y - position.y);
                float totalDistance = distance + heightPenalty;
                
                if (totalDistance < minDistance)
                {
                    minDistance = totalDistance;
                    nearest = waypoint;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Synchronous A* with the same costs, heuristic and 20-unit goal test as
        /// CalculateRouteCoroutine, used for the short links joined onto a stored route. It returns
        /// an empty list when the end cannot be reached.
        /// </summary>
        private List<RTC_Waypoint> CalculateRoute(RTC_Waypoint start, RTC_Waypoint end)
        {
            float proximityThreshold = 20.0f;
            float proximityThresholdSqr = proximityThreshold * proximityThreshold;
            
            List<WaypointNode> openSet = new List<WaypointNode>();
            HashSet<RTC_Waypoint> closedSet = new HashSet<RTC_Waypoint>();
            Dictionary<RTC_Waypoint, float> bestCostSoFar = new Dictionary<RTC_Waypoint, float>();
            
            WaypointNode startNode = new WaypointNode
            {
                waypoint = start,
                gCost = 0,
                hCost = GetHeuristicCost(start, end),
                parent = null
            };
            
            openSet.Add(startNode);
            bestCostSoFar[start] = 0f;

            while (openSet.Count > 0)
            {
                int currentIndex = 0;
                float lowestFCost = openSet[0].FCost;

                for (int i = 1; i < openSet.Count; i++)
                {
                    if (openSet[i].FCost < lowestFCost)
                    {
                        lowestFCost = openSet[i].FCost;
                        currentIndex = i;
                    }
                }

                WaypointNode current = openSet[currentIndex];
                openSet.RemoveAt(currentIndex);
                
                // A waypoint can sit in the open set more than once, because a cheaper path adds a
                // new node instead of updating the old one; an entry whose gCost exceeds the best
                // recorded cost is outdated and is dropped.
                if (bestCostSoFar.TryGetValue(current.waypoint, out float bestCost) && bestCost < current.gCost)
                    continue;
                
                closedSet.Add(current.waypoint);

                Vector3 diff = current.waypoint.transform.position - end.transform.position;
                if (diff.sqrMagnitude <= proximityThresholdSqr)
                {
                    return ReconstructPath(current);
                }

                foreach (RTC_Waypoint neighbor in GetValidConnections(current.waypoint))
                {
                    if (closedSet.Contains(neighbor)) continue;

                    float connectionCost = GetConnectionCost(current.waypoint, neighbor);
                    float tentativeGCost = current.gCost + connectionCost;
                    
                    if (!bestCostSoFar.TryGetValue(neighbor, out float neighborBestCost) || tentativeGCost < neighborBestCost)
                    {
                        bestCostSoFar[neighbor] = tentativeGCost;
                        WaypointNode neighborNode = new WaypointNode
                        {
                            waypoint = neighbor,
                            gCost = tentativeGCost,
                            hCost = GetHeuristicCost(neighbor, end),
                            parent = current
                        };
                        openSet.Add(neighborNode);
                    }
                }
            }

            return new List<RTC_Waypoint>();
        }
        
        /// <summary>
        /// Straight-line distance scaled down for the same lane and up for a different lane: at 100
        /// units this gives 90 or 110, so searches lean toward staying in lane.
        /// </summary>
        private float GetHeuristicCost(RTC_Waypoint from, RTC_Waypoint to)
        {
            float distance = Vector3.Distance(from.transform.position, to.transform.position);
            float laneWeight = (from.connectedLane == to.connectedLane) ? 0.9f : 1.1f;
            return distance * laneWeight;
        }

        /// <summary>
        /// Neighbours are the next waypoint, the inter-connection waypoint and, at a lane end, any
        /// waypoint of another lane closer than 25 units. The HashSet drops duplicates when these
        /// sources overlap.
        /// </summary>
        private IEnumerable<RTC_Waypoint> GetValidConnections(RTC_Waypoint waypoint)
        {
            HashSet<RTC_Waypoint> nextIterationWaypoints = new HashSet<RTC_Waypoint>();

            if (waypoint.nextWaypoint != null)
                nextIterationWaypoints.Add(waypoint.nextWaypoint);

            if (waypoint.interConnectionWaypoint != null)
                nextIterationWaypoints.Add(waypoint.interConnectionWaypoint);

            if (waypoint.lastWaypoint)
            {
                Vector3 pos = waypoint.transform.position;
                float nearestDistanceSqr = 25f * 25f;
                foreach (RTC_Waypoint nextPossible in FindNearbyWaypoints(pos, 25f))
                {
                    if (nextPossible.connectedLane != waypoint.connectedLane)
                    {
                        // Strictly less than 25 units, while FindNearbyWaypoints admits exactly
                        // 25, so a point at exactly 25 is left out.
                        if ((pos - nextPossible.transform.position).sqrMagnitude < nearestDistanceSqr)
                            nextIterationWaypoints.Add(nextPossible);
                    }
                }
            }

            return nextIterationWaypoints;
        }

        /// <summary>
        /// Distance plus three penalties. Lane change: 5 or 15 at a lane end, otherwise 10 or
        /// 30. Turning: (1 - dot of forwards) * 20, so a reversal adds 40. Speed change:
        /// half the difference in target speed. For example, a 20-unit hop within one lane, turning
        /// 90 degrees with speeds 50 and 40, costs 20 + 20 + 5 = 45.
        /// </summary>
        private float GetConnectionCost(RTC_Waypoint from, RTC_Waypoint to)
        {
            float distance = Vector3.Distance(from.transform.position, to.transform.position);
            // Counts as a direct successor when it is under 15 units away and the two forward
            // vectors are within about 37 degrees of each other, a dot product above 0.8.
            bool isNextWaypoint = distance < 15.0f && Vector3.Dot(from.transform.forward, to.transform.forward) > 0.8f;
            
            if (from.connectedLane != to.connectedLane)
            {
                if (from.lastWaypoint)
                    distance += isNextWaypoint ? 5f : 15f;
                else
                    distance += isNextWaypoint ? 10f : 30f;
            }
            
            float directionCost = Vector3.Dot(from.transform.forward, to.transform.forward);
            distance += (1 - directionCost) * 20;
            
            float speedDiff = Mathf.Abs(from.targetSpeed - to.targetSpeed);
            distance += speedDiff * 0.5f;
            
            return distance;
        }

        /// <summary>
        /// Counts the parent chain first, then fills an array from the back so the result runs
        /// start to end. For example, the chain C to B to A gives count 3 and the array A, B, C.
        /// </summary>
        private List<RTC_Waypoint> ReconstructPath(WaypointNode endNode)
        {
            int count = 0;
            WaypointNode node = endNode;
            while (node != null)
            {
                count++;
                node = node.parent;
            }
            
            RTC_Waypoint[] path = new RTC_Waypoint[count];
            for (int i = count - 1; i >= 0; i--)
            {
                path[i] = endNode.waypoint;
                endNode = endNode.parent;
            }
            return new List<RTC_Waypoint>(path);
        }
        
        /// <summary>
        /// Reports deviation when no route point lies strictly within MAX_DISTANCE of the player; a
        /// route point 29 units away keeps the player on route, while 31 units for the nearest one
        /// does not. A null or empty route always counts as deviated.
        /// </summary>
        private bool HasDeviatedFromPath()
        {
            if (m_CurrentRoute == null || m_CurrentRoute.Count == 0)
                return true;
            
            Vector3 playerPos = UseMPLocalPlayerInsteadOfLocator ? MPLocalPlayer.Instance.Transform.position : m_PlayerLocator.transform.position;
            
            float maxDeviationDistance = MAX_DISTANCE;

            foreach (RTC_Waypoint waypoint in m_CurrentRoute)
            {
                if (Vector3.Distance(playerPos, waypoint.transform.position) < maxDeviationDistance)
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Each tick that passes the throttle first checks arrival, then redraws the trimmed route,
        /// then checks deviation, then handles the route key.
        /// </summary>
        private void Update()
        {
            // This check reads MPLocalPlayer.Instance whatever UseMPLocalPlayerInsteadOfLocator
            // says, so nothing runs before the local player exists.
            if (MPLocalPlayer.Instance == null)
                return;
            if (m_IsCalculatingRoute)
                return;
            // A key press bypasses the throttle, so pressing it always reaches the key handling
            // below.
            if (Time.time < m_NextUpdateTime && !Input.GetKeyDown(m_UpdateRouteKey))
                return;
            
            m_NextUpdateTime = Time.time + m_UpdateInterval;
        
            Vector3 playerPos = UseMPLocalPlayerInsteadOfLocator ? MPLocalPlayer.Instance.Transform.position : m_PlayerLocator.transform.position;

            if (m_DestinationPOI != null)
            {
                float distance = Vector3.Distance(playerPos, m_DestinationPOI.position);
                if (distance <= m_ArrivedAtDestination)
                {
                    OnDestinationReached();
                    return;
                }
            }

            if (m_CurrentRoute != null && m_CurrentRoute.Count > 0)
            {
                // Redrawn every tick so the trimmed start follows the player along the route.
                UpdateRouteDisplay();
            }

            // Because an empty route counts as deviated, a search that found nothing is restarted
            // each time this check passes, for as long as a destination is set.
            if (m_UpdateInterval > 0 && Time.time > m_NextAllowedUpdateTime && m_DestinationPOI != null)
            {
                m_NextAllowedUpdateTime = Time.time + m_UpdateInterval;
                
                if (HasDeviatedFromPath())
                {
                    // Stops any running search before starting a new one, so two searches never
                    // write m_CurrentRoute at once from this path.
                    StopAllCoroutines();
                    StartNavigation(m_DestinationPOI.position);
                }
            }
            
            if (Input.GetKeyDown(m_UpdateRouteKey))
            {
                if (m_DestinationPOI == null)
                {
                    OnScreenDebug.Log("Navigation Manager: Get new end point");
                    // Random.Range with integer bounds excludes the upper bound, so any index of
                    // the waypoint array can be chosen.
                    RTC_Waypoint randomWaypoint = m_RTC_SceneManager.allWaypoints[UnityEngine.Random.Range(0, m_RTC_SceneManager.allWaypoints.Length)];
                    if (randomWaypoint != null)
                    {
                        m_DestinationPOI = randomWaypoint.transform;
                        OnScreenDebug.Log("New POI set: " + randomWaypoint.name);
                    }
                }
                
                if (m_DestinationPOI == null)
                {
                    OnScreenDebug.Log("Navigation Manager: No end point found");
                    return;
                }
                
                OnScreenDebug.Log("Navigation Manager: Updating navigation route...");
                StartNavigation(m_DestinationPOI.position);
            }
        }
        
        /// <summary>
        /// Arrival clears the destination through CancelNavigation, which also stops the deviation
        /// check from restarting a route.
        /// </summary>
        private void OnDestinationReached()
        {
            OnScreenDebug.Log($"Navigation Manager: Destination reached");
            CancelNavigation();
        }

        /// <summary>
        /// Clears the destination, route, line and arrows, resets the search flag and stops running
        /// coroutines, so Update resumes with nothing to navigate.
        /// </summary>
        public void CancelNavigation()
        {
            m_DestinationPOI = null;

            if (m_CurrentRoute != null)
            {
                m_CurrentRoute.Clear();
            }

            if (m_RouteLine != null)
            {
                m_RouteLine.positionCount = 0;
            }

            foreach (GameObject arrow in m_ArrowPool)
            {
                if (arrow != null)
                    arrow.SetActive(false);
            }
            
            m_IsCalculatingRoute = false;
            
            StopAllCoroutines();
            
            OnScreenDebug.Log($"Navigation cancelled");
        }

        /// <summary>
        /// Replaces the route at once, stopping a search under way, as a deviation does.
        /// </summary>
        public void SetDestinationPOI(Transform newPOI)
        {
            m_DestinationPOI = newPOI;
            OnScreenDebug.Log("New POI set: " + newPOI.name);
            StopAllCoroutines();
            StartNavigation(newPOI.position);
        }

        /// <summary>
        /// Limits which types the route cache stream may name; a rejected type throws
        /// SerializationException, which LoadRouteCache turns into an empty cache.
        /// </summary>
        private sealed class RouteCacheBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type by its name joined with its assembly name; a name that cannot
                // be resolved is rejected like a disallowed type.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowedType(type))
                    throw new SerializationException("Type not allowed in route cache: " + typeName);
                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type and delegates are refused outright. A
            /// generic type needs every argument allowed and is then judged by its generic
            /// definition. What passes: primitives, string, types from this class's assembly,
            /// System.Collections.Generic types whose names do not start with Comparison, and
            /// System value tuples. For example, List&lt;int&gt; passes, while Action&lt;int&gt;
            /// fails as a delegate.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                    return IsAllowedType(type.GetElementType());
                if (typeof(Delegate).IsAssignableFrom(type))
                    return false;
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowedType(argument))
                            return false;
                    }
                    type = type.GetGenericTypeDefinition();
                }
                if (type.IsPrimitive || type == typeof(string) || type.Assembly == typeof(NavigationManager).Assembly)
                    return true;
                if (type.Namespace == "System.Collections.Generic" && !type.Name.StartsWith("Comparison"))
                    return true;
                return type.Namespace == "System" && type.Name.StartsWith("ValueTuple");
            }
        }
    }
}
