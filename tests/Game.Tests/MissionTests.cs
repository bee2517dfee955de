/*
 * Plays the package-delivery mission end to end against a backend shared through the "Backend"
 * collection. Each test signs in, hosts, walks the host's player into the zone, to the pickup and
 * to the dropoff, then checks both the game objects and the backend's list of active missions.
 * Host signs in and starts hosting, WalkTo steers the player with repeated Move actions, and Take
 * combines walking to the zone with a wait for the log line reporting one active mission. Mission
 * picks a client's mission by reading a non-public field through Build.Get.
 */
using System;
using System.Linq;
using GameHost;
using IxroTro.LoginSystem;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    /// <summary>
    /// xUnit gives every test in the "Backend" collection the same Backend instance and runs them
    /// one after another, not in parallel.
    /// </summary>
    [Collection("Backend")]
    public class MissionTests(Backend backend)
    {
        /// <summary>
        /// Take walks here to enter the mission zone.
        /// </summary>
        static readonly Vector3 Zone = new Vector3(-10, 0, 5);
        static Transform Me => Player(0).transform;
        /// <summary>
        /// The banner's status text, whose colour alpha shows whether it is visible.
        /// </summary>
        static TMP_Text Banner => GameObject.Find("MissionBanner/Status").GetComponent<TMP_Text>();
        static Transform Location(PackageMission mission, string name) => mission.transform.Find(name);

        /// <summary>
        /// SingleOrDefault gives null when the client has no mission and throws when it has more
        /// than one.
        /// </summary>
        static PackageMission Mission(ulong clientId = 0)
            => UnityEngine.Object.FindObjectsByType<PackageMission>(FindObjectsSortMode.None).SingleOrDefault(m => Build.Get<ulong>(m, "playerClientId") == clientId);

        /// <summary>Signs in, hosts and lets "Online" start.</summary>
        GameRun Host(string name)
        {
            GameRun run = backend.SignedIn(name);
            run.Run("click MainMenuCanvas/NetworkButtons/StartHostGame");
            // Half a second lets the Online scene load after the host button.
            run.Host.Wait(0.5f);
            return run;
        }

        /// <summary>Walks the host's player, by the Move action, in a straight line to the point, then stops.</summary>
        static void WalkTo(GameRun run, Vector3 target)
        {
            // At most 1000 Move commands are sent, so a target the player never reaches ends the
            // loop instead of hanging the test.
            for (int i = 0; i < 1000; i++)
            {
                Vector3 way = target - Me.position;
                // Height is dropped, so a target reached within 0.3 units on the ground plane
                // counts as reached whatever its y.
                way.y = 0;
                if (way.magnitude < 0.3f) break;
                way.Normalize();
                // Invariant formatting keeps the decimal point a dot on every culture, since a
                // comma separates the two axes.
                run.Run(FormattableString.Invariant($"action Move {way.x},{way.z}"));
            }
            // Zero input stops the player at the point.
            run.Run("action Move 0,0");
        }

        /// <summary>Walks into the mission zone and waits until the backend has started the mission.</summary>
        static PackageMission Take(GameRun run)
        {
            // Log lines from before this call are skipped so an earlier update can't satisfy the
            // wait.
            int from = run.Log.Count;
            WalkTo(run, Zone);
            Assert.True(run.Host.RunUntil(() => run.Log.Skip(from).Any(l => l.StartsWith("Active missions updated. Count: 1"))));
            return Mission();
        }

        /// <summary>
        /// Queries the backend directly with the signed-in user's token and returns the "data" part
        /// as compact JSON for substring checks.
        /// </summary>
        string ActiveMissions()
            => JObject.Parse(backend.Post("https://games.example/crime-city/php/missions.php", ("action", "getActiveMissions"), ("token", UserManager.Instance.Token)))["data"].ToString(Newtonsoft.Json.Formatting.None);

        [Fact]
        public void WalkingIntoTheZoneSpawnsAMissionAtItsSpawnPointStartsItOnTheBackendAndShowsTheBanner()
        {
            using var run = Host("tia");
            Assert.Null(Mission());
            PackageMission mission = Take(run);
            Assert.True(mission.IsSpawned);
            Assert.Contains(mission.transform.position, new[] { "MissionSpawnPoint1", "MissionSpawnPoint2" }.Select(p => GameObject.Find(p).transform.position));
            // The transaction ID the manager holds must appear in the backend's active list.
            Assert.Contains($"\"transaction_id\":\"{MissionManager.Instance.currentTransactionId}\",\"id\":", ActiveMissions());
            // After 1.1 s the banner shows the mission name at full opacity.
            run.Host.Wait(1.1f);
            Assert.Equal(("Delivery Run", 1f), (Banner.text, Banner.color.a));
        }

        [Fact]
        public void WalkingIntoThePickupPicksThePackageUpWithValidFeedbackAndLeavingResetsIt()
        {
            using var run = Host("pia");
            PackageMission mission = Take(run);
            Transform pickup = Location(mission, "PickupLocation");
            WalkTo(run, pickup.position);
            // Reaching the pickup moves the stage to Deliver and marks the package taken.
            Assert.Equal((PackageMission.MissionStage.Deliver, true), (mission.currentStage.Value, mission.isPackagePickedUp.Value));
            Assert.Equal("Valid", pickup.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.True(pickup.Find("Effect").GetComponent<ParticleSystem>().isPlaying);
            // Walking back to the mission's origin leaves the pickup, whose material reverts to
            // the PackageZone instance.
            WalkTo(run, mission.transform.position);
            Assert.Equal("PackageZone (Instance)", pickup.GetComponent<MeshRenderer>().sharedMaterial.name);
        }

        [Fact]
        public void DeliveringCompletesTheMissionOnTheBackendAndTheBannerFadesOutTenSecondsLater()
        {
            using var run = Host("dia");
            PackageMission mission = Take(run);
            WalkTo(run, Location(mission, "PickupLocation").position);
            WalkTo(run, Location(mission, "DropoffLocation").position);
            Assert.True(run.Host.RunUntil(() => run.Logged("Mission completed successfully!")));
            Assert.Equal(PackageMission.MissionStage.Completed, mission.currentStage.Value);
            Assert.True(run.Logged("\"message\":\"Completed Delivery Run\""));
            Assert.Equal("[]", ActiveMissions());
            // Nine seconds after completion the banner is still fully visible, and 2.1 s later,
            // past ten, it is transparent.
            run.Host.Wait(9f);
            Assert.Equal(1f, Banner.color.a);
            run.Host.Wait(2.1f);
            Assert.Equal(0f, Banner.color.a);
        }

        [Fact]
        public void TheDropoffBeforeThePickupCompletesNothing()
        {
            using var run = Host("oda");
            PackageMission mission = Take(run);
            Transform dropoff = Location(mission, "DropoffLocation");
            WalkTo(run, dropoff.position);
            // The extra second gives the trigger time to act if it were going to.
            run.Host.Wait(1f);
            Assert.Equal((PackageMission.MissionStage.Pickup, false), (mission.currentStage.Value, mission.isPackagePickedUp.Value));
            Assert.Equal("PackageZone (Instance)", dropoff.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.False(run.Logged("Completing mission"));
            Assert.Contains("\"status\":\"active\"", ActiveMissions());
        }

        [Fact]
        public void OnlyTheMissionsPlayerMovesItOnAndOnlyStageByStage()
        {
            using var run = Host("sam");
            PackageMission mission = Take(run);
            // The dropoff before any pickup, and a pickup sent as client 1, are both ignored.
            mission.ValidateDropoffServerRpc(0);
            mission.TryPickupPackageServerRpc(1);
            Assert.Equal((PackageMission.MissionStage.Pickup, false), (mission.currentStage.Value, mission.isPackagePickedUp.Value));
            mission.TryPickupPackageServerRpc(0);
            // A repeated pickup and a dropoff from client 1 change nothing beyond the first
            // pickup.
            mission.TryPickupPackageServerRpc(0);
            mission.ValidateDropoffServerRpc(1);
            Assert.Equal((PackageMission.MissionStage.Deliver, true), (mission.currentStage.Value, mission.isPackagePickedUp.Value));
            mission.ValidateDropoffServerRpc(0);
            // The second dropoff is ignored: exactly one completion line is logged.
            mission.ValidateDropoffServerRpc(0);
            Assert.Equal(PackageMission.MissionStage.Completed, mission.currentStage.Value);
            Assert.True(run.Host.RunUntil(() => run.Logged("Active missions updated. Count: 0")));
            Assert.Single(run.Log.FindAll(l => l.StartsWith("[MissionManager] Completing mission")));
        }

        [Fact]
        public void EachPlayersTriggersAnswerItsOwnMission_WalkingInAgainReplacesThePlayersMission()
        {
            using var run = Host("two");
            PackageMission mine = Take(run);
            run.Run("connect");
            // Reporting client 1's player at the zone gives client 1 a mission of its own.
            PlayerTests.Report(1, Zone);
            Assert.True(run.Host.RunUntil(() => Mission(1) != null));
            PackageMission theirs = Mission(1);
            PlayerTests.Report(1, Location(theirs, "PickupLocation").position);
            run.Host.Wait(0.5f);
            // Client 1 at its own pickup advances only its mission, and the host's stays at
            // Pickup.
            Assert.Equal((PackageMission.MissionStage.Deliver, PackageMission.MissionStage.Pickup), (theirs.currentStage.Value, mine.currentStage.Value));

            // Leaving the zone and entering again gives the host a new mission: the old one is
            // destroyed (Unity's == null), two remain, and the host's is back at Pickup.
            WalkTo(run, Zone + new Vector3(6, 0, 0));
            WalkTo(run, Zone);
            run.Host.Wait(0.1f);
            Assert.True(mine == null);
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<PackageMission>(FindObjectsSortMode.None).Length);
            Assert.Equal(PackageMission.MissionStage.Pickup, Mission().currentStage.Value);
        }
    }
}
