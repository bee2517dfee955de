/*
 * Tests the networked car controllers of a game started as host, one prefab clone per controller
 * variant, each paired with the type name of its network component in Cars. Each test drives the
 * game through text commands on the run ("axis", "key", "connect", "call", "show") and advances it
 * with Host.Wait or Host.Frame. It then reads the car's controller, lights and inputs, and
 * reflected fields of the network component, so that what a copy shows can be compared with what
 * was sent. Where a client is involved, "connect" always comes before ownership is handed to
 * client 1.
 */
using System;
using System.Linq;
using FenmeVio.Shared.Utilities;
using FenmeVio.UltraSeatingController.RCCP;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;
using static GameHost.Build;
using State = FenmeVio.UltraSeatingController.RCCP.RCCP_NetworkCarController_SA_Predicted.StatePayload;

namespace Game.Tests
{
    /// <summary>
    /// Each test opens its run with a using declaration, so the game it started is disposed when
    /// the test method returns.
    /// </summary>
    public class CarTests
    {
        /// <summary>
        /// Pairs of prefab name and component type name, used by the light toggles and the loops
        /// over every car; CarSync is paired with RCCP_NetworkInputs here, while its sent values
        /// are read from RCCP_NetcodeSync.
        /// </summary>
        static readonly (string car, string component)[] Cars =
        {
            ("CarBase", "RCCP_NetworkCarController"), ("CarAnticipated", "RCCP_NetworkCarControllerAnticipated"),
            ("CarCustom", "RCCP_NetworkCarController_Custom"), ("CarPredicted", "RCCP_NetworkCarController_SA_Predicted"),
            ("CarSA", "RCCP_NetworkCarControllerSA"), ("CarTransform", "RCCP_AnticipatedVehicleTransform"), ("CarSync", "RCCP_NetworkInputs"),
        };

        /// <summary>
        /// Spawned cars are looked up by the "(Clone)" suffix Unity gives instances; if the car is
        /// not in the scene Find returns null and the helpers below throw when they use it.
        /// </summary>
        static GameObject Car(string car) => GameObject.Find(car + "(Clone)");
        static RCCP_CarController Controller(string car) => Car(car).GetComponent<RCCP_CarController>();
        /// <summary>
        /// Matches on the runtime type's short name, so Single throws when the car has no component
        /// of that name or more than one.
        /// </summary>
        static Component Net(string car, string component) => Car(car).GetComponents<Component>().Single(c => c.GetType().Name == component);
        static RCCP_Inputs Inputs(string car) => Car(car).GetComponent<RCCP_Input>().inputs;

        /// <summary>Speed, RPM and gear as the component sends them: the values of its network variables.</summary>
        static (float, float, int) Sent(Component c)
        {
            // RCCP_NetcodeSync names its variables without the m_Networked prefix; GetField with
            // no binding flags finds public fields only, so each named field must be public and
            // expose a Value property, which is read dynamically.
            string[] names = c is RCCP_NetcodeSync ? new[] { "Speed", "EngineRPM", "CurrentGear" } : new[] { "m_NetworkedSpeed", "m_NetworkedEngineRPM", "m_NetworkedCurrentGear" };
            dynamic Value(string name) => ((dynamic)c.GetType().GetField(name).GetValue(c)).Value;
            return ((float)Value(names[0]), (float)Value(names[1]), (int)Value(names[2]));
        }

        /// <summary>
        /// Tolerances differ per value: speed within 0.05, RPM within 1, gear exact; a sent speed
        /// of 42.00 passes with 42.04 shown but fails with 42.06.
        /// </summary>
        static void AssertShown(RCCP_CarController controller, (float speed, float rpm, int gear) sent)
        {
            Assert.Equal(sent.speed, controller.speed, 0.05f);
            Assert.Equal(sent.rpm, controller.engineRPM, 1f);
            Assert.Equal(sent.gear, controller.currentGear);
        }

        /// <summary>What the owner's light key runs (the controllers hook the keys only on an owner that is not the server, so a
        /// host's keys never reach it).</summary>
        static void Toggle(string car, string component, string light)
        {
            // The light name is parsed against the component's own nested LightType, so one name
            // works for every controller that declares that member; an unknown name throws.
            Component c = Net(car, component);
            Rpc(c, "TryToggleLights", Enum.Parse(c.GetType().GetNestedType("LightType"), light));
        }

        /// <summary>
        /// Names are joined in a fixed order and the trailing space is trimmed: low beam plus
        /// hazards gives "Low Hazards", nothing lit gives "".
        /// </summary>
        static string Lit(RCCP_Lights l) => string.Concat(new[] { (l.lowBeamHeadlights, "Low "), (l.highBeamHeadlights, "High "),
            (l.indicatorsLeft, "Left "), (l.indicatorsRight, "Right "), (l.indicatorsAll, "Hazards ") }.Where(x => x.Item1).Select(x => x.Item2)).Trim();

        /// <summary>
        /// CarSync has a null label, so the nickname checks are skipped for it and only speed, RPM
        /// and gear are compared.
        /// </summary>
        [Theory]
        [InlineData("CarBase", "RCCP_NetworkCarController", "[RCCP CA](With Reconciliation) ")]
        [InlineData("CarAnticipated", "RCCP_NetworkCarControllerAnticipated", "[RCCP Anticipated] ")]
        [InlineData("CarCustom", "RCCP_NetworkCarController_Custom", "[RCCP CUSTOM] ")]
        [InlineData("CarPredicted", "RCCP_NetworkCarController_SA_Predicted", "[RCCP SA PREDICTED] ")]
        [InlineData("CarSA", "RCCP_NetworkCarControllerSA", "[RCCP SA] ")]
        [InlineData("CarTransform", "RCCP_AnticipatedVehicleTransform", "[RCCP FULL Anticipated] ")]
        [InlineData("CarSync", "RCCP_NetcodeSync", null)]
        public void TheOwnerDrivesTheCarAndTheOtherCopiesTakeItsSpeedRpmAndGear(string car, string component, string label)
        {
            using var run = Start("StartHostGame");
            RCCP_CarController controller = Controller(car);
            Vector3 start = controller.transform.position;
            // Carriage returns are stripped so the expected "\n" ending matches on any platform.
            if (label != null) Assert.Equal("NickName TextMesh: " + label + "Owner\n", run.Run("show " + car + "(Clone)").Replace("\r", ""));
            run.Run("axis Vertical 1");
            run.Run("axis Horizontal 0.3");
            run.Host.Wait(2f);
            Vector3 moved = controller.transform.position - start;
            // Two seconds at full throttle with 0.3 steer must carry the car more than 10 m along
            // z and more than 1 m along x, still in gear 1 with RPM above 800.
            Assert.True(moved.z > 10f && moved.x > 1f && controller.speed > 40f && controller.currentGear == 1 && controller.engineRPM > 800f, moved + " " + controller.speed);
            AssertShown(controller, Sent(Net(car, component)));
            run.Run("axis Vertical 0");
            run.Run("axis Horizontal 0");
            // With both axes released, holding Space for 1.5 s must bring the speed to exactly 0.
            run.Run("key Space down");
            run.Host.Wait(1.5f);
            Assert.Equal(0f, controller.speed);
            run.Run("key Space up");
            // Vertical -1 on the stopped car must give a negative speed below -5 within a second.
            run.Run("axis Vertical -1");
            run.Host.Wait(1f);
            Assert.True(controller.speed < -5f, "brake backs up a stopped car: " + controller.speed);
            AssertShown(controller, Sent(Net(car, component)));

            // Handed to a connected client, as the seat does: the host's copy is then the server's copy of another player's car.
            run.Run("connect");
            // "connect" runs first so that client 1 exists when ownership moves to it.
            run.Run("call " + car + "(Clone) NetworkObject.ChangeOwnership 1");
            run.Host.Wait(1f);
            AssertShown(controller, Sent(Net(car, component)));
            Assert.True(controller.speed < -5f);
            // Once the car belongs to client 1, the host's nickname text switches from "Owner" to
            // "Remote Player".
            if (label != null) Assert.Equal("NickName TextMesh: " + label + "Remote Player\n", run.Run("show " + car + "(Clone)").Replace("\r", ""));
        }

        [Theory]
        [InlineData("CarBase", "RCCP_NetworkCarController")]
        [InlineData("CarAnticipated", "RCCP_NetworkCarControllerAnticipated")]
        [InlineData("CarCustom", "RCCP_NetworkCarController_Custom")]
        [InlineData("CarPredicted", "RCCP_NetworkCarController_SA_Predicted")]
        [InlineData("CarSA", "RCCP_NetworkCarControllerSA")]
        [InlineData("CarTransform", "RCCP_AnticipatedVehicleTransform")]
        [InlineData("CarSync", "RCCP_NetworkInputs")]
        public void TheOwnersLightKeysSwitchTheLightsAndHazardsOnTheHazardLights(string car, string component)
        {
            using var run = Start("StartHostGame");
            RCCP_Lights lights = Controller(car).Lights;
            // Each light is toggled once, and the state is checked after 0.1 s.
            foreach (string light in new[] { "LowBeam", "HighBeam", "LeftIndicator" }) Toggle(car, component, light);
            run.Host.Wait(0.1f);
            Assert.Equal("Low High Left", Lit(lights));
            // AllIndicator replaces the left indicator with hazards and leaves both beams on.
            Toggle(car, component, "AllIndicator");
            run.Host.Wait(0.1f);
            Assert.Equal("Low High Hazards", Lit(lights));
            // Toggling the three lit lights a second time turns each one off, leaving "".
            foreach (string light in new[] { "LowBeam", "HighBeam", "AllIndicator" }) Toggle(car, component, light);
            run.Host.Wait(0.1f);
            Assert.Equal("", Lit(lights));
        }

        [Fact]
        public void AConnectedDriversLightKeyReachesTheServerAndSwitchesTheLights()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            // CarBase is left out of the loop; each of the other cars is handed to client 1 before
            // its server RPC is called.
            foreach (var (car, component) in Cars.Where(c => c.car != "CarBase"))
            {
                run.Run("call " + car + "(Clone) NetworkObject.ChangeOwnership 1");
                run.Run("call " + car + "(Clone) " + component + ".ToggleLightsServerRpc RightIndicator");
                // Checked with no wait, so the light must already be switched when the call
                // command returns.
                Assert.Equal("Right", Lit(Controller(car).Lights));
            }
        }

        /// <summary>
        /// apply and broadcast select which methods a component is tested with: CarBase is run only
        /// through BroadcastInputsToClients, CarPredicted only through ApplyInputs.
        /// </summary>
        [Theory]
        [InlineData("CarBase", "RCCP_NetworkCarController", false, true)]
        [InlineData("CarAnticipated", "RCCP_NetworkCarControllerAnticipated", true, true)]
        [InlineData("CarCustom", "RCCP_NetworkCarController_Custom", true, true)]
        [InlineData("CarPredicted", "RCCP_NetworkCarController_SA_Predicted", true, false)]
        [InlineData("CarSA", "RCCP_NetworkCarControllerSA", true, true)]
        [InlineData("CarTransform", "RCCP_AnticipatedVehicleTransform", true, true)]
        [InlineData("CarSync", "RCCP_NetworkInputs", true, true)]
        public void InputsGivenByTheServerEachFrameDriveTheCar(string car, string component, bool apply, bool broadcast)
        {
            using var run = Start("StartHostGame");
            Component c = Net(car, component);
            // The same 0.96 throttle is given in both cases, but the car's inputs are expected to
            // read 0.96 after ApplyInputs and 1 after BroadcastInputsToClients.
            foreach (var (method, throttle) in new[] { (apply ? "ApplyInputs" : null, 0.96f), (broadcast ? "BroadcastInputsToClients" : null, 1f) }.Where(m => m.Item1 != null))
            {
                Vector3 start = c.transform.position;
                for (int frame = 0; frame < 60; frame++)
                {
                    // Only public instance methods are found; an overloaded name would make
                    // GetMethod throw an ambiguity exception.
                    c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Invoke(c, new object[] { new RCCP_Inputs { throttleInput = 0.96f } });
                    // The car's inputs are checked on every one of the 60 frames, before
                    // Host.Frame advances by one.
                    Assert.Equal(throttle, Inputs(car).throttleInput);
                    run.Host.Frame();
                }
                // Over 60 frames each method must move the car more than 2 m along z.
                Assert.True(c.transform.position.z - start.z > 2f, method + " moved " + (c.transform.position - start));
            }
        }

        [Fact]
        public void PredictedInputsGoToTheServerEachTickAndTheServerDrivesClientAndTrafficCars()
        {
            using var run = Start("StartHostGame");
            var predicted = Car("CarPredicted").GetComponent<RCCP_NetworkCarController_SA_Predicted>();
            State Answer() => Get<State>(predicted, "m_LastServerState");
            int tick = Answer().tick;
            run.Run("axis Vertical 1");
            run.Host.Wait(1f);
            // One second of driving must advance the last server state's tick by between 28 and
            // 34.
            Assert.InRange(Answer().tick - tick, 28, 34);
            Assert.Equal(1f, Get<RCCP_NetworkCarController_SA_Predicted.InputPayload>(predicted, "m_LastServerInput").throttleInput);
            Assert.True(Answer().position.z > 22f);

            // Traffic: the server drives the car by the inputs given to it; the player's input is not read.
            run.Run("axis Vertical -1");
            // Throttle 1 given while the axis is at -1: moving forward more than 5 m shows the
            // server drove the car by the given input, not by the player's axis.
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.set_IsTrafficControlled True");
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.ApplyInputs {\"throttleInput\":1}");
            float z = predicted.transform.position.z;
            run.Host.Wait(1f);
            Assert.True(predicted.transform.position.z - z > 5f);
            run.Run("axis Vertical 0");
            // The axis and the traffic flag are reset so the client section starts from player
            // control.
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.set_IsTrafficControlled False");

            // A connected client's input for a tick reaches the server, which drives its copy and answers for that tick.
            run.Run("connect");
            run.Run("call CarPredicted(Clone) NetworkObject.ChangeOwnership 1");
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.ApplyInputs {\"handbrakeInput\":1}");
            run.Host.Wait(2f);
            z = predicted.transform.position.z;
            // Tick 5000 is far from any tick the game reached, so seeing it as the last server
            // state's tick shows the server answered for this input.
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.SendToServerRpc {\"tick\":5000,\"throttleInput\":1}");
            run.Host.Wait(1f);
            Assert.Equal(5000, Answer().tick);
            Assert.True(predicted.transform.position.z - z > 2f);
        }

        [Fact]
        public void NetcodeSyncSharesTheServersValuesAndNetworkInputsBringADriversInputsToTheServer()
        {
            using var run = Start("StartHostGame");
            RCCP_CarController controller = Controller("CarSync");
            run.Run("axis Vertical 1");
            run.Host.Wait(1f);
            Assert.True(controller.speed > 20f);
            AssertShown(controller, Sent(Net("CarSync", "RCCP_NetcodeSync")));
            run.Run("axis Vertical 0");
            run.Run("connect");
            run.Run("call CarSync(Clone) NetworkObject.ChangeOwnership 1");
            Vector3 start = controller.transform.position;
            // The arguments are throttle, brake, steer, handbrake, clutch and nos in that order,
            // so this sends throttle 1 and steer 0.5, as the next assertion reads back.
            run.Run("call CarSync(Clone) RCCP_NetworkInputs.TransmitInputsRpc 1 0 0.5 0 0 0");
            run.Host.Wait(1f);
            Assert.Equal((1f, 0.5f), (Inputs("CarSync").throttleInput, Inputs("CarSync").steerInput));
            Assert.True(controller.transform.position.x - start.x > 0.5f && controller.speed > 30f);
            AssertShown(controller, Sent(Net("CarSync", "RCCP_NetcodeSync")));
        }

        [Fact]
        public void EachWheelMeshFollowsItsWheelCollidersPose()
        {
            using var run = Start("StartHostGame");
            run.Run("axis Vertical 1");
            run.Host.Wait(1f);
            foreach (var (car, _) in Cars)
                foreach (WheelCollider wheel in Car(car).GetComponentsInChildren<WheelCollider>())
                {
                    // The mesh is looked up as the child named "Mesh"; if there is none, Find
                    // returns null and the test throws.
                    wheel.GetWorldPose(out Vector3 position, out Quaternion rotation);
                    Transform mesh = wheel.transform.Find("Mesh");
                    // Position must match within 1e-4 m and rotation within 0.01 degrees; the mesh
                    // must also sit below the collider's transform and the wheel must turn faster
                    // than 50 rpm after a second at full throttle.
                    Assert.True(Vector3.Distance(position, mesh.position) < 1e-4f && Quaternion.Angle(rotation, mesh.rotation) < 0.01f, car + " " + wheel.name);
                    Assert.True(mesh.position.y < wheel.transform.position.y && wheel.rpm > 50f, car + " " + wheel.name);
                }
        }

        [Fact]
        public void TheIndicatorsExcludeOneAnother()
        {
            using var run = Start("StartHostGame");
            foreach (var (car, component) in Cars)
                foreach (var (light, lit) in new[] { ("LeftIndicator", "Left"), ("RightIndicator", "Right"), ("AllIndicator", "Hazards"), ("LeftIndicator", "Left"), ("LeftIndicator", "") })
                {
                    Toggle(car, component, light);
                    Assert.Equal(lit, Lit(Controller(car).Lights));
                }
        }

        [Fact]
        public void ReceivedInputsAreClampedToTheirRanges()
        {
            using var run = Start("StartHostGame");
            // Traced through the clamp: throttle 2 becomes 1, brake -1 becomes 0, steer -3 becomes
            // -1, handbrake 5 becomes 1, clutch 0.5 is kept and nos -2 becomes 0.
            run.Run("call CarSync(Clone) RCCP_NetworkInputs.TransmitInputsRpc 2 -1 -3 5 0.5 -2");
            RCCP_Inputs inputs = Inputs("CarSync");
            Assert.Equal((1f, 0f, -1f, 1f, 0.5f, 0f), (inputs.throttleInput, inputs.brakeInput, inputs.steerInput, inputs.handbrakeInput, inputs.clutchInput, inputs.nosInput));
            // In-range values must pass through unchanged, so the clamp does not rescale them.
            run.Run("call CarSync(Clone) RCCP_NetworkInputs.TransmitInputsRpc 0.3 0.7 0.9 0 1 0");
            Assert.Equal((0.3f, 0.7f, 0.9f), (Inputs("CarSync").throttleInput, Inputs("CarSync").brakeInput, Inputs("CarSync").steerInput));
        }

        /// <summary>A copy of a car put out later, 8 m north of the row, facing north: given to client 1, or with a wheel
        /// list naming the wheel colliders, which carry no AnticipatedNetworkTransform.</summary>
        static GameObject PutOut(string car, string component, ulong? owner, bool wheelColliders = false)
        {
            // The copy is placed 8 m along +z from the original with identity rotation, so
            // PutOut's callers can compare against that exact pose.
            GameObject copy = UnityEngine.Object.Instantiate(Car(car), Car(car).transform.position + new Vector3(0, 0, 8), Quaternion.identity);
            // m_Wheels is replaced before spawning with the wheel colliders' transforms.
            if (wheelColliders) Set(Net(copy, component), "m_Wheels", copy.GetComponentsInChildren<WheelCollider>().Select(w => w.transform).ToArray());
            // With no owner given, Spawn leaves the copy owned by the server.
            if (owner.HasValue) copy.GetComponent<NetworkObject>().SpawnWithOwnership(owner.Value);
            else copy.GetComponent<NetworkObject>().Spawn();
            return copy;
        }

        /// <summary>
        /// Overload of Net that takes the object itself, for copies that the name lookup of Car
        /// would not find.
        /// </summary>
        static Component Net(GameObject car, string component) => car.GetComponents<Component>().Single(c => c.GetType().Name == component);

        [Theory]
        [InlineData("CarBase", "RCCP_NetworkCarController")]
        [InlineData("CarAnticipated", "RCCP_NetworkCarControllerAnticipated")]
        [InlineData("CarCustom", "RCCP_NetworkCarController_Custom")]
        public void ACarPutOutForAClientStaysWhereItWasPutUntilItsDriverSendsAPose(string car, string component)
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            GameObject copy = PutOut(car, component, 1);
            Vector3 put = copy.transform.position;
            run.Host.Wait(0.3f);
            // Quaternion.Equals compares components exactly, unlike Unity's ==, so any turn at all
            // fails the check.
            Assert.True(Vector3.Distance(put, copy.transform.position) < 0.01f && copy.transform.rotation.Equals(Quaternion.identity), copy.transform.position + " " + copy.transform.rotation);
        }

        [Theory]
        [InlineData("CarAnticipated", "RCCP_NetworkCarControllerAnticipated")]
        [InlineData("CarCustom", "RCCP_NetworkCarController_Custom")]
        [InlineData("CarTransform", "RCCP_AnticipatedVehicleTransform")]
        public void ACarWhoseWheelsHaveNoNetworkTransformDrives(string car, string component)
        {
            using var run = Start("StartHostGame");
            GameObject copy = PutOut(car, component, null, wheelColliders: true);
            float z = copy.transform.position.z;
            run.Run("axis Vertical 1");
            run.Host.Wait(0.5f);
            // Any log line starting with "Exception" during the 0.5 s of driving fails the test,
            // as does moving 0.5 m or less along z.
            Assert.DoesNotContain(run.Log, l => l.StartsWith("Exception"));
            Assert.True(copy.transform.position.z - z > 0.5f);
        }

        /// <summary>The full anticipated transform: the host's copy commits its pose from spawn, and once a client drives the
        /// car the server drives its copy by the inputs that client sends.</summary>
        [Fact]
        public void TheAnticipatedTransformCarCommitsItsPoseAndAClientsInputsDriveTheServersCopy()
        {
            using var run = Start("StartHostGame");
            var transformCar = Car("CarTransform").GetComponent<RCCP_AnticipatedVehicleTransform>();
            // Checked right after start, before any client is connected.
            Assert.True(transformCar.CanCommitToTransform);
            run.Run("connect");
            run.Run("call CarTransform(Clone) NetworkObject.ChangeOwnership 1");
            Vector3 start = transformCar.transform.position;
            run.Run("call CarTransform(Clone) RCCP_AnticipatedVehicleTransform.TransmitInputsRpc 1 0 0.5 0 0 0");
            run.Host.Wait(1f);
            Assert.Equal((1f, 0.5f), (Inputs("CarTransform").throttleInput, Inputs("CarTransform").steerInput));
            // Throttle 1 with steer 0.5, sent as client 1, must move the server's copy more than 2
            // m along z and more than 0.2 m along x within a second.
            Assert.True(transformCar.transform.position.z - start.z > 2f && transformCar.transform.position.x - start.x > 0.2f, (transformCar.transform.position - start).ToString());
        }

        /// <summary>A client's input that took 0.1 s to reach the server: the server carries the car on by its velocity over
        /// that time, not by a velocity's worth each frame.</summary>
        [Fact]
        public void TheServerExtrapolatesAClientsCarByItsVelocityOverTime()
        {
            using var run = Start("StartHostGame");
            var predicted = Car("CarPredicted").GetComponent<RCCP_NetworkCarController_SA_Predicted>();
            run.Run("connect");
            run.Run("call CarPredicted(Clone) NetworkObject.ChangeOwnership 1");
            // A first input at tick 100 puts the car in client-driven motion for a second before
            // the timed input is sent.
            run.Run("call CarPredicted(Clone) RCCP_NetworkCarController_SA_Predicted.SendToServerRpc {\"tick\":100,\"throttleInput\":1}");
            run.Host.Wait(1f);
            Vector3 start = predicted.transform.position;
            // The timestamp is set 0.1 s behind server time, and the payload is sent through Rpc
            // so this double can be given directly.
            double sent = NetworkManager.Singleton.ServerTime.Time - 0.1;
            Rpc(predicted, "SendToServerRpc", new RCCP_NetworkCarController_SA_Predicted.InputPayload { tick = 200, timestamp = sent, throttleInput = 1 });
            run.Host.Wait(0.5f);
            // The range accepts motion over the extra 0.1 s plus the 0.5 s wait, and fails if the
            // car stands still or runs far ahead.
            Assert.InRange(Vector3.Distance(start, predicted.transform.position), 3f, 30f);
        }

        /// <summary>The host checks the server's state a tick back against its own prediction for that tick: past 5 m across or
        /// 10 m up or down it snaps the car to the server's state.</summary>
        [Theory]
        [InlineData(3f, 8f, 3.9f, false)]
        [InlineData(3f, 0f, 4.1f, true)]
        [InlineData(0f, 10.1f, 0f, true)]
        public void TheOwnerSnapsToTheServersStateOnlyBeyondTheThreshold(float x, float y, float z, bool snaps)
        {
            using var run = Start("StartHostGame");
            var predicted = Car("CarPredicted").GetComponent<RCCP_NetworkCarController_SA_Predicted>();
            run.Host.Wait(0.5f);
            // The slot one tick before the last server state is used, which matches the state a
            // tick back that the owner checks.
            int slot = Get<State>(predicted, "m_LastServerState").tick - 1;
            var buffer = Get<GenericCircularBuffer<State>>(predicted, "m_ServerStateBuffer");
            State server = buffer.Get(slot);
            server.position += new Vector3(x, y, z);
            // The offset state is written back into the same slot so reconciliation reads it
            // there.
            buffer.Add(server, slot);
            Vector3 before = predicted.transform.position;
            Rpc(predicted, "HandleServerReconciliation");
            // Horizontal distance is taken across x and z: (3, 8, 3.9) gives about 4.92 m across
            // and 8 m vertical, so no snap; (3, 0, 4.1) gives about 5.08 m, so it snaps; (0, 10.1,
            // 0) is 10.1 m vertical, so it snaps.
            Assert.Equal(snaps ? server.position : before, predicted.transform.position);
        }
    }
}
