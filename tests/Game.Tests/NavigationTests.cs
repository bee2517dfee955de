/*
 * Tests the navigation manager's route planning through host commands. Each test takes a run from
 * Start, moves the player's transform, then sends "call" commands (StartNavigation,
 * SetDestinationPOI, CancelNavigation) or a Period key tap. It waits host time so the plan is
 * drawn, then checks three things: the log lines, the destination field, and the route. The route
 * is checked by comparing the LineRenderer's points and the "Arrow" sprites with waypoint
 * positions that Route lifts half a metre. The last test builds its own waypoint networks during
 * the scene load.
 */
using System.Linq;
using FenmeVio.MiniMap;
using GameHost;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.OnlineTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// The method name and its arguments are appended, e.g. Call + "StartNavigation -60,0,-150"
        /// or Call + "CancelNavigation".
        /// </summary>
        const string Call = "call NavigationManager NavigationManager.";

        static Transform Me => Player(0).transform;
        /// <summary>
        /// Reads the manager's m_DestinationPOI field by name; the tests expect it null after
        /// arrival or cancellation.
        /// </summary>
        static Transform Destination => Build.Get<Transform>(NavigationManager.Instance, "m_DestinationPOI");

        /// <summary>The route line's points.</summary>
        static Vector3[] Line()
        {
            LineRenderer line = GameObject.Find("RouteRenderer").GetComponent<LineRenderer>();
            // Reads points 0 to positionCount - 1, so a cleared line gives an empty array.
            return Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();
        }

        /// <summary>
        /// The sprites come in no set order (FindObjectsSortMode.None), so a comparison with the
        /// line must sort both.
        /// </summary>
        static Vector3[] Arrows() => Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Where(s => s.name == "Arrow")
            .Select(s => s.transform.position).ToArray();

        /// <summary>The waypoints under TrafficLanes (or at the root), as the line draws them, half a metre up.</summary>
        static Vector3[] Route(params string[] waypoints)
            => waypoints.Select(w => (GameObject.Find("TrafficLanes/" + w) ?? GameObject.Find(w)).transform.position + Vector3.up * 0.5f).ToArray();

        /// <summary>
        /// Loop(4, 5) gives "Loop/Loop_4", "Loop/Loop_5", which Route looks up under TrafficLanes.
        /// </summary>
        static string[] Loop(params int[] ids) => ids.Select(i => "Loop/Loop_" + i).ToArray();

        /// <summary>Hosts with the player on the loop's north side, a few metres from Loop_4, and heads for that destination.</summary>
        static GameRun Navigate(string destination)
        {
            GameRun run = Start("StartHostGame");
            Me.position = new Vector3(-20, 0.1f, -30);
            run.Run(Call + "SetDestinationPOI TrafficLanes/Loop/" + destination);
            // Half a second of host time lets the route be planned and drawn before the caller
            // reads it.
            run.Host.Wait(0.5f);
            return run;
        }

        static void AssertNoRoute()
        {
            Assert.Empty(Line());
            Assert.Empty(Arrows());
        }

        [Fact]
        public void ADestinationPlansARouteByTheLanesDrawnByTheLineWithAnArrowAtEachPoint()
        {
            using GameRun run = Start("StartHostGame");
            // No route cache loads at start, so the first plan below is calculated, not read.
            Assert.True(run.Logged("Error: Failed to load route cache"));
            Me.position = new Vector3(-20, 0.1f, -30);
            run.Run(Call + "StartNavigation -60,0,-150");
            run.Host.Wait(0.5f);
            Assert.True(run.Logged("No cached route found, calculating new route"));
            Assert.Equal(Route(Loop(4, 5, 6, 7, 8, 9, 10, 11, 12)), Line());
            // Sorting both by x then z checks that there is an arrow at every line point, whatever
            // order the sprites are found in.
            Assert.Equal(Line().OrderBy(p => p.x).ThenBy(p => p.z), Arrows().OrderBy(p => p.x).ThenBy(p => p.z));
            // A new destination replaces the route at once: westward all the way round to Loop_1.
            run.Run(Call + "SetDestinationPOI TrafficLanes/Loop/Loop_1");
            run.Host.Wait(0.5f);
            // Seventeen waypoints: Loop_4 to Loop_18, then Loop_0 and Loop_1, matching the 17
            // arrows checked next.
            Assert.Equal(Route(Loop(4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 0, 1)), Line());
            Assert.Equal(17, Arrows().Length);
        }

        [Fact]
        public void TheKeyPlansAgainOrPicksAWaypointAndStrayingPlansFromWhereThePlayerIs()
        {
            using GameRun run = Navigate("Loop_12");
            // Off the route at (5, -120), the player gets a new plan that joins the loop by
            // Branch_0 to Branch_4.
            Me.position = new Vector3(5, 0.1f, -120);
            run.Host.Wait(0.5f);
            Assert.Equal(Route(new[] { "Branch/Branch_0", "Branch/Branch_1", "Branch/Branch_2", "Branch/Branch_3", "Branch/Branch_4" }
                .Concat(Loop(4, 5, 6, 7, 8, 9, 10, 11, 12)).ToArray()), Line());
            // Counting earlier starts lets the tap be checked as exactly one more plan.
            int plans = run.Log.Count(l => l == "Starting navigation...");
            run.Run("key Period tap");
            Assert.True(run.Logged("Navigation Manager: Updating navigation route..."));
            Assert.Equal(plans + 1, run.Log.Count(l => l == "Starting navigation..."));
            run.Run(Call + "CancelNavigation");
            // With no destination left after cancelling, the same key picks a waypoint as the new
            // destination.
            run.Run("key Period tap");
            Assert.True(run.Logged("Navigation Manager: Get new end point"));
            Assert.NotNull(Destination.GetComponent<RTC_Waypoint>());
            Assert.True(run.Logged("New POI set: " + Destination.name));
        }

        [Fact]
        public void ArrivingOrCancellingClearsTheRouteAndDropsTheDestination()
        {
            using GameRun run = Navigate("Loop_5");
            Assert.Equal(Route(Loop(4, 5)), Line());
            Me.position = new Vector3(-45, 0.1f, -37); // 15 m short of Loop_5, within the 25 m of arrival
            run.Host.Wait(0.3f);
            Assert.True(run.Logged("Navigation Manager: Destination reached"));
            Assert.Null(Destination);
            AssertNoRoute();
            run.Run(Call + "SetDestinationPOI TrafficLanes/Loop/Loop_12");
            run.Host.Wait(0.5f);
            // Eight points, Loop_5 to Loop_12, since the player now stands near Loop_5 rather than
            // Loop_4.
            Assert.Equal(8, Line().Length);
            run.Run(Call + "CancelNavigation");
            Assert.Null(Destination);
            AssertNoRoute();
        }

        [Fact]
        public void ADestinationWithNoPathWarnsAndShowsNoRoute()
        {
            using GameRun run = Navigate("Loop_12");
            // Nine points, Loop_4 to Loop_12, before the unreachable destination replaces it.
            Assert.Equal(9, Line().Length);
            run.Run(Call + "SetDestinationPOI TrafficLanes/Ramp/Ramp_0"); // the ramp leads into the loop, nothing leads into it
            run.Host.Wait(0.5f);
            Assert.True(run.Logged("Warning: UpdateRouteDisplay: Invalid route"));
            AssertNoRoute();
        }

        /// <summary>Two networks north-east of the spawn, on the scene before the manager starts: lanes A, B and C, where A ends 14 m
        /// before B starts and starts 10 m beside C's start; and a fork of loose waypoints, from P to E by L or by R, alike but mirrored.</summary>
        static void Networks()
        {
            Lane("A", true, (120, 100), (120, 130));
            Lane("B", true, (130, 140), (130, 180));
            Lane("C", true, (130, 100), (130, 60));
            // Built without RTC_Lane, so the fork's links are set by hand below: P to L by next, P
            // to R by interconnection.
            RTC_Waypoint[] fork = Lane("Fork", false, (170, 100), (155, 130), (185, 130), (170, 160));
            fork[0].nextWaypoint = fork[1];
            fork[0].interConnectionWaypoint = fork[2];
            // Both branches lead on to E, so the two paths differ only in their middle waypoint.
            fork[1].nextWaypoint = fork[2].nextWaypoint = fork[3];
        }

        static RTC_Waypoint[] Lane(string name, bool lane, params (float x, float z)[] points)
        {
            var parent = new GameObject(name);
            RTC_Waypoint[] waypoints = points.Select((p, i) =>
            {
                var go = new GameObject(name + "_" + i);
                go.transform.SetParent(parent.transform, false);
                go.transform.position = new Vector3(p.x, 0, p.z);
                return go.AddComponent<RTC_Waypoint>();
            }).ToArray();
            if (lane) parent.AddComponent<RTC_Lane>();
            return waypoints;
        }

        [Fact]
        public void TheSearchChangesLanesOnlyAtALanesEndAndPaysForChangesOfTargetSpeed()
        {
            // SceneManager.sceneLoaded is static, so the handler is removed once the run has
            // started; otherwise a later scene load would build the networks again.
            UnityAction<Scene, LoadSceneMode> build = (scene, mode) => { if (scene.name == "Online") Networks(); };
            SceneManager.sceneLoaded += build;
            using GameRun run = Start("StartHostGame");
            SceneManager.sceneLoaded -= build;
            Me.position = new Vector3(120, 0.1f, 95);
            run.Run(Call + "StartNavigation 130,0,180");
            run.Host.Wait(0.3f);
            // The search moves from A to B because A_1 at (120, 130) ends about 14 m from B_0 at
            // (130, 140).
            Assert.Equal(Route("A/A_0", "A/A_1", "B/B_0", "B/B_1"), Line());
            run.Run(Call + "StartNavigation 130,0,60"); // C starts beside A's start, not its end
            run.Host.Wait(0.3f);
            AssertNoRoute();

            // A change of target speed costs half the difference, so the route keeps to the steady branch.
            Me.position = new Vector3(170, 0.1f, 95);
            RTC_Waypoint left = GameObject.Find("Fork/Fork_1").GetComponent<RTC_Waypoint>(), right = GameObject.Find("Fork/Fork_2").GetComponent<RTC_Waypoint>();
            // In each pass the branch that is not expected is made slower, at 45 against 50. Since
            // the fork is mirrored, the two paths have the same length, so only the 2.5
            // speed-change cost decides between them. In the first pass R is slower, so the route
            // must take L (Fork_1).
            foreach (var (slower, route) in new[] { (right, "Fork/Fork_1"), (left, "Fork/Fork_2") })
            {
                // Both speeds are reset on each pass, so only that pass's slower branch differs.
                left.targetSpeed = right.targetSpeed = 50f;
                slower.targetSpeed = 45f;
                run.Run(Call + "StartNavigation 170,0,160");
                run.Host.Wait(0.3f);
                Assert.Equal(Route("Fork/Fork_0", route, "Fork/Fork_3"), Line());
            }
        }
    }
}
