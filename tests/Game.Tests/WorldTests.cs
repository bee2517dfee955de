/*
 * Checks the world systems of a hosted or server game: a crossing whose lights follow a synced
 * clock, radio stations whose track index and start time sync to every listener, a city whose
 * network visibility follows a trigger per client, and streamers that load tiles around the
 * player. Several helpers treat whether an object exists as state. GameObject.Find only returns
 * active objects, so Lit reports the single active lamp and Stops reports whether a stop collider
 * is active. Radio checks rely on exactly one AudioSource playing at a time.
 */
using System.Collections.Generic;
using System.Linq;
using FCG;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Single throws if no lamp or more than one lamp is active, so two lit lamps on one arm
        /// fail the test.
        /// </summary>
        static string Lit(string arm) => new[] { "Green", "Yellow", "Red" }.Single(l => GameObject.Find("Crossing/TrafficLight_" + arm + "/" + l) != null);
        static bool Stops(string arm) => GameObject.Find("Crossing/TrafficLight_" + arm + "/StopCollider") != null;
        /// <summary>
        /// Single throws while two sources play at once, so this can only be read outside a
        /// crossfade.
        /// </summary>
        static string Playing(string path) => GameObject.Find(path).GetComponents<AudioSource>().Single(s => s.isPlaying).clip.name;
        static NetworkObject City => GameObject.Find("City(Clone)").GetComponent<NetworkObject>();

        [Fact]
        public void TheCrossingGoesThroughItsFourPhases()
        {
            using var run = Start("StartHostGame");
            var phases = new List<LightPhase>();
            TrafficLights2.LightPhaseChanged record = p => phases.Add(p);
            // The handler is removed in finally because the event is static and would otherwise
            // keep recording in later tests.
            TrafficLights2.OnLightPhaseChanged += record;
            try
            {
                Assert.Equal(("Green", "Green", "Red", "Red"), (Lit("N"), Lit("S"), Lit("E"), Lit("W")));
                // Within 25 s the crossing passes through four phase changes, in order.
                run.Host.Wait(25f);
                Assert.Equal(new[] { LightPhase.NorthSouthYellow, LightPhase.EastWestGreen, LightPhase.EastWestYellow, LightPhase.NorthSouthGreen }, phases);
            }
            finally { TrafficLights2.OnLightPhaseChanged -= record; }
        }

        [Theory]
        [InlineData(0f, "Green", "Red")]
        [InlineData(10f, "Green", "Red")]
        [InlineData(10.5f, "Yellow", "Red")]
        [InlineData(13f, "Yellow", "Red")]
        [InlineData(13.5f, "Red", "Green")]
        [InlineData(20f, "Red", "Green")]
        [InlineData(20.5f, "Red", "Yellow")]
        [InlineData(22.9f, "Red", "Yellow")]
        [InlineData(33.5f, "Yellow", "Red")]
        public void ThePhaseFollowsTheTimeInTheCycle(float time, string northSouth, string eastWest)
        {
            using var run = Start("StartHostGame");
            // Writing the synced time directly sets the lights for that moment of the cycle. 33.5
            // lands in the same north-south yellow window as 10.5, so the time wraps around the
            // cycle.
            Object.FindObjectOfType<TrafficLightTimeSync>().syncedTime.Value = time;
            Assert.Equal((northSouth, northSouth, eastWest, eastWest), (Lit("N"), Lit("S"), Lit("E"), Lit("W")));
            // The stop collider is active on every arm that is not green, yellow included.
            Assert.Equal((northSouth != "Green", eastWest != "Green"), (Stops("N"), Stops("E")));
        }

        [Fact]
        public void TheRadioPlaysTheStationsTrackMovesOnAndChangesStation()
        {
            using var run = Start("StartHostGame");
            run.Host.Wait(1.5f);
            // After 1.5 s, the canvas text dump shows station A, artist 1 and track A1 in both
            // panels, with carriage returns removed before comparing.
            Assert.Equal("Station: Station: Station A\nArtist: Artist: Artist 1\nTrack: Track: Track A1\nStation: Station: Station A\nTrack: Track: Track A1\nArtist: Artist: Artist 1\n",
                run.Run("show RadioCanvas").Replace("\r", ""));
            Assert.Equal("Track A1", Playing("RadioManager"));
            var manager = Object.FindObjectOfType<RadioManager>();
            // The synced time must leave 0 within 5 s and must not be NaN.
            Assert.True(run.Host.RunUntil(() => manager.SyncedTime.Value != 0f, 5f));
            Assert.False(float.IsNaN(manager.SyncedTime.Value));
            // By 7 s track A1 has ended, and both the manager and the controller play A2.
            run.Host.Wait(5.5f);
            Assert.Equal("Track A2", Playing("RadioManager"));
            Assert.Equal("Track A2", Playing("RadioController"));
            Assert.Contains("Track: Track: Track A2", run.Run("show RadioCanvas/Controller"));
            // Switches to station index 1 through a console call. After 1.5 s the manager plays B1
            // and the canvas shows station B.
            run.Run("call RadioManager RadioManager.ChangeStation 1");
            run.Host.Wait(1.5f);
            Assert.Equal("Track B1", Playing("RadioManager"));
            Assert.Contains("Station: Station: Station B", run.Run("show RadioCanvas"));
        }

        [Fact]
        public void EveryListenerStartsTheNextTrackFromItsStart()
        {
            using var run = Start("StartHostGame");
            var manager = Object.FindObjectOfType<RadioManager>();
            // Once station 0 reaches track index 1, each listener's A2 source must be within 0.1 s
            // of its start.
            Assert.True(run.Host.RunUntil(() => manager.StationTrackIndices[0].Value == 1, 8f));
            foreach (string path in new[] { "RadioManager", "RadioController" })
                Assert.InRange(GameObject.Find(path).GetComponents<AudioSource>().Single(s => s.clip?.name == "Track A2").time, 0f, 0.1f);
        }

        [Fact]
        public void EachStationMovesOnAtTheFirstSyncPastItsTracksEndAndWraps()
        {
            using var run = Start("StartHostGame");
            var manager = Object.FindObjectOfType<RadioManager>();
            run.Host.Wait(5.6f);
            // At 5.6 s station A is still on its first track. By 6.1 s the next sync has moved it
            // on, and the track's start equals the synced time at that moment.
            Assert.Equal(0, manager.StationTrackIndices[0].Value);
            run.Host.Wait(0.5f);
            Assert.Equal(1, manager.StationTrackIndices[0].Value);
            Assert.Equal(manager.StationTrackStarts[0], manager.SyncedTime.Value);
            // Station B's first track, 10 s long, ends on its own time although A's shorter one moved on.
            run.Host.Wait(8.5f);
            // By 14.6 s station A has moved past its second track and wrapped back to index 0.
            Assert.Equal(0, manager.StationTrackIndices[0].Value);
            Assert.Equal(1, manager.StationTrackIndices[1].Value);
        }

        [Fact]
        public void TheControllerFollowsTheStationChosenAfterStart()
        {
            using var run = Start("StartHostGame");
            var manager = Object.FindObjectOfType<RadioManager>();
            run.Run("call RadioManager RadioManager.ChangeStation 1");
            Assert.True(run.Host.RunUntil(() => manager.StationTrackIndices[1].Value == 1, 12f));
            // One more frame lets the controller react to the index change before its sources are
            // checked.
            run.Host.Frame();
            Assert.Contains(GameObject.Find("RadioController").GetComponents<AudioSource>(), s => s.isPlaying && s.clip.name == "Track B2" && s.time < 0.1f);
            Assert.Contains("Track: Track: Track B2", run.Run("show RadioCanvas/Controller"));
        }

        [Fact]
        public void TwoTrackChangesWithinACrossfadeLeaveTheNewestPlaying()
        {
            using var run = Start("StartHostGame");
            var manager = Object.FindObjectOfType<RadioManager>();
            Assert.True(run.Host.RunUntil(() => manager.SyncedTime.Value != 0f, 5f));
            // Changes the index and changes it back within 0.5 s, inside a crossfade. After 1.1 s
            // only A1 is playing on each listener.
            manager.StationTrackIndices[0].Value = 1;
            run.Host.Wait(0.5f);
            manager.StationTrackIndices[0].Value = 0;
            run.Host.Wait(1.1f);
            Assert.Equal(("Track A1", "Track A1"), (Playing("RadioManager"), Playing("RadioController")));
        }

        [Fact]
        public void AClientSeesTheCityOnlyWhileItsPlayerIsInside()
        {
            // A dedicated server with no host client, so client 1 is the only viewer.
            using var run = Start("StartServerGame");
            run.Run("connect");
            Assert.True(City.IsSpawned);
            Assert.False(City.IsNetworkVisibleTo(1));
            // (55, 0, 0) is inside the city trigger, and (0, 0, 5) is outside it.
            PlayerTests.Report(1, new Vector3(55, 0, 0));
            run.Host.Wait(0.1f);
            Assert.True(City.IsNetworkVisibleTo(1));
            PlayerTests.Report(1, new Vector3(0, 0, 5));
            run.Host.Wait(0.1f);
            Assert.False(City.IsNetworkVisibleTo(1));
            // Off the trigger's layers, the same player passes unseen.
            foreach (Transform t in Player(1).GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            PlayerTests.Report(1, new Vector3(55, 0, 0));
            run.Host.Wait(0.1f);
            Assert.False(City.IsNetworkVisibleTo(1));
        }

        [Fact]
        public void TheHostsOwnClientIsLeftAloneByTheCities()
        {
            using var run = Start("StartHostGame");
            // Announces the host's own client, id 0, to the city manager as a connection.
            Rpc(Object.FindObjectOfType<CityManager>(), "OnClientConnected", 0UL);
            foreach (Vector3 at in new[] { new Vector3(55, 0.1f, 0), new Vector3(0, 0.1f, 5) })
            {
                Player(0).transform.position = at;
                run.Host.Wait(0.2f);
            }
            Assert.True(City.IsNetworkVisibleTo(0));
            Assert.False(run.Logged("VisibilityChangeException"));
        }

        [Fact]
        public void ShowingAndHidingACityIsPerClient()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            run.Run("connect");
            var manager = Object.FindObjectOfType<CityManager>();
            GameObject trigger = GameObject.Find("CityManager/CityTrigger");
            // Reports client 2 entering. Only client 2 gains visibility, besides the host's client
            // 0, which sees the city throughout.
            manager.OnTriggerDetected(trigger, true, 2);
            Assert.Equal((true, false, true), (City.IsNetworkVisibleTo(0), City.IsNetworkVisibleTo(1), City.IsNetworkVisibleTo(2)));
            manager.OnTriggerDetected(trigger, true, 1);
            // Client 1 entering and client 2 leaving change only those two clients.
            manager.OnTriggerDetected(trigger, false, 2);
            Assert.Equal((true, true, false), (City.IsNetworkVisibleTo(0), City.IsNetworkVisibleTo(1), City.IsNetworkVisibleTo(2)));
            // An object that is not the city trigger shows nothing to client 2.
            manager.OnTriggerDetected(GameObject.Find("Crossing"), true, 2);
            Assert.False(City.IsNetworkVisibleTo(2));
        }

        /// <summary>A streamer of 400 m tiles at the default distances, its fields set before it wakes.</summary>
        static void Streamer<T>(params (string field, object value)[] fields) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name + "400");
            // Created inactive so the component's Awake runs only on activation, after Build.Add
            // has set the fields.
            go.SetActive(false);
            Build.Add<T>(go, fields);
            go.SetActive(true);
        }

        [Fact]
        public void TheTileUnderThePlayerLoadsAndStaysLoaded()
        {
            using var run = Start("StartHostGame");
            // Each offset puts the player, at (0, 0, 5), near the middle of tile (0, 0); the scene's tile (3, 0) shares its scene.
            Streamer<PrefabChunkStreamer>(("chunkDefinitions", new List<PrefabChunkStreamer.ChunkDefinition> { new() { coord = Vector2Int.zero, chunkPrefab = Build.Prefab("BigTile") } }),
                ("offset", new Vector2(-200, -200)));
            // Registers a loader for the scene name that builds an object named BigSceneTile when
            // the scene loads.
            UnityEngine.SceneManagement.SceneManager.RegisterScene("BigSceneTile", () => Build.Obj("BigSceneTile"));
            Streamer<SceneChunkStreamer>(("chunkDefinitions", new List<SceneChunkStreamer.ChunkDefinition> { new() { coord = Vector2Int.zero, scenePath = "BigSceneTile" },
                new() { coord = new Vector2Int(3, 0), scenePath = "BigSceneTile" } }), ("offset", new Vector2(200, 200)));
            // 2.5 s gives both streamers time to load the tile under the player.
            run.Host.Wait(2.5f);
            Assert.NotNull(GameObject.Find("BigTile_0_0"));
            Assert.NotNull(GameObject.Find("BigSceneTile"));
            // Both definitions share one scene, and the distant tile must not unload the scene
            // that the near tile still uses.
            Assert.False(run.Logged("Successfully unloaded scene: BigSceneTile"));
        }

        [Fact]
        public void CreateCityChunkWrapsTheCityInATriggerOfItsBounds()
        {
            using var run = Start("StartHostGame");
            // Creates the chunk through a console call on the creator.
            run.Run("call CityChunkCreator CityChunkCreator.CreateCityChunk");
            GameObject chunk = GameObject.Find("City_Chunk");
            Assert.Equal(Vector2Int.zero, chunk.GetComponent<CityChunk>().GetCoordinates());
            var box = chunk.GetComponent<BoxCollider>();
            Assert.True(box.isTrigger);
            // The trigger box is 22 by 6 by 22, and its centre sits 3 up, half its height, so the
            // box rests on the chunk's base.
            Assert.Equal((new Vector3(22, 6, 22), new Vector3(0, 3, 0)), (box.size, box.center));
            Assert.NotNull(chunk.GetComponent<NetworkObject>());
            // The chunk carries its own NetworkObject and holds the spawned city as a child.
            Assert.NotNull(chunk.transform.Find("City(Clone)"));
        }
    }
}
