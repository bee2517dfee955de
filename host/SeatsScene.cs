/*
 * Builds the vehicles a player can board and the HUD that goes with them. Seats registers four
 * vehicle prefabs with one BoardSourceSpawner through SpawnInfo entries, then calls SeatsHud.
 * SeatCar builds on CarPrefab, while SeatPlane and Helicopter make their own bodies; each of them
 * adds BoardSource, seats and enter-exit triggers. Seats are plain objects filled by NewSeat, and
 * weapons reach their seats through VehicleWeaponShooter lists set by field name with Set. Ui
 * makes the RectTransform objects the HUD is built from.
 */
using System.Collections.Generic;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Aircraft;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Helicopter;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Helicopter.UI;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo.UnityStandardAssets.Vehicles.Aircraft;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.UI;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraSeatingController;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>Vehicles to board, south-east of the spawn: SeatSpawner (a BoardSourceSpawner) puts out SeatCar at (30,0,-15) facing
        /// north, with driver, passenger and gunner seats, SeatPlane at (36,0,-15) and SeatHelicopter at (36,0,-22); LockedCar stays out.
        /// A pool on the "Water" layer lies ahead of the car; SeatsHUD holds the player's HUD (hidden in a seat that hides it), the seat
        /// monitor, the gun sight and the helicopter's HUD.</summary>
        static void Seats()
        {
            // The player's Board has no first-person renderers: an empty list, as the inspector keeps it.
            var players = Object.FindFirstObjectByType<PlayerSpawner>();
            // FindFirstObjectByType gives null when the scene has no PlayerSpawner, and the bool
            // test then skips this step, so the prefabs of PlayerSpawnerComplex are left as they
            // are.
            if (players) Set(Get<GameObject>(players, "playerPrefab").GetComponent<Board>(), "m_FirstPersonRenderers", new Renderer[0]);

            GameObject water = Obj("Water", null, new Vector3(30, 0, 6));
            // The pool is marked by its layer alone, with a trigger and no component of its own.
            // Its box spans x 26 to 34 and z 0 to 12, so it starts 15 m north of SeatCar's spawn
            // point at z = -15.
            water.layer = LayerMask.NameToLayer("Water");
            Add<BoxCollider>(water, ("isTrigger", true), ("size", new Vector3(8, 3, 12)));

            GameObject spawner = Obj("SeatSpawner");
            spawner.AddComponent<NetworkObject>();
            var infos = new List<BoardSourceSpawner.SpawnInfo>();
            // Entries go in this order: SeatCar, SeatPlane, SeatHelicopter, LockedCar. LockedCar
            // is the only one with Unlocked false, and its slot (30,0,-22) lies beside the
            // helicopter's.
            foreach (var (vehicle, at, unlocked) in new[] { (SeatCar("SeatCar"), new Vector3(30, 0, -15), true), (SeatPlane(), new Vector3(36, 0, -15), true),
                (Helicopter(), new Vector3(36, 0, -22), true), (SeatCar("LockedCar"), new Vector3(30, 0, -22), false) })
            {
                var info = new BoardSourceSpawner.SpawnInfo { Unlocked = unlocked };
                Set(info, "m_VehiclePrefab", vehicle);
                Set(info, "m_SpawnPoint", Obj(vehicle.name + "Point", spawner.transform, at).transform);
                infos.Add(info);
            }
            // m_SpawnInfos takes an array, so the list is copied into one. The HUD is built only
            // after the spawner is complete.
            Add<BoardSourceSpawner>(spawner, ("m_SpawnInfos", infos.ToArray()));
            SeatsHud();
        }

        /// <summary>A car from CarPrefab with BoardSource and health: the driver's seat (left front, the car camera, the steering wheel),
        /// the passenger's (right front, a SeatCameraController pivot that turns with the look) and the gunner's (a turret on the roof
        /// with a VehicleWeapon and its lazy aimer, able to aim and zoom; its camera pivot is the sight above the gun, clear of the gunner);
        /// enter and exit locations either side, a water sensor and a wreck spawned on death.</summary>
        static GameObject SeatCar(string name)
        {
            // No network components are passed, so CarPrefab's loop adds none. The car keeps its
            // NetworkObject, controller, input, wheels and body collider.
            GameObject car = CarPrefab(name);
            Seat driver = NewSeat("Driver", Seat.SeatType.Driver, Obj("DriverSeat", car.transform, new Vector3(-0.45f, 0.4f, 0.2f)), ("m_UseRCCCarCameraController", true));
            Transform passengerPivot = Obj("PassengerPivot", car.transform, new Vector3(0.45f, 1.3f, 0.2f)).transform;
            // The pivot is set together with m_UseCustomCameraPivot. It stands 0.9 m above the
            // passenger's seat (1.3 against 0.4), at the same x and z.
            Seat passenger = NewSeat("Passenger", Seat.SeatType.Passenger, Obj("PassengerSeat", car.transform, new Vector3(0.45f, 0.4f, 0.2f)),
                ("m_CameraPivot", passengerPivot), ("m_UseCustomCameraPivot", true));
            passengerPivot.gameObject.AddComponent<SeatCameraController>();

            // Turret, Barrel, Gun and Muzzle nest in that order. The turret's yaw carries the
            // barrel, the gun and the gunner's seat, while the barrel's pitch carries only the gun
            // and the gunner's pivot. The muzzle ends up 1.3 m ahead of the barrel (0.3 + 1).
            Transform turret = Obj("Turret", car.transform, new Vector3(0, 1.3f, -1)).transform;
            Transform barrel = Obj("Barrel", turret, new Vector3(0, 0.3f, 0)).transform;
            GameObject gun = Obj("Gun", barrel, new Vector3(0, 0, 0.3f));
            // The turret turns -90 to 90 degrees about Y on the horizontal axis, and the barrel
            // -20 to 30 degrees about X on the vertical axis. m_FullScreenUIID 0 is the id of the
            // GunSight that SeatsHud makes.
            var weapon = Add<VehicleWeapon>(gun, ("m_FireLocation", Obj("Muzzle", gun.transform, new Vector3(0, 0, 1)).transform), ("m_FireInCameraDirection", false),
                ("m_ShowFullScreenUI", true), ("m_FullScreenUIID", 0), ("m_UseRate", 0.2f), ("m_StopUseAbilityDelay", 0.05f), ("m_ClipSize", 20), ("m_DamageAmount", 25f),
                ("m_UseAudioClips", new[] { AudioClip.Create("Turret shot", 100, 1, 1000, false) }),
                ("m_ObjectsToRotate", new List<VehicleWeapon.ObjectToRotate> { Rotate(turret, VehicleWeapon.AxisInput.Horizontal, VehicleWeapon.Axis.Y, -90, 90),
                    Rotate(barrel, VehicleWeapon.AxisInput.Vertical, VehicleWeapon.Axis.X, -20, 30) }));
            gun.AddComponent<VehicleWeaponLazyAimer>();
            // The seat holds a VehicleWeaponShooter that wraps the weapon rather than the weapon
            // itself. Shooters builds the same wrapper for the helicopter.
            var shooter = new VehicleWeaponShooter();
            Set(shooter, "m_Weapon", weapon);
            Seat gunner = NewSeat("Gunner", Seat.SeatType.Gunner, Obj("GunnerSeat", turret, new Vector3(0, -0.3f, -0.5f)), ("m_CanAim", true),
                ("m_CameraPivot", Obj("GunnerPivot", barrel, new Vector3(0, 0.2f, 0.3f)).transform), ("m_ControllableVehicleWeapons", new List<VehicleWeaponShooter> { shooter }));

            // The steering wheel shares the driver seat's x of -0.45 and sits 0.5 m higher and 0.5
            // m further forward.
            Transform wheel = Obj("SteeringWheel", car.transform, new Vector3(-0.45f, 0.9f, 0.7f)).transform;
            Add<DemoSteeringWheel>(car, ("m_SteeringWheelModel", wheel), ("m_AxisToRotateAround", DemoSteeringWheel.AxisToRotateAround.Z));
            car.AddComponent<MPHealth>();
            // The wreck repeats CarPrefab's body collider (centre 0.6 m up, 1.8 by 1.2 by 4.2) and
            // adds a Rigidbody.
            GameObject wreck = Prefab(name + "Wreck");
            wreck.AddComponent<Rigidbody>();
            Add<BoxCollider>(wreck, ("center", new Vector3(0, 0.6f, 0)), ("size", new Vector3(1.8f, 1.2f, 4.2f)));
            // The seats go in driver, passenger, gunner order, three in all, as many as the seat
            // indicator images SeatMonitor gets in SeatsHud.
            Add<BoardSource>(car, ("m_Seats", new List<Seat> { driver, passenger, gunner }), ("m_ClosestSeatEntry", true), ("m_SeatMonitorUIID", 0),
                ("m_Icon", new Sprite { name = "CarIcon", rect = new Rect(0, 0, 64, 32) }), ("m_HintDisplayName", "Car"),
                ("m_DisableColliders", new GameObject[0]), ("m_DeathPrefabs", new[] { wreck }));
            car.AddComponent<VehicleWaterSensor>();
            // The exits stand 1.6 m either side of the centre line, past the body's 0.9 m half
            // width. Their 0.8 m wide triggers span 1.2 to 2.0 m out, clear of the body.
            EnterExit(car.transform, "EnterExitLeft", new Vector3(-1.6f, 0, 0.2f));
            EnterExit(car.transform, "EnterExitRight", new Vector3(1.6f, 0, 0.2f));
            return car;
        }

        /// <summary>A plane: a body, the aircraft controller and PlaneInput; the pilot's seat and a passenger's behind it.</summary>
        static GameObject SeatPlane()
        {
            GameObject plane = Prefab("SeatPlane");
            plane.AddComponent<NetworkObject>();
            // The plane gets no Rigidbody here. Its two seats are 2 m apart along its length, at z
            // = 1 and z = -1.
            Add<BoxCollider>(plane, ("center", new Vector3(0, 1, 0)), ("size", new Vector3(2, 2, 8)));
            plane.AddComponent<AeroplaneController>();
            Add<BoardSource>(plane, ("m_HintDisplayName", "Plane"), ("m_DisableColliders", new GameObject[0]), ("m_Seats", new List<Seat>
            {
                NewSeat("Pilot", Seat.SeatType.Driver, Obj("PilotSeat", plane.transform, new Vector3(0, 1, 1))),
                NewSeat("Passenger", Seat.SeatType.Passenger, Obj("PassengerSeat", plane.transform, new Vector3(0, 1, -1))),
            }));
            plane.AddComponent<PlaneInput>();
            // Only the left side has an exit, 1.8 m out, which is 0.8 m past the 1 m half width of
            // the body.
            EnterExit(plane.transform, "EnterExitLeft", new Vector3(-1.8f, 0, 0));
            return plane;
        }

        /// <summary>A helicopter hovering without gravity: health, its controller with the pilot's rockets and the co-pilot's chin gun
        /// (a turret), and the two seats that fire them.</summary>
        static GameObject Helicopter()
        {
            GameObject heli = Prefab("SeatHelicopter");
            heli.AddComponent<NetworkObject>();
            Add<BoxCollider>(heli, ("center", new Vector3(0, 1.2f, 0)), ("size", new Vector3(2, 2.4f, 6)));
            heli.AddComponent<Rigidbody>().useGravity = false;
            heli.AddComponent<MPHealth>();
            // Each weapon is added together with the object it sits on, so its fire location is
            // set to its own transform only afterwards. Rockets use rate 1 with 4 a clip; the chin
            // gun uses 0.1 with 100 and turns -60 to 60 degrees about Y.
            VehicleWeapon rockets = Add<VehicleWeapon>(Obj("Rockets", heli.transform, new Vector3(1.2f, 0.8f, 0.5f)), ("m_UseRate", 1f), ("m_ClipSize", 4));
            Set(rockets, "m_FireLocation", rockets.transform);
            Transform chin = Obj("ChinTurret", heli.transform, new Vector3(0, 0.3f, 2.5f)).transform;
            VehicleWeapon gun = Add<VehicleWeapon>(Obj("ChinGun", chin), ("m_UseRate", 0.1f), ("m_ClipSize", 100), ("m_ObjectsToRotate",
                new List<VehicleWeapon.ObjectToRotate> { Rotate(chin, VehicleWeapon.AxisInput.Horizontal, VehicleWeapon.Axis.Y, -60, 60) }));
            Set(gun, "m_FireLocation", gun.transform);
            // The same weapons go into the controller's pilot and co-pilot arrays and into the
            // seats' shooter lists. The co-pilot's camera pivot is a child of the chin turret, so
            // it turns with the gun.
            Add<HelicopterController>(heli, ("m_PilotWeapons", new[] { rockets }), ("m_CoPilotWeapons", new[] { gun }));
            Add<BoardSource>(heli, ("m_HintDisplayName", "Helicopter"), ("m_DisableColliders", new GameObject[0]), ("m_Seats", new List<Seat>
            {
                NewSeat("Pilot", Seat.SeatType.Driver, Obj("PilotSeat", heli.transform, new Vector3(0, 1, 1)), ("m_ControllableVehicleWeapons", Shooters(rockets))),
                NewSeat("CoPilot", Seat.SeatType.Gunner, Obj("CoPilotSeat", heli.transform, new Vector3(0, 1, 2)), ("m_ControllableVehicleWeapons", Shooters(gun)),
                    ("m_CameraPivot", Obj("CoPilotPivot", chin, new Vector3(0, 0.3f, 0)).transform)),
            }));
            EnterExit(heli.transform, "EnterExitLeft", new Vector3(-1.8f, 0, 1));
            return heli;
        }

        /// <summary>
        /// Each call wraps the weapon in a new shooter inside a new one-item list.
        /// </summary>
        static List<VehicleWeaponShooter> Shooters(VehicleWeapon weapon)
        {
            var shooter = new VehicleWeaponShooter();
            Set(shooter, "m_Weapon", weapon);
            return new List<VehicleWeaponShooter> { shooter };
        }

        /// <summary>
        /// Name, Type and GameObject are set directly. Every other field goes through Set by name
        /// in the given order, so a field named twice keeps its last value.
        /// </summary>
        static Seat NewSeat(string name, Seat.SeatType type, GameObject position, params (string field, object value)[] fields)
        {
            var seat = new Seat { Name = name, Type = type, GameObject = position };
            foreach (var (field, value) in fields) Set(seat, field, value);
            return seat;
        }

        /// <summary>
        /// The limits are packed into a Vector2, with min in x and max in y.
        /// </summary>
        static VehicleWeapon.ObjectToRotate Rotate(Transform t, VehicleWeapon.AxisInput input, VehicleWeapon.Axis axis, float min, float max)
        {
            var rotate = new VehicleWeapon.ObjectToRotate();
            foreach (var (field, value) in new (string, object)[] { ("m_TransformToRotate", t), ("m_AxisInput", input), ("m_AxisToRotateAround", axis),
                ("m_LimitMinMaxAngle", new Vector2(min, max)) })
                Set(rotate, field, value);
            return rotate;
        }

        /// <summary>An enter and exit location with the room a standing character needs there (a trigger, clear of the ground).</summary>
        static void EnterExit(Transform vehicle, string name, Vector3 at)
        {
            GameObject location = Obj(name, vehicle, at);
            // The box runs from 0.15 to 1.95 m above the location (1.05 ± 0.9), so the trigger
            // stays clear of the ground at the vehicle's base.
            Add<BoxCollider>(location, ("isTrigger", true), ("center", new Vector3(0, 1.05f, 0)), ("size", new Vector3(0.8f, 1.8f, 0.8f)));
            location.AddComponent<EnterExitLocation>();
        }

        /// <summary>The seat HUD: PlayerHUD (hidden by HudHider in a seat), SeatMonitor (the vehicle's icon and a light per seat), GunSight
        /// (the full-screen sight of weapon UI 0), the car camera, and HelicopterHUD with its gauges and readouts.</summary>
        static void SeatsHud()
        {
            Transform canvas = Ui("SeatsHUD", null).transform;
            GameObject playerHud = Ui("PlayerHUD", canvas);
            Text(playerHud.transform, "Health", "Health 100");
            // The hider sits on the canvas and lists only PlayerHUD, so the monitor, the sight and
            // the helicopter HUD are not among its hidden objects.
            Add<HudHiderFiltered>(canvas.gameObject, ("m_HiddenObjects", new[] { playerHud }));
            GameObject monitor = Ui("SeatMonitor", canvas);
            ((RectTransform)monitor.transform).sizeDelta = new Vector2(64, 64);
            Add<SeatMonitor>(monitor, ("m_ItemIcon", monitor.AddComponent<Image>()),
                ("m_SeatIndicatorImages", new[] { Ui("Seat0", monitor.transform).AddComponent<Image>(), Ui("Seat1", monitor.transform).AddComponent<Image>(), Ui("Seat2", monitor.transform).AddComponent<Image>() }));
            Ui("GunSight", canvas).AddComponent<VehicleFullScreenUIMonitor>();
            // The car camera sits 3 m above LockedCar's spawn slot, outside the canvas, with a
            // Camera next to its RCCP_Camera.
            Obj("CarCamera", null, new Vector3(30, 3, -22)).AddComponent<RCCP_Camera>().gameObject.AddComponent<Camera>();

            GameObject hud = Ui("HelicopterHUD", canvas);
            // Gauge makes a sized UI child under any parent, and Readout makes a Text directly
            // under the helicopter HUD.
            RectTransform Gauge(string name, Transform parent, float w, float h)
            {
                var r = (RectTransform)Ui(name, parent).transform;
                r.sizeDelta = new Vector2(w, h);
                return r;
            }
            Text Readout(string name) => Ui(name, hud.transform).AddComponent<Text>();
            // The sizes nest: a 100 by 360 pitch ladder in a 400 by 400 pivot, a 40 by 10 climb
            // marker in a 40 by 200 scale, and a 20 by 20 gun marker in a 200 by 100 box.
            RectTransform pitchPivot = Gauge("PitchLadderPivot", hud.transform, 400, 400), climbBox = Gauge("ClimbScale", hud.transform, 40, 200);
            RectTransform chinBox = Gauge("ChinGunBox", hud.transform, 200, 100), chinGun = Gauge("ChinGun", chinBox, 20, 20);
            chinGun.gameObject.AddComponent<Image>();
            Add<HelicopterUIMonitor>(hud, ("m_RollIndicatorPivot", Gauge("RollPivot", hud.transform, 100, 100)), ("m_PitchLadderPivot", pitchPivot),
                ("m_PitchLadder", Gauge("PitchLadder", pitchPivot, 100, 360)), ("m_HeadingIndicator", Gauge("Heading", hud.transform, 1440, 40)),
                ("m_VerticalVelocityIndicatorContainer", climbBox), ("m_VerticalVelocityIndicator", Gauge("Climb", climbBox, 40, 10)),
                ("m_CoPilotWeaponIndicatorContainer", chinBox), ("m_CoPilotWeaponIndicator", chinGun),
                ("m_PilotWeapon1ReadyImage", Ui("Rockets", hud.transform).AddComponent<Image>()), ("m_CoPilotWeapon1ReadyImage", Ui("ChinGunReady", hud.transform).AddComponent<Image>()),
                ("m_AltitudeBar", Ui("AltitudeBar", hud.transform).AddComponent<Image>()), ("m_ThrottleText", Readout("Throttle")), ("m_HealthText", Readout("Health")),
                ("m_SeaLevelAltitudeText", Readout("Altitude")), ("m_RadarAltitudeText", Readout("RadarAltitude")), ("m_AirspeedText", Readout("Airspeed")));
        }

        static GameObject Ui(string name, Transform parent)
        {
            // Passing RectTransform to the constructor gives the object a RectTransform in place
            // of a plain Transform. SetParent with false keeps local values rather than the world
            // position, and a null parent leaves the object at the root.
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
    }
}
