/*
 * Drives a networked RCCP car with Unity Netcode, using client-side prediction, server
 * reconciliation and server-side extrapolation. On each fixed-rate tick, FixedUpdate runs the
 * traffic, client and server steps in that order. The owning client, or the server for a
 * traffic-controlled car, turns the current inputs into an InputPayload, applies it through Move,
 * and records the input and the resulting StatePayload in circular buffers at slot tick % 1024.
 * The server drains its input queue, records a state for each input and passes the newest one to
 * SendToClientRpc. Reconciliation compares a server state with the predicted state for a tick,
 * snaps and replays buffered inputs when the gap is too large, and waits while its cooldown or the
 * extrapolation timer runs. Each Update, non-server instances steer the transform toward a pose
 * predicted from m_LastServerState, while speed, RPM, gear and the light states travel in network
 * variables.
 */
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Utilities;
using System;
using System.Collections.Generic;
using TimeUtility;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraSeatingController.RCCP
{
    /// <summary>
    /// Network Car Controller for Standard Assets CarController, with client prediction.
    /// </summary>
    public partial class RCCP_NetworkCarController_SA_Predicted : NetworkBehaviour
    {
        #region Fields and Variables

        #region Prediction, Reconciliation and Extrapolation
        /// <summary>
        /// Fixed-rate tick source. Update advances it by frame time, FixedUpdate consumes ticks
        /// with ShouldTick, and CurrentTick stamps every payload and picks its buffer slot.
        /// </summary>
        private TimeUtility.NetworkTimer m_NetworkTimer;
        /// <summary>
        /// Ticks per second given to the NetworkTimer; at 30 a tick lasts about 0.033 s.
        /// </summary>
        private const float k_ServerTickRate = 30f;
        /// <summary>
        /// Ring size for all tick buffers. A tick maps to slot tick % 1024, so ticks 1024 apart
        /// share a slot; at 30 ticks per second that is roughly 34 seconds of history before a slot
        /// is overwritten.
        /// </summary>
        private const int k_BufferSize = 1024;

        /// <summary>
        /// Predicted states per tick. HandleClientTick and HandleTrafficTick write them,
        /// ReconcileState rewrites them during replay, and HandleServerReconciliation reads them
        /// for comparison.
        /// </summary>
        private GenericCircularBuffer<StatePayload> m_ClientStateBuffer;
        /// <summary>
        /// Inputs per tick, kept so ReconcileState can run them again from a corrected server
        /// state.
        /// </summary>
        private GenericCircularBuffer<InputPayload> m_ClientInputBuffer;
        /// <summary>
        /// Newest authoritative state this instance holds. OnNetworkSpawn seeds it with the spawn
        /// pose; a default value counts as "no server state" in ShouldReconcile.
        /// </summary>
        private StatePayload m_LastServerState;
        /// <summary>
        /// When it is not default, non-owner, non-server instances feed it into Move every Update.
        /// </summary>
        private InputPayload m_LastServerInput;
        /// <summary>
        /// The server state reconciliation last examined; while it still equals m_LastServerState,
        /// ShouldReconcile reports nothing new.
        /// </summary>
        private StatePayload m_LastProcessedState;

        /// <summary>
        /// States the server recorded per tick, indexed the same way as the client buffers so a
        /// host can compare slot against slot.
        /// </summary>
        private GenericCircularBuffer<StatePayload> m_ServerStateBuffer;
        /// <summary>
        /// Inputs waiting for the server tick, which drains the whole queue in arrival order each
        /// time it runs.
        /// </summary>
        private Queue<InputPayload> m_ServerInputQueue;

        /// <summary>
        /// Cooldown started after a reconciliation snap; while it runs ShouldReconcile returns
        /// false, and starting it stops the extrapolation timer.
        /// </summary>
        private CountdownTimer m_ReconciliationTimer;
        /// <summary>
        /// Runs for m_ExtrapolationLatencyLimit seconds; while it runs the server keeps pushing the
        /// transform in Extrapolate, and stopping it clears m_ExtrapolationState.
        /// </summary>
        private CountdownTimer m_ExtrapolationTimer;
        /// <summary>
        /// Its position field holds a velocity to add per second, not a location; Extrapolate reads
        /// only that field.
        /// </summary>
        private StatePayload m_ExtrapolationState;

        [Header("Reconciliation and Extrapolation")]
        [Tooltip("The maximum position error threshold for reconciliation.\n" +
            "If the position error is above this value, the client will smooth to the server position, as long as it's below the snap threshold.")]
        [SerializeField] private float m_ReconciliationSmoothThreshold = 0.1f;
        /// <summary>
        /// SmoothClients uses the reciprocal as smooth time: 10 gives 0.1 s for the owner.
        /// </summary>
        [Tooltip("The smooth strength for the owner when reconciling.")]
        [SerializeField] private float m_ReconciliationOwnerSmoothStrength = 10f;
        /// <summary>
        /// For non-owners 15 gives a smooth time of 1/15 ≈ 0.067 s, so they converge faster than
        /// the owner.
        /// </summary>
        [Tooltip("The smooth strength for the remote client when reconciling.")]
        [SerializeField] private float m_ReconciliationClientSmoothStrength = 15f;
        /// <summary>
        /// Used as-is for the owner in SmoothClients, with no speed term added.
        /// </summary>
        [Tooltip("The snap threshold for owner client reconciliation, if the position error is above this value, the owner client will snap to the server position.")]
        [SerializeField] private float m_ReconciliationOwnerPositionSnapThreshold = 10f;
        /// <summary>
        /// For non-owners SmoothClients adds 0.1 × server speed, so at 20 m/s the snap distance
        /// becomes 10 + 2 = 12.
        /// </summary>
        [Tooltip("The snap threshold for remote client reconciliation, if the position error is above this value, the remote client will snap to the server position.")]
        [SerializeField] private float m_ReconciliationClientPositionSnapThreshold = 10f;
        /// <summary>
        /// Read only in Awake as the reconciliation timer's duration, so changing it after Awake
        /// has no effect.
        /// </summary>
        [Tooltip("The cooldown time for reconciliation, this is the time the client will wait before attempting to reconcile again.")]
        [SerializeField] private float m_ReconciliationSnapCooldownTime = 1f;
        /// <summary>
        /// Compared with the distance between server and client positions after both heights are
        /// set to zero.
        /// </summary>
        [Tooltip("The horizontal snap threshold for reconciliation.")]
        [SerializeField] private float m_ReconciliationHorizontalSnapThreshold = 5f;
        /// <summary>
        /// Compared with the absolute height difference, checked before the horizontal test.
        /// </summary>
        [Tooltip("The vertical snap threshold for reconciliation.")]
        [SerializeField] private float m_ReconciliationVerticalSnapThreshold = 10f;

        /// <summary>
        /// Also the extrapolation timer's duration, read once in Awake; ShouldExtrapolate needs
        /// latency strictly below it.
        /// </summary>
        [Tooltip("Defines the latency limit (in seconds) for extrapolation, if the latency (in seconds) is above this value, extrapolation will not be performed. (Default: 0.5f, Half a second)")]
        [SerializeField] private float m_ExtrapolationLatencyLimit = 0.5f;
        /// <summary>
        /// Scales velocity by 1 + latency × multiplier; with latency 0.1 and 1.2 the factor is
        /// 1.12.
        /// </summary>
        [Tooltip("Defines the multiplier for extrapolation, the higher the value, the further the extrapolation.")]
        [SerializeField] private float m_ExtrapolationMultiplier = 1.2f;
        #endregion

        #region Debugging
        /// <summary>
        /// Update writes role and id text to these when assigned; the two RPC texts are written
        /// only inside the m_NetworkText branch.
        /// </summary>
        [Header("Debugging")]
        [SerializeField] private TextMeshPro m_NetworkText;
        [SerializeField] private TextMeshPro m_PlayerText;
        [SerializeField] private TextMeshPro m_ServerRpcText;
        [SerializeField] private TextMeshPro m_ClientRpcText;
        [SerializeField] private Transform m_ServerDebugCube;
        [SerializeField] private Transform m_ClientDebugCube;
        #endregion
        #region RCCP

        /// <summary>
        /// Fraction of the remaining gap closed per frame, not per second: at 0.2 the gap shrinks
        /// to 0.8 each frame, so after 10 frames about 0.8^10 ≈ 11% remains.
        /// </summary>
        [SerializeField] private float m_LerpSpeed = 0.2f;
        /// <summary>
        /// Only the owner writes these three; it republishes them every Update and other instances
        /// copy them into the car controller.
        /// </summary>
        public NetworkVariable<float> m_NetworkedSpeed = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public NetworkVariable<float> m_NetworkedEngineRPM = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public NetworkVariable<int> m_NetworkedCurrentGear = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Light states the owner can anticipate locally; the OnAuthoritativeValueChanged handlers
        /// push authoritative values into the car's lights, and StaleDataHandling.Ignore is passed
        /// to each.
        /// </summary>
        public AnticipatedNetworkVariable<bool> LowBeamLightsOn = new AnticipatedNetworkVariable<bool>(default, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<bool> HighBeamLightsOn = new AnticipatedNetworkVariable<bool>(default, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<bool> LeftIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(default, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<bool> RightIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(default, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<bool> AllIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(default, StaleDataHandling.Ignore);
        #endregion

        #endregion

        #region Properties

        public RCCP_CarController CarController { get { return m_CarController; } }
        /// <summary>
        /// When true, the server simulates this car in HandleTrafficTick and HandleClientTick does
        /// nothing.
        /// </summary>
        public bool IsTrafficControlled { get { return m_IsTrafficControlled; } set { m_IsTrafficControlled = value; } }
        #endregion

        #region Private Variables

        private RCCP_CarController m_CarController;
        private Transform m_Transform;
        /// <summary>The car's current speed, sent over the network and lerped over time for other clients.</summary>
        private float m_ClientSpeed;
        /// <summary>The car's current engine RPM, sent over the network and lerped over time for other clients.</summary>
        private float m_ClientRPM;
        /// <summary>
        /// Child input component; Move and ApplyInputs drive the car by overriding its inputs.
        /// </summary>
        private RCCP_Input m_Input;
        /// <summary>
        /// Reused for every Move call, so each call overwrites the previous values instead of
        /// allocating.
        /// </summary>
        private RCCP_Inputs m_OverrideInputs = new RCCP_Inputs();
        private Rigidbody m_Rigidbody;
        /// <summary>
        /// Created in Start and labelled with the owner or remote role in Update.
        /// </summary>
        private TextMesh m_NicknameText;
        private bool m_IsTrafficControlled = false;
        /// <summary>
        /// SmoothDamp's carried velocity; zeroed on a position snap so the next smoothing starts
        /// from rest.
        /// </summary>
        private Vector3 m_SmoothVelocity;
        /// <summary>
        /// When set, SmoothClients recomputes its target from m_LastServerState once and then
        /// clears it.
        /// </summary>
        private bool m_HasFreshState = false;
        /// <summary>
        /// Target pose SmoothClients steers toward; after each frame it is replaced with the pose
        /// just applied.
        /// </summary>
        private Vector3 m_FreshServerStatePosition;
        private Quaternion m_FreshServerStateRotation;
        /// <summary>
        /// For each wheel, the parent's local position and the wheel's world rotation are recorded
        /// and restored.
        /// </summary>
        public Transform[] m_WheelTransforms = new Transform[0];

        #region Test Values

        /// <summary>
        /// Prediction switches read by PredictPosition and PredictRotation; m_PredictOwnerPosition
        /// can be toggled with Shift+J.
        /// </summary>
        private bool m_PredictServerPosition = true;
        private bool m_PredictServerRotation = true;
        private bool m_PredictOwnerPosition = true;
        private bool m_PredictObserverPosition = true;
        /// <summary>
        /// Degrees compared with Quaternion.Angle; the client value gains 0.1 × server angular
        /// speed.
        /// </summary>
        private float m_ReconciliationClientRotationSnapThreshold = 15f;
        private float m_ReconciliationOwnerRotationSnapThreshold = 5f;
        /// <summary>
        /// Chooses between the angle-dependent rotation smoothing and a fixed 2.5 × smooth time in
        /// SmoothClients.
        /// </summary>
        private bool m_AdvancedRotationPredictionSmoothing = true;

        #endregion

        #region Network Stats

        /// <summary>
        /// Latency inputs: the server extrapolates with client-to-server latency, while
        /// SmoothClients uses total latency for non-owners and server-to-client latency for the
        /// owner.
        /// </summary>
        private float m_TotalLatency = 0f;
        private float m_ClientToServerLatency = 0f;
        private float m_ServerToClientLatency = 0f;

        #endregion

        #region Test Values

        private bool m_UseTotalLatency = true;

        #endregion

        #endregion

        #region Unity and Rigidbody code

        /// <summary>
        /// Caches components and builds the timer, buffers and timers; all of these must exist
        /// before any network callback or tick uses them.
        /// </summary>
        private void Awake()
        {
            m_Transform = transform;
            m_Input = GetComponentInChildren<RCCP_Input>();
            m_CarController = GetComponent<RCCP_CarController>();
            m_Rigidbody = GetComponent<Rigidbody>();

            #region Server & Client

            m_NetworkTimer = new NetworkTimer(k_ServerTickRate);
            m_ClientStateBuffer = new GenericCircularBuffer<StatePayload>(k_BufferSize);
            m_ClientInputBuffer = new GenericCircularBuffer<InputPayload>(k_BufferSize);

            #endregion

            #region Server only

            m_ServerStateBuffer = new GenericCircularBuffer<StatePayload>(k_BufferSize);
            m_ServerInputQueue = new Queue<InputPayload>();

            #endregion

            #region Reconciliation and Extrapolation

            // The two timers exclude each other: starting one stops the other, so a snap cancels
            // extrapolation and a new extrapolation lifts the reconciliation cooldown.
            m_ReconciliationTimer = new CountdownTimer(m_ReconciliationSnapCooldownTime);
            m_ExtrapolationTimer = new CountdownTimer(m_ExtrapolationLatencyLimit);
            m_ReconciliationTimer.OnTimerStart += () => m_ExtrapolationTimer.Stop();
            m_ExtrapolationTimer.OnTimerStart += () => m_ReconciliationTimer.Stop();
            // Clearing the state on stop makes HandleExtrapolation start from the fresh server
            // state next time instead of chaining.
            m_ExtrapolationTimer.OnTimerStop += () => m_ExtrapolationState = default;

            #endregion
        }

        /// <summary>
        /// Subscribes the light key events only on a non-server owner, so key presses toggle lights
        /// on the car this client drives.
        /// </summary>
        public override void OnGainedOwnership()
        {
            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights += OnPressedLowBeamLights;
            RCCP_InputManager.OnPressedHighBeamLights += OnPressedHighBeamLights;
            RCCP_InputManager.OnPressedLeftIndicatorLights += OnPressedLeftIndicatorLights;
            RCCP_InputManager.OnPressedRightIndicatorLights += OnPressedRightIndicatorLights;
            RCCP_InputManager.OnPressedIndicatorLights += OnPressedIndicatorLights;
        }

        /// <summary>
        /// Named methods rather than lambdas so the same delegates can be removed in
        /// OnLostOwnership and OnNetworkDespawn.
        /// </summary>
        private void OnPressedLowBeamLights() => TryToggleLights(LightType.LowBeam);
        private void OnPressedHighBeamLights() => TryToggleLights(LightType.HighBeam);
        private void OnPressedLeftIndicatorLights() => TryToggleLights(LightType.LeftIndicator);
        private void OnPressedRightIndicatorLights() => TryToggleLights(LightType.RightIndicator);
        private void OnPressedIndicatorLights() => TryToggleLights(LightType.AllIndicator);

        /// <summary>
        /// Hooks value-change callbacks, then seeds the networked values and the server-state
        /// fields from the current pose.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            m_NetworkedSpeed.OnValueChanged += OnSpeedChanged;
            m_NetworkedEngineRPM.OnValueChanged += OnEngineRPMChanged;
            m_NetworkedCurrentGear.OnValueChanged += OnGearChanged;

            // The owner publishes its controller values at once; other instances start their lerp
            // from the current network value rather than from zero.
            if (IsOwner)
            {
                m_NetworkedSpeed.Value = m_CarController.speed;
                m_NetworkedEngineRPM.Value = m_CarController.engineRPM;
                m_NetworkedCurrentGear.Value = m_CarController.currentGear;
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

            // With this seeded state and tick 0, reconciliation maps it to slot 0 and returns
            // before comparing, so the spawn pose never triggers a snap.
            m_LastServerState.position = m_Transform.position;
            m_LastServerState.rotation = m_Transform.rotation;

            // Gives SmoothClients a target equal to the spawn pose, so the first frame does not
            // pull the car elsewhere.
            m_FreshServerStatePosition = m_Transform.position;
            m_FreshServerStateRotation = m_Transform.rotation;
            m_HasFreshState = true;

            // Sizes wheelData to the wheel count, because SmoothClients indexes it per wheel
            // before any server state replaces it.
            if (m_WheelTransforms.Length > 0)
            {
                m_LastServerState.wheelData = new WheelData[m_WheelTransforms.Length];

                for (int i = 0; i < m_WheelTransforms.Length; i++)
                {
                    m_LastServerState.wheelData[i].Position = m_WheelTransforms[i].parent.localPosition;
                    m_LastServerState.wheelData[i].Rotation = m_WheelTransforms[i].rotation;
                }
            }
        }

        /// <summary>
        /// Removes every handler; removing an input-event handler that was never added does
        /// nothing, so this is fine for non-owners too.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            m_NetworkedSpeed.OnValueChanged -= OnSpeedChanged;
            m_NetworkedEngineRPM.OnValueChanged -= OnEngineRPMChanged;
            m_NetworkedCurrentGear.OnValueChanged -= OnGearChanged;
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
        /// The owner is the source of these values, so only other instances apply the callback to
        /// their controller.
        /// </summary>
        private void OnSpeedChanged(float oldSpeed, float newSpeed)
        {
            if (!IsOwner)
                m_CarController.speed = newSpeed;
        }

        private void OnEngineRPMChanged(float oldRPM, float newRPM)
        {
            if (!IsOwner)
                m_CarController.engineRPM = newRPM;
        }

        private void OnGearChanged(int oldGear, int newGear)
        {
            if (!IsOwner)
                m_CarController.currentGear = newGear;
        }

        /// <summary>
        /// Each light callback copies the authoritative value into the matching light flag,
        /// skipping when the input or its controller is missing.
        /// </summary>
        private void AllIndicatorLightsChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsAll = newValue;
        }

        private void RightIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsRight = newValue;
        }

        private void LeftIndicatorChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.indicatorsLeft = newValue;
        }

        private void HighBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.highBeamHeadlights = newValue;
        }

        private void LowBeamChanged(AnticipatedNetworkVariable<bool> variable, in bool previousValue, in bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
                m_Input.CarController.Lights.lowBeamHeadlights = newValue;
        }

        /// <summary>
        /// Mirrors OnGainedOwnership, so a client that hands the car over stops toggling its
        /// lights.
        /// </summary>
        public override void OnLostOwnership()
        {
            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights -= OnPressedLowBeamLights;
            RCCP_InputManager.OnPressedHighBeamLights -= OnPressedHighBeamLights;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnPressedLeftIndicatorLights;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnPressedRightIndicatorLights;
            RCCP_InputManager.OnPressedIndicatorLights -= OnPressedIndicatorLights;
        }

        /// <summary>
        /// Builds the nickname label as a child; passing false to SetParent keeps the local offset
        /// of 2 units up and 0.25 scale relative to the car.
        /// </summary>
        private void Start()
        {
            // Create a GameObject to hold the TextMesh component
            GameObject textMeshObject = new GameObject("NickName TextMesh");

            // Attach the GameObject to this GameObject
            textMeshObject.transform.SetParent(transform, false);
            textMeshObject.transform.localPosition = new Vector3(0f, 2f, 0f);
            textMeshObject.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);

            // Add the TextMesh component
            m_NicknameText = textMeshObject.AddComponent<TextMesh>();

            // Set the TextMesh properties
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }

        /// <summary>
        /// Runs every due tick in order traffic, client, server, so on a host an input queued by
        /// the traffic step is processed by the server step in the same tick.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsSpawned) return;

            // A long frame can leave several ticks due; the loop runs all of them to catch up.
            while (m_NetworkTimer.ShouldTick())
            {
                HandleTrafficTick();
                HandleClientTick();
                HandleServerTick();
            }

            // Extrapolate also runs from Update; here Time.deltaTime returns the fixed step.
            Extrapolate();
        }

        /// <summary>
        /// The server processes every queued input. A host records the current pose of a car it
        /// owns instead of simulating again, because its own client tick already moved the car.
        /// </summary>
        private void HandleServerTick()
        {
            // Runs on the server only; non-server instances never touch the server buffer or
            // queue.
            if (!IsServer)
                return;

            // Stays -1 when the queue was empty, which ends the method without sending or
            // extrapolating.
            var bufferTick = -1;

            InputPayload latestServerInput = default;
            // Each queued input produces one buffered state, but only the last is sent after the
            // loop: inputs for ticks 40, 41 and 42 fill slots 40 to 42 and the state for tick 42
            // goes out.
            while (m_ServerInputQueue.Count > 0)
            {
                latestServerInput = m_ServerInputQueue.Dequeue();
                bufferTick = latestServerInput.tick % k_BufferSize;

                // if we're the host driving this car, then we don't need to accumulate, just send it directly
                if (IsHost && IsOwner)
                {
                    // Update wheel data
                    WheelData[] currentWheelData = null;
                    // A host driving the car already moved it in its client tick, so the current
                    // pose and wheels are recorded rather than simulated again.
                    if (m_WheelTransforms.Length > 0)
                    {
                        currentWheelData = new WheelData[m_WheelTransforms.Length];
                        for (int i = 0; i < m_WheelTransforms.Length; i++)
                        {
                            currentWheelData[i].Position = m_WheelTransforms[i].parent.localPosition;
                            currentWheelData[i].Rotation = m_WheelTransforms[i].rotation;
                        }
                    }

                    var statePayload = new StatePayload()
                    {
                        tick = latestServerInput.tick,
                        networkObjectId = NetworkObjectId,
                        position = m_Transform.position,
                        rotation = m_Transform.rotation,
                        velocity = m_Rigidbody.linearVelocity,
                        angularVelocity = m_Rigidbody.angularVelocity,
                        wheelData = currentWheelData
                    };
                    m_ServerStateBuffer.Add(statePayload, bufferTick);
                    SendToClientRpc(statePayload, latestServerInput, NetworkManager.ServerTime.Time);
                }
                else
                {
                    // Applies the remote input through Move and records the resulting pose in the
                    // server buffer.
                    StatePayload statePayload = ProcessMovement(latestServerInput);
                    m_ServerStateBuffer.Add(statePayload, bufferTick);
                }
            }

            if (bufferTick == -1)
                return;

            // The newest state is sent together with the input that produced it and the server
            // time.
            SendToClientRpc(m_ServerStateBuffer.Get(bufferTick), latestServerInput, NetworkManager.ServerTime.Time);
            // Re-evaluates extrapolation with the client-to-server latency on every tick that had
            // input.
            HandleExtrapolation(m_ServerStateBuffer.Get(bufferTick), m_ClientToServerLatency);
        }

        /// <summary>
        /// Server only, while the extrapolation timer runs: the stored velocity is added per step,
        /// so (11.2, 0, 0) over a 0.02 s step moves the car 0.224 along x.
        /// </summary>
        private void Extrapolate()
        {
            if (IsServer && m_ExtrapolationTimer.IsRunning)
            {
                m_Transform.position += m_ExtrapolationState.position * Time.deltaTime;
            }
        }

        /// <summary>
        /// Starts or refreshes extrapolation when latency is in range and stops it otherwise, which
        /// also clears the stored state.
        /// </summary>
        private void HandleExtrapolation(StatePayload latest, float latency)
        {
            if (ShouldExtrapolate(latency))
            {
                // Angle in degrees = angular velocity in radians  *  Mathf.Rad2Deg  *  time
                float angle = latency * latest.angularVelocity.magnitude * Mathf.Rad2Deg;
                // The rotation is built from the incoming state before a held extrapolation state
                // may replace it.
                Quaternion angularRotation = Quaternion.AngleAxis(angle, latest.angularVelocity);
                // While a previous extrapolation is still held (its position field is not zero),
                // velocity is taken from that held state rather than the fresh one.
                if (m_ExtrapolationState.position != default)
                    latest = m_ExtrapolationState;

                // This is a velocity, applied over each step's time, not a target position. With
                // velocity (10,0,0), latency 0.1 and multiplier 1.2, it is 10 × 1.12 = (11.2,0,0).
                Vector3 extrapolatedVelocity = latest.velocity * (1 + latency * m_ExtrapolationMultiplier);

                // The scaled velocity is stored in the position field, which is what Extrapolate
                // adds each step.
                m_ExtrapolationState.position = extrapolatedVelocity;
                // Recorded for completeness; Extrapolate applies only the position field.
                m_ExtrapolationState.rotation = angularRotation * m_Transform.rotation;

                m_ExtrapolationState.velocity = latest.velocity;
                m_ExtrapolationState.angularVelocity = latest.angularVelocity;
                m_ExtrapolationState.wheelData = latest.wheelData;

                // Restarting refreshes the window to m_ExtrapolationLatencyLimit seconds and,
                // through OnTimerStart, stops any reconciliation cooldown.
                m_ExtrapolationTimer.Start();
            }
            else
            {
                m_ExtrapolationTimer.Stop();
            }
        }

        /// <summary>
        /// Open window: latency must exceed one fixed step and stay below the limit. With a 0.02
        /// step and 0.5 limit, 0.1 extrapolates while 0.01 and 0.6 do not.
        /// </summary>
        private bool ShouldExtrapolate(float latency)
        {
            return latency < m_ExtrapolationLatencyLimit && latency > Time.fixedDeltaTime;
        }

        /// <summary>
        /// Server-side driving for traffic cars: it records input and state like an owner, then
        /// queues the input, so HandleServerTick applies the same input again and records the pose
        /// in the server buffer.
        /// </summary>
        private void HandleTrafficTick()
        {
            if (!m_IsTrafficControlled)
                return;
            if (!IsServer)
                return;

            var currentTick = m_NetworkTimer.CurrentTick;
            var bufferIndex = currentTick % k_BufferSize;

            // Uses whatever inputs the child input component currently holds instead of the input
            // manager.
            InputPayload inputPayload = CreateInputPayload(m_Input.inputs, currentTick);
            m_ClientInputBuffer.Add(inputPayload, bufferIndex);

            StatePayload statePayload = ProcessMovement(inputPayload);
            m_ClientStateBuffer.Add(statePayload, bufferIndex);

            m_ServerInputQueue.Enqueue(inputPayload);

            // Lets a server-driven car reconcile against its own server buffer through the host
            // path.
            HandleServerReconciliation();
        }

        /// <summary>
        /// Predicts only for a player-driven car on the owning client with control enabled; the
        /// server handles traffic cars.
        /// </summary>
        private void HandleClientTick()
        {
            if (m_IsTrafficControlled)
                return;
            if (!m_CarController.canControl)
                return;
            if (!IsClient || !IsOwner)
                return;

            var currentTick = m_NetworkTimer.CurrentTick;
            var bufferIndex = currentTick % k_BufferSize;

            // Reads inputs from the shared input manager at this tick.
            InputPayload inputPayload = CreateInputPayload(RCCP_InputManager.Instance.GetInputs(), currentTick);
            m_ClientInputBuffer.Add(inputPayload, bufferIndex);
            // The input goes to the server before the local prediction, so both sides run the same
            // payload for this tick.
            SendToServerRpc(inputPayload);

            // The predicted state is stored under the same slot as its input so reconciliation and
            // replay can pair them.
            StatePayload statePayload = ProcessMovement(inputPayload);
            m_ClientStateBuffer.Add(statePayload, bufferIndex);

            HandleServerReconciliation();
        }

        /// <summary>
        /// Packs inputs with the tick, the local network time and the current pose.
        /// </summary>
        private InputPayload CreateInputPayload(RCCP_Inputs inputs, int currentTick)
        {
            return new InputPayload()
            {
                tick = currentTick,
                timestamp = NetworkManager.LocalTime.Time,
                networkObjectId = NetworkObjectId,
                throttleInput = inputs.throttleInput,
                brakeInput = inputs.brakeInput,
                steerInput = inputs.steerInput,
                handbrakeInput = inputs.handbrakeInput,
                clutchInput = inputs.clutchInput,
                nosInput = inputs.nosInput,
                position = m_Transform.position,
                rotation = m_Transform.rotation
            };
        }

        /// <summary>
        /// Reconciles only when a server state exists, it differs from the one last examined, and
        /// neither the cooldown nor extrapolation is running.
        /// </summary>
        private bool ShouldReconcile()
        {
            bool hasServerState = !m_LastServerState.Equals(default);
            bool isNewServerState = m_LastProcessedState.Equals(default) || !m_LastProcessedState.Equals(m_LastServerState);
            return hasServerState && isNewServerState && !m_ReconciliationTimer.IsRunning && !m_ExtrapolationTimer.IsRunning;
        }

        /// <summary>
        /// Picks a server state and the matching predicted state, snaps on too large a height or
        /// horizontal gap, then marks the server state as examined.
        /// </summary>
        private void HandleServerReconciliation()
        {
            if (!ShouldReconcile())
                return;

            float positionError;
            int bufferIndex = m_LastServerState.tick % k_BufferSize;
            // Slot 0 (ticks 0, 1024, 2048 and so on) is skipped instead of wrapping to slot 1023.
            if (bufferIndex - 1 < 0)
                return; // Not enough information to reconcile

            // A host compares the slot before the last server tick in both of its buffers; a
            // remote client compares the received state with its own prediction for that same
            // tick, so server tick 100 means slot 99 on a host and slot 100 on a client.
            StatePayload serverState = IsHost ? m_ServerStateBuffer.Get(bufferIndex - 1) : m_LastServerState;
            StatePayload clientState = IsHost ? m_ClientStateBuffer.Get(bufferIndex - 1) : m_ClientStateBuffer.Get(bufferIndex);
            Vector3 serverPosition, clientPosition;

            serverPosition = serverState.position;
            clientPosition = clientState.position;

            // Height is judged on its own first: a 12-unit drop exceeds the default 10 and snaps
            // whatever the horizontal gap.
            if (Mathf.Abs(serverPosition.y - clientPosition.y) > m_ReconciliationVerticalSnapThreshold)
            {
                ReconcileState(serverState);
                m_ReconciliationTimer.Start();
            }
            else
            {
                // Flattens both positions so only ground distance counts: a gap of (3, 7, 4) gives
                // 5, which does not exceed the default 5.
                serverPosition.y = 0;
                clientPosition.y = 0;

                positionError = Vector3.Distance(serverPosition, clientPosition);
                if (positionError > m_ReconciliationHorizontalSnapThreshold)
                {
                    ReconcileState(serverState);
                    m_ReconciliationTimer.Start();
                }
            }

            // Recorded even when nothing snapped, so the same server state is not examined again.
            m_LastProcessedState = serverState;
        }

        /// <summary>
        /// Applies the pose, velocities and wheels; it needs wheelData to hold an entry for each
        /// wheel transform.
        /// </summary>
        private void ReconcileState(StatePayload rewindState)
        {
            m_Transform.SetPositionAndRotation(rewindState.position, rewindState.rotation);
            m_Rigidbody.linearVelocity = rewindState.velocity;
            m_Rigidbody.angularVelocity = rewindState.angularVelocity;

            if (m_WheelTransforms.Length > 0)
            {
                for (int i = 0; i < m_WheelTransforms.Length; i++)
                {
                    m_WheelTransforms[i].parent.localPosition = rewindState.wheelData[i].Position;
                    m_WheelTransforms[i].rotation = rewindState.wheelData[i].Rotation;
                }
            }

            // A state taken from the server buffer on a host usually differs from
            // m_LastServerState, and then only the pose is applied, with no replay.
            if (!rewindState.Equals(m_LastServerState))
                return;

            // Stores the authoritative state in its own slot before replay begins.
            m_ClientStateBuffer.Add(rewindState, rewindState.tick % k_BufferSize);

            // Replay all inputs from the rewind state to the current state
            for (int tickToReplay = m_LastServerState.tick; tickToReplay < m_NetworkTimer.CurrentTick; tickToReplay++)
            {
                // Ticks from the server tick up to but not including the current tick run again:
                // server tick 100 with current tick 104 replays 100 to 103, four calls, each
                // re-applying the input and overwriting that slot.
                var bufferIndex = tickToReplay % k_BufferSize;
                StatePayload statePayload = ProcessMovement(m_ClientInputBuffer.Get(bufferIndex));
                m_ClientStateBuffer.Add(statePayload, bufferIndex);
            }
        }

        /// <summary>
        /// Applies the input through Move, then returns the transform, rigidbody velocities and
        /// wheel poses as they stand at the time of the call, stamped with the input's tick.
        /// </summary>
        private StatePayload ProcessMovement(InputPayload input)
        {
            Move(input.throttleInput, input.brakeInput, input.steerInput, input.handbrakeInput, input.clutchInput, input.nosInput);

            // Update wheel data
            WheelData[] currentWheelData = null;
            // wheelData stays null for a car with no wheel transforms.
            if (m_WheelTransforms.Length > 0)
            {
                currentWheelData = new WheelData[m_WheelTransforms.Length];
                for (int i = 0; i < m_WheelTransforms.Length; i++)
                {
                    currentWheelData[i].Position = m_WheelTransforms[i].parent.localPosition;
                    currentWheelData[i].Rotation = m_WheelTransforms[i].rotation;
                }
            }

            // Return the current state of the car
            return new StatePayload()
            {
                tick = input.tick,
                networkObjectId = NetworkObjectId,
                position = m_Transform.position,
                rotation = m_Transform.rotation,
                velocity = m_Rigidbody.linearVelocity,
                angularVelocity = m_Rigidbody.angularVelocity,
                wheelData = currentWheelData
            };
        }

        /// <summary>
        /// Copies the six axes into the reused override object and hands it to the input component.
        /// </summary>
        private void Move(float throttleInput, float brakeInput, float steerInput, float handbrakeInput, float clutchInput, float nosInput)
        {
            m_OverrideInputs.throttleInput = throttleInput;
            m_OverrideInputs.brakeInput = brakeInput;
            m_OverrideInputs.steerInput = steerInput;
            m_OverrideInputs.handbrakeInput = handbrakeInput;
            m_OverrideInputs.clutchInput = clutchInput;
            m_OverrideInputs.nosInput = nosInput;
            m_Input.OverrideInputs(m_OverrideInputs);
        }

        /// <summary>
        /// Per frame: sets physics authority, publishes or applies engine values, advances timers,
        /// extrapolates on the server and smooths non-server views.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned) return;

            // Nickname
            if (m_NicknameText)
                m_NicknameText.text = "[RCCP SA PREDICTED] " + (IsOwner ? "Owner" : "Remote Player");

            if (m_Rigidbody)
            {
                // Pure observers are kinematic, so only SmoothClients moves them; the owner and
                // the server keep simulating physics.
                m_Rigidbody.isKinematic = !IsOwner && !IsServer;
            }

            // The server must be able to drive cars it does not own, so it re-enables control if
            // it was off.
            if (!IsOwner && IsServer)
            {
                if (!m_CarController.canControl)
                    m_CarController.canControl = true;
            }

            if (m_NetworkText)
            {
                m_NetworkText.SetText(string.Format("Player {0} Host: {1} Server: {2} Client: {3}",
                    NetworkManager.LocalClientId, NetworkManager.IsHost, IsServer, IsClient));
                if (!IsServer)
                    m_ServerRpcText.SetText("Not Server");
                if (!IsClient)
                    m_ClientRpcText.SetText("Not Client");
            }

            // Timers advance with frame time here, while ticks are consumed in FixedUpdate.
            m_NetworkTimer.Update(Time.deltaTime);
            m_ReconciliationTimer.Tick(Time.deltaTime);
            m_ExtrapolationTimer.Tick(Time.deltaTime);

            Extrapolate();

            if (m_PlayerText)
            {
                m_PlayerText.SetText(string.Format("Owner: {0} NetworkObjectId: {1} Velocity: {2:F1}",
                    IsOwner, NetworkObjectId, m_Rigidbody.linearVelocity.magnitude));
            }

            // Owner-only writes, matching the owner write permission of these variables.
            if (IsOwner)
            {
                m_NetworkedSpeed.Value = m_CarController.speed;
                m_NetworkedEngineRPM.Value = m_CarController.engineRPM;
                m_NetworkedCurrentGear.Value = m_CarController.currentGear;
            }
            else
            {
                // Eases toward the network value: 0 toward 100 at 0.2 gives 20, then 36, then
                // 48.8.
                m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);
                m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);

                m_CarController.speed = m_ClientSpeed;
                m_CarController.engineRPM = m_ClientRPM;
                // Gear is an integer, so it is copied directly without easing.
                m_CarController.currentGear = m_NetworkedCurrentGear.Value;

                // Replays the remote driver's last input into this car's input override so its
                // controls match the driver's.
                if (!IsServer && !m_LastServerInput.Equals(default))
                {
                    Move(m_LastServerInput.throttleInput, m_LastServerInput.brakeInput, m_LastServerInput.steerInput, m_LastServerInput.handbrakeInput, m_LastServerInput.clutchInput, m_LastServerInput.nosInput);
                }
            }

            SmoothClients();
        }

        /// <summary>
        /// Interpolation and Prediction.
        /// </summary>
        private void SmoothClients()
        {
            if (!IsSpawned)
                return;

            if (IsServer)
                return;

            #region UserInputs

            // Debug keys: Shift+J flips owner position prediction, J alone flips
            // m_UseTotalLatency.
            if (Input.GetKey(KeyCode.LeftShift))
            {
                if (Input.GetKeyDown(KeyCode.J))
                {
                    m_PredictOwnerPosition = !m_PredictOwnerPosition;
                    OnScreenDebug.Log($"PredictOwnerPosition: {m_PredictOwnerPosition}");
                }
            }
            else
            {
                if (Input.GetKeyDown(KeyCode.J))
                {
                    m_UseTotalLatency = !m_UseTotalLatency;
                    OnScreenDebug.Log($"m_UseTotalLatency: {m_UseTotalLatency}");
                }
            }

            #endregion

            #region Fresh State
            // Observers predict over total latency, the owner over server-to-client latency,
            // projecting the server state forward by that time.
            if (m_HasFreshState)
            {
                //Calculate the Latency
                float latency = !IsOwner ? m_TotalLatency : m_ServerToClientLatency;

                //Predict the position and rotation based on the server state and the latency values
                m_FreshServerStatePosition = PredictPosition(m_LastServerState.position, m_LastServerState.velocity, m_LastServerState.angularVelocity, latency);

                m_FreshServerStateRotation = PredictRotation(m_LastServerState.rotation, m_LastServerState.angularVelocity, latency);

                // Cleared so the same server state is not projected forward again on later frames.
                m_HasFreshState = false;
            }
            #endregion

            #region Threshold Configuration
            // Rotation error is in degrees, position error in world units.
            float positionError = Vector3.Distance(m_FreshServerStatePosition, m_Transform.position);
            float rotationError = Quaternion.Angle(m_Transform.rotation, m_FreshServerStateRotation);

            //Determine Snap Thresholds for Position and Rotation
            float velocity = m_LastServerState.velocity.magnitude;
            float angularSpeed = m_LastServerState.angularVelocity.magnitude;

            //Keeps Position accurate in low-velocity situations and on heigher velocities it prevents unnecessary snapping
            float positionThreshold = IsOwner ? m_ReconciliationOwnerPositionSnapThreshold : m_ReconciliationClientPositionSnapThreshold + (velocity * 0.1f);

            //Keeps Rotation smooth during sharp turns and at low speeds
            float rotationThreshold = IsOwner ? m_ReconciliationOwnerRotationSnapThreshold : m_ReconciliationClientRotationSnapThreshold + (angularSpeed * 0.1f);

            // The ternary binds looser than +, so the speed term applies only to non-owners: an
            // owner snaps beyond 10 units, an observer at 20 m/s beyond 12.
            if (positionError > positionThreshold)
            {
                OnScreenDebug.Log($"[RCCP] Snapping due to position error: {positionError:F1}");
                SnapToPositionState(m_LastServerState);
                // The target is reset to the snapped pose so smoothing does not drag the car back,
                // and the carried velocity is dropped.
                m_FreshServerStatePosition = m_Transform.position;
                m_SmoothVelocity = Vector3.zero;
            }
            // Checked independently of the position snap, so both can fire in the same frame.
            if (rotationError > rotationThreshold)
            {
                OnScreenDebug.Log($"[RCCP] Snapping due to rotation error: {rotationError:F1}°");
                SnapToRotationState(m_LastServerState);
                m_FreshServerStateRotation = m_Transform.rotation;
            }
            #endregion

            #region Position and Rotation Smoothing
            // Calculate the smooth time for position and rotation
            float smoothTime = 1f / (IsOwner ? m_ReconciliationOwnerSmoothStrength : m_ReconciliationClientSmoothStrength);

            // Smooth the clients position and rotation towards the server position and rotation
            // This will help to smooth out the movement and prevent jittering/jolting
            Vector3 smoothPosition = Vector3.SmoothDamp(m_Transform.position, m_FreshServerStatePosition, ref m_SmoothVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);

            // Owner smooth time is 1/10 = 0.1. At a 45° difference normalized is 0.5, so Lerp(0.2,
            // 0.1, 0.5) = 0.15 and × 2.5 gives 0.375; at 0° it is 0.25, and at 90° or more it is
            // 0.5.
            float smoothRotationTime;
            if (m_AdvancedRotationPredictionSmoothing)
            {
                float rotationAngleDifference = Quaternion.Angle(m_Transform.rotation, m_FreshServerStateRotation);
                float normalized = 1f - Mathf.Clamp01(rotationAngleDifference / 90f); // Normalize the rotation angle difference between 0 and 90 (0 being no rotation, 90 being 90 degrees rotation)
                smoothRotationTime = Mathf.Lerp(smoothTime * 2f, smoothTime, normalized) * 2.5f; // Lerp between two smooth times, the higher the normalized value, the more smooth the rotation will be
            }
            else
            {
                // With the owner's 0.1 this gives a constant 0.25.
                smoothRotationTime = smoothTime * 2.5f;
            }
            // The value is a per-frame Slerp fraction, not a duration, so convergence speed
            // depends on frame rate.
            Quaternion smoothRotation = Quaternion.Slerp(m_Transform.rotation, m_FreshServerStateRotation, smoothRotationTime);

            // Apply the smoothed position and rotation
            m_Transform.SetPositionAndRotation(smoothPosition, smoothRotation);

            // Update the fresh server state position and rotation
            m_FreshServerStatePosition = smoothPosition;
            // The next frame's target is the pose just applied, so the pull toward the predicted
            // pose comes from this frame and the velocity kept in m_SmoothVelocity.
            m_FreshServerStateRotation = smoothRotation;
            #endregion

            #region Server Wheel Data Smoothing
            //Update wheel positions and rotations
            for (int i = 0; i < m_WheelTransforms.Length; i++)
            {
                // Needs one wheel entry per wheel transform; smooth time is reused as a per-frame
                // fraction, 0.1 for the owner.
                WheelData wheelData = m_LastServerState.wheelData[i];
                m_WheelTransforms[i].parent.localPosition = Vector3.Lerp(m_WheelTransforms[i].parent.localPosition, wheelData.Position, smoothTime);
                m_WheelTransforms[i].rotation = Quaternion.Slerp(m_WheelTransforms[i].rotation, wheelData.Rotation, smoothTime);
            }
            #endregion
        }

        /// <summary>
        /// Rotates the start rotation by |ω| in degrees times the time: ω (0, 1, 0) rad/s over 0.1
        /// s turns about 5.73° around Y.
        /// </summary>
        private Quaternion PredictRotation(Quaternion startRotation, Vector3 angularVelocity, float deltaTime)
        {
            if (!m_PredictServerRotation)
                return startRotation;

            float angle = angularVelocity.magnitude * Mathf.Rad2Deg * deltaTime;

            // A zero angle returns early, before the axis would be normalized from a zero vector.
            if (angle == 0f)
                return startRotation;

            Vector3 axis = angularVelocity.normalized;

            var angularRotation = Quaternion.AngleAxis(angle, axis);
            return angularRotation * startRotation;
        }

        /// <summary>
        /// Straight-line projection: velocity (10, 0, 0) over 0.1 s adds 1 unit on x; angular
        /// velocity does not change the result.
        /// </summary>
        private Vector3 PredictPosition(Vector3 startPosition, Vector3 velocity, Vector3 angularVelocity, float deltaTime)
        {
            var angularRotation = Quaternion.AngleAxis(deltaTime * angularVelocity.magnitude * Mathf.Rad2Deg, angularVelocity);
            Vector3 displacement = deltaTime * velocity;

            // Branches are checked in order, so an owner running as a client falls through to the
            // observer branch when owner prediction is off and is still projected.
            if (m_PredictOwnerPosition && IsOwner)
            {
                return startPosition + displacement;
            }
            else if (m_PredictObserverPosition && IsClient)
            {
                return startPosition + displacement;
            }
            else if (m_PredictServerPosition && IsServer)
            {
                return startPosition + displacement;
            }
            else
            {
                return startPosition;
            }
        }

        private void SnapToState(StatePayload state)
        {
            m_Transform.SetPositionAndRotation(state.position, state.rotation);
            m_Rigidbody.linearVelocity = state.velocity;
            m_Rigidbody.angularVelocity = state.angularVelocity;

            for (int i = 0; i < m_WheelTransforms.Length; i++)
            {
                m_WheelTransforms[i].parent.localPosition = state.wheelData[i].Position;
                m_WheelTransforms[i].rotation = state.wheelData[i].Rotation;
            }
        }

        /// <summary>
        /// Position-only snap: sets position, linear velocity and each wheel's parent local
        /// position, leaving rotation alone.
        /// </summary>
        private void SnapToPositionState(StatePayload state)
        {
            m_Transform.position = state.position;
            m_Rigidbody.linearVelocity = state.velocity;

            for (int i = 0; i < m_WheelTransforms.Length; i++)
            {
                m_WheelTransforms[i].parent.localPosition = state.wheelData[i].Position;
            }
        }

        /// <summary>
        /// Rotation-only snap: sets rotation, angular velocity and each wheel's rotation.
        /// </summary>
        private void SnapToRotationState(StatePayload state)
        {
            m_Transform.rotation = state.rotation;
            m_Rigidbody.angularVelocity = state.angularVelocity;

            for (int i = 0; i < m_WheelTransforms.Length; i++)
            {
                m_WheelTransforms[i].rotation = state.wheelData[i].Rotation;
            }
        }

        #endregion

        /// <summary>
        /// One serialize method handles both reading and writing, so the field order below is the
        /// wire order and must match on both ends; it need not follow the declaration order.
        /// </summary>
        public struct InputPayload : INetworkSerializable
        {
            public int tick;
            public double timestamp;
            public ulong networkObjectId;
            public Vector3 position;
            public Quaternion rotation;
            public float throttleInput;
            public float brakeInput;
            public float steerInput;
            public float handbrakeInput;
            public float clutchInput;
            public float nosInput;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref tick);
                serializer.SerializeValue(ref timestamp);
                serializer.SerializeValue(ref networkObjectId);
                serializer.SerializeValue(ref throttleInput);
                serializer.SerializeValue(ref brakeInput);
                serializer.SerializeValue(ref steerInput);
                serializer.SerializeValue(ref handbrakeInput);
                serializer.SerializeValue(ref clutchInput);
                serializer.SerializeValue(ref nosInput);
                serializer.SerializeValue(ref position);
                serializer.SerializeValue(ref rotation);
            }
        }

        /// <summary>
        /// Authoritative car state for one tick; tick selects the buffer slot, and wheelData holds
        /// one entry per wheel transform.
        /// </summary>
        public struct StatePayload : INetworkSerializable
        {
            public int tick;
            public ulong networkObjectId;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 velocity;
            public Vector3 angularVelocity;
            public WheelData[] wheelData;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref tick);
                serializer.SerializeValue(ref networkObjectId);
                serializer.SerializeValue(ref position);
                serializer.SerializeValue(ref rotation);
                serializer.SerializeValue(ref velocity);
                serializer.SerializeValue(ref angularVelocity);
                serializer.SerializeValue(ref wheelData);
            }
        }

        //---------------------------
        //-----RCCP Implementation---
        //---------------------------

        public void ApplyInputs(RCCP_Inputs inputs)
        {
            if (!IsSpawned)
                return;

            // Forces control on before overriding, so externally supplied inputs take effect even
            // if control had been disabled.
            m_Input.CarController.canControl = true;
            m_Input.OverrideInputs(inputs);
        }

        /// <summary>
        /// Selects which of the five anticipated light variables ToggleLights changes.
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
        /// Only the owner with control may toggle; it anticipates the change locally first, then
        /// asks the server with the same light type.
        /// </summary>
        private void TryToggleLights(LightType lightType)
        {
            if (!IsOwner || !m_CarController.canControl)
                return;

            ToggleLights(lightType);
            ToggleLightsServerRpc(lightType);
        }

        /// <summary>
        /// Indicators exclude each other: choosing one flips it and clears the other two, so with
        /// right on, pressing left gives left on, right off and all off, and pressing left again
        /// turns left off.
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
    }
}
