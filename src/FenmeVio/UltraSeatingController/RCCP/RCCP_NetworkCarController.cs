using FenmeVio.Shared.Debugging;
using FenmeVio.UltraGameCore.Utility;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace FenmeVio.UltraSeatingController.RCCP
{
    /// <summary>
    /// Network layer over one RCCP vehicle. The owner writes its inputs, speed, RPM, gear, lights,
    /// transform and velocity into owner-write NetworkVariables. The server republishes its own
    /// view of position and rotation, and non-owners replay what they receive.
    /// </summary>
    public class RCCP_NetworkCarController : NetworkBehaviour
    {
        private RCCP_CarController m_CarController;                                                     // Controlling the vehicle, queries info to sync over the network, and applies inputs from the owning client to the vehicle.
        public RCCP_CarController CarController => m_CarController;                                     
        private UnityEngine.Transform m_Transform;                                                      // Tracks the transform, for syncing position and rotation over the network.
        private float m_ClientSpeed;                                                                    // Used for lerping the speed and RPM of cars that aren't owned by the local client.
        private float m_ClientRPM;                                                                      //
        private RCCP_Input m_Input;                                                                     // Inputs from the car, over the network.
        private Rigidbody m_Rigidbody;                                                                  // Used to disable physics on the vehicle, for clients that don't own the vehicle.
        private NetworkTransform m_NetworkTransform;                                                    // Used to switch the network authority mode.
        [SerializeField] private Transform m_ServerDebugCube;
        [SerializeField] private Transform m_ClientDebugCube;

        #region RECONCILIATION
        [SerializeField] private float m_LerpSpeed = 0.2f;
        /// <summary>
        /// Written only by the owner. Other instances read its magnitude for the dynamic snap
        /// threshold.
        /// </summary>
        private NetworkVariable<Vector3> m_NetworkVelocity = new NetworkVariable<Vector3>(default, writePerm: NetworkVariableWritePermission.Owner);   // Networked velocity.

        /// <summary>
        /// Written only by the server, and read by the owning client as the reconciliation target.
        /// </summary>
        private NetworkVariable<Vector3> m_NetworkedServerPosition = new NetworkVariable<Vector3>(
            readPerm: NetworkVariableReadPermission.Everyone, 
            writePerm: NetworkVariableWritePermission.Server);
        private NetworkVariable<Quaternion> m_NetworkedServerRotation = new NetworkVariable<Quaternion>(
                readPerm: NetworkVariableReadPermission.Everyone,
                writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Never assigned or read in this class.
        /// </summary>
        private Vector3 m_LastSafePosition;


        private Vector3 m_LastServerPosition = Vector3.zero;    // Track for server-side position reconciliation.
        private bool m_UseReconciliation = true;                // Toggle for testing client-side reconciling.
        private bool m_UseRotationReconciliation;

        private float m_RTTUpdateInterval = -1;
        const float ReconcileSmoothThreshold = 5;     // Minimum distance threshold before smoothing occurs on non-owner clients.
        const float ReconcileSnapThreshold = 10;     // Distance threshold before snapping to server-authoritative position on non-owner clients.
        private float m_CurrentRTT = 0;
        private float m_NextRTTUpdateTime = 0;
        /// <summary>
        /// The fixed part of the dynamic snap threshold.
        /// </summary>
        const float BaseDeviationThreshold = 0.25f;     // Minimum distance before snapping to server-authoritative position on non-owner clients.
        const float BaseAngleThreshold = 45;     // Minimum angle difference before snapping on non-owner clients.

        #endregion



        #region OWNERSHIP

        void Awake()
        {
            m_Transform = this.transform;                                   // store transform for updating position and rotation via network.
            m_Input = this.GetComponentInChildren<RCCP_Input>();            // grab references to get and apply controls syncing over the network.
            m_CarController = this.GetComponent<RCCP_CarController>();      //
            m_Rigidbody = this.GetComponent<Rigidbody>();                   // Grab physics reference for temporarily disabling physics on remote cars.
            m_NetworkTransform = this.GetComponent<NetworkTransform>();     // Reference to network transform.
        }

        /// <summary>
        /// Position axes are synced by NetworkTransform only in Owner mode. In Server mode the
        /// reconciliation code here drives position instead.
        /// </summary>
        private void SwitchAuthorityMode(NetworkTransform.AuthorityModes mode)
        {
            m_NetworkTransform.AuthorityMode = mode;    // Switch network authority to Owner or Server.

            // Only need to switch x and z positions, but switch all three just incase it plays nice with other transform positions.
            bool syncPosition = (mode == NetworkTransform.AuthorityModes.Owner);   // set to true if client is owner.
            m_NetworkTransform.SyncPositionX = syncPosition;    //
            m_NetworkTransform.SyncPositionY = syncPosition;    //
            m_NetworkTransform.SyncPositionZ = syncPosition;    //
        }

        public override void OnGainedOwnership()
        {
            // The owner transform is published before the IsServer return, so a host that gains
            // ownership still seeds the position the server reads in Update.
            m_OwnerPosition.Value = m_Transform.position;
            m_OwnerRotation.Value = m_Transform.rotation;

            // On the server, including a host, the light-button events are not subscribed here.
            // OnLostOwnership returns early the same way, so subscribe and unsubscribe stay
            // paired.
            if (IsServer) return;

            // Subscribe to car controller inputs.
            RCCP_InputManager.OnPressedLowBeamLights += OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights += OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights += OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights += OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights += OnAllIndicatorPressed;
        }

        #endregion

        #region SPAWN

        public override void OnNetworkSpawn()
        {
            // Seeds the server-written variables and the last server position at spawn, so clients
            // don't reconcile toward the origin before the first Update.
            if(m_UseReconciliation && IsServer)
            {
                // Initialize the NetworkVariables on the server
                m_NetworkedServerPosition.Value = m_Transform.position; // starting server position
                m_NetworkedServerRotation.Value = m_Transform.rotation;
                m_LastServerPosition = m_Transform.position;
            }

            // Subscribed on every instance, but each callback ignores changes on the owner, so the
            // owner's local car values are never overwritten by its own echo.
            m_NetworkedSpeed.OnValueChanged += OnSpeedChanged;  // Set callback to update car controller speed when the owner's speed networked variable changes.
            m_NetworkedEngineRPM.OnValueChanged += OnEngineRPMChanged; // Set callback to update car controller engineRPM when the owner's engineRPM networked variable changes.
            m_NetworkedCurrentGear.OnValueChanged += OnGearChanged; // Set callback to update car controller currentGear when the owner's currentGear networked variable changes.

            // The owner seeds the synced values at once, so late joiners read a real value instead
            // of 0.
            if (IsOwner)
            {
                m_NetworkedSpeed.Value = m_CarController.speed; // Initialize networked speed variable to owner's it's current speed.
                m_NetworkedEngineRPM.Value = m_CarController.engineRPM; // Initialize networked RPM value to the owner's values on gaining ownership.
                m_NetworkedCurrentGear.Value = m_CarController.currentGear;  // Intialize networked currentGear variable to the owner's current gear.
            }
            else
            {
                // Non-owners start their smoothed values from the current networked values, so the
                // first Lerp does not ramp up from 0.
                m_ClientSpeed = m_NetworkedSpeed.Value;             // Set initial speed values for clients, for lerping.
                m_ClientRPM = m_NetworkedEngineRPM.Value;           // So clients can gradually lerp over time, and not be instantly set.
            }

            LowBeamLightsOn.OnValueChanged += LowBeamChanged;
            HighBeamLightsOn.OnValueChanged += HighBeamChanged;
            LeftIndicatorLightsOn.OnValueChanged += LeftIndicatorChanged;
            RightIndicatorLightsOn.OnValueChanged += RightIndicatorChanged;
            AllIndicatorLightsOn.OnValueChanged += AllIndicatorLightsChanged;
        }

        /// <summary>
        /// Variable callbacks are removed here, and the light-button events too, as a car can
        /// despawn while still owned. They are otherwise removed in OnLostOwnership.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            m_NetworkedSpeed.OnValueChanged -= OnSpeedChanged;  // Clear callback.
            m_NetworkedEngineRPM.OnValueChanged -= OnEngineRPMChanged;  // Clear callback.
            m_NetworkedCurrentGear.OnValueChanged -= OnGearChanged;    // Clear callback.

            LowBeamLightsOn.OnValueChanged -= LowBeamChanged;
            HighBeamLightsOn.OnValueChanged -= HighBeamChanged;
            LeftIndicatorLightsOn.OnValueChanged -= LeftIndicatorChanged;
            RightIndicatorLightsOn.OnValueChanged -= RightIndicatorChanged;
            AllIndicatorLightsOn.OnValueChanged -= AllIndicatorLightsChanged;

            RCCP_InputManager.OnPressedLowBeamLights -= OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= OnAllIndicatorPressed;
        }

        #endregion

        #region NOT GENERIC NETWORK CODE, SO LEAVE FOR EVEN NOW

        private void OnSpeedChanged(float oldSpeed, float newSpeed)
        {
            if (!IsOwner)   // Update non-owner's speed to the networked value.
                m_CarController.speed = newSpeed;
        }

        private void OnEngineRPMChanged(float oldRPM, float newRPM)
        {
            if (!IsOwner)   // Update non-owner's engineRPM to the networked value.
                m_CarController.engineRPM = newRPM;
        }

        private void OnGearChanged(int oldGear, int newGear)
        {
            if (!IsOwner)   // Update non-owner's currentGear to the networked value.
                m_CarController.currentGear = newGear;
        }

        #region LIGHTS

        private void AllIndicatorLightsChanged(bool previousValue, bool newValue)
        {
            // The handler does nothing if the input or its car controller is missing.
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsAll = newValue;
            }
        }

        private void RightIndicatorChanged(bool previousValue, bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsRight = newValue;
            }
        }

        private void LeftIndicatorChanged(bool previousValue, bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.indicatorsLeft = newValue;
            }
        }

        private void HighBeamChanged(bool previousValue, bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.highBeamHeadlights = newValue;
            }
        }

        private void LowBeamChanged(bool previousValue, bool newValue)
        {
            if (m_Input != null && m_Input.CarController != null)
            {
                m_Input.CarController.Lights.lowBeamHeadlights = newValue;
            }
        }  

        #endregion

        #endregion

        #region LOST OWNERSHIP

        public override void OnLostOwnership()
        {
            if (IsServer) return;

            RCCP_InputManager.OnPressedLowBeamLights -= OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= OnAllIndicatorPressed;
        }

        #region START

        private TextMesh m_NicknameText;
        private void Start()
        {
            // Parent for NickName Text.
            GameObject nickNameTextMeshGO = new GameObject("NickName TextMesh");
            nickNameTextMeshGO.transform.SetParent(transform, false);
            nickNameTextMeshGO.transform.localPosition = new Vector3(0, 2, 0);
            nickNameTextMeshGO.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);

            m_NicknameText = nickNameTextMeshGO.AddComponent<TextMesh>();
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }
        #endregion

        private void Update()
        {
            if (m_NicknameText)
            {
                // The label is rebuilt every frame and shows whether reconciliation is on and
                // whether this instance owns the car.
                m_NicknameText.text = "[RCCP CA]" + (m_UseReconciliation ? "(With Reconciliation)" : "") + " " + (IsOwner ? "Owner" : "Remote Player");
            }

            // Nothing below runs while the car cannot be controlled. That includes the non-owner
            // block that sets canControl to true, and the server-side transform copy.
            if (!m_Input.CarController.canControl) return;  // Ensure vehicle can be controlled.


            // Sync inputs over the network. All clients must do this so server can relay for a player's vehicle to remote player's cameras.
            if (IsOwner)
            {
                // Inputs come from the global input manager, not from this car, so every car owned
                // by this client sends the same inputs.
                RCCP_Inputs inputs = RCCP_Singleton<RCCP_InputManager>.Instance.GetInputs();    // Get owned car's inputs from the car controller.
                m_NetworkedThrottleInput.Value = inputs.throttleInput;  // Set the networked throttle input to the updated value.
                m_NetworkedBrakeInput.Value = inputs.brakeInput;        // Set the networked brake input to the updated value.
                m_NetworkedSteerInput.Value = inputs.steerInput;        // Set the networked steer input to the updated value.
                m_NetworkedHandbrakeInput.Value = inputs.handbrakeInput; // Set the networked handbrake input to the updated value.
                m_NetworkedClutchInput.Value = inputs.clutchInput;      // Set the networked clutch input to the updated value.
                m_NetworkedNosInput.Value = inputs.nosInput;            // Set the networked nos input to the updated value.

                if (m_UseReconciliation)
                {
                    // Update the RTT every frame, or at a reduced cadence when an interval is set.
                    if (m_RTTUpdateInterval > 0)
                    {
                        if (Time.time > m_NextRTTUpdateTime)
                        {
                            // Runs only when m_RTTUpdateInterval > 0. It is -1 by default, so the
                            // RTT is read every frame.
                            m_NextRTTUpdateTime = Time.time + m_RTTUpdateInterval;
                            m_CurrentRTT = NetworkUtility.GetRTT();
                        }
                    }
                    else
                        m_CurrentRTT = NetworkUtility.GetRTT();
                }
            }

            #region ----- REMOTE CAR CONTROLLER CONTROLS -----
            // Sync over networked inputs to remote cars being controlled by their owner.
            m_OverrideInputs.throttleInput = m_NetworkedThrottleInput.Value;    //
            m_OverrideInputs.brakeInput = m_NetworkedBrakeInput.Value;          // Apply networked inputs, if not the owner and thus being controlled locally.
            m_OverrideInputs.steerInput = m_NetworkedSteerInput.Value;          //
            m_OverrideInputs.handbrakeInput = m_NetworkedHandbrakeInput.Value;  //
            m_OverrideInputs.clutchInput = m_NetworkedClutchInput.Value;        //
            m_OverrideInputs.nosInput = m_NetworkedNosInput.Value;              //
            // This also runs on the owner, which replays the values it wrote just above. All
            // instances therefore drive the car from the same networked inputs.
            m_Input.OverrideInputs(m_OverrideInputs);
            #endregion

            #region ----- VEHICLE SPEED & RPM -----
            if (IsOwner)    // Update the networked speed variable for non-owning clients to use.
            {
                m_NetworkedSpeed.Value = m_CarController.speed; // Update the networked speed variable.
                m_NetworkedEngineRPM.Value = m_CarController.engineRPM; // Update the networked RPM variable.
                m_NetworkedCurrentGear.Value = m_CarController.currentGear; // Update the networked currentGear variable.
            }

            if (!IsOwner)   // Update non-owner's speed & RPM over time, from the networked variable.
            {
                // The fixed factor of 0.2 per frame closes 20% of the gap each frame, so the rate
                // depends on frame rate. Example: 0 toward 100 gives 20, then 36, then 48.8.
                m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);    // Lerp overtime on clients from the owner's networked speed value.
                m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);    // Lerp overtime on clients from the owner's networked RPM value.
                m_CarController.speed = m_ClientSpeed;
                m_CarController.engineRPM = m_ClientRPM;
                // Gear is copied directly, not blended, since it is a whole number.
                m_CarController.currentGear = m_NetworkedCurrentGear.Value;
                if (!m_CarController.canControl)
                    m_CarController.canControl = true;
            }
            #endregion

            #region --- NETWORK TRANSFORM POSITIONS ---
            // Update networked transform to share current position and rotation with all other players.

            if (IsOwner)
            {
                m_OwnerPosition.Value = m_Transform.position;
                m_OwnerRotation.Value = m_Transform.rotation;

                #region Update Network Velocity

                if (m_Rigidbody != null)
                {
                    // The owner simulates physics and reports its velocity for the dynamic
                    // thresholds on other instances.
                    m_Rigidbody.isKinematic = false;    // ensure physics enabled for owned cars.
                    m_NetworkVelocity.Value = m_Rigidbody.linearVelocity;
                }

                #endregion
            }
            else   // Apply the networked position and rotation to non-owner clients.
            {
                // Remote cars are made kinematic so local physics does not fight the transform set
                // from the network.
                if (m_Rigidbody != null)
                    m_Rigidbody.isKinematic = true; // don't apply physics affects to remote cars, for clients.

                // The owner's pose is applied once the owner has written one (a rotation is never all zero).
                if(IsServer && !m_OwnerRotation.Value.Equals(default(Quaternion)))
                {
                    // Server maintains the authoratative position for all vehicles.
                    m_Transform.SetPositionAndRotation(m_OwnerPosition.Value, m_OwnerRotation.Value);
                }
            }

            #endregion

            #region RECONCILE CLIENT POSITIONS TO SERVER NETWORKED POSITION

            ReconcilePositionWithDynamicCheckAndRawSmoothing();


            ReconcileRotationB();


            #endregion
        }

        #region POSITION RECONCILIATION ATTEMPTS

        /// <summary>
        /// Uses fixed distances instead of ones derived from speed and RTT: no change up to 5
        /// units, a slide above 5, and a snap above 10.
        /// </summary>
        private void ReconcileRaw()
        {
            if (!m_UseReconciliation) return;

            if (IsServer)
            {
                // Server-side tracking of the current position.
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            if (m_NetworkTransform && !IsOwner)
                return;

            // --- RECONCILIATION LOGIC FOR ALL CLIENTS ---

            Vector3 currentClientPosition = m_Transform.position;

            // Use the NetworkVariable as the definitive position
            float distance = Vector3.Distance(m_NetworkedServerPosition.Value, currentClientPosition);

            // 1. Instant SNAP for large corrections (Anti-Cheat / Major Desync)
            if (distance > ReconcileSnapThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);

                // Immediately snap to the correct position to prevent major divergence
                m_Transform.position = m_NetworkedServerPosition.Value;

                OnScreenDebug.Log($"[Client] Post-SNAP Reconciliation position: {m_Transform.position}", true);
            }
            // 2. Smooth SLIDE for smaller corrections (Sub-frame Predictions, on straights as well as noise)
            else if (distance > ReconcileSmoothThreshold)
            {
                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);


                // The Time.deltaTime-based interpolation is more suitable for CLIENT-PREDICTIVE correction.
                m_Transform.position = Vector3.Lerp(m_Transform.position, m_NetworkedServerPosition.Value, Time.deltaTime * 10f);
                OnScreenDebug.Log($"[Client] Post-reconciliation position: {m_Transform.position}", true);
            }
            // If the deviation is less than the SmoothThreshold, no movement is applied, maintaining client prediction.
        }

        /// <summary>
        /// Like the raw-smoothing variant, but the slide strength also grows with how far past the
        /// soft threshold the error is.
        /// </summary>
        private void ReconcilePositionWithDynamicCheckAndDynamicSmoothing()
        {
            if (!m_UseReconciliation) return;

            #region SERVER LOGIC

            if (IsServer)
            {
                // Server-side tracking of the current position.
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            #endregion

            if (m_NetworkTransform && !IsOwner)
                return;

            #region CLIENT LOGIC FOR ALL CLIENTS

            // 1. Inputs (Dynamic Thresholds calculated from Velocity and RTT)
            //-----------------------------------------------------------------
            // Velocity is assumed to be in Unity units/second (m/s)
            float worldVelocity = m_NetworkVelocity.Value.magnitude;

            // RTT scaled down by a factor of 100.
            float rttSeconds = m_CurrentRTT * 0.01f;

            // Predicted Positional Error (PPE) due to network delay and latency.
            // This is the maximum expected deviation due to RTT.
            float predictedLatencyError = worldVelocity * rttSeconds;

            // Dynamic Thresholds: Scale the thresholds by the PPE.
            // Snap Threshold = PPE + a base fixed tolerance (for jitter/physics errors)
            float dynamicSnapThreshold = predictedLatencyError + BaseDeviationThreshold;

            // Smoothing Threshold: Should be a fraction of the snap threshold, defining the 'soft zone'.
            float dynamicSmoothThreshold = dynamicSnapThreshold * 0.5f;

            // 2. Get Positions
            //-----------------------------------------------------------------
            Vector3 serverPosition = m_NetworkedServerPosition.Value;
            Vector3 currentClientPosition = m_Transform.position;

            float distance = Vector3.Distance(serverPosition, currentClientPosition);


            // 3. Apply Reconciliation Logic
            //---------------------------------------------

            // A. Aggressive Snap (Teleport): Distance exceeds the huge dynamic predicted error.
            // This handles laggy past positions, high speed drift, etc...
            if (distance > dynamicSnapThreshold)
            {
                // A snap jumps straight to the server position with no blending, so the car
                // teleports.
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Server: {serverPosition}", true);

                m_Transform.position = serverPosition;
            }

            // B. Smooth Slide (Forced Blend): Deviation is a significant error (above small smoothing threshold).
            else if (distance > dynamicSmoothThreshold)
            {
                // Since the smooth threshold is half the snap threshold, t rises from 0 at the
                // soft edge to 1 at the snap edge. Example: snap 10.25, smooth 5.125, distance
                // 7.69 gives t ≈ 0.5. That gives a per-frame factor of 0.5 * deltaTime * 10.
                float t = Mathf.Clamp01((distance - dynamicSmoothThreshold) / (dynamicSnapThreshold - dynamicSmoothThreshold));
                // The blend is scaled by t, so errors just past the soft edge barely move, and
                // errors near the snap edge move fastest.
                Vector3 softenedPos = Vector3.Lerp(currentClientPosition, serverPosition, (t * Time.deltaTime * 10f)); // Aggressive smooth for large errors

                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Server: {serverPosition}, SmoothFactor: {t}", true);
                m_Transform.position = softenedPos;
            }

            // C. Otherwise do nothing: Deviation is too low to matter.
            #endregion
        }

        /// <summary>
        /// Reconciles the client's rotation towards the server's rotation, blending faster for larger deviations.
        /// </summary>
        private void ReconcileRotationB()
        {
            // m_UseRotationReconciliation is never set in this class, so unless it is set
            // elsewhere it stays false and the server also never publishes rotation here.
            if (!m_UseRotationReconciliation) return;

            #region SERVER LOGIC

            if (IsServer)
            {
                // Server-side tracking of the current rotation.
                m_NetworkedServerRotation.Value = m_Transform.rotation;
                return;
            }

            #endregion

            if (m_NetworkTransform && !IsOwner)
                return;

            Quaternion currentClientRotation = m_Transform.rotation;
            float angularDeviation = Quaternion.Angle(m_NetworkedServerRotation.Value, currentClientRotation);

            // Fixed angles: above 45° snap, from 22.5° to 45° blend, at 22.5° or less leave the
            // owner's rotation alone.
            float snapThreshold = BaseAngleThreshold;
            float smoothThreshold = snapThreshold * 0.5f;

            if (angularDeviation > snapThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {currentClientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                m_Transform.rotation = m_NetworkedServerRotation.Value;
            }
            else if (angularDeviation > smoothThreshold)
            {
                OnScreenDebug.Log($"[Client] Smooth ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {currentClientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // Blend speed grows with the deviation, from 2 up to 10.
                float blendSpeed = Mathf.Lerp(2f, 10f, (angularDeviation - smoothThreshold) / (snapThreshold - smoothThreshold));

                m_Transform.rotation = Quaternion.Slerp(currentClientRotation, m_NetworkedServerRotation.Value, Time.deltaTime * blendSpeed);
            }
        }

        /// <summary>
        /// Reconciles the client's rotation towards the server's rotation.
        /// </summary>
        private void ReconcileRotation()
        {
            if (!m_UseRotationReconciliation) return;

            #region SERVER LOGIC

            if (IsServer)
            {
                // Server-side tracking of the current rotation.
                m_NetworkedServerRotation.Value = m_Transform.rotation;
                return;
            }

            #endregion

            if (m_NetworkTransform && !IsOwner)
                return;

            float snapThreshold = BaseAngleThreshold;
            float smoothThreshold = snapThreshold * 0.5f;

            Quaternion currentClientRotation = m_Transform.rotation;
            float angularDeviation = Quaternion.Angle(m_NetworkedServerRotation.Value, currentClientRotation);


            // Check if the deviation is large enough to warrant correction (above threshold)
            if (angularDeviation > snapThreshold)
            {
                // INSTANT SNAP: If the deviation is significant for acute corners and hard accelaration, 
                // override the client's predicted rotation.
                OnScreenDebug.Log($"[Client] SNAP ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {currentClientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                m_Transform.rotation = m_NetworkedServerRotation.Value;
            }
            else if (angularDeviation > smoothThreshold)
            {
                OnScreenDebug.Log($"[Client] Smooth ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {currentClientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // SMOOTH SLIDE: If the deviation is small, blend the client's predicted rotation 
                // towards the server's value. This prevents negligible lag on straights.
                float blendFactor = 1f;

                // Quaternion.Slerp (Spherical Linear Interpolation) is used to smoothly blend rotations.
                Quaternion newRotation = Quaternion.Slerp(
                    currentClientRotation,
                    m_NetworkedServerRotation.Value,
                    blendFactor *  Time.deltaTime * 10f
                );

                m_Transform.rotation = newRotation;
            }
        }

        /// <summary>
        /// The method in use for position. The snap distance is derived from speed and RTT, and the
        /// slide uses a fixed deltaTime * 10 rate.
        /// </summary>
        private void ReconcilePositionWithDynamicCheckAndRawSmoothing()
        {
            if (!m_UseReconciliation) return;

            #region SERVER LOGIC

            // The server publishes its current transform every frame. On a server non-owner,
            // Update has already moved the car to the owner's reported transform earlier in the
            // frame, so this echoes that pose.
            if (IsServer)
            {
                // Server-side tracking of the current position.
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            #endregion

            // The debug markers are moved before the non-owner early return, so remote cars show
            // them too: one marker for the server's position, one for the owner's reported
            // position.
            if (m_ServerDebugCube)
                m_ServerDebugCube.position = m_NetworkedServerPosition.Value;

            if (m_ClientDebugCube)
                m_ClientDebugCube.position = m_OwnerPosition.Value;

            // Non-owners with a NetworkTransform stop here. Only the owning client corrects itself
            // against the server position.
            if (m_NetworkTransform && !IsOwner)
                return;

            #region CLIENT LOGIC FOR ALL CLIENTS
            // 1. Inputs (Dynamic Thresholds calculated from Velocity and RTT)
            //-----------------------------------------------------------------
            // Velocity is assumed to be in Unity units/second (m/s)
            float worldVelocity = m_NetworkVelocity.Value.magnitude;

            // RTT scaled down by a factor of 100.
            float rttSeconds = m_CurrentRTT * 0.01f;


            // Predicted Positional Error (PPE) due to network delay and latency.
            // This is the maximum expected deviation due to RTT.
            float predictedLatencyError = worldVelocity * rttSeconds;

            // Dynamic Thresholds: Scale the thresholds by the PPE.
            // Snap Threshold = PPE + a base fixed tolerance (for jitter/physics errors)
            float dynamicSnapThreshold = predictedLatencyError + BaseDeviationThreshold;


            // 2. Get Positions
            //-----------------------------------------------------------------
            Vector3 serverPosition = m_NetworkedServerPosition.Value;
            Vector3 currentClientPosition = m_Transform.position;

            float distance = Vector3.Distance(serverPosition, currentClientPosition);

            // 3. Apply Reconciliation Logic
            //---------------------------------------------

            // A. Aggressive Snap (Teleport): Distance exceeds the huge dynamic predicted error.
            // This handles laggy past positions, high speed drift, etc...
            if (distance > dynamicSnapThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);

                // Only the position is replaced. Rotation is passed back unchanged, so rotation
                // correction stays with ReconcileRotationB.
                m_Transform.SetPositionAndRotation(m_NetworkedServerPosition.Value, m_Transform.rotation);
            }
            // B. Smooth Slide (Forced Blend): Deviation is a significant error (above small smoothing threshold).
            else if (distance > dynamicSnapThreshold * 0.5f)
            {
                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {distance}, Client: {currentClientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);

                // The blend factor is deltaTime * 10. At 60 fps that is about 0.17 of the gap per
                // frame. Vector3.Lerp clamps it to 1, so at 10 fps or slower this is a full snap.
                m_Transform.SetPositionAndRotation(Vector3.Lerp(m_Transform.position, m_NetworkedServerPosition.Value, Time.deltaTime * 10f), m_Transform.rotation);
            }

            // C. Otherwise do nothing: Deviation is too low to matter.
            #endregion
        }

        #endregion

        #endregion

        #region LIGHTS

        public enum LightType { LowBeam, HighBeam, LeftIndicator, RightIndicator, AllIndicator }
        /// <summary>
        /// The owner writes the light states, and every instance applies them through the
        /// OnValueChanged handlers subscribed in OnNetworkSpawn.
        /// </summary>
        public NetworkVariable<bool> LowBeamLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> HighBeamLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> LeftIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> RightIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> AllIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);

        private void OnLowBeamPressed() => TryToggleLights(LightType.LowBeam);
        private void OnHighBeamPressed() => TryToggleLights(LightType.HighBeam);
        private void OnLeftIndicatorPressed() => TryToggleLights(LightType.LeftIndicator);
        private void OnRightIndicatorPressed() => TryToggleLights(LightType.RightIndicator);
        private void OnAllIndicatorPressed() => TryToggleLights(LightType.AllIndicator);

        /// <summary>
        /// The light variables are owner-write only, so a non-owner must not toggle them.
        /// </summary>
        private void TryToggleLights(LightType lightType)
        {
            if (!IsOwner) return;
            ToggleLights(lightType);
        }

        private void ToggleLights(LightType lightType)
        {
            switch (lightType)
            {
                case LightType.LowBeam:
                    LowBeamLightsOn.Value = !LowBeamLightsOn.Value;
                    break;

                case LightType.HighBeam:
                    HighBeamLightsOn.Value = !HighBeamLightsOn.Value;
                    break;

                // The left, right and all-indicator states are kept mutually exclusive. Turning
                // one on or off clears the other two.
                case LightType.LeftIndicator:
                    LeftIndicatorLightsOn.Value = !LeftIndicatorLightsOn.Value;
                    RightIndicatorLightsOn.Value = false;
                    AllIndicatorLightsOn.Value = false;
                    break;

                case LightType.RightIndicator:
                    RightIndicatorLightsOn.Value = !RightIndicatorLightsOn.Value;
                    LeftIndicatorLightsOn.Value = false;
                    AllIndicatorLightsOn.Value = false;
                    break;

                case LightType.AllIndicator:
                    AllIndicatorLightsOn.Value = !AllIndicatorLightsOn.Value;
                    LeftIndicatorLightsOn.Value = false;
                    RightIndicatorLightsOn.Value = false;
                    break;
            }
        }

        #endregion

        #region PRIVATE DATA

        //------------------------------------------------------ CAR CONTROLLER SPEED ------------------------------------------------------

        public NetworkVariable<float> m_NetworkedSpeed = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);  // networked speed for all clients to use.
        public NetworkVariable<float> m_NetworkedEngineRPM = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);    // networked engine RPM for all clients to use.
        public NetworkVariable<int> m_NetworkedCurrentGear = new NetworkVariable<int>(0, writePerm: NetworkVariableWritePermission.Owner);    // networked current gear for all clients to use.

        //------------------------------------------------------ CAR CONTROLLER INPUTS ------------------------------------------------------

        // Car controller's inputs. Now synced via network.
        private NetworkVariable<float> m_NetworkedThrottleInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);       //
        private NetworkVariable<float> m_NetworkedBrakeInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);          //
        private NetworkVariable<float> m_NetworkedSteerInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);          // 
        private NetworkVariable<float> m_NetworkedHandbrakeInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);      //
        private NetworkVariable<float> m_NetworkedClutchInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);        //
        private NetworkVariable<float> m_NetworkedNosInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);             //

        //----------------------------------------------------- OWNER TRANSFORM -----------------------------------------------------

        // Owner's position and rotation, written by the owner for the server and other clients.

        private NetworkVariable<Vector3> m_OwnerPosition = new NetworkVariable<Vector3>(
                   readPerm: NetworkVariableReadPermission.Everyone,
                   writePerm: NetworkVariableWritePermission.Owner);

        private NetworkVariable<Quaternion> m_OwnerRotation = new NetworkVariable<Quaternion>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// One RCCP_Inputs is shared by Update and the traffic ClientRpc, so whichever writes last
        /// in a frame decides the values that remain.
        /// </summary>
        private RCCP_Inputs m_OverrideInputs = new RCCP_Inputs(); // Cached object so not re-written constantly each frame.

        #endregion

        #region CONTROLLERS

        public void BroadcastInputsToClients(RCCP_Inputs inputs)
        {
            if (IsServer)
                BroadcastTrafficInputsClientRpc(
                    throttle: Mathf.Round(inputs.throttleInput * 10f) / 10f,
                    brake: Mathf.Round(inputs.brakeInput * 10f) / 10f,
                    steer: Mathf.Round(inputs.steerInput * 10f) / 10f,
                    handbrake: Mathf.Round(inputs.handbrakeInput * 10f) / 10f);
        }

        [ClientRpc]
        private void BroadcastTrafficInputsClientRpc(float throttle, float brake, float steer, float handbrake)
        {
            // This runs on all connected clients.
            m_OverrideInputs.throttleInput = throttle;
            m_OverrideInputs.brakeInput = brake;
            m_OverrideInputs.steerInput = steer;
            m_OverrideInputs.handbrakeInput = handbrake;
            m_OverrideInputs.clutchInput = 0f;
            m_OverrideInputs.nosInput = 0f;

            ApplyInputs(m_OverrideInputs);
        }

        void ApplyInputs(RCCP_Inputs inputs)
        {
            // canControl is set first so the overridden inputs take effect, and so the Update
            // early return does not skip this car.
            m_Input.CarController.canControl = true;
            m_Input.OverrideInputs(inputs);
        }

        #endregion
    }
}
