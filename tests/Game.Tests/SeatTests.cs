/*
 * Tests the seating system in a hosted game: boarding and leaving spawned vehicles, changing
 * seats, exit placement, turret gunnery, vehicle death and water, seat IK, aircraft controls and
 * the HUDs. Vehicles are found each time by their "(Clone)" name, so a destroyed vehicle reads as
 * null. Board walks the host's player in and presses Interact, while ClientBoards sends a remote
 * client's server RPC directly. Press always adds the half second during which a seat ignores
 * input, so that consecutive presses each count.
 */
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo.UnityStandardAssets.Vehicles.Aircraft;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.UI;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.OnlineTests;
using static GameHost.Build;

namespace Game.Tests
{
    public class SeatTests
    {
        /// <summary>
        /// GameObject.Find sees only active objects, so this returns null once the vehicle is
        /// destroyed.
        /// </summary>
        static GameObject Vehicle(string name) => GameObject.Find(name + "(Clone)");
        static Transform Me => Player(0).transform;
        static Board Rider(ulong clientId) => Player(clientId).GetComponent<Board>();
        static RCCP_CarController Car => Vehicle("SeatCar").GetComponent<RCCP_CarController>();
        static Transform Part(string vehicle, string path) => Vehicle(vehicle).transform.Find(path);

        /// <summary>A hosted game with the driving axes and the handbrake let go (other tests may leave them held).</summary>
        static GameRun Hosting()
        {
            GameRun run = Start("StartHostGame");
            foreach (string command in new[] { "axis Vertical 0", "axis Horizontal 0", "key Space up" }) run.Run(command);
            return run;
        }

        /// <summary>Puts the host's player 4.5 m west of a vehicle's point, walks it east to the vehicle and presses Interact.</summary>
        static void Board(GameRun run, float x, float z)
        {
            Me.GetComponent<CharacterLocomotionSAPredicted>().SetPositionAndRotation(new Vector3(x - 4.5f, 0, z), Quaternion.identity, false);
            run.Host.Wait(0.1f);
            Hold(run, "Move", "1,0", 0.4f);
            Press(run, "Interact");
        }

        /// <summary>A connected client's character standing at x, z asks the server for a seat, as its Interact does.</summary>
        static void ClientBoards(ulong clientId, string vehicle, float x, float z)
        {
            Player(clientId).GetComponent<CharacterLocomotionSAPredicted>().SetPositionAndRotation(new Vector3(x, 0, z), Quaternion.identity, false);
            // Calls the server RPC on the client's Board with the vehicle's network id, without
            // going through that client's input.
            Rpc(Rider(clientId), "EntryRequestServerRpc", Vehicle(vehicle).GetComponent<NetworkObject>().NetworkObjectId);
        }

        static void Hold(GameRun run, string action, string value, float seconds)
        {
            run.Run("action " + action + " " + value);
            run.Host.Wait(seconds);
            // As in PlayerTests, a 2D value is released as "0,0" and a single value as "0".
            run.Run("action " + action + " " + (value.Contains(',') ? "0,0" : "0"));
        }

        /// <summary>A button (an action, or a key) pressed and let go, then the half second in which a seat takes no further input.</summary>
        static void Press(GameRun run, string action)
        {
            // Names beginning with F, such as F2, are sent as key taps; other names are held at 1
            // for 0.1 s.
            if (action.StartsWith("F")) run.Run("key " + action + " tap");
            else Hold(run, action, "1", 0.1f);
            run.Host.Wait(0.5f);
        }

        static bool Shown(string path) => GameObject.Find("SeatsHUD/" + path) != null;

        /// <summary>
        /// Fails unless the points are closer than within, 1 cm by default, and prints both points.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float within = 0.01f) => Assert.True(Vector3.Distance(expected, actual) < within, expected + " != " + actual);

        /// <summary>
        /// Drops the height, so exit points are compared on the ground plane only.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        [Fact]
        public void InteractByTheCarSeatsThePlayerAsItsDriverAndDrivingMovesTheCar()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            // The host's player sits at the driver seat, parented to the car, and the host (client
            // 0) becomes the car's network owner.
            Near(Part("SeatCar", "DriverSeat").position, Me.position);
            Assert.Equal(Vehicle("SeatCar").transform, Me.parent);
            Assert.False(run.Logged("Deactivating seat")); // the host seats its player once, not again through its own response
            Assert.True(Car.canControl && Car.engineRunning && !Car.externalControl);
            Assert.Equal(0ul, Vehicle("SeatCar").GetComponent<NetworkObject>().OwnerClientId);
            Assert.Equal(Car, GameObject.Find("CarCamera").GetComponent<RCCP_Camera>().cameraTarget);
            // While driving, the player camera and the player HUD are hidden, and the car camera
            // follows the car.
            Assert.False(Me.Find("PlayerCamera").gameObject.activeSelf || Shown("PlayerHUD"));
            run.Run("axis Vertical 1");
            run.Host.Wait(1f);
            run.Run("axis Vertical 0");
            // One second of full throttle takes the car more than 4 m north of its start at −15
            // and past 20 on its speed reading, with the player still at the seat.
            Assert.True(Car.transform.position.z > -11f && Car.speed > 20f);
            Near(Part("SeatCar", "DriverSeat").position, Me.position);
        }

        [Fact]
        public void SeatKeysMoveToTheAskedOrNextFreeSeatAndTheMonitorShowsEachSeat()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            run.Run("connect");
            // The host holds seat 0, so client 1's request lands it in seat 1, the passenger seat.
            ClientBoards(1, "SeatCar", 32, -14.8f);
            run.Host.Wait(0.1f);
            Assert.Equal((0, 1), (Rider(0).CurrentSeatIndex, Rider(1).CurrentSeatIndex));
            Near(Part("SeatCar", "PassengerSeat").position, Player(1).transform.position);
            // The range [1..] skips the first Image, which is the monitor's own;
            // GetComponentsInChildren lists the object itself before its children.
            Color[] Lights() => System.Array.ConvertAll(GameObject.Find("SeatsHUD/SeatMonitor").GetComponentsInChildren<Image>()[1..], i => i.color);
            // Blue marks a taken seat and grey a free one: seats 0 and 1 are taken, seat 2 is
            // free.
            Assert.Equal(new[] { Color.blue, Color.blue, Color.grey }, Lights());
            Assert.Equal("CarIcon", GameObject.Find("SeatsHUD/SeatMonitor").GetComponent<Image>().sprite.name);
            Press(run, "F2");
            // F2 asks for seat 1, which client 1 holds, so the host moves on to the next free
            // seat, 2, and its old seat 0 turns grey.
            Assert.Equal(2, Rider(0).CurrentSeatIndex);
            Assert.Equal(new[] { Color.grey, Color.blue, Color.blue }, Lights());
            Press(run, "NextSeat");
            // NextSeat from seat 2 wraps to 0; PreviousSeat from 0 wraps back to 2, the gunner
            // seat under the turret.
            Assert.Equal(0, Rider(0).CurrentSeatIndex);
            Press(run, "PreviousSeat");
            Assert.Equal(2, Rider(0).CurrentSeatIndex);
            Near(Part("SeatCar", "Turret/GunnerSeat").position, Me.position);
        }

        [Fact]
        public void InteractAgainSetsThePlayerDownAtAnExitWithItsControlsBackAndTheCarOff()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            Press(run, "Interact");
            Assert.Null(Me.parent);
            Assert.Single(run.Log, l => l.Contains("Deactivating seat")); // the host sets its player down once, not again through its own response
            // The player is set down at the left exit point on the ground plane.
            Near(Part("SeatCar", "EnterExitLeft").position, Flat(Me.position));
            var controller = Me.GetComponent<CharacterController>();
            // Getting out re-enables the character controller, its collisions and the anticipation
            // smoothing.
            Assert.True(controller.enabled && controller.detectCollisions && Me.GetComponent<SmoothAnticipationTransform>().enabled);
            // With no driver left, the car cannot be controlled and its engine is off.
            Assert.False(Car.canControl || Car.engineRunning);
            Assert.True(Me.Find("PlayerCamera").gameObject.activeSelf && Shown("PlayerHUD"));
            Assert.False(Rider(0).IsActive);
        }

        [Fact]
        public void ACharacterWithoutHealthBoardsAndGetsOutWithItsControlsBack()
        {
            using var run = Hosting();
            // Clears the Board's health reference; boarding and getting out must still work
            // without it.
            Set(Rider(0), "m_CharacterHealth", null);
            Board(run, 30, -15);
            Assert.True(Rider(0).IsActive && Me.parent != null);
            Press(run, "Interact");
            Assert.True(Me.GetComponent<CharacterController>().enabled && !Rider(0).IsActive && Me.parent == null);
        }

        [Fact]
        public void TheGunnerTurnsTheTurretWithinItsLimitsAndFiresItWhileTheSightShowsAndZoomScalesTheView()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            // F3 takes the gunner seat, which shows the gun sight.
            Press(run, "F3");
            Assert.True(Shown("GunSight"));
            Hold(run, "Look", "1,-1", 2f);
            run.Host.Wait(0.1f);
            // Holding Look at 1, −1 for 2 s leaves the turret's yaw at 90 and the barrel's pitch
            // at 30.
            Assert.Equal((90f, 30f), (Mathf.Round(Part("SeatCar", "Turret").localEulerAngles.y), Mathf.Round(Part("SeatCar", "Turret/Barrel").localEulerAngles.x)));
            // The lazy aimer points the gun at the ground where the seat camera (locked to the gunner's pivot) looks.
            Transform camera = Me.Find("PlayerCamera"), gun = Part("SeatCar", "Turret/Barrel/Gun");
            Near(Part("SeatCar", "Turret/Barrel/GunnerPivot").position, camera.position);
            Assert.True(Physics.Raycast(camera.position, camera.forward, out RaycastHit hit));
            Assert.True(Vector3.Angle(gun.forward, hit.point - gun.position) < 0.5f);
            var weapon = gun.GetComponent<VehicleWeapon>();
            Hold(run, "Fire1", "1", 1f);
            // A second of fire uses some ammunition, leaving between 13 and 16 rounds in the clip.
            Assert.InRange(Get<int>(weapon, "m_RemainingClipAmmo"), 13, 16);
            // Zoom multiplies the view by the seat's 0.5 while held, and gives it back.
            run.Run("action Zoom 1");
            float zoomed = camera.GetComponent<Camera>().fieldOfView;
            run.Run("action Zoom 0");
            Assert.Equal((30f, 60f), (zoomed, camera.GetComponent<Camera>().fieldOfView));
            // A connected gunner's angle reaches the server, held within the turret's limits.
            Rpc(weapon, "UpdateObjectToRotateAxisServerRpc", 0, -150f);
            // A yaw of −150 is held to −90, which Unity reports as the local angle 270.
            Assert.Equal(270f, Part("SeatCar", "Turret").localEulerAngles.y, 1);
            // F1 moves the host to the driver seat, which hides the sight.
            Press(run, "F1");
            Assert.False(Shown("GunSight"));
        }

        [Fact]
        public void ALevelShotFromTheGunnersSeatHitsTheTargetAheadWithOneShotCounted()
        {
            using var run = Hosting();
            // The target stands 20 m north of the car at z −15, level with the turret.
            run.Run("call Target Transform.set_position 30,0,5");
            Board(run, 30, -15);
            Press(run, "F3");
            Hold(run, "Fire1", "1", 0.1f);
            // The health and shot counters come from WeaponTests: one shot brings the target to
            // 75.
            Assert.Equal((75f, 1), (WeaponTests.Target.CurrentHealth, WeaponTests.Shots));
        }

        [Fact]
        public void AGivenLookPositionTurnsTheTurretToFaceIt()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            Press(run, "F3");
            Transform turret = Part("SeatCar", "Turret");
            // The point lies 5 m east and 5 m north of the turret, so atan2(5, 5) gives a yaw of
            // 45 degrees.
            Rider(0).AIFireVehicleWeapon(false, 0, turret.position + new Vector3(5, 0, 5));
            run.Host.Wait(0.1f);
            Assert.Equal(45f, turret.localEulerAngles.y, 1);
        }

        [Fact]
        public void ADestroyedGunSightOrSeatMonitorIsNotShownAgainByTheSeats()
        {
            using var run = Hosting();
            // Passing true includes inactive objects, so the hidden sight and monitor are found
            // too.
            GameObject sight = Object.FindObjectsOfType<VehicleFullScreenUIMonitor>(true)[0].gameObject;
            GameObject monitor = Object.FindObjectsOfType<SeatMonitor>(true)[0].gameObject;
            Object.Destroy(sight);
            Object.Destroy(monitor);
            Board(run, 30, -15);
            Press(run, "F3");
            // Boarding would show the monitor, and F3 the sight; the kept references must not have
            // been made active again.
            Assert.False(sight.activeSelf);
            Assert.False(monitor.activeSelf);
        }

        [Fact]
        public void ThePassengersCameraPivotTurnsWithTheLookAndEasesBackWhenTheSeatEmpties()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            Press(run, "F2");
            Transform pivot = Part("SeatCar", "PassengerPivot");
            Hold(run, "Look", "1,0", 1f);
            // One second of full horizontal look turns the passenger pivot 60 degrees, and the
            // camera sits on that pivot.
            Assert.Equal(60f, pivot.localEulerAngles.y, 1);
            Near(pivot.position, Me.Find("PlayerCamera").position);
            Press(run, "F1");
            run.Host.Wait(1f);
            // A second after the host moves to the driver seat, the empty passenger pivot is back
            // within 1 degree of rest.
            Assert.True(Quaternion.Angle(Quaternion.identity, pivot.localRotation) < 1f);
        }

        [Fact]
        public void ACarThatDiesEjectsAndKillsItsRidersAndLeavesItsWreck()
        {
            using var run = Hosting();
            GameObject car = Vehicle("SeatCar");
            car.SetActive(false); // put away and out again: it still dies once
            car.SetActive(true);
            Board(run, 30, -15);
            // Damage far above any health the car could have kills it at once.
            car.GetComponent<MPHealth>().Damage(1000f);
            run.Host.Wait(0.1f);
            // A tenth of a second later, the rider is out and dead, and the car object is gone.
            Assert.True(Me.parent == null && !Player(0).GetComponent<MPHealth>().IsAlive && Vehicle("SeatCar") == null);
            // Assert.Single also proves that exactly one wreck was left, at the car's point on the
            // ground plane.
            Near(new Vector3(30, 0, -15), Flat(Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "SeatCarWreck(Clone)").position));
        }

        [Fact]
        public void ACarDrivenIntoWaterLocksAndEjectsItsRidersAliveAndAnEmptyOneDiesOnlyAfterFiveSeconds()
        {
            using (var run = Hosting())
            {
                Board(run, 30, -15);
                run.Run("axis Vertical 1");
                // Full throttle north must eject the rider within 3 s of driving, and the rider
                // must be alive.
                Assert.True(run.Host.RunUntil(() => Me.parent == null, 3f));
                run.Run("axis Vertical 0");
                Assert.True(Player(0).GetComponent<MPHealth>().IsAlive);
                var car = Vehicle("SeatCar").GetComponent<BoardSource>();
                // A locked vehicle reports itself both full and empty at once.
                Assert.True(car.IsFull() && car.IsEmpty()); // locked, and empty all the same
                run.Host.Wait(4.5f);
                // The car is still there at 4.5 s and gone by 5.1 s, leaving a wreck behind.
                Assert.NotNull(Vehicle("SeatCar"));
                run.Host.Wait(0.6f);
                Assert.Null(Vehicle("SeatCar"));
                Assert.NotNull(GameObject.Find("SeatCarWreck(Clone)"));
            }
            using (var empty = Hosting())
            {
                // An unoccupied car is moved to (30, 0, 6) in a fresh run; it too outlives 4.5 s,
                // with no wreck yet, and is gone by 5.1 s.
                Vehicle("SeatCar").transform.position = new Vector3(30, 0, 6);
                empty.Host.Wait(4.5f);
                Assert.NotNull(Vehicle("SeatCar"));
                Assert.Null(GameObject.Find("SeatCarWreck(Clone)"));
                empty.Host.Wait(0.6f);
                Assert.Null(Vehicle("SeatCar"));
            }
        }

        [Fact]
        public void ASeatPlacesTheLimbsOnTheIKTargetsItFindsOnlyWhileFindingThemIsOn()
        {
            using var run = Hosting();
            foreach (string seat in new[] { "DriverSeat", "PassengerSeat" })
            {
                // Gives both the driver seat and the passenger seat an IKTarget child named Hand.
                var hand = new GameObject("Hand", typeof(IKTarget));
                hand.transform.SetParent(Part("SeatCar", seat), false);
            }
            // Seat 0 has finding switched off, so in the driver seat the left hand stays unlinked.
            Vehicle("SeatCar").GetComponent<BoardSource>().GetSeats[0].AutoFindIKLinks = false;
            Board(run, 30, -15);
            // The array is indexed by the IKGoal value cast to int.
            Transform LeftHand() => Get<Transform[]>(Me.GetComponentInChildren<IKController>(), "m_AbilityTargets")[(int)IKGoal.LeftHand];
            Assert.Null(LeftHand());
            Press(run, "F2");
            // The passenger seat finds its Hand, and that becomes the left-hand target.
            Assert.Equal(Part("SeatCar", "PassengerSeat/Hand"), LeftHand());
        }

        [Fact]
        public void ThePlanesAxesFeedItsControllerAndThePilotKeepsThemWhenAPassengerLeaves()
        {
            using var run = Hosting();
            Board(run, 36, -15);
            run.Run("connect");
            ClientBoards(1, "SeatPlane", 34, -15);
            run.Run("axis Vertical 1");
            run.Host.Wait(1f);
            var plane = Vehicle("SeatPlane").GetComponent<AeroplaneController>();
            // After 1 s of full Vertical input, the pilot's throttle reads 0.3.
            Assert.Equal(0.3f, plane.Throttle, 0.02f);
            // Client 1 leaves the plane through its stop RPC.
            Rpc(Rider(1), "RequestStopServerRpc", Quaternion.identity);
            run.Host.Wait(1f);
            Assert.Null(Player(1).transform.parent);
            // The pilot's input keeps driving the throttle, which reaches 0.6 after the second
            // second.
            Assert.Equal(0.6f, plane.Throttle, 0.02f);
            Press(run, "Interact");
            run.Run("axis Vertical 0");
            float left = plane.Throttle;
            run.Host.Wait(1f);
            // Once the pilot leaves and the axis is released, the throttle stays at whatever value
            // it was left at.
            Assert.Equal(left, plane.Throttle);
        }

        [Fact]
        public void TheHelicopterHudShowsItsFlightAndWeaponsFromItsController()
        {
            using var run = Hosting();
            Board(run, 36, -22);
            Assert.True(Shown("HelicopterHUD"));
            Transform heli = Vehicle("SeatHelicopter").transform;
            heli.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 2, -10);
            heli.eulerAngles = new Vector3(5, 30, -10);
            run.Host.Wait(1f);
            string Text(string name) => GameObject.Find("SeatsHUD/HelicopterHUD/" + name).GetComponent<Text>().text;
            // Metres are converted to feet and rounded up; the altitude text ends in "B" and the
            // radar altitude in "f".
            string feet = Mathf.CeilToInt(heli.position.y * 3.28084f).ToString();
            Assert.Equal(("19kt", "100%", feet + "B", feet + "f"), (Text("Airspeed"), Text("Health"), Text("Altitude"), Text("RadarAltitude")));
            // Roll turns its pivot; heading, pitch and climb move their gauges; the pilot's rockets are ready, the empty co-pilot seat's gun not.
            RectTransform Gauge(string path) => (RectTransform)GameObject.Find("SeatsHUD/HelicopterHUD/" + path).transform;
            Assert.Equal((-10f, 60f, 20f, 20f), (Mathf.Round(Mathf.DeltaAngle(0, Gauge("RollPivot").eulerAngles.z)), Mathf.Round(Gauge("Heading").anchoredPosition.x),
                Mathf.Round(Gauge("PitchLadderPivot/PitchLadder").anchoredPosition.y), Mathf.Round(Gauge("ClimbScale/Climb").anchoredPosition.y)));
            Assert.Equal((true, false), (Gauge("Rockets").GetComponent<Image>().enabled, Gauge("ChinGunReady").GetComponent<Image>().enabled));
            Press(run, "Interact");
            Assert.False(Shown("HelicopterHUD"));
        }

        [Fact]
        public void TheSteeringWheelTurnsWithTheHorizontalAxisWhileTheDriversSeatIsTaken()
        {
            using var run = Hosting();
            Transform wheel = Part("SeatCar", "SteeringWheel");
            run.Run("axis Horizontal -1");
            run.Host.Wait(0.3f);
            // With no one driving, the horizontal axis leaves the steering wheel at rest.
            Assert.Equal(Quaternion.identity, wheel.localRotation);
            Board(run, 30, -15);
            run.Host.Wait(0.3f);
            // Once the driver's seat is taken, a full left axis turns the wheel to −12 degrees
            // around its local z.
            Assert.Equal(-12f, Mathf.DeltaAngle(0, wheel.localEulerAngles.z), 1);
            run.Run("axis Horizontal 0");
        }

        [Fact]
        public void TheSpawnerPutsOutEachUnlockedVehicleAtItsPointAndLeavesTheLockedOneOut()
        {
            using var run = Hosting();
            foreach (var (name, at) in new[] { ("SeatCar", new Vector3(30, 0, -15)), ("SeatPlane", new Vector3(36, 0, -15)), ("SeatHelicopter", new Vector3(36, 0, -22)) })
            {
                // Each vehicle must stand at its spawn point and be spawned on the network.
                Near(at, Vehicle(name).transform.position);
                Assert.True(Vehicle(name).GetComponent<NetworkObject>().IsSpawned);
            }
            // The locked vehicle is never put out, so no clone of it exists.
            Assert.Null(Vehicle("LockedCar"));
        }

        [Fact]
        public void ASeatChangeWalksToTheNextFreeSeatEitherWayAndAFullCarRefusesASeat()
        {
            using var run = Hosting();
            Board(run, 30, -15);
            for (int i = 0; i < 3; i++) run.Run("connect");
            ClientBoards(1, "SeatCar", 32, -14.8f);
            // From seat 0, stepping −1 passes client 1's seat 1 and wraps to seat 2.
            Rpc(Rider(0), "TryChangeSeatServerRpc", -1);
            Assert.Equal(2, Rider(0).CurrentSeatIndex);
            // Stepping +1 from seat 2 wraps to 0.
            Rpc(Rider(0), "TryChangeSeatServerRpc", 1);
            Assert.Equal(0, Rider(0).CurrentSeatIndex);
            ClientBoards(2, "SeatCar", 32, -14.8f);
            // With seats 1 and 2 now taken, stepping +1 finds no free seat, and the host stays in
            // 0.
            Rpc(Rider(0), "TryChangeSeatServerRpc", 1);
            ClientBoards(3, "SeatCar", 32, -14.8f);
            Assert.Equal((0, 1, 2), (Rider(0).CurrentSeatIndex, Rider(1).CurrentSeatIndex, Rider(2).CurrentSeatIndex));
            // A fourth rider is refused: client 3's Board stays inactive, and its character is not
            // parented to the car.
            Assert.False(Rider(3).IsActive || Player(3).transform.parent != null);
        }

        [Fact]
        public void ABlockedExitLocationIsPassedOverForAFreeOneOrTheSideOfTheSeat()
        {
            // A default one-metre box, centred 1 m above the exit point, fills the space where a
            // character would stand.
            static void Block(string location) => Add<BoxCollider>(new GameObject("Block"), ("center", Part("SeatCar", location).position + Vector3.up));
            using (var run = Hosting())
            {
                Board(run, 30, -15);
                GameObject right = Part("SeatCar", "EnterExitRight").gameObject; // its room a capsule, and free
                Set(right.GetComponent<EnterExitLocation>(), "m_Collider", Add<CapsuleCollider>(right, ("isTrigger", true), ("center", new Vector3(0, 1.05f, 0)), ("height", 1.8f), ("radius", 0.4f)));
                Block("EnterExitLeft");
                Press(run, "Interact");
                // With the left exit blocked, the player is set down at the free right exit
                // instead.
                Near(Part("SeatCar", "EnterExitRight").position, Flat(Me.position));
            }
            using (var run = Hosting())
            {
                Board(run, 30, -15);
                Block("EnterExitLeft");
                Block("EnterExitRight");
                Press(run, "Interact");
                Transform seat = Part("SeatCar", "DriverSeat");
                // With both exits blocked, the player ends about 1 m to the seat's right, along
                // seat.right, within 10 cm on the ground plane.
                Near(Flat(seat.position + seat.right), Flat(Me.position), 0.1f);
            }
        }
    }
}
