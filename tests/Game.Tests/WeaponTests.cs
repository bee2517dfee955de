/*
 * Drives a hosted game through text commands on a GameRun, such as "action", "connect" and "call",
 * then reads scene components to check pickups, weapon switching, firing, reloading, projectiles,
 * effects and who is credited with damage. The static helpers read from player 0's transform and
 * reach its model and weapons by fixed hierarchy paths. Build reads and writes private fields by
 * name, so the tests can set up clip counts, fire modes and effects directly. Armed and
 * TakeTheRest move the player by holding Move for timed spans, so every armed test depends on the
 * scene's pickup layout and on those durations.
 */
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using GameHost;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    public class WeaponTests
    {
        /// <summary>
        /// Player(0) is the host's own player, and every helper below starts from it.
        /// </summary>
        static Transform Me => Player(0).transform;
        static CharacterInventory Inventory => Me.GetComponent<CharacterInventory>();
        /// <summary>
        /// Weapons are found by name under a fixed grip path on the model, so a renamed bone or
        /// weapon object makes Find return null and GetComponent throw.
        /// </summary>
        static CharacterWeapon Weapon(string name) => Me.Find("Characters/ModelA/RightHand/WeaponGrip/" + name).GetComponent<CharacterWeapon>();
        static Animator Animator => Me.Find("Characters/ModelA").GetComponent<Animator>();
        static IKController IK => Me.Find("Characters/ModelA").GetComponent<IKController>();
        internal static MPHealth Target => GameObject.Find("Target").GetComponent<MPHealth>();
        internal static int Shots => (int)Me.GetComponent<MPPlayerStats>().Get("Shots");
        /// <summary>
        /// Reads the private clip count by its field name, because the tests check rounds left in
        /// the clip rather than the reserve.
        /// </summary>
        static int Clip(CharacterWeapon weapon) => Build.Get<int>(weapon, "m_RemainingClipAmmo");
        static bool Exists(string name) => GameObject.Find(name) != null;

        /// <summary>
        /// Sending 1 then 0 in a row gives the action exactly one press and release, so a switching
        /// action advances once per call.
        /// </summary>
        static void Press(GameRun run, string action)
        {
            run.Run("action " + action + " 1");
            run.Run("action " + action + " 0");
        }

        static void Hold(GameRun run, string action, string value, float seconds)
        {
            run.Run("action " + action + " " + value);
            run.Host.Wait(seconds);
            // The release value follows the shape of the held value: a two-part value like "-1,0"
            // is released with "0,0", and a single value with "0".
            run.Run("action " + action + " " + (value.Contains(',') ? "0,0" : "0"));
        }

        /// <summary>Hosts, then walks west over the pistol and rifle pickups to stand south of the target with the rifle.</summary>
        static GameRun Armed()
        {
            var run = Start("StartHostGame");
            Hold(run, "Move", "-1,0", 0.9f);
            // Waiting after the release lets the player come to rest before the test reads
            // positions or fires.
            run.Host.Wait(0.3f);
            return run;
        }

        /// <summary>Walks on over the launcher and grenade pickups, and back to stand south of the target again.</summary>
        static void TakeTheRest(GameRun run)
        {
            // Relies on starting where Armed stopped: 0.8 s west over the remaining pickups, then
            // 0.75 s back east.
            Hold(run, "Move", "-1,0", 0.8f);
            run.Host.Wait(0.3f);
            Hold(run, "Move", "1,0", 0.75f);
            run.Host.Wait(0.3f);
        }

        [Fact]
        public void WalkingIntoAPickupAddsAndEquipsTheWeaponRemovesThePickupAndPlaysItsSound()
        {
            using var run = Start("StartHostGame");
            // An index of -1 means no weapon is equipped.
            Assert.Equal(-1, Inventory.EquippedWeaponIndex);
            run.Run("action Move -1,0");
            // RunUntil returns false if the pickup still exists after 2 s, which fails the test.
            Assert.True(run.Host.RunUntil(() => !Exists("PistolPickup"), 2f));
            Assert.Equal("Pickup", GameObject.Find("One shot audio").GetComponent<AudioSource>().clip.name);
            run.Run("action Move 0,0");
            // The pistol fills slot 0 and its object is switched on in the hand.
            Assert.Equal((0, true), (Inventory.EquippedWeaponIndex, Weapon("Pistol").gameObject.activeSelf));
            Assert.True(Exists("RiflePickup"));
        }

        [Fact]
        public void APickupTakenByAConnectedPlayerArmsThemAndPlaysItsSoundForThemNotTheHost()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            // Reports player 1's position on the pistol pickup so the server sees the client, not
            // the host, walk into it.
            PlayerTests.Report(1, new Vector3(-2, 0.1f, 5));
            Assert.True(run.Host.RunUntil(() => !Exists("PistolPickup"), 2f));
            // The client is armed with slot 0, the host stays unarmed, and no one-shot sound
            // object exists on the host.
            Assert.Equal((0, -1, false), (Player(1).GetComponent<CharacterInventory>().EquippedWeaponIndex, Inventory.EquippedWeaponIndex, Exists("One shot audio")));
        }

        [Fact]
        public void NextPreviousAndTheNumberKeysSwitchWeaponsZeroHolstersAndTheAnimatorFollows()
        {
            using var run = Armed();
            // After Armed, the rifle is the second weapon picked up, so the index is 1 and both
            // animator parameters read 2.
            Assert.Equal((1, 2, 2), (Inventory.EquippedWeaponIndex, Animator.GetInteger("WeaponType"), Animator.GetInteger("WeaponGrip")));
            GameObject pistolHolstered = Weapon("Pistol").HolsteredWeapon, rifleHolstered = Weapon("Rifle").HolsteredWeapon;
            // A weapon that is not in the hand shows its holstered model, and the weapon in the
            // hand hides its own.
            Assert.Equal((true, false), (pistolHolstered.activeSelf, rifleHolstered.activeSelf));
            // With two weapons held, NextItem from index 1 wraps around to 0, and the animator
            // switches to the pistol's values of 1.
            Press(run, "NextItem");
            Assert.Equal((0, 1, 1), (Inventory.EquippedWeaponIndex, Animator.GetInteger("WeaponType"), Animator.GetInteger("WeaponGrip")));
            // PreviousItem from index 0 wraps back to 1.
            Press(run, "PreviousItem");
            Assert.Equal(1, Inventory.EquippedWeaponIndex);
            // Number keys count from one, so Item1 selects index 0.
            Press(run, "Item1");
            Assert.Equal((0, false, true), (Inventory.EquippedWeaponIndex, pistolHolstered.activeSelf, rifleHolstered.activeSelf));
            Press(run, "Item0");
            // Item0 holsters everything: the index goes to -1, both animator values drop to 0, and
            // both holstered models show.
            Assert.Equal((-1, 0, 0), (Inventory.EquippedWeaponIndex, Animator.GetInteger("WeaponType"), Animator.GetInteger("WeaponGrip")));
            Assert.True(pistolHolstered.activeSelf && rifleHolstered.activeSelf);
            Press(run, "Item3"); // the launcher, not picked up
            Assert.Equal(-1, Inventory.EquippedWeaponIndex);
        }

        [Fact]
        public void AHitscanShotFromTheCameraDamagesTheTargetNotTheShooterShowsItsTracerAndHitAndCounts()
        {
            using var run = Armed();
            CharacterWeapon rifle = Weapon("Rifle");
            Press(run, "Fire1");
            Assert.True(run.Host.RunUntil(() => Target.CurrentHealth < 100f, 2f)); // the rifle's hitscan waits a moment
            // One rifle shot takes 10 from 100, and the shooter's own health stays at 100.
            Assert.Equal((90f, 100f), (Target.CurrentHealth, Me.GetComponent<MPHealth>().CurrentHealth));
            // The log records that the shot met the shooter itself, yet only the target loses
            // health.
            Assert.True(run.Logged("Hit self"));
            LineRenderer tracer = GameObject.Find("Tracer(Clone)").GetComponent<LineRenderer>();
            // Point 1 is the end of the tracer. Its z is checked to one decimal place.
            Assert.Equal(19.5f, tracer.GetPosition(1).z, 1);
            // The impact sound plays as the last one-shot on the shooter's AudioSource.
            Assert.Equal("Grass BulletHit", Me.GetComponent<AudioSource>().lastOneShot.name);
            // The 30-round clip is down by one, and the Shots stat counts the shot.
            Assert.Equal((29, 1), (Clip(rifle), Shots));
            Assert.False(run.Logged("Failed to call function HitscanFireDelayed"));
        }

        [Fact]
        public void ReloadRefillsTheClipFromTheReserveAfterItsTimeWithTheAnimatorsReloadAndTheIKReleased()
        {
            using var run = Armed();
            CharacterWeapon rifle = Weapon("Rifle");
            // Before any reload, the IK holds the right hand at full weight.
            Assert.Equal(1f, IK.RightHandPositionWeight);
            Hold(run, "Fire1", "1", 0.25f);
            // Rounds fired are derived from the full clip of 30. A quarter second of held fire
            // should spend 2 to 4.
            int fired = 30 - Clip(rifle);
            Assert.InRange(fired, 2, 4);
            Press(run, "Reload");
            // Reload fills the clip at once and takes the fired rounds from the reserve of 60. For
            // example, 3 fired leaves 57 in reserve.
            Assert.Equal((30, 60 - fired, true), (Clip(rifle), rifle.RemainingAmmo, Animator.GetBool("IsReloading")));
            Assert.Equal("Rifle Reload", Me.GetComponent<AudioSource>().lastOneShot.name);
            Hold(run, "Fire1", "1", 0.5f);
            // Firing while reloading spends nothing from the clip, and the hand's IK weight is
            // released to 0.
            Assert.Equal((30, 0f), (Clip(rifle), IK.RightHandPositionWeight));
            run.Host.Wait(1.2f);
            // About 1.7 s after the reload began, it has ended and the IK weight is back to 1.
            Assert.Equal((false, 1f), (Animator.GetBool("IsReloading"), IK.RightHandPositionWeight));
        }

        [Fact]
        public void TheLauncherFiresAProjectileAndAGrenadeShowsItsArcFliesAndExplodesCreditedToTheThrower()
        {
            using var run = Armed();
            TakeTheRest(run);
            // Slot 3 holds the launcher, picked up by TakeTheRest.
            Press(run, "Item3");
            run.Run("action Aim 1");
            // Aiming for 0.6 s lets the camera settle before its forward direction is captured as
            // the reference.
            run.Host.Wait(0.6f);
            Vector3 aim = Me.GetComponent<CharacterLocomotionSAPredicted>().CameraForward;
            Press(run, "Fire1");
            Assert.True(Exists("Rocket(Clone)"));
            // The rocket must leave within 0.05 degrees of the camera's forward direction.
            Assert.InRange(Vector3.Angle(aim, GameObject.Find("Rocket(Clone)").GetComponent<Rigidbody>().linearVelocity), 0f, 0.05f);
            run.Host.Wait(1f);
            // The rocket's hit takes 50 from 100 and removes the rocket.
            Assert.Equal(50f, Target.CurrentHealth);
            Assert.False(Exists("Rocket(Clone)"));

            Press(run, "Item4");
            run.Host.Wait(0.6f);
            // After 0.6 s the grenade's arc preview has more than five points.
            Assert.True(Weapon("Grenade").GetComponentInChildren<LineRenderer>().positionCount > 5);
            GameObject attacker = null;
            // Records the attacker passed with any Damage signal on the target, to check who is
            // credited.
            SignalDispatcher.RegisterSignal<IDamageableObject.DamageInfo>(Target.gameObject, "Damage", info => attacker = info.Attacker);
            Press(run, "Fire1");
            Assert.True(Exists("ThrownGrenade(Clone)"));
            run.Host.Wait(1.5f);
            // At 1.5 s after the throw the grenade has not exploded yet. By 2.1 s the target is at
            // 0 and the host's player is credited.
            Assert.Equal(50f, Target.CurrentHealth);
            run.Host.Wait(0.6f);
            Assert.Equal((0f, Me.gameObject), (Target.CurrentHealth, attacker));
            Assert.True(Exists("Explosion(Clone)") && !Exists("ThrownGrenade(Clone)"));
        }

        [Fact]
        public void EachShotShowsTheMuzzleFlashWhichFadesAndTheSmokeWhichGoesAndKicksTheCamera()
        {
            using var run = Armed();
            Transform muzzle = Weapon("Rifle").transform.Find("Muzzle/MuzzleFlash"), camera = Me.Find("PlayerCamera");
            // Builds a smoke prefab whose particles live 1 s, then sets it as the rifle's smoke
            // effect, spawned at the muzzle's parent.
            GameObject smoke = Build.Prefab("Smoke");
            ParticleSystem.MainModule puff = smoke.AddComponent<ParticleSystem>().main;
            puff.startLifetime = 1f;
            Build.Set(Weapon("Rifle"), "m_Smoke", smoke);
            Build.Set(Weapon("Rifle"), "m_SmokeLocation", muzzle.parent);
            // The flash is hidden before the first shot.
            Assert.False(muzzle.GetComponent<MeshRenderer>().enabled);
            Press(run, "Fire1");
            Assert.True(muzzle.GetComponent<MeshRenderer>().enabled && muzzle.GetComponent<Light>().intensity > 0f);
            // The recoil kick tilts the camera's forward direction upward, and the smoke is
            // playing.
            Assert.True(camera.forward.y > 0.001f && GameObject.Find("Smoke(Clone)").GetComponent<ParticleSystem>().isPlaying);
            run.Host.Wait(0.2f);
            // After 0.2 s both the flash renderer and its light are off.
            Assert.False(muzzle.GetComponent<MeshRenderer>().enabled || muzzle.GetComponent<Light>().enabled);
            run.Host.Wait(1.5f);
            // 1.7 s after the shot, the camera is level again to two decimals and the 1 s smoke
            // has been destroyed.
            Assert.Equal(0f, camera.forward.y, 2);
            Assert.False(Exists("Smoke(Clone)"));
        }

        [Fact]
        public void ReloadTakesWhatTheClipLacksFromTheReserveAndIsRefusedWhenFullOrWithoutReserve()
        {
            using var run = Armed();
            CharacterWeapon rifle = Weapon("Rifle");
            // Each case gives clip, reserve, the expected Reload result, and the clip and reserve
            // afterwards. 25/60 takes 5 and becomes 30/55. 10/5 takes all 5 and becomes 15/0. An
            // empty reserve or a full clip is refused and nothing changes.
            foreach (var (clip, reserve, reloaded, clipAfter, reserveAfter) in new[] { (25, 60, true, 30, 55), (10, 5, true, 15, 0), (10, 0, false, 10, 0), (30, 60, false, 30, 60) })
            {
                Build.Set(rifle, "m_RemainingClipAmmo", clip);
                Build.Set(rifle, "m_RemainingAmmo", reserve);
                Assert.Equal((reloaded, clipAfter, reserveAfter), (rifle.Reload(), Clip(rifle), rifle.RemainingAmmo));
                // Waiting 1.6 s lets each reload finish before the next case sets the fields.
                run.Host.Wait(1.6f);
            }
        }

        [Fact]
        public void BurstFiresItsCountAPressWithoutEmptyingTheClipBelowZeroSemiOnceAPressAutomaticWhileHeld()
        {
            using var run = Armed();
            Press(run, "Item1");
            CharacterWeapon pistol = Weapon("Pistol");
            int[] clips = new int[4];
            // Each press fires one burst from the pistol's clip of 10: 10 to 7, 4 and 1. The
            // fourth burst has only one round left, so the clip stops at 0.
            for (int i = 0; i < 4; i++)
            {
                Press(run, "Fire1");
                run.Host.Wait(0.5f);
                clips[i] = Clip(pistol);
            }
            Assert.Equal(new[] { 7, 4, 1, 0 }, clips);
            // 3 + 3 + 3 + 1 rounds make 10 counted shots.
            Assert.Equal(10, Shots);
            Press(run, "Fire1"); // an empty clip reloads by itself
            // The reload refills the clip to 10 and leaves 20 in the reserve.
            Assert.Equal((10, 20), (Clip(pistol), pistol.RemainingAmmo));

            Press(run, "Item2");
            CharacterWeapon rifle = Weapon("Rifle");
            Build.Set(rifle, "m_FireMode", ShooterBase.Firemode.SemiAutomatic);
            Build.Set(rifle, "m_StopUseAbilityDelay", 1f); // its default, longer than the rifle's use rate
            Hold(run, "Fire1", "1", 1f);
            // In semi-automatic mode, holding the trigger for a second fires a single round, 30 to
            // 29.
            Assert.Equal(29, Clip(rifle));
            run.Host.Wait(0.5f);
            Build.Set(rifle, "m_FireMode", ShooterBase.Firemode.FullyAutomatic);
            Hold(run, "Fire1", "1", 1f);
            // In fully automatic mode, a second of held fire spends 10 to 12 rounds.
            Assert.InRange(Clip(rifle), 18, 20);
        }

        [Fact]
        public void TheGunArcsFromWhereItSitsAndItsFireLocationAimsFromItsOwnRestWithOrWithoutTheHandAndAnIKController()
        {
            using var run = Armed();
            CharacterWeapon rifle = Weapon("Rifle");
            Transform muzzle = rifle.transform.Find("Muzzle");
            // The gun is offset 0.2 on x and turned 30 degrees in the grip, with the muzzle
            // counter-turned so its world direction matches the grip's.
            rifle.transform.localPosition = new Vector3(0.2f, 0, 0);
            rifle.transform.localRotation = Quaternion.Euler(0, 30, 0); // turned in the grip, its muzzle turned back to fire ahead
            muzzle.localRotation = Quaternion.Euler(0, -30, 0);
            Build.Set(rifle, "m_IKController", null); // a character without an IK controller
            Build.Set(rifle, "m_AimFacingType", CharacterWeapon.AimFacingType.FireLocation);
            Build.Set(rifle, "m_MoveInVerticalArc", true);
            run.Host.Wait(1f);
            // Moving in the vertical arc keeps the gun's own offset instead of resetting it.
            Assert.Equal(0.2f, rifle.transform.localPosition.x, 2);
            foreach (var mode in new[] { CharacterWeapon.AimFacingType.FireLocation, CharacterWeapon.AimFacingType.HandAndFireLocation })
            {
                Build.Set(rifle, "m_AimFacingType", mode);
                Hold(run, "Aim", "1", 0.3f);
                Assert.True(muzzle.forward.z > 0.99f, mode + " " + muzzle.forward);
            }
            // Removing the IK controller must not lead to a null dereference.
            Assert.False(run.Logged("NullReferenceException"));
        }

        [Fact]
        public void AConnectedGunnersTurretShotDamagesTheTargetAheadOnTheServerCreditedToThatGunner()
        {
            using var run = Start("StartHostGame");
            // Moves the target to (30, 0, 5) with a console call.
            run.Run("call Target Transform.set_position 30,0,5");
            run.Run("connect");
            Transform muzzle = GameObject.Find("SeatCar(Clone)/Turret/Barrel/Gun/Muzzle").transform;
            GameObject attacker = null;
            SignalDispatcher.RegisterSignal<IDamageableObject.DamageInfo>(Target.gameObject, "Damage", info => attacker = info.Attacker);
            // Invokes the non-public hitscan server RPC by reflection, with the muzzle's position
            // and direction and a sender id of 1, as if the connected client fired.
            typeof(ShooterBase).GetMethod("HitscanFireServerRpc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(muzzle.GetComponentInParent<ShooterBase>(),
                new object[] { 1f, muzzle.position, muzzle.forward, new ServerRpcParams { Receive = { SenderClientId = 1 } } });
            // The turret shot takes 25 and credits player 1, not the host.
            Assert.Equal((75f, Player(1).gameObject), (Target.CurrentHealth, attacker));
        }

        [Fact]
        public void AShotDamagesAnotherPlayerInTheWayButNeverItsShooter()
        {
            using var run = Armed();
            run.Run("connect");
            // Reports player 1 at a point between the shooter and the target, so the rifle's shot
            // meets that player first.
            PlayerTests.Report(1, new Vector3(-4.5f, 0.1f, 12f));
            run.Host.Wait(0.5f);
            Press(run, "Fire1");
            Assert.True(run.Host.RunUntil(() => Player(1).GetComponent<MPHealth>().CurrentHealth < 100f, 2f));
            // Only player 1 loses 10. The shooter and the target both stay at 100.
            Assert.Equal((90f, 100f, 100f), (Player(1).GetComponent<MPHealth>().CurrentHealth, Me.GetComponent<MPHealth>().CurrentHealth, Target.CurrentHealth));
        }
    }
}
