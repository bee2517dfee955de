/*
 * Drives a hosted game through GameRun text commands ("action", "connect", "click") and simulated
 * time (run.Host.Wait and Frame), then asserts on the host player's movement, animator, camera,
 * health, footsteps, streamed tiles and saved look. Report writes a remote client's pose and move
 * input into its locomotion's networked variables, so the server sees them as if that client had
 * sent them. Hold presses an action, waits, then releases it with a zero value of the same shape.
 * Each test opens its own run in a using, so the run is disposed when the test ends. Me and Mine
 * look up client 0's player again on every access.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CC;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using GameHost;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    public class PlayerTests
    {
        /// <summary>A connected client's update reaching the server: the pose and move input its character's owner writes.</summary>
        internal static void Report(ulong clientId, Vector3 position, Vector3 moveInput = default)
        {
            var locomotion = Player(clientId).GetComponent<CharacterLocomotionSAPredicted>();
            // Writes into the value inside the owner-position network variable directly; a default
            // moveInput reports a client standing still.
            Build.Set(Build.Get<object>(locomotion, "m_NetworkedOwnerPosition"), "value", position);
            Build.Set(Build.Get<object>(locomotion, "m_NetworkedMoveInput"), "value", moveInput);
        }

        static Transform Me => Player(0).transform;
        /// <summary>
        /// A null path reads the player root; otherwise Transform.Find takes a slash path relative
        /// to the player, such as "Characters/ModelA".
        /// </summary>
        static T Mine<T>(string path = null) where T : Component => (path == null ? Me : Me.Find(path)).GetComponent<T>();
        /// <summary>
        /// Reads the animator through CharacterAnimator on each call, so it follows the rebinding
        /// that a model change makes.
        /// </summary>
        static Animator Animator(ulong clientId = 0) => Player(clientId).GetComponent<CharacterAnimator>().Animator;
        /// <summary>
        /// GameObject.Find returns only active objects, so this is false for an inactive or
        /// destroyed object as well as a missing one.
        /// </summary>
        static bool Exists(string name) => GameObject.Find(name) != null;

        /// <summary>Runs the game with an action held, then lets it go.</summary>
        static void Hold(GameRun run, string action, string value, float seconds)
        {
            run.Run("action " + action + " " + value);
            run.Host.Wait(seconds);
            // A value with a comma is a 2D axis and is released with "0,0"; for example "Look 1,5"
            // is released as "Look 0,0", while "Sprint 1" is released as "Sprint 0".
            run.Run("action " + action + " " + (value.Contains(',') ? "0,0" : "0"));
        }

        [Fact]
        public void MoveWalksAheadOfTheCameraSprintRunsLookTurnsAndOthersSeeTheMoves()
        {
            using var run = Start("StartHostGame");
            Vector3 start = Me.position;
            run.Run("action Move 0,1");
            run.Host.Wait(1f);
            // One second of forward input covers 4.7 to 5.5 m north, which is a walk of about 5
            // m/s, with Forward at 1 and IsRunning false.
            Assert.InRange(Me.position.z - start.z, 4.7f, 5.5f);
            Assert.Equal((1f, true, false), (Animator().GetFloat("Forward"), Animator().GetBool("IsMoving"), Animator().GetBool("IsRunning")));
            run.Run("action Sprint 1");
            start = Me.position;
            run.Host.Wait(1f);
            // With Sprint held, the same second covers 9.5 to 11 m, about double the walk, and
            // Forward reads 2.
            Assert.InRange(Me.position.z - start.z, 9.5f, 11f);
            Assert.Equal((2f, true), (Animator().GetFloat("Forward"), Animator().GetBool("IsRunning")));
            run.Run("action Sprint 0");
            run.Run("action Move 0,0");
            run.Host.Wait(1f);
            // At rest, the camera sits 4 m behind the Characters transform in that transform's
            // local space; precision 1 compares to one decimal place.
            Assert.Equal(-4f, Mine<Transform>("Characters").InverseTransformPoint(Mine<Transform>("PlayerCamera").position).z, 1);
            // Holding Look at x 1, y 5 for a second leaves RawPitch at -40 and turns the yaw into
            // the 150 to 190 degree range.
            Hold(run, "Look", "1,5", 1f);
            run.Host.Wait(1f);
            var camera = Mine<CameraController>("PlayerCamera");
            Assert.Equal(-40f, camera.RawPitch);
            Assert.InRange(camera.Yaw, 150f, 190f);
            start = Me.position;
            Hold(run, "Move", "0,1", 0.5f);
            Vector3 ahead = camera.transform.forward, moved = Me.position - start;
            // Both vectors are flattened, so only heading is compared: movement must follow the
            // camera's yaw to within 5 degrees, whatever its pitch.
            ahead.y = moved.y = 0;
            Assert.True(Vector3.Angle(moved, ahead) < 5f);

            run.Run("connect");
            // Client 1 reports a position of (3, 0.1, 20) with forward input; a second later, the
            // server has that character within 5 cm of that point, with its animator walking
            // forward.
            Report(1, new Vector3(3, 0.1f, 20), new Vector3(0, 0, 1));
            run.Host.Wait(1f);
            Assert.True(Vector3.Distance(new Vector3(3, 0.1f, 20), Player(1).transform.position) < 0.05f);
            Assert.Equal((1f, true), (Animator(1).GetFloat("Forward"), Animator(1).GetBool("IsMoving")));
        }

        /// <summary>With a server-authority transform, or none, the server moves the characters by their input.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheServerMovesCharactersByTheirInputWithAServerAuthorityTransformOrNone(bool serverAuthority)
        {
            using var run = Start("StartHostGame");
            // Changing the prefab affects only players spawned later, which here is client 1 at
            // connect.
            var transform = Build.Get<GameObject>(Object.FindObjectOfType<PlayerSpawner>(), "playerPrefab").GetComponent<AnticipatedNetworkTransform>();
            if (!serverAuthority) Object.DestroyImmediate(transform);
            else
            {
                // The host's player is already spawned, so its own transform is given the same
                // mode directly.
                transform.AuthorityMode = Mine<AnticipatedNetworkTransform>().AuthorityMode = NetworkTransform.AuthorityModes.Server;
                Build.Set(Mine<CharacterLocomotionSAPredicted>(), "m_IsServerAuthoritative", true); // as its spawn finds it
            }
            run.Run("connect");
            Vector3 me = Me.position, them = Player(1).transform.position;
            // The reported position is the origin, and only the forward input is used; the test
            // measures each character's change from where it started.
            Report(1, default, new Vector3(0, 0, 1));
            Hold(run, "Move", "0,1", 1f);
            Assert.InRange(Me.position.z - me.z, 4.5f, 5.5f);
            // The remote character's range (3 to 7 m) is wider than the host's own (4.5 to 5.5 m).
            Assert.InRange(Player(1).transform.position.z - them.z, 3f, 7f);
        }

        [Fact]
        public void AimMovesTheCameraToItsAimViewAndTheLookRayPassesTheCharactersOwnCollider()
        {
            using var run = Start("StartHostGame");
            run.Run("action Aim 1");
            run.Host.Wait(1f);
            var locomotion = Mine<CharacterLocomotionSAPredicted>();
            Assert.True(locomotion.IsAiming);
            Vector3 view = Mine<Transform>("Characters").InverseTransformPoint(Mine<Transform>("PlayerCamera").position);
            // Both coordinates are rounded to one decimal place: while aiming, the camera sits 0.4
            // m right of and 2.5 m behind the Characters transform.
            Assert.Equal((0.4f, -2.5f), (Mathf.Round(view.x * 10) / 10, Mathf.Round(view.z * 10) / 10));
            // The wall 95 m north, whose face the ray meets beyond the character's own capsule.
            Assert.Equal(94.5f, locomotion.LookPosition.z, 2);
        }

        [Fact]
        public void ACameraGivenItsFollowTargetWaitsForItsCharacterWithoutThrowing()
        {
            // A bare GameRun hosts no game, so no character ever exists for the spare camera to
            // follow.
            using var run = new GameRun();
            Build.Add<CameraController>(Build.Obj("SpareCamera"), ("m_FollowTarget", Build.Obj("Target").transform));
            run.Host.Wait(0.1f);
            // The test passes only if nothing in the log names CameraController.UpdateCamera
            // during 0.1 s of frames.
            Assert.DoesNotContain(run.Log, l => l.Contains("CameraController.UpdateCamera"));
        }

        [Fact]
        public void ChangeModelActivatesTheNextModelAndRebindsTheAnimator()
        {
            using var run = Start("StartHostGame");
            Animator a = Mine<Animator>("Characters/ModelA"), b = Mine<Animator>("Characters/ModelB");
            Assert.Equal((true, false, a), (a.gameObject.activeSelf, b.gameObject.activeSelf, Animator()));
            // Pressing and releasing ChangeModel advances one model, from A to B, and rebinds both
            // CharacterAnimator and NetworkAnimator to it.
            run.Run("action ChangeModel 1");
            run.Run("action ChangeModel 0");
            Assert.Equal((false, true, b, b), (a.gameObject.activeSelf, b.gameObject.activeSelf, Animator(), Mine<NetworkAnimator>().Animator));
            // A further press returns to A, so with two models the index wraps around.
            run.Run("action ChangeModel 1");
            Assert.Equal(a, Animator());

            // Set in code: the index, then another object as the active model.
            var handler = Mine<CharacterModelHandler>();
            handler.CharacterIndex = 1;
            Assert.Equal((false, true, b), (a.gameObject.activeSelf, b.gameObject.activeSelf, Animator()));
            Animator c = Object.Instantiate(a.gameObject, a.transform.parent).GetComponent<Animator>();
            // The clone is a third model under the same parent; assigning it deactivates B and
            // rebinds the animator to the clone.
            handler.ActiveCharacterModel = c.gameObject;
            Assert.Equal((false, true, c), (b.gameObject.activeSelf, c.gameObject.activeSelf, Animator()));
        }

        [Fact]
        public void FootstepsPlayTheSurfaceUnderfootEveryTwoMetresAndNoneWhileSeated()
        {
            using var run = Start("StartHostGame");
            var audio = Mine<AudioSource>();
            Hold(run, "Move", "0,1", 1.5f);
            // About 1.5 s at 5 m/s is roughly 7.5 m; at one step per two metres that gives 3
            // one-shots, all on pavement.
            Assert.Equal((3, "Pavement Footstep"), (audio.oneShotCount, audio.lastOneShot.name));
            Hold(run, "Move", "0,1", 4f);
            Assert.Equal("Grass Footstep", audio.lastOneShot.name);
            int steps = audio.oneShotCount;
            run.Run("action Move 0,1");
            // Setting the Board's m_IsActive to true marks the player as seated.
            Build.Get<NetworkVariable<bool>>(Mine<Board>(), "m_IsActive").Value = true;
            // Moves the player 30 × 0.2 = 6 m by direct position writes while Move is held; the
            // footstep count must not change.
            for (int i = 0; i < 30; i++)
            {
                Me.position += new Vector3(0, 0, 0.2f); // carried by its seat
                run.Host.Frame();
            }
            Assert.Equal(steps, audio.oneShotCount);
        }

        [Fact]
        public void AFootstepOnASurfaceWithoutFootstepDecalsSoundsWithNoDecal()
        {
            using var run = Start("StartHostGame");
            // Response 0 of the left foot's impact type is the pavement response; its surface
            // forbids decals, but the response itself is given a Footprint decal.
            var pavement = Build.Get<List<ImpactResponse>>(Build.Get<ImpactType>(Mine<Footsteps>(), "m_LeftFootImpactType"), "m_Responses")[0];
            Build.Set(pavement.Surface, "m_AllowFootstepDecals", false);
            Build.Set(pavement, "m_DecalPrefab", Build.Prefab("Footprint"));
            Hold(run, "Move", "0,1", 1.5f);
            // The null-conditional keeps the assertion from throwing if no one-shot was played.
            Assert.Equal((3, "Pavement Footstep"), (Mine<AudioSource>().oneShotCount, Mine<AudioSource>().lastOneShot?.name));
            // The sound still plays three times, but no Footprint clone may appear.
            Assert.False(Exists("Footprint(Clone)"));
        }

        [Fact]
        public void AtZeroHealthTheCharacterDiesAndRespawnsOnceAtASpawnPointAfterItsDelay()
        {
            using var run = Start("StartHostGame");
            var health = Mine<MPHealth>();
            int deaths = 0, dies = 0, respawns = 0;
            health.OnDeath += () => deaths++;
            SignalDispatcher.RegisterSignal<GameObject>(Me.gameObject, "Die", _ => dies++);
            Mine<Respawner>().OnRespawn += _ => respawns++;
            // Death moves the character to layer 8, the one bit set in this mask; after respawn,
            // the layer goes back to 0.
            health.DeathLayer = 1 << 8;
            health.Damage(60f);
            // Damage subtracts: 100 − 60 leaves 40, and the character is still alive.
            Assert.Equal((40f, true), (health.CurrentHealth, health.IsAlive));
            health.Damage(50f);
            var locomotion = Mine<CharacterLocomotionSAPredicted>();
            // A further 50 would leave −10, but health stops at 0; OnDeath and the Die signal each
            // fire once.
            Assert.Equal((0f, false, 1, 1), (health.CurrentHealth, health.IsAlive, deaths, dies));
            Assert.True(locomotion.Dead && !locomotion.AllowMovementInput);
            Assert.Equal(8, Me.gameObject.layer);
            Vector3 deadAt = Me.position;
            // While dead, 2.8 s of held Move leaves the character where it died.
            Hold(run, "Move", "0,1", 2.8f);
            Assert.Equal((deadAt, false), (Me.position, health.IsAlive));
            run.Host.Wait(0.3f);
            Assert.Equal((100f, true, false, 0), (health.CurrentHealth, health.IsAlive, locomotion.Dead, Me.gameObject.layer));
            // After a further 0.3 s, the character is back at full health at a spawn point 6 m
            // east or west of the origin, with z rounding to 0.
            Assert.Equal((6f, 0f), (Mathf.Abs(Me.position.x), Mathf.Round(Me.position.z)));
            // The extra 4 s shows that no second death cycle adds more respawn events.
            run.Host.Wait(4f);
            // One respawn raises OnRespawn twice on a host: itself, and through its client RPC, which the host runs too.
            Assert.Equal(2, respawns);
        }

        [Fact]
        public void AHostSendsDamageAndHealsToTheOtherClientsAndNamesTheAttackerItWasGiven()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            var health = Mine<MPHealth>();
            GameObject killer = null, attacker = Player(1).gameObject;
            SignalDispatcher.RegisterSignal<GameObject>(Me.gameObject, "Die", a => killer = a);
            health.Damage(30f, attacker);
            // The client-side log carries the new health (100 − 30 = 70) and the attacker's
            // NetworkObjectId.
            Assert.True(run.Logged("Client received updated health: 70 and was attacked by: " + Player(1).NetworkObjectId));
            health.Heal(10f);
            // A heal is sent the same way: 70 + 10 gives 80.
            Assert.True(run.Logged("Client received updated health: 80"));
            health.Damage(80f, attacker);
            // The killing blow's attacker is the GameObject passed with the Die signal.
            Assert.Equal(attacker, killer);
        }

        [Fact]
        public void ADedicatedServerTakesDamageFromAHazardWithNoNetworkObject()
        {
            // A dedicated server has no player of its own, so client 1 is the only character.
            using var run = Start("StartServerGame");
            run.Run("connect");
            var health = Player(1).GetComponent<MPHealth>();
            // The hazard is a plain object with an Explosion, placed 100 m below the origin, and
            // has no NetworkObject; it still takes 20 off, leaving 80.
            health.Damage(20f, Build.Add<Explosion>(Build.Obj("Hazard", null, new Vector3(0, -100, 0))));
            Assert.Equal(80f, health.CurrentHealth);
        }

        [Fact]
        public void AHealthPickupHealsAHurtPlayerAndIsConsumedButStaysForAFullOne()
        {
            using var run = Start("StartHostGame");
            var health = Mine<MPHealth>();
            // Healing at full health reports false.
            Assert.False(health.Heal(10f));
            Hold(run, "Move", "1,0", 1f);
            Assert.True(Exists("HealthPickup"));
            // At full health, the walk east does not use up the pickup.
            Assert.Equal(100f, health.CurrentHealth);
            Hold(run, "Move", "-1,0", 1.2f);
            health.Damage(40f);
            Hold(run, "Move", "1,0", 1.2f);
            // After 40 damage, health is 60; walking back over the pickup brings it to 85, a gain
            // of 25, and removes the pickup.
            Assert.Equal(85f, health.CurrentHealth);
            Assert.False(Exists("HealthPickup"));
        }

        [Fact]
        public void TheSavedLookIsSentInChunksStoredAppliedAndGivenToALaterClient()
        {
            // Each run gets its own temporary folder, named with a GUID so runs never share saved
            // data.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-look-" + System.Guid.NewGuid().ToString("N"));
            var look = new CC_CharacterData { HairNames = { "LongHair" }, ApparelNames = { "Jacket", "Boots" } };
            // One hair plus 2 + 90 apparel names gives the 92 apparel entries checked below.
            look.ApparelNames.AddRange(Enumerable.Range(0, 90).Select(i => "Sticker" + i));
            Directory.CreateDirectory(Path.Combine(dir, "CharacterCustomizer"));
            File.WriteAllText(Path.Combine(dir, "CharacterCustomizer", "Player.json"), JsonUtility.ToJson(look));
            // Guards that the saved look stays over 1024 characters; the test relies on that
            // length for the chunked send it checks.
            Assert.True(JsonUtility.ToJson(look).Length > 1024);
            // The run is given the folder where the look was written, at
            // CharacterCustomizer/Player.json.
            using var run = new GameRun(dir);
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Run("click MainMenuCanvas/NetworkButtons/StartHostGame");
            run.Host.Wait(0.2f);
            Assert.True(run.Logged("Server: Stored Character Data for Client 0"));
            // Only three names appear as children under Hair or Apparel, in this order, while the
            // stored data keeps all 92 apparel names.
            Assert.Equal(new[] { "LongHair", "Jacket", "Boots" }, Me.GetComponentsInChildren<Transform>().Where(t => t.parent != null && t.parent.name is "Hair" or "Apparel").Select(t => t.name));
            Assert.Equal(92, Mine<CharacterCustomizationNew>().StoredCharacterData.ApparelNames.Count);
            run.Run("connect");
            Assert.True(run.Logged("Server received character data request from Client 1"));
            // Once client 1 connects, client 0's own-data line appears exactly twice in the whole
            // log.
            Assert.Equal(2, run.Log.Count(l => l == "Client 0 applied its own character data."));
        }

        [Fact]
        public void TilesAndTileScenesStreamInAndOutAsThePlayerWalks()
        {
            using var run = Start("StartHostGame");
            run.Host.Wait(0.6f);
            // After 0.6 s at the start, the home tile and scene tile 1_0 are loaded, but the tile
            // to the north is not.
            Assert.True(Exists("Tile_0_0") && !Exists("Tile_0_1") && Exists("SceneTile_1_0"));
            run.Run("action Sprint 1");
            // Sprint stays set from the line before, so 2 s covers about 20 m north: tile 0_1
            // loads, and 0_0 is still kept.
            Hold(run, "Move", "0,1", 2f);
            Assert.True(Exists("Tile_0_1") && Exists("SceneTile_1_1") && Exists("Tile_0_0"));
            // About 70 m further on, tile 0_2 and scene tile 1_2 are in, and both row-0 tiles are
            // gone.
            Hold(run, "Move", "0,1", 7f);
            Assert.True(Exists("Tile_0_2") && Exists("SceneTile_1_2"));
            Assert.False(Exists("Tile_0_0") || Exists("SceneTile_1_0"));
        }

        [Fact]
        public void ATileLoadsWithinThirtyMetresAndUnloadsBeyondFortyFive()
        {
            using var run = Start("StartHostGame");
            // The order matters because loading uses two distances. At z 9 the tile is 31 m away
            // and not loaded; at 11 it is 29 m away and loads; at −4 it is 44 m away and stays
            // loaded; at −6 it is 46 m away and unloads.
            foreach (var (z, loaded) in new[] { (9f, false), (11f, true), (-4f, true), (-6f, false) })
            {
                Me.position = new Vector3(0, 0.1f, z); // the tiles (0,1) and scene tile (1,1) lie 40 m north
                run.Host.Wait(0.6f);
                Assert.Equal((loaded, loaded), (Exists("Tile_0_1"), Exists("SceneTile_1_1")));
            }
        }

        [Fact]
        public void SprintCrouchAndJumpToggleTheirStatesThroughTheStateTester()
        {
            using var run = Start("StartHostGame");
            var camera = Mine<CameraController>("PlayerCamera");
            foreach (string action in new[] { "Sprint", "Crouch", "Jump" })
            {
                // Each of the three actions is pressed and released once, in this order.
                run.Run("action " + action + " 1");
                run.Run("action " + action + " 0");
            }
            // After the three actions, the camera's pitch limits are 30 and −10, with no platform
            // yaw influence.
            Assert.Equal((30f, -10f, 0f), (camera.MaxPitch, camera.MinPitch, camera.PlatformYawInfluence));
            run.Run("action Sprint 1");
            run.Run("action Sprint 0");
            // One more Sprint press raises MaxPitch to 75, while MinPitch stays at −10.
            Assert.Equal((75f, -10f), (camera.MaxPitch, camera.MinPitch));
        }
    }
}
