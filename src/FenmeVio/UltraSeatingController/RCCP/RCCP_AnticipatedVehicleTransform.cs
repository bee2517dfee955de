/*
 * Syncs a vehicle driven by RCCP over Netcode, using anticipated transforms and anticipated
 * variables. Each update the owner reads local input, anticipates it into the networked input
 * variables and drives its own car with those values; it also publishes speed, RPM, gear, its pose
 * and the wheel poses. Non-owners drive the car from the authoritative input values; clients also
 * lerp speed and RPM and smooth the body and wheels over the round-trip time. Input reaches the
 * server through TransmitInputsRpc, and light toggles are anticipated locally before a server RPC
 * is sent. OnUpdate indexes the wheel transform array that OnNetworkSpawn builds.
 */
using FenmeVio.UltraGameCore.Utility;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace FenmeVio.UltraSeatingController.RCCP
{
    public partial class RCCP_AnticipatedVehicleTransform : AnticipatedNetworkTransform
    {
        /// <summary>
        /// Wheel transforms. Index i here matches index i in m_WheelAnticipatedNetworkTransforms
        /// and in m_WheelData.
        /// </summary>
        [SerializeField]
        protected Transform[] m_Wheels;
        /// <summary>
        /// Built in OnNetworkSpawn with one slot per wheel. A slot stays null when its wheel is
        /// null or has no AnticipatedNetworkTransform, and every loop skips null slots.
        /// </summary>
        private AnticipatedNetworkTransform[] m_WheelAnticipatedNetworkTransforms;

        /// <summary>
        /// Fraction of the remaining gap that client speed and RPM close on each update. With 0.2,
        /// client speed moving from 0 toward 100 goes 20, 36, 48.8 and so on.
        /// </summary>
        [SerializeField] private float m_LerpSpeed = 0.2f;

        /// <summary>
        /// Taken from the same GameObject in Awake. The light handlers and ApplyInputs reach the
        /// car through m_Input.CarController instead.
        /// </summary>
        private RCCP_CarController m_CarController;
        public RCCP_CarController CarController { get { return m_CarController; } }

        private Transform m_Transform;

        /// <summary>
        /// Client-side smoothed speed. It is seeded in OnNetworkSpawn and lerped in OnUpdate only
        /// on non-server non-owners.
        /// </summary>
        private float m_ClientSpeed;
        private float m_ClientRPM;
        /// <summary>
        /// Anticipated only by the owner, and only when the authority mode is not Server.
        /// </summary>
        private AnticipatedNetworkVariable<Vector3> m_NetworkVelocity = new AnticipatedNetworkVariable<Vector3>(default, StaleDataHandling.Reanticipate);

        private RCCP_Input m_Input;

        private Rigidbody m_Rigidbody;

        /// <summary>
        /// Reanticipate applies authoritative updates even when they are stale and triggers
        /// reanticipation, while Ignore (used for RPM) drops updates older than the current
        /// anticipation.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedSpeed = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedEngineRPM = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<int> m_NetworkedCurrentGear = new AnticipatedNetworkVariable<int>(0, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedThrottleInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedBrakeInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedSteerInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedHandbrakeInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedClutchInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedNosInput = new AnticipatedNetworkVariable<float>(0f, StaleDataHandling.Reanticipate);

        /// <summary>
        /// Light flags. ToggleLights flips them by anticipation, and the
        /// OnAuthoritativeValueChanged handlers copy confirmed values onto the car's lights.
        /// </summary>
        public AnticipatedNetworkVariable<bool> LowBeamLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> HighBeamLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> LeftIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> RightIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> AllIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);

        /// <summary>
        /// Set in OnNetworkSpawn. When false, the owner's rigidbody simulates and every other copy
        /// is made kinematic.
        /// </summary>
        private bool m_IsServerAuthoritative;
        private TextMesh m_NicknameText;

        /// <summary>
        /// Selects which flag ToggleLights flips. The three indicator cases also clear the other
        /// two indicator flags.
        /// </summary>
        public enum LightType
        {
            LowBeam,
            HighBeam,
            LeftIndicator,
            RightIndicator,
            AllIndicator
        }

        /// <summary>
        /// Seconds between RTT refreshes in Smooth. A value of zero or less refreshes on every
        /// call.
        /// </summary>
        private float m_RTTUpdateInterval = 1.0f;
        private float m_NextRTTUpdateTime;
        private float m_CurrentRTT;

        /// <summary>
        /// Written by the owner on every update and readable by everyone.
        /// </summary>
        private NetworkVariable<Vector3> m_OwnerPosition = new NetworkVariable<Vector3>(new Vector3(0.0f, 0.0f, 0.0f), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<Quaternion> m_OwnerRotation = new NetworkVariable<Quaternion>(new Quaternion(0.0f, 0.0f, 0.0f, 0.0f), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Keyed by wheel index. Written in OnUpdate's server branch through
        /// UpdatePreviousWheelState and read by Smooth.
        /// </summary>
        private Dictionary<uint, TransformState> m_PreviousWheelStates = new Dictionary<uint, TransformState>();
        private TransformState m_PreviousTransformState;
        private TransformState m_PreviousTransformStateOwner;

        /// <summary>
        /// Owner-written wheel poses. The server copies them into the wheel transforms, but only
        /// while the list length equals m_Wheels.Length.
        /// </summary>
        private NetworkList<WheelData> m_WheelData = new NetworkList<WheelData>(null, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// base.Awake runs first, then component references are cached. Input is found in children;
        /// the car controller and rigidbody come from this object.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            m_Transform = transform;
            m_Input = GetComponentInChildren<RCCP_Input>();
            m_CarController = GetComponent<RCCP_CarController>();
            m_Rigidbody = GetComponent<Rigidbody>();
        }

        public override void OnReanticipate(double lastRoundTripTime)
        {
            base.OnReanticipate(lastRoundTripTime);
        }

        /// <summary>
        /// Drives the car every frame from one of two sources: local input on the owner, or
        /// networked values on everyone else. base.OnUpdate runs last so it sees the anticipations
        /// made above.
        /// </summary>
        public override void OnUpdate()
        {
            // The label exists only after Start has created it, so this step is skipped until
            // then.
            if (m_NicknameText)
                m_NicknameText.text = "[RCCP FULL Anticipated] " + (IsOwner ? "Owner" : "Remote Player");

            if (IsOwner)
            {
                // Raw local input from the singleton input manager.
                RCCP_Inputs inputs = RCCP_InputManager.Instance.GetInputs();

                // Anticipation lets the owner see its own input at once. A non-server owner cannot
                // write authoritative values, so it also sends them by RPC.
                m_NetworkedThrottleInput.Anticipate(inputs.throttleInput);
                m_NetworkedBrakeInput.Anticipate(inputs.brakeInput);
                m_NetworkedSteerInput.Anticipate(inputs.steerInput);
                m_NetworkedHandbrakeInput.Anticipate(inputs.handbrakeInput);
                m_NetworkedClutchInput.Anticipate(inputs.clutchInput);
                m_NetworkedNosInput.Anticipate(inputs.nosInput);
                if (!IsServer)
                    TransmitInputsRpc(inputs.throttleInput, inputs.brakeInput, inputs.steerInput, inputs.handbrakeInput, inputs.clutchInput, inputs.nosInput);

                // The car is driven by the anticipated values, so the local simulation uses
                // exactly what is networked.
                m_Input.OverrideInputs(new RCCP_Inputs()
                {
                    throttleInput = m_NetworkedThrottleInput.Value,
                    brakeInput = m_NetworkedBrakeInput.Value,
                    steerInput = m_NetworkedSteerInput.Value,
                    handbrakeInput = m_NetworkedHandbrakeInput.Value,
                    clutchInput = m_NetworkedClutchInput.Value,
                    nosInput = m_NetworkedNosInput.Value
                });

                // The owner's local simulation is the source of speed, RPM and gear.
                m_NetworkedSpeed.Anticipate(m_CarController.speed);
                m_NetworkedEngineRPM.Anticipate(m_CarController.engineRPM);
                m_NetworkedCurrentGear.Anticipate(m_CarController.currentGear);

                m_OwnerPosition.Value = m_Transform.position;
                m_OwnerRotation.Value = m_Transform.rotation;

                // The index writes below need a list as long as m_Wheels. For example, an empty
                // list with 4 wheels is cleared and then filled with 4 entries; a matching length
                // skips this rebuild.
                if (m_WheelData.Count != m_Wheels.Length)
                {
                    m_WheelData.Clear();
                    for (int i = 0; i < m_Wheels.Length; i++)
                    {
                        m_WheelData.Add(new WheelData() { Position = m_Wheels[i].transform.position, Rotation = m_Wheels[i].transform.rotation });
                    }
                }
                // Needs the array filled by OnNetworkSpawn. Each wheel with an anticipated
                // transform moves locally and is recorded in m_WheelData.
                for (int i = 0; i < m_Wheels.Length; i++)
                {
                    if (m_WheelAnticipatedNetworkTransforms[i] != null)
                    {
                        m_WheelAnticipatedNetworkTransforms[i].AnticipateMove(m_Wheels[i].position);
                        m_WheelAnticipatedNetworkTransforms[i].AnticipateRotate(m_Wheels[i].rotation);
                        m_WheelData[i] = new WheelData() { Position = m_Wheels[i].position, Rotation = m_Wheels[i].rotation };
                    }
                }
            }
            else
            {
                // AuthoritativeValue ignores local anticipations, so non-owners drive only by
                // inputs the server has confirmed.
                m_Input.OverrideInputs(new RCCP_Inputs()
                {
                    throttleInput = m_NetworkedThrottleInput.AuthoritativeValue,
                    brakeInput = m_NetworkedBrakeInput.AuthoritativeValue,
                    steerInput = m_NetworkedSteerInput.AuthoritativeValue,
                    handbrakeInput = m_NetworkedHandbrakeInput.AuthoritativeValue,
                    clutchInput = m_NetworkedClutchInput.AuthoritativeValue,
                    nosInput = m_NetworkedNosInput.AuthoritativeValue
                });

                // Captured before base.OnUpdate runs at the end of this method, and used by Smooth
                // on clients.
                m_PreviousTransformState = PreviousAnticipatedState;

                // The server applies the owner's wheel poses to the wheel transforms, saving each
                // wheel's previous anticipated state first.
                if (IsServer)
                {
                    if (m_WheelData.Count == m_Wheels.Length)
                    {
                        // The index is uint because m_PreviousWheelStates is keyed by uint.
                        for (uint i = 0; i < m_Wheels.Length; i++)
                        {
                            if (m_WheelAnticipatedNetworkTransforms[i] != null)
                            {
                                UpdatePreviousWheelState(i, m_WheelAnticipatedNetworkTransforms[i].PreviousAnticipatedState);
                                m_WheelAnticipatedNetworkTransforms[i].AnticipateMove(m_WheelData[(int)i].Position);
                                m_WheelAnticipatedNetworkTransforms[i].AnticipateRotate(m_WheelData[(int)i].Rotation);
                            }
                        }
                    }
                }

                // Clients ease toward networked speed and RPM to hide update steps. Gear is
                // discrete, so it is copied directly.
                if (!IsServer)
                {
                    m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);
                    m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);

                    m_CarController.speed = m_ClientSpeed;
                    m_CarController.engineRPM = m_ClientRPM;
                    m_CarController.currentGear = m_NetworkedCurrentGear.Value;

                    Smooth(m_PreviousTransformState);
                }
                else
                {
                    // The server takes networked values as they are and makes sure the car accepts
                    // control.
                    m_CarController.speed = m_NetworkedSpeed.Value;
                    m_CarController.engineRPM = m_NetworkedEngineRPM.Value;
                    m_CarController.currentGear = m_NetworkedCurrentGear.Value;

                    if (!m_CarController.canControl)
                        m_CarController.canControl = true;
                }
            }

            // Outside Server authority the owner simulates physics, and the other copies go
            // kinematic so their rigidbody does not fight the synced transform.
            if (!m_IsServerAuthoritative)
            {
                if (IsOwner)
                {
                    if (m_Rigidbody != null)
                    {
                        m_Rigidbody.isKinematic = false;
                        m_NetworkVelocity.Anticipate(m_Rigidbody.linearVelocity);
                    }
                }
                else
                {
                    if (m_Rigidbody != null)
                        m_Rigidbody.isKinematic = true; ;
                }
            }

            // Must come after this method's anticipations so the base class processes them this
            // frame.
            base.OnUpdate();
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();
        }

        /// <summary>
        /// On a non-server owner, subscribes the light buttons. The server, including a host,
        /// returns before subscribing.
        /// </summary>
        public override void OnGainedOwnership()
        {
            base.OnGainedOwnership();

            if(IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights += OnPressedLowBeamLights;
            RCCP_InputManager.OnPressedHighBeamLights += OnPressedHighBeamLights;
            RCCP_InputManager.OnPressedLeftIndicatorLights += OnPressedLeftIndicatorLights;
            RCCP_InputManager.OnPressedRightIndicatorLights += OnPressedRightIndicatorLights;
            RCCP_InputManager.OnPressedIndicatorLights += OnPressedIndicatorLights;
        }

        /// <summary>
        /// Each button maps to one LightType and goes through the ownership check in
        /// TryToggleLights.
        /// </summary>
        private void OnPressedLowBeamLights() { TryToggleLights(LightType.LowBeam); }
        private void OnPressedHighBeamLights() { TryToggleLights(LightType.HighBeam); }
        private void OnPressedLeftIndicatorLights() { TryToggleLights(LightType.LeftIndicator); }
        private void OnPressedRightIndicatorLights() { TryToggleLights(LightType.RightIndicator); }
        private void OnPressedIndicatorLights() { TryToggleLights(LightType.AllIndicator); }

        protected override void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
        {
            base.OnNetworkTransformStateUpdated(ref oldState, ref newState);
        }

        /// <summary>
        /// Resolves authority mode, binds the wheel transforms and seeds values before any change
        /// handlers are attached.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            m_IsServerAuthoritative = AuthorityMode == AuthorityModes.Server;

            // Created only once, so a second spawn reuses the array and refills its slots.
            if (m_WheelAnticipatedNetworkTransforms == null)
                m_WheelAnticipatedNetworkTransforms = new AnticipatedNetworkTransform[m_Wheels.Length];

            for (int i = 0; i < m_Wheels.Length; i++)
            {
                if (m_Wheels[i] != null && m_Wheels[i].TryGetComponent<AnticipatedNetworkTransform>(out AnticipatedNetworkTransform anticipatedNetworkTransform))
                {
                    m_WheelAnticipatedNetworkTransforms[i] = anticipatedNetworkTransform;
                }
            }

            // The server seeds authoritative values from the car. Clients seed their lerp start
            // from the networked values, so speed and RPM do not ramp up from zero.
            if (IsServer)
            {
                m_NetworkedSpeed.AuthoritativeValue = m_CarController.speed;
                m_NetworkedEngineRPM.AuthoritativeValue = m_CarController.engineRPM;
                m_NetworkedCurrentGear.AuthoritativeValue = m_CarController.currentGear;
            }
            else
            {
                m_ClientSpeed = m_NetworkedSpeed.Value;
                m_ClientRPM = m_NetworkedEngineRPM.Value;
            }

            // Subscribe to network variable changes
            LowBeamLightsOn.OnAuthoritativeValueChanged += LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged += HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged += LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged += RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged += AllIndicatorLightsChanged;
        }

        // Light changes
        private void AllIndicatorLightsChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            // Guards against a missing input component or controller. The confirmed value is
            // written to the car's lights.
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsAll = newValue;
        }

        private void RightIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            // Same guard. Sets the right indicator from the confirmed value.
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsRight = newValue;
        }

        private void LeftIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            // Same guard. Sets the left indicator from the confirmed value.
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsLeft = newValue;
        }

        private void HighBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            // Same guard. Sets the high beams from the confirmed value.
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.highBeamHeadlights = newValue;
        }

        private void LowBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            // Same guard. Sets the low beams from the confirmed value.
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.lowBeamHeadlights = newValue;
        }

        /// <summary>
        /// Removes both sets of handlers. Removing a C# event handler that was never added has no
        /// effect, so this also holds on the server, which never subscribed to the buttons.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();

            // Unsubscribe from network variable changes
            LowBeamLightsOn.OnAuthoritativeValueChanged -= LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged -= HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged -= LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged -= RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged -= AllIndicatorLightsChanged;

            RCCP_InputManager.OnPressedLowBeamLights -= OnPressedLowBeamLights;
            RCCP_InputManager.OnPressedHighBeamLights -= OnPressedHighBeamLights;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnPressedLeftIndicatorLights;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnPressedRightIndicatorLights;
            RCCP_InputManager.OnPressedIndicatorLights -= OnPressedIndicatorLights;
        }

        /// <summary>
        /// Mirrors OnGainedOwnership, so a client that loses ownership stops reacting to the light
        /// buttons.
        /// </summary>
        public override void OnLostOwnership()
        {
            base.OnLostOwnership();

            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights -= OnPressedLowBeamLights;
            RCCP_InputManager.OnPressedHighBeamLights -= OnPressedHighBeamLights;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnPressedLeftIndicatorLights;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnPressedRightIndicatorLights;
            RCCP_InputManager.OnPressedIndicatorLights -= OnPressedIndicatorLights;
        }

        /// <summary>
        /// Creates the label text 2 units above the vehicle. OnUpdate fills it in afterwards.
        /// </summary>
        private void Start()
        {
            GameObject nicknameTextObject = new GameObject("NickName TextMesh");
            nicknameTextObject.transform.SetParent(transform, false);
            nicknameTextObject.transform.localPosition = new Vector3(0, 2f, 0); // Adjust the height as needed  
            nicknameTextObject.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f); // Adjust the scale as needed

            m_NicknameText = nicknameTextObject.AddComponent<TextMesh>();
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }

        /// <summary>
        /// Inserts the state the first time and overwrites it after that, so the map holds one
        /// state per wheel.
        /// </summary>
        private void UpdatePreviousWheelState(uint index, TransformState previousState)
        {
            if (!m_PreviousWheelStates.ContainsKey(index))
                m_PreviousWheelStates.Add(index, previousState);
            else
                m_PreviousWheelStates[index] = previousState;
        }

        /// <summary>
        /// Smooths a remote vehicle's body and wheels from the previous state toward the
        /// anticipated state, over a time taken from the round-trip time.
        /// </summary>
        private void Smooth(TransformState previousTransformState)
        {
            // Server and authority skip smoothing, just display the official AuthoritativeState
            if (IsServer || IsOwner)
            {
                return;
            }

            // The RTT query is throttled. With an interval of 1, it is refreshed at most once per
            // second of Time.time.
            if (m_RTTUpdateInterval > 0.0f)
            {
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

            // Limits the smoothing time. For example, an RTT of 0.35 gives 0.2 and an RTT of 0.01
            // gives 0.05.
            float clampedRTT = Mathf.Clamp(m_CurrentRTT, 0.05f, 0.2f);
            // Only a new state starts a smoothing; while one runs the two states are equal.
            if (!previousTransformState.Equals(AnticipatedState))
                Smooth(previousTransformState, AnticipatedState, clampedRTT);

            // Wheels are smoothed only when a previous state is stored for that index and the
            // wheel has an anticipated transform.
            for (uint i = 0; i < m_Wheels.Length; i++)
            {
                if (m_PreviousWheelStates.TryGetValue(i, out TransformState transformState) && m_WheelAnticipatedNetworkTransforms[i] != null)
                {
                    m_WheelAnticipatedNetworkTransforms[i].Smooth(transformState, m_WheelAnticipatedNetworkTransforms[i].AnticipatedState, clampedRTT);
                }
            }
        }

        /// <summary>
        /// Only the owner may send this RPC, and it is delivered to everyone except the sender. The
        /// server makes the values authoritative, and every receiver drives its car with them.
        /// </summary>
        [Rpc(SendTo.NotMe, RequireOwnership = true)]
        public void TransmitInputsRpc(float throttle, float brake, float steer, float handbrake, float clutch, float nos)
        {
            // Drops calls that arrive after networking has stopped.
            if (NetworkManager == null || !NetworkManager.IsListening)
                return;

            if (IsServer)
            {
                m_NetworkedThrottleInput.AuthoritativeValue = throttle;
                m_NetworkedBrakeInput.AuthoritativeValue = brake;
                m_NetworkedSteerInput.AuthoritativeValue = steer;
                m_NetworkedHandbrakeInput.AuthoritativeValue = handbrake;
                m_NetworkedClutchInput.AuthoritativeValue = clutch;
                m_NetworkedNosInput.AuthoritativeValue = nos;
            }

            ApplyInputs(new RCCP_Inputs()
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
        /// Turns control on before overriding, so the car acts on the inputs it is given.
        /// </summary>
        public void ApplyInputs(RCCP_Inputs inputs)
        {
            m_Input.CarController.canControl = true;
            m_Input.OverrideInputs(inputs);
        }

        // Handle lights with prediction + reconcile on server
        private void TryToggleLights(LightType lightType)
        {
            // Non-owners return, so a toggle can only start on the owner.
            if (!IsOwner)
                return;

            // The local anticipation shows the change at once, and the server RPC then settles the
            // authoritative value.
            ToggleLights(lightType);
            ToggleLightsServerRpc(lightType);
        }

        /// <summary>
        /// Flips the anticipated Value. Indicators exclude each other: with the right indicator on,
        /// pressing left gives left true, right false and all false.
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
        /// Only the server sends. Each input is rounded to one decimal place: 0.46 becomes 4.6,
        /// rounds to 5, and is sent as 0.5.
        /// </summary>
        public void BroadcastInputsToClients(RCCP_Inputs inputs)
        {
            if (IsServer)
            {
                BroadcastTrafficInputsClientRpc(Mathf.Round(inputs.throttleInput * 10f) / 10f, Mathf.Round(inputs.brakeInput * 10f) / 10f, Mathf.Round(inputs.steerInput * 10f) / 10f, Mathf.Round(inputs.handbrakeInput * 10f) / 10f);
            }
        }

        /// <summary>
        /// Received by clients and the host. Clutch and nitro are not sent and are forced to zero.
        /// </summary>
        [ClientRpc]
        private void BroadcastTrafficInputsClientRpc(float throttle, float brake, float steer, float handbrake)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
                return;

            // Applies the inputs only where a client is running, which includes the host.
            if (NetworkManager.IsClient || NetworkManager.IsHost)
            {
                RCCP_Inputs inputs = new RCCP_Inputs()
                {
                    throttleInput = throttle,
                    brakeInput = brake,
                    steerInput = steer,
                    handbrakeInput = handbrake,
                    clutchInput = 0.0f,
                    nosInput = 0.0f
                };

                ApplyInputs(inputs);
            }
        }

    }
}
