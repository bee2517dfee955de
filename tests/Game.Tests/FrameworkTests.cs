/*
 * Drives the character-framework demo scene and checks state presets, surface impact responses,
 * relayed network events, auto-networked objects, the chat signal, item lookup and surface
 * resolution. Each test calls Framework() to load the scene and let it settle. It then reaches
 * scene objects either through host "call" commands, comparing their printed "=> value" text, or
 * directly through the framework's static APIs. The constructor resets two private static fields
 * by reflection because xUnit creates a new class instance for every test, while static fields
 * live on across all tests in the process.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Utility;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class FrameworkTests
    {
        public FrameworkTests()
        {
            // A new play session starts with the framework's static state fresh, as a domain reload leaves it.
            ((HashSet<string>)typeof(StateManager).GetField("m_ActiveStates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // The flag is private and static, so reflection sets it back to false so that each
            // session's NetworkCallbacks starts uninitialized.
            typeof(NetworkCallbacks).GetField("m_IsInitialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        /// <summary>
        /// Loads the Framework scene additively through the SceneSwitcher object, then runs 0.1 s
        /// of game time so the scene's start-up code has run before any assertion.
        /// </summary>
        static GameRun Framework()
        {
            var run = new GameRun();
            run.Run("call SceneSwitcher SceneSwitcher.LoadSceneAdditive Framework");
            run.Host.Wait(0.1f);
            return run;
        }

        /// <summary>
        /// The host prints a call's result as "=&gt; value", so the constants below carry that
        /// prefix and Trim drops the surrounding whitespace.
        /// </summary>
        static string Colour(GameRun run) => run.Run("call StateObject StateObjectBoilerPlate.get_SomeTestColor").Trim();
        /// <summary>
        /// These are the printouts of Color.red and Color.green in RGBA form with three decimals.
        /// </summary>
        const string Red = "=> RGBA(1.000, 0.000, 0.000, 1.000)", Green = "=> RGBA(0.000, 1.000, 0.000, 1.000)";

        static IEnumerable<GameObject> Named(string name) => EngineLoop.SceneObjects().Where(g => g.name == name);

        [Fact]
        public void NamedStateAppliesItsPresetAndRestoresTheDefault()
        {
            using var run = Framework();
            // Red is the preset-free default, before any state is set.
            Assert.Equal(Red, Colour(run));
            // Sprint on applies its preset colour, green, and Sprint off restores red.
            run.Run("call FrameworkPanel FrameworkPanel.SetState Sprint true");
            Assert.Equal(Green, Colour(run));
            run.Run("call FrameworkPanel FrameworkPanel.SetState Sprint false");
            Assert.Equal(Red, Colour(run));
            // With Crouch active, turning Sprint on leaves red and logs that Sprint is blocked, so
            // Crouch blocks Sprint for this object.
            run.Run("call FrameworkPanel FrameworkPanel.SetState Crouch true");
            run.Run("call FrameworkPanel FrameworkPanel.SetState Sprint true");
            Assert.Equal(Red, Colour(run));
            Assert.True(run.Logged("State 'Sprint' is blocked for StateObject"));
        }

        [Fact]
        public void FallingBallsPlayTheResponseOfTheSurfaceTheyHit()
        {
            using var run = Framework();
            // Two seconds lets all four balls fall and land on their floors.
            run.Host.Wait(2f);
            // lastOneShot is null for a ball that never played a clip, so ?.name yields null at
            // that index instead of throwing.
            string[] clips = Enumerable.Range(0, 4).Select(i => GameObject.Find("Ball" + i).GetComponent<AudioSource>().lastOneShot?.name).ToArray();
            Assert.Equal(new[] { "ConcreteHit", "MetalHit", "WoodHit", "CarpetHit" }, clips);
            // Each impact leaves one decal, four in all, but only the concrete hit spawns a dust
            // effect.
            Assert.Equal(4, Named("Decal(Clone)").Count());
            GameObject dust = Assert.Single(Named("ConcreteDust(Clone)"));

            // Given back to the pool, the effect is taken again by the next impact on that surface.
            SpawnUtility.Destroy(dust);
            // Destroy on a pooled object deactivates it instead of removing it, so the same
            // reference can be checked again below.
            Assert.False(dust.activeSelf);
            GameObject ball = GameObject.Find("Ball0");
            // Lifting Ball0 two units above the concrete makes it fall for a second impact.
            ball.transform.position = new Vector3(0f, 2f, 0f);
            run.Host.Wait(2f);
            // A count of 2 means the first landing plus this one, and the reactivated dust object
            // is the same instance, with no second clone made.
            Assert.Equal(2, ball.GetComponent<AudioSource>().oneShotCount);
            Assert.True(dust.activeSelf);
            Assert.Single(Named("ConcreteDust(Clone)"));

            // A slow landing is under the threshold.
            ball.transform.position = new Vector3(0f, 0.27f, 0f);
            // The count staying at 2 after a second shows this short drop played no clip.
            run.Host.Wait(1f);
            Assert.Equal(2, ball.GetComponent<AudioSource>().oneShotCount);
        }

        [Fact]
        public void NetworkCallbacksRelayHostingAClientComingAndLeavingAndShutdown()
        {
            using var run = Framework();
            // StartHost starts the server and the local client 0 together, giving the first two
            // expected entries.
            run.Run("call NetworkManager NetworkManager.StartHost");
            run.Run("connect");
            run.Run("disconnect 1");
            run.Run("call NetworkManager NetworkManager.Shutdown false");
            // Only lines with the 18-character "NetworkCallbacks: " prefix are kept, and
            // Substring(18) strips it.
            Assert.Equal(new[] { "server started", "client 0 connected", "client 1 connected", "a client disconnected", "server stopped" },
                run.Log.Where(l => l.StartsWith("NetworkCallbacks: ")).Select(l => l.Substring(18)));
        }

        [Fact]
        public void NetworkizeOnAwakeSpawnsAPlainObjectOnceTheGameRunsOwnedByTheFirstClient()
        {
            using var run = Framework();
            // Before networking starts, the scene's Crate has a NetworkObject but is not spawned.
            Assert.Equal("=> False", run.Run("call Crate NetworkObject.get_IsSpawned").Trim());
            // Starting a server spawns it at once, and the component logs that it found it as a
            // scene object.
            run.Run("call NetworkManager NetworkManager.StartServer");
            Assert.Equal("=> True", run.Run("call Crate NetworkObject.get_IsSpawned").Trim());
            Assert.True(run.Logged("[NetworkizeOnAwake] Auto-detected scene object: 'Crate'"));

            // One made while a client is connected is spawned by the component, owned by that client.
            run.Run("connect");
            // The copy carries the same component, which spawns it within 0.1 s and gives it to
            // client 1, the first client on this server-only run.
            NetworkObject copy = Object.Instantiate(GameObject.Find("Crate")).GetComponent<NetworkObject>();
            run.Host.Wait(0.1f);
            Assert.True(copy.IsSpawned);
            Assert.Equal(1UL, copy.OwnerClientId);
            Assert.True(run.Logged("[NetworkizeOnAwake] Spawned runtime object 'Crate(Clone)'"));
        }

        [Fact]
        public void MPDebugLogSendsTheChatMessageSignal()
        {
            using var run = Framework();
            // The quotes keep "hello there" as one argument, and success shows as a "Chat: " log
            // line.
            run.Run("call FrameworkPanel FrameworkPanel.Chat \"hello there\"");
            Assert.True(run.Logged("Chat: hello there"));
        }

        [Fact]
        public void ItemIdentifierManagerFindsAnItemUnderARootAndCachesTheRoot()
        {
            using var run = Framework();
            // ID 8 exists under Items as Rifle, and 9 does not.
            Assert.Equal("=> Rifle", run.Run("call FrameworkPanel FrameworkPanel.FindItem Items 8").Trim());
            Assert.Equal("=> (nothing)", run.Run("call FrameworkPanel FrameworkPanel.FindItem Items 9").Trim());
            // A Knife with ID 9 added under Items after a lookup is still not found, because the
            // manager caches the root from the first search.
            GameHost.Build.Add<FenmeVio.UltraGameCore.CharacterController.Objects.ItemIdentifier>(GameHost.Build.Obj("Knife", GameObject.Find("Items").transform), ("m_ItemID", 9));
            Assert.Equal("=> (nothing)", run.Run("call FrameworkPanel FrameworkPanel.FindItem Items 9").Trim());
        }

        [Fact]
        public void BlockedStateIsNeitherAppliedNorRestoredAndRestoringKeepsOtherMembers()
        {
            using var run = Framework();
            var state = GameObject.Find("StateObject").GetComponent<StateObjectBoilerPlate>();
            // SomeTestInt gets a value the presets don't set, to show that restoring leaves other
            // members alone.
            state.SomeTestInt = 5;
            StateManager.SetState("Sprint", true);
            StateManager.SetState("Crouch", true);
            // Sprint off while Crouch is on is blocked as well, so the green preset stays.
            StateManager.SetState("Sprint", false);
            Assert.Equal(Color.green, state.SomeTestColor);
            // With Crouch off, Sprint off now restores red and leaves the int at 5.
            StateManager.SetState("Crouch", false);
            StateManager.SetState("Sprint", false);
            Assert.Equal(Color.red, state.SomeTestColor);
            Assert.Equal(5, state.SomeTestInt);
        }

        [Fact]
        public void SurfaceIsTheOverrideThenTheMaterialOrTextureThenThePhysicsMaterial()
        {
            using var run = Framework();
            run.Host.Wait(0.1f);
            string SurfaceAt(float x)
            {
                // The ray points straight down from one unit up, and GetHitSurface giving null
                // makes SurfaceName null through ?.
                Physics.Raycast(new Vector3(x, 1f, 1.5f), Vector3.down, out RaycastHit hit);
                return SurfaceManager.Instance.GetHitSurface(hit)?.SurfaceName;
            }
            Assert.Equal("Metal", SurfaceAt(5f));
            GameObject floor = GameObject.Find("CarpetFloor");
            Assert.Equal("Carpet", SurfaceAt(15f));
            // Clearing the sources one at a time shows the order: the override first, then the
            // renderer's material, then the collider's physics material, then none.
            floor.GetComponent<SurfaceTypeOverride>().OverrideSurface = null;
            Assert.Equal("Concrete", SurfaceAt(15f));
            floor.GetComponent<Renderer>().sharedMaterial = null;
            Assert.Equal("Wood", SurfaceAt(15f));
            floor.GetComponent<Collider>().sharedMaterial = null;
            Assert.Null(SurfaceAt(15f));
            // GetSurfaceID and GetSurfaceByID are inverses for ID 3.
            Assert.Equal(3, SurfaceManager.GetSurfaceID(SurfaceManager.GetSurfaceByID(3)));
        }
    }
}
