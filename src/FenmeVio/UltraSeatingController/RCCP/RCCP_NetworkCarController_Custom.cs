/*
 * Networks an RCCP car so the owning peer drives it and every other peer mirrors it. Each frame
 * the owner reads local input, anticipates it into the synced input, speed, pose and wheel
 * variables, and mirrors the same data into owner-writable NetworkVariables. The server reads
 * those owner variables back into its anticipated copies and drives its own car. Remote clients
 * keep physics kinematic, feed the replicated inputs to RCCP, lerp speed and RPM, and copy wheel
 * and body poses onto their transforms. Light toggles are anticipated on the owner and pushed to
 * RCCP lights when authoritative values change.
 */
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using System.Collections.Generic;
using FenmeVio.UltraGameCore.Utility;

namespace FenmeVio.UltraSeatingController.RCCP
{
    /// <summary>
    /// A high-performance RCCP Networked Car Controller. 
    /// Syncs physics states via AnticipatedNetworkVariable and transforms via Native Transform Components.
    /// </summary>
    public partial class RCCP_NetworkCarController_Custom : NetworkBehaviour
    {
        #region Components & Variables
        /// <summary>
        /// Wheel transforms set in the inspector; index i here matches index i in
        /// m_WheelAnticipatedNetworkTransforms and m_WheelData, so the three must stay in the same
        /// order.
        /// </summary>
        [SerializeField] protected Transform[] m_Wheels;
        /// <summary>
        /// Fraction of the remaining gap closed per frame when remote clients smooth speed and RPM;
        /// with 0.2, a jump from 0 to 100 reads 20 after one frame and 36 after two.
        /// </summary>
        [SerializeField] private float m_LerpSpeed = 0.2f;
        
        // Movement Smoothing
        private AnticipatedNetworkVariable<Vector3> m_NetworkVelocity = new(default, StaleDataHandling.Reanticipate);
        /// <summary>
        /// Speed, gear and the inputs use Reanticipate, so a server update that arrives older than
        /// a local anticipation is handed to OnReanticipate rather than dropped.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedSpeed = new(default, StaleDataHandling.Reanticipate);
        /// <summary>
        /// RPM uses Ignore, so a server update that arrives stale relative to a local anticipation
        /// is dropped instead of flagged for re-anticipation.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedEngineRPM = new(default, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<int> m_NetworkedCurrentGear = new(default, StaleDataHandling.Reanticipate);

        /// <summary>
        /// Read-only access to the RCCP_CarController cached in Awake.
        /// </summary>
        public RCCP_CarController CarController => m_CarController;
        #endregion

        # region Vehicle References
        private RCCP_CarController m_CarController;
        private Transform m_Transform;
        /// <summary>
        /// Smoothed speed and RPM that remote clients write into the car controller; seeded in
        /// OnNetworkSpawn so the first lerp starts from the replicated value, not zero.
        /// </summary>
        private float m_ClientSpeed, m_ClientRPM;
        private RCCP_Input m_Input;
        private Rigidbody m_Rigidbody;
        private TextMesh m_NicknameText;
        /// <summary>
        /// Next Time.time at which Smooth may refresh m_CurrentRTT.
        /// </summary>
        private float m_NextRTTUpdateTime;
        private float m_CurrentRTT;
        #endregion

        #region Input Synchronization
        /// <summary>
        /// Input values that every peer passes to RCCP_Input.OverrideInputs; the owner anticipates
        /// its raw input here and the server anticipates the owner's replicated input.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedThrottleInput = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedBrakeInput = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedSteerInput = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedHandbrakeInput = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedClutchInput = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedNosInput = new(default, StaleDataHandling.Reanticipate);
        #endregion

        #region Light Synchronization
        /// <summary>
        /// Light states; only authoritative changes reach the RCCP lights, through the handlers
        /// registered in OnNetworkSpawn.
        /// </summary>
        public AnticipatedNetworkVariable<bool> LowBeamLightsOn = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> HighBeamLightsOn = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> LeftIndicatorLightsOn = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> RightIndicatorLightsOn = new(default, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> AllIndicatorLightsOn = new(default, StaleDataHandling.Reanticipate);
        /// <summary>
        /// Seconds between RTT samples in Smooth; zero or below samples on every call.
        /// </summary>
        private float m_RTTUpdateInterval = 1.0f;

        /// <summary>
        /// Selects which flag ToggleLights flips.
        /// </summary>
        public enum LightType
        {
            LowBeam,
            HighBeam,
            LeftIndicator,
            RightIndicator,
            AllIndicator,
        }
        #endregion

        #region Owner Transform Sync
        /// <summary>
        /// Owner-writable mirrors carry the owner's pose, inputs and engine state to the server,
        /// which copies them into the anticipated variables in UpdateServer. The rotation starts as
        /// the all-zero quaternion, which UpdateServer treats as "no pose written yet".
        /// </summary>
        private NetworkVariable<Vector3> m_OwnerPosition = new(new Vector3(0, 0, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<Quaternion> m_OwnerRotation = new(new Quaternion(0, 0, 0, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerThrottleInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerBrakeInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerSteerInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerHandbrakeInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerClutchInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerNosInput = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        private NetworkVariable<float> m_OwnerSpeed = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerEngineRPM = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<int> m_OwnerCurrentGear = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Pose written to the transform at the end of every Update; the owner anticipates its own
        /// pose and the server anticipates the owner's replicated pose.
        /// </summary>
        private AnticipatedNetworkVariable<Vector3> m_NetworkedPosition = new(new Vector3(0, 0, 0), StaleDataHandling.Reanticipate);
        private AnticipatedNetworkVariable<Quaternion> m_NetworkedRotation = new(new Quaternion(0, 0, 0, 0), StaleDataHandling.Reanticipate);
        #endregion

        #region Wheel Data
        /// <summary>
        /// Last recorded wheel state per wheel index, filled by UpdatePreviousWheelState and used
        /// as the start point when Smooth interpolates wheels.
        /// </summary>
        private Dictionary<uint, AnticipatedNetworkTransform.TransformState> m_PreviousWheelStates = new();
        /// <summary>
        /// Per-wheel pose list that only the owner can write; readers apply it only when its count
        /// equals m_Wheels.Length.
        /// </summary>
        private NetworkList<WheelData> m_WheelData = new(readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Optional AnticipatedNetworkTransform per wheel; entries stay null for wheels without
        /// one, and every use checks for null.
        /// </summary>
        private AnticipatedNetworkTransform[] m_WheelAnticipatedNetworkTransforms;
        #endregion

        #region Movement smoothing
        private Vector3 m_PreviousAnticipatedPosition;
        private AnticipatedNetworkTransform.TransformState m_PreviousTransformState;
        /// <summary>
        /// Plain linear interpolation between from and to by t, passed to
        /// m_NetworkedPosition.Smooth.
        /// </summary>
        private AnticipatedNetworkVariable<Vector3>.SmoothDelegate m_SmoothPositionDelegate = (from, to, t) => Vector3.Lerp(from, to, t);
        #endregion

        /// <summary>
        /// Caches sibling components; RCCP_Input may sit on a child object, hence
        /// GetComponentInChildren.
        /// </summary>
        void Awake()
        {
            m_Transform = transform;
            m_Input = GetComponentInChildren<RCCP_Input>();
            m_CarController = GetComponent<RCCP_CarController>();
            m_Rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Subscribes light key presses only on a client that gains ownership; a server or host
        /// owner never registers these handlers.
        /// </summary>
        public override void OnGainedOwnership()
        {
            // Servers skip light input entirely, so a host owner cannot toggle lights through
            // these events.
            if (IsServer) return;

            RCCP_InputManager.OnPressedLowBeamLights += HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights += HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights += HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights += HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights += HandleAllIndicatorPressed;
        }

        private void HandleLowBeamPressed() => TryToggleLights(LightType.LowBeam);
        private void HandleHighBeamPressed() => TryToggleLights(LightType.HighBeam);
        private void HandleLeftIndicatorPressed() => TryToggleLights(LightType.LeftIndicator);
        private void HandleRightIndicatorPressed() => TryToggleLights(LightType.RightIndicator);
        private void HandleAllIndicatorPressed() => TryToggleLights(LightType.AllIndicator);

        /// <summary>
        /// Caches each wheel's AnticipatedNetworkTransform, seeds the server's anticipated values
        /// from the car's current state, and hooks light changes.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // ??= keeps an array built by an earlier spawn of the same object instead of
            // allocating a new one.
            m_WheelAnticipatedNetworkTransforms ??= new AnticipatedNetworkTransform[m_Wheels.Length];
            for (int i = 0; i < m_Wheels.Length; i++)
            {
                if (m_Wheels[i] != null && m_Wheels[i].TryGetComponent(out AnticipatedNetworkTransform anticipatedNetworkTransform))
                {
                    m_WheelAnticipatedNetworkTransforms[i] = anticipatedNetworkTransform;
                }
            }

            // Only the server may set authoritative values, so it publishes the car's starting
            // speed, RPM, gear and pose; clients instead seed their smoothing state from what they
            // received.
            if (IsServer)
            {
                m_NetworkedSpeed.AuthoritativeValue = m_CarController.speed;
                m_NetworkedEngineRPM.AuthoritativeValue = m_CarController.engineRPM;
                m_NetworkedCurrentGear.AuthoritativeValue = m_CarController.currentGear;
                m_NetworkedPosition.AuthoritativeValue = m_Transform.position;
                m_NetworkedRotation.AuthoritativeValue = m_Transform.rotation;
            }
            else
            {
                m_ClientSpeed = m_NetworkedSpeed.Value;
                m_ClientRPM = m_NetworkedEngineRPM.Value;
            }

            LowBeamLightsOn.OnAuthoritativeValueChanged += LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged += HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged += LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged += RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged += AllIndicatorLightsChanged;
        }

        /// <summary>
        /// Runs when the authoritative value changes, so an owner's anticipated toggle shows on its
        /// car only once the server value arrives.
        /// </summary>
        private void AllIndicatorLightsChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsAll = newValue;
            }
        }

        private void RightIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsRight = newValue;
            }
        }

        private void LeftIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsLeft = newValue;
            }
        }

        private void HighBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.highBeamHeadlights = newValue;
            }
        }

        private void LowBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.lowBeamHeadlights = newValue;
            }
        }

        /// <summary>
        /// Removes both sets of handlers; the input ones are removed here too so an object
        /// despawned while still owned stops reacting to key presses. Removing a handler that was
        /// never added leaves the event unchanged.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            LowBeamLightsOn.OnAuthoritativeValueChanged -= LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged -= HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged -= LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged -= RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged -= AllIndicatorLightsChanged;

            RCCP_InputManager.OnPressedLowBeamLights -= HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= HandleAllIndicatorPressed;
        }

        /// <summary>
        /// Mirrors OnGainedOwnership so a former owner stops toggling this car's lights.
        /// </summary>
        public override void OnLostOwnership()
        {
            if (IsServer) return;

            RCCP_InputManager.OnPressedLowBeamLights -= HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= HandleAllIndicatorPressed;
        }

        /// <summary>
        /// Builds a text label 2 units above the car at quarter scale; Update fills in its text
        /// every frame.
        /// </summary>
        private void Start()
        {
            GameObject textObj = new GameObject("NickName TextMesh");
            textObj.transform.SetParent(transform, false);
            textObj.transform.localPosition = new Vector3(0f, 2.0f, 0f); 
            textObj.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
            
            m_NicknameText = textObj.AddComponent<TextMesh>();
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }

        /// <summary>
        /// Only defers to the base class; stale authoritative values on the Reanticipate variables
        /// arrive here.
        /// </summary>
        public override void OnReanticipate(double lastRoundTripTime)
        {
            base.OnReanticipate(lastRoundTripTime);
        }

        /// <summary>
        /// Owner side: anticipates local input, engine state, body pose and wheel poses, and writes
        /// the same values into the owner-writable mirrors for the server.
        /// </summary>
        private void UpdateOwner()
        {
            // A client owner stops sending while its car cannot be controlled; a server owner
            // always proceeds.
            if (!IsOwner || (!m_CarController.canControl && !IsServer)) return;

            var inputs = RCCP_InputManager.Instance.GetInputs();

            // Anticipation updates Value at once, so the OverrideInputs below sees this frame's
            // raw input without waiting for a round trip.
            m_NetworkedThrottleInput.Anticipate(inputs.throttleInput);
            m_NetworkedBrakeInput.Anticipate(inputs.brakeInput);
            m_NetworkedSteerInput.Anticipate(inputs.steerInput);
            m_NetworkedHandbrakeInput.Anticipate(inputs.handbrakeInput);
            m_NetworkedClutchInput.Anticipate(inputs.clutchInput);
            m_NetworkedNosInput.Anticipate(inputs.nosInput);

            // These writes are what actually reach the server, since only the owner may write
            // these variables.
            m_OwnerThrottleInput.Value = inputs.throttleInput;
            m_OwnerBrakeInput.Value = inputs.brakeInput;
            m_OwnerSteerInput.Value = inputs.steerInput;
            m_OwnerHandbrakeInput.Value = inputs.handbrakeInput;
            m_OwnerClutchInput.Value = inputs.clutchInput;
            m_OwnerNosInput.Value = inputs.nosInput;

            m_Input.OverrideInputs(new RCCP_Inputs
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value
            });

            m_NetworkedSpeed.Anticipate(m_CarController.speed);
            m_NetworkedEngineRPM.Anticipate(m_CarController.engineRPM);
            m_NetworkedCurrentGear.Anticipate(m_CarController.currentGear);

            m_OwnerSpeed.Value = m_CarController.speed;
            m_OwnerEngineRPM.Value = m_CarController.engineRPM;
            m_OwnerCurrentGear.Value = m_CarController.currentGear;

            // Anticipate native transform physics states
            m_NetworkedPosition.Anticipate(m_Transform.position);
            m_NetworkedRotation.Anticipate(m_Transform.rotation);

            m_OwnerPosition.Value = m_Transform.position;
            m_OwnerRotation.Value = m_Transform.rotation;

            // Rebuilds the list when its size differs, for example on the first frame when it is
            // empty and four wheels exist: cleared, then four entries added, so the indexed writes
            // below stay in range.
            if (m_WheelData.Count != m_Wheels.Length)
            {
                m_WheelData.Clear();

                for (int i = 0; i < m_Wheels.Length; i++)
                {
                    m_WheelData.Add(new()
                    {
                        Position = m_Wheels[i].position,
                        Rotation = m_Wheels[i].rotation,
                    });
                }
            }

            for (int i = 0; i < m_Wheels.Length; i++)
            {
                // Wheels without an AnticipatedNetworkTransform still get their pose into
                // m_WheelData.
                if (m_WheelAnticipatedNetworkTransforms[i] != null)
                {
                    m_WheelAnticipatedNetworkTransforms[i].AnticipateMove(m_Wheels[i].position);
                    m_WheelAnticipatedNetworkTransforms[i].AnticipateRotate(m_Wheels[i].rotation);
                }

                // Rewritten every frame even if unchanged, so readers always see the current pose.
                m_WheelData[i] = new WheelData
                {
                    Position = m_Wheels[i].position,
                    Rotation = m_Wheels[i].rotation,
                };
            }
        }

        /// <summary>
        /// Server side: turns the owner's replicated mirrors into anticipated values, applies them
        /// to RCCP input and the car controller, and copies wheel poses.
        /// </summary>
        private void UpdateServer()
        {
            if (!IsServer) return;

            // Anticipate inputs on the server for smooth participation
            m_NetworkedThrottleInput.Anticipate(m_OwnerThrottleInput.Value);
            m_NetworkedBrakeInput.Anticipate(m_OwnerBrakeInput.Value);
            m_NetworkedSteerInput.Anticipate(m_OwnerSteerInput.Value);
            m_NetworkedHandbrakeInput.Anticipate(m_OwnerHandbrakeInput.Value);
            m_NetworkedClutchInput.Anticipate(m_OwnerClutchInput.Value);
            m_NetworkedNosInput.Anticipate(m_OwnerNosInput.Value);
            m_NetworkedSpeed.Anticipate(m_OwnerSpeed.Value);
            m_NetworkedEngineRPM.Anticipate(m_OwnerEngineRPM.Value);
            m_NetworkedCurrentGear.Anticipate(m_OwnerCurrentGear.Value);

            m_Input.OverrideInputs(new RCCP_Inputs
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value
            });

            // The server's car shows the owner's speed, RPM and gear rather than its own simulated
            // values.
            m_CarController.speed = m_NetworkedSpeed.Value;
            m_CarController.engineRPM = m_NetworkedEngineRPM.Value;
            m_CarController.currentGear = m_NetworkedCurrentGear.Value;

            // Anticipate network variables to keep server state snappy, once the owner has written its pose
            if (!m_OwnerRotation.Value.Equals(new Quaternion(0, 0, 0, 0)))
            {
                // Skipped while the owner's rotation is still the all-zero default, so the server
                // does not snap the car to the origin before the first owner write.
                m_NetworkedPosition.Anticipate(m_OwnerPosition.Value);
                m_NetworkedRotation.Anticipate(m_OwnerRotation.Value);
            }

            // Applied only when the list is fully built, so a partly filled list is never indexed
            // past its end.
            if (m_WheelData.Count == m_Wheels.Length)
            {
                for (uint i = 0; i < m_Wheels.Length; i++)
                {
                    m_Wheels[i].position = m_WheelData[(int)i].Position;
                    m_Wheels[i].rotation = m_WheelData[(int)i].Rotation;
                }
            }
        }

        /// <summary>
        /// Physics runs only on the owner and the server; a remote client gets isKinematic true so
        /// its body follows the copied pose instead of simulating.
        /// </summary>
        private void UpdateKinematicState()
        {
            if (m_Rigidbody != null)
            {
                m_Rigidbody.isKinematic = !(IsOwner || IsServer);
            }
        }

        /// <summary>
        /// Remote client side: mirrors replicated inputs, lerps speed and RPM by m_LerpSpeed, takes
        /// gear directly, and copies wheel poses from m_WheelData.
        /// </summary>
        private void UpdateOthers()
        {
            if (IsServer || IsOwner) return;

            // Input overrides to keep visual input state updated
            m_Input.OverrideInputs(new RCCP_Inputs
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value
            });

            // Example with m_LerpSpeed 0.2: client speed 50 and replicated 60 gives 52 this frame.
            m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);
            m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);

            m_CarController.speed = m_ClientSpeed;
            m_CarController.engineRPM = m_ClientRPM;
            m_CarController.currentGear = m_NetworkedCurrentGear.Value;

            // Same full-list check as on the server before copying wheel poses.
            if (m_WheelData.Count == m_Wheels.Length)
            {
                for (uint i = 0; i < m_Wheels.Length; i++)
                {
                    m_Wheels[i].position = m_WheelData[(int)i].Position;
                    m_Wheels[i].rotation = m_WheelData[(int)i].Rotation;
                }
            }
        }

        /// <summary>
        /// Order matters: kinematic state first, then the owner writes, then the previous
        /// anticipated position is captured before the server re-anticipates, then remote
        /// mirroring, and finally the pose is written to the transform.
        /// </summary>
        private void Update()
        {
            if (m_NicknameText)
            {
                // Label shows only whether this peer owns the car.
                m_NicknameText.text = "[RCCP CUSTOM] " + (IsOwner ? "Owner" : "Remote Player");
            }

            // Update Kinematic state
            UpdateKinematicState();

            // Update Owner
            UpdateOwner();

            // Update Previous Anticipated Position
            m_PreviousAnticipatedPosition = m_NetworkedPosition.PreviousAnticipatedValue;

            // Update Server
            UpdateServer();

            // Update Others
            UpdateOthers();

            // Apply the anticipated position directly to the Transform instead of the NetworkTransform component
            m_Transform.position = m_NetworkedPosition.Value;
            // Written last so the transform reflects whatever the owner or server anticipated this
            // frame, or the replicated value on a remote client.
            m_Transform.rotation = m_NetworkedRotation.Value;
        }

        /// <summary>
        /// Insert-or-overwrite, keeping exactly one stored state per wheel index.
        /// </summary>
        private void UpdatePreviousWheelState(uint index, AnticipatedNetworkTransform.TransformState previousState)
        {
            if (!m_PreviousWheelStates.ContainsKey(index))
            {
                m_PreviousWheelStates.Add(index, previousState);
            }
            else
            {
                m_PreviousWheelStates[index] = previousState;
            }
        }

        /// <summary>
        /// Remote clients only: interpolates the position and any wheel with a stored previous
        /// state toward the current anticipated values, over a duration taken from a clamped
        /// round-trip time.
        /// </summary>
        private void Smooth(Vector3 previousAnticipatedPosition)
        {
            if (IsServer || IsOwner) return;

            // Negative latency fix: update RTT at defined intervals instead of calculate each frame
            if (m_RTTUpdateInterval > 0)
            {
                // With an interval of 1, the RTT is sampled at most once per second rather than
                // each frame.
                if (Time.time > m_NextRTTUpdateTime)
                {
                    m_NextRTTUpdateTime = Time.time + m_RTTUpdateInterval;
                    m_CurrentRTT = NetworkUtility.GetRTT();
                }
            }
            else
            {
                m_CurrentRTT = NetworkUtility.GetRTT();
            }

            // Used as the smoothing duration in seconds; an RTT of 0.5 becomes 0.2 and one of 0.01
            // becomes 0.05.
            float latency = Mathf.Clamp(m_CurrentRTT, 0.05f, 0.2f);

            // Smooth anticipated network variable with configured latency
            m_NetworkedPosition.Smooth(previousAnticipatedPosition, m_NetworkedPosition.Value, latency, m_SmoothPositionDelegate);

            for (uint i = 0; i < m_Wheels.Length; i++)
            {
                // A wheel is smoothed only if a previous state was recorded for its index and it
                // has an AnticipatedNetworkTransform.
                if (m_PreviousWheelStates.TryGetValue(i, out var previousState) && m_WheelAnticipatedNetworkTransforms[i] != null)
                {
                    m_WheelAnticipatedNetworkTransforms[i].Smooth(previousState, m_WheelAnticipatedNetworkTransforms[i].AnticipatedState, latency);
                }
            }
        }

        /// <summary>
        /// SendTo.NotMe runs the body on every peer except the one that called it.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        public void TransmitInputsRpc(float throttle, float brake, float steer, float handbrake, float clutch, float nos)
        {
            // Ignores calls that arrive when networking is not running.
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            
            ApplyInputs(new RCCP_Inputs
            {
                throttleInput = throttle,
                brakeInput = brake,
                steerInput = steer,
                handbrakeInput = handbrake,
                clutchInput = clutch,
                nosInput = nos
            });
        }

        /// <summary>
        /// Marks the car reached through m_Input as controllable, then hands it the given inputs.
        /// </summary>
        public void ApplyInputs(RCCP_Inputs inputs)
        {
            m_Input.CarController.canControl = true;
            m_Input.OverrideInputs(inputs);
        }

        /// <summary>
        /// Only an owner whose car can be controlled toggles; the change is anticipated locally and
        /// then sent through ToggleLightsServerRpc.
        /// </summary>
        private void TryToggleLights(LightType lightType)
        {
            if (!IsOwner) return;
            if (!m_CarController.canControl) return;

            ToggleLights(lightType);
            ToggleLightsServerRpc(lightType);
        }

        /// <summary>
        /// Flips one flag by anticipating the inverse of its current value; the three indicator
        /// modes exclude each other, so turning on Right while Left is on gives Right true and Left
        /// and All false.
        /// </summary>
        private void ToggleLights(LightType lightType)
        {
            switch (lightType)
            {
                case LightType.LowBeam:
                    LowBeamLightsOn.Anticipate(!LowBeamLightsOn.Value);
                    break;

                case LightType.HighBeam:
                    HighBeamLightsOn.Anticipate(!HighBeamLightsOn.Value);
                    break;

                case LightType.LeftIndicator:
                    LeftIndicatorLightsOn.Anticipate(!LeftIndicatorLightsOn.Value);
                    RightIndicatorLightsOn.Anticipate(false);
                    AllIndicatorLightsOn.Anticipate(false);
                    break;

                case LightType.RightIndicator:
                    RightIndicatorLightsOn.Anticipate(!RightIndicatorLightsOn.Value);
                    LeftIndicatorLightsOn.Anticipate(false);
                    AllIndicatorLightsOn.Anticipate(false);
                    break;

                case LightType.AllIndicator:
                    AllIndicatorLightsOn.Anticipate(!AllIndicatorLightsOn.Value);
                    LeftIndicatorLightsOn.Anticipate(false);
                    RightIndicatorLightsOn.Anticipate(false);
                    break;
            }
        }

        /// <summary>
        /// Server only; sends throttle, brake, steer and handbrake rounded to one decimal, so 0.47
        /// is sent as 0.5 and 0.44 as 0.4. Clutch and NOS are not sent.
        /// </summary>
        public void BroadcastInputsToClients(RCCP_Inputs inputs)
        {
            if (!IsServer) return;
            
            // Round identical to RCCP AI/Traffic inputs for consistency if traffic is active
            BroadcastTrafficInputsClientRpc(
                Mathf.Round(inputs.throttleInput * 10f) / 10f,
                Mathf.Round(inputs.brakeInput * 10f) / 10f,
                Mathf.Round(inputs.steerInput * 10f) / 10f,
                Mathf.Round(inputs.handbrakeInput * 10f) / 10f);
        }

        /// <summary>
        /// Runs on clients, applying the rounded inputs with clutch and NOS fixed at zero.
        /// </summary>
        [ClientRpc]
        private void BroadcastTrafficInputsClientRpc(float throttle, float brake, float steer, float handbrake)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // A peer that is neither client nor host does not apply the inputs.
            if (!NetworkManager.IsClient && !NetworkManager.IsHost) return;

            ApplyInputs(new RCCP_Inputs { throttleInput = throttle, brakeInput = brake, steerInput = steer, handbrakeInput = handbrake, clutchInput = 0, nosInput = 0 });
        }
    }
}
