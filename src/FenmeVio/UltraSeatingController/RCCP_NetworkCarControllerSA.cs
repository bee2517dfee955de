/*
 * Keeps one car's driving state in step across Netcode peers by routing everything through network
 * variables. Each frame the owner writes its six control inputs to owner-writable variables, and
 * every peer feeds them back into its local RCCP_Input so all peers drive the car with the owner's
 * inputs. The server publishes speed, RPM and gear; owner clients ease toward those values and
 * other clients copy them. Light flags are server-written, ToggleLights flips them, and change
 * handlers on every peer push them into the car's lights. When the NetworkTransform is not
 * server-authoritative, the owner publishes its pose and velocity and non-owners keep their
 * Rigidbody kinematic. Awake must cache components before OnNetworkSpawn subscribes the handlers,
 * and OnNetworkDespawn removes them.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;
using FenmeVio.UltraGameCore.Utility;
using FenmeVio.Shared.Debugging;
using Unity.Mathematics;

namespace FenmeVio.UltraSeatingController
{
    /// <summary>
    /// Handles network synchronization for a single car.
    /// </summary>
    public partial class RCCP_NetworkCarControllerSA : NetworkBehaviour
    {
        /// <summary>
        /// Cached in Awake. On every peer except the server, its speed, engineRPM and currentGear
        /// are overwritten from the network variables.
        /// </summary>
        private RCCP_CarController m_CarController;
        private Transform m_Transform;
        /// <summary>
        /// Owner-client eased copies of the server speed and RPM. On non-servers they are seeded
        /// from the network values at spawn so the first blend does not start from zero.
        /// </summary>
        private float m_ClientSpeed;
        private float m_ClientRPM;

        /// <summary>
        /// The fraction of the remaining gap closed per Update, with no deltaTime, so how fast it
        /// converges follows frame rate. For example, from 0 toward 100 at 0.2 the values go 20,
        /// 36, 48.8 and so on.
        /// </summary>
        [SerializeField] private float m_LerpSpeed = 0.2f;

        // Extrapolation Variables
        private NetworkVariable<Vector3> m_NetworkVelocity = new NetworkVariable<Vector3>(writePerm: NetworkVariableWritePermission.Owner);

        // New reconciliation network variable
        private NetworkVariable<Vector3> m_NetworkedServerPosition = new NetworkVariable<Vector3>(writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Written only by the server, at spawn and in the rotation reconciliation methods. Clients
        /// compare their transform rotation against it.
        /// </summary>
        private NetworkVariable<Quaternion> m_NetworkedServerRotation =
            new NetworkVariable<Quaternion>(writePerm: NetworkVariableWritePermission.Server);

        private Vector3 m_LastServerPosition = Vector3.zero;

        /// <summary>
        /// Gates the server's spawn seeding, the position reconciliation methods and the RTT
        /// sampling in Update.
        /// </summary>
        private bool m_UseReconciliation = true;

        // Optional: Interval for RTT updates (in seconds)
        private float m_RTTUpdateInterval = -1f;

        /// <summary>
        /// Found with GetComponentInChildren, which also searches this object. Update and
        /// ApplyInputs dereference it without a null check, so the car needs an RCCP_Input
        /// somewhere in its hierarchy.
        /// </summary>
        private RCCP_Input m_Input;

        // Speed
        public NetworkVariable<float> m_NetworkedSpeed = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Server);

        // RPM
        public NetworkVariable<float> m_NetworkedEngineRPM = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server writes the gear at spawn and on every Update. Non-owners receive it through
        /// OnGearChanged, and every non-server peer copies it in Update.
        /// </summary>
        public NetworkVariable<int> m_NetworkedCurrentGear = new NetworkVariable<int>(0, writePerm: NetworkVariableWritePermission.Server);

        // Inputs
        private NetworkVariable<float> m_NetworkedThrottleInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Written by the owner, like the throttle above and the four below. Every peer reads all
        /// six in Update and overrides its RCCP_Input with them, so the server and remote clients
        /// run physics with the owner's inputs.
        /// </summary>
        private NetworkVariable<float> m_NetworkedBrakeInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_NetworkedSteerInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_NetworkedHandbrakeInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_NetworkedClutchInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_NetworkedNosInput = new NetworkVariable<float>(0, writePerm: NetworkVariableWritePermission.Owner);

        // Lights
        public NetworkVariable<bool> LowBeamLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Written only by the server. ToggleLights flips these flags, and the handlers subscribed
        /// in OnNetworkSpawn copy each one into the car's Lights component on every peer.
        /// </summary>
        public NetworkVariable<bool> HighBeamLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> LeftIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> RightIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> AllIndicatorLightsOn = new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Server);

        // Owner Position Variable (For Feedback Loop)
        private NetworkVariable<Vector3> m_OwnerPosition = new NetworkVariable<Vector3>(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The owner publishes its rotation here, and its position in m_OwnerPosition, on gaining
        /// ownership. It republishes both every Update, but only while the NetworkTransform is not
        /// server-authoritative.
        /// </summary>
        private NetworkVariable<Quaternion> m_OwnerRotation = new NetworkVariable<Quaternion>(writePerm: NetworkVariableWritePermission.Owner);
        private Rigidbody m_Rigidbody;
        /// <summary>
        /// True only if a NetworkTransform exists and its AuthorityMode is Server. It is computed
        /// once in OnNetworkSpawn.
        /// </summary>
        private bool m_IsServerAuthoritative; // To store the detected authority mode
        /// <summary>
        /// Null when the object has no NetworkTransform. In that case the reconciliation methods
        /// skip their "non-owner returns" check, so every non-server peer reconciles.
        /// </summary>
        private NetworkTransform m_NetworkTransform; // Cache the NetworkTransform if it exists

        public RCCP_CarController CarController => m_CarController;

        // RTT
        private Vector3 m_LastSafePosition;
        /// <summary>
        /// While this is false, ReconcileRotation and ReconcileRotationB return at once.
        /// </summary>
        private bool m_UseRotationReconciliation = false;
        /// <summary>
        /// Fixed thresholds in metres used by ReconcileRaw. Above 10 it snaps, above 5 it blends,
        /// and at or below 5 it does nothing.
        /// </summary>
        private const float ReconcileSmoothThreshold = 5f;
        private const float ReconcileSnapThreshold = 10f;
        /// <summary>
        /// Refreshed on the owner in Update from NetworkUtility.GetRTT. The dynamic position
        /// thresholds divide it by 100 before scaling by speed.
        /// </summary>
        private float m_CurrentRTT = 0f;
        /// <summary>
        /// The Time.time after which the owner samples RTT again. It is only used when
        /// m_RTTUpdateInterval is positive.
        /// </summary>
        private float m_NextRTTUpdateTime = 0f; // Used for timed updates
        /// <summary>
        /// Floor added to the RTT-scaled threshold. At speed 0 the snap threshold is exactly 0.1
        /// and the blend threshold is 0.05.
        /// </summary>
        private const float BaseDeviationThreshold = 0.1f; // Minimum deviation regardless of RTT (e.g., small wobbles)

        TextMesh m_NicknameText;

        /// <summary>
        /// Caches components only. OnNetworkSpawn and Update depend on these references being set
        /// first.
        /// </summary>
        void Awake()
        {
            m_Transform = transform;
            m_Input = GetComponentInChildren<RCCP_Input>();
            m_CarController = GetComponent<RCCP_CarController>();
            m_Rigidbody = GetComponent<Rigidbody>();

        }

        /// <summary>
        /// Seeds the owner pose variables so they hold a valid pose before any Update. A server
        /// that gains ownership returns here without subscribing to light input. A client owner
        /// subscribes, and OnLostOwnership and OnNetworkDespawn undo that.
        /// </summary>
        public override void OnGainedOwnership()
        {
            // Initialize the owner-controlled position with the current position
            m_OwnerPosition.Value = m_Transform.position;
            m_OwnerRotation.Value = m_Transform.rotation;

            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights += HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights += HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights += HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights += HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights += HandleAllIndicatorPressed;
        }

        /// <summary>
        /// Each handler forwards to TryToggleLights, which ignores the press unless this peer owns
        /// the car.
        /// </summary>
        private void HandleLowBeamPressed() => TryToggleLights(LightType.LowBeam);
        private void HandleHighBeamPressed() => TryToggleLights(LightType.HighBeam);
        private void HandleLeftIndicatorPressed() => TryToggleLights(LightType.LeftIndicator);
        private void HandleRightIndicatorPressed() => TryToggleLights(LightType.RightIndicator);
        private void HandleAllIndicatorPressed() => TryToggleLights(LightType.AllIndicator);

        // Enum to represent different types of vehicle lights
        public enum LightType
        {
            /// <summary>
            /// ToggleLights switches on these values to choose which flags to flip.
            /// </summary>
            LowBeam,      // Regular headlights
            HighBeam,     // High beam headlights
            LeftIndicator,  // Left turn signal
            RightIndicator, // Right turn signal
            AllIndicator    // Both turn signals (to simulate Left + Right)
        }

        /// <summary>
        /// Runs on every peer after spawn, when network variables are readable and the server may
        /// write them.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // Attempt to get the NetworkTransform component once on spawn
            m_IsServerAuthoritative = TryGetComponent<NetworkTransform>(out m_NetworkTransform) &&
                                      m_NetworkTransform.AuthorityMode == NetworkTransform.AuthorityModes.Server;

            if (m_UseReconciliation)
            {
                // The server seeds its reconciliation pose from the spawn transform, so clients
                // comparing against it do not see a jump from the origin.
                if (IsServer)
                {
                    // Set the initial position for reconciliation on spawn
                    m_NetworkedServerPosition.Value = m_Transform.position;
                    m_NetworkedServerRotation.Value = m_Transform.rotation;
                    m_LastServerPosition = m_Transform.position;
                }
            }

            // These handlers only apply values on non-owners, so an owner client keeps the eased
            // values it writes in Update.
            m_NetworkedSpeed.OnValueChanged += OnSpeedChanged;
            m_NetworkedEngineRPM.OnValueChanged += OnEngineRPMChanged;
            m_NetworkedCurrentGear.OnValueChanged += OnGearChanged;

            // The server publishes its current driving state at once. Clients instead start their
            // easing state from whatever has already replicated.
            if (IsServer)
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

            // Subscribed on every peer, the server included, so the server's own car lights follow
            // the flags as well.
            LowBeamLightsOn.OnValueChanged += LowBeamChanged;
            HighBeamLightsOn.OnValueChanged += HighBeamChanged;
            LeftIndicatorLightsOn.OnValueChanged += LeftIndicatorChanged;
            RightIndicatorLightsOn.OnValueChanged += RightIndicatorChanged;
            AllIndicatorLightsOn.OnValueChanged += AllIndicatorLightsChanged;
        }

        /// <summary>
        /// Removes every subscription from spawn and ownership. Removing a handler that was never
        /// added, as happens on the server for input events, has no effect on a C# event.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            m_NetworkedSpeed.OnValueChanged -= OnSpeedChanged;
            m_NetworkedEngineRPM.OnValueChanged -= OnEngineRPMChanged;
            m_NetworkedCurrentGear.OnValueChanged -= OnGearChanged;

            LowBeamLightsOn.OnValueChanged -= LowBeamChanged;
            HighBeamLightsOn.OnValueChanged -= HighBeamChanged;
            LeftIndicatorLightsOn.OnValueChanged -= LeftIndicatorChanged;
            RightIndicatorLightsOn.OnValueChanged -= RightIndicatorChanged;
            AllIndicatorLightsOn.OnValueChanged -= AllIndicatorLightsChanged;

            RCCP_InputManager.OnPressedLowBeamLights -= HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= HandleAllIndicatorPressed;
        }

        /// <summary>
        /// Applies a speed change on non-owners as soon as it arrives. Non-owner clients also copy
        /// the value every Update.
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

        // Helper functions to handle the updates
        private void AllIndicatorLightsChanged(bool previousValue, bool newValue)
        {
            // Writes through m_Input.CarController rather than m_CarController, and does nothing
            // if either is missing. The other light handlers below do the same.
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

        /// <summary>
        /// Mirrors OnGainedOwnership. Clients stop reacting to light presses once they no longer
        /// own the car, and the server never subscribed.
        /// </summary>
        public override void OnLostOwnership()
        {
            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights -= HandleLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= HandleHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= HandleLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= HandleRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= HandleAllIndicatorPressed;
        }

        /// <summary>
        /// Creates a child TextMesh 2 units above the car at quarter scale. Update fills in its
        /// text each frame.
        /// </summary>
        void Start()
        {
            var go = new GameObject("NickName TextMesh"); //object
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 2f, 0f);
            go.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);

            m_NicknameText = go.AddComponent<TextMesh>();
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }

        private void Update()
        {
            if (m_NicknameText)
            {
                // Shows whether this peer owns the car, recomputed every frame so an ownership
                // change updates the label.
                m_NicknameText.text = "[RCCP SA] " + (IsOwner ? "Owner" : "Remote Player");
            }

            // Nothing below runs while canControl is false. In that state no inputs are captured
            // or applied, speed, RPM and gear are not synced, and no pose is published.
            if (!m_Input.CarController.canControl)
                return;

            // Only the owner samples the local input manager, and its writes replicate to all
            // other peers.
            if (IsOwner)
            {
                // Capture RCCP inputs
                RCCP_Inputs inputs = RCCP_Singleton<RCCP_InputManager>.Instance.GetInputs();

                m_NetworkedThrottleInput.Value = inputs.throttleInput;
                m_NetworkedBrakeInput.Value = inputs.brakeInput;
                m_NetworkedSteerInput.Value = inputs.steerInput;
                m_NetworkedHandbrakeInput.Value = inputs.handbrakeInput;
                m_NetworkedClutchInput.Value = inputs.clutchInput;
                m_NetworkedNosInput.Value = inputs.nosInput;

                if (m_UseReconciliation)
                {
                    // The interval is -1, so the else branch runs and RTT is sampled every frame.
                    // A positive interval would sample at most once per interval instead.
                    if (m_RTTUpdateInterval > 0)
                    {
                        if (Time.time > m_NextRTTUpdateTime)
                        {
                            m_NextRTTUpdateTime = Time.time + m_RTTUpdateInterval;
                            m_CurrentRTT = NetworkUtility.GetRTT();
                        }
                    }
                    else
                    {
                        m_CurrentRTT = NetworkUtility.GetRTT(); // Update RTT every frame
                    }
                }
            }

            // Runs on every peer. On the owner these are the values just written, and elsewhere
            // they are the latest replicated ones, so all peers override local input identically.
            m_Input.OverrideInputs(new RCCP_Inputs
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value,
            });

            // Three roles follow. The server publishes its physics results, owner clients ease
            // toward them, and remaining clients copy them exactly.
            if (IsServer)
            {
                m_NetworkedSpeed.Value = m_CarController.speed;
                m_NetworkedEngineRPM.Value = m_CarController.engineRPM;
                m_NetworkedCurrentGear.Value = m_CarController.currentGear;
            }
            else if (IsOwner)
            {
                // With m_LerpSpeed 0.2, a client speed of 10 and a server speed of 20, this frame
                // gives 12, then 13.6 and so on, which hides jitter between updates.
                m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);
                m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);

                m_CarController.speed = m_ClientSpeed;
                m_CarController.engineRPM = m_ClientRPM;
                m_CarController.currentGear = m_NetworkedCurrentGear.Value;
            }
            else
            {
                // Plain remote clients take server values directly, and they force canControl on
                // so their car accepts the overridden inputs.
                m_CarController.speed = m_NetworkedSpeed.Value;
                m_CarController.engineRPM = m_NetworkedEngineRPM.Value;
                m_CarController.currentGear = m_NetworkedCurrentGear.Value;

                if (!m_CarController.canControl)
                {
                    m_CarController.canControl = true;
                }
            }

            // Only when the NetworkTransform is missing or owner-authoritative does this component
            // handle pose and physics ownership itself.
            if (!m_IsServerAuthoritative)
            {
                if (IsOwner)
                {
                    // Update the owner position for other clients (Feedback Loop)
                    m_OwnerPosition.Value = m_Transform.position;
                    m_OwnerRotation.Value = m_Transform.rotation;

                    if (m_Rigidbody != null)
                    {
                        // The owner keeps its Rigidbody dynamic so local physics moves the car. It
                        // publishes that velocity, which the dynamic reconciliation thresholds
                        // read.
                        m_Rigidbody.isKinematic = false;
                        m_NetworkVelocity.Value = m_Rigidbody.linearVelocity; // Send our own Rigidbody velocity to the server
                    }
                }
                else if (m_Rigidbody != null)
                {
                    // Client is not the owner, keep the Rigidbody as kinematic to avoid interference
                    m_Rigidbody.isKinematic = true;
                }
            }
        }

        // 1 SNAP ONLY
        private void ReconcileRaw()
        {
            // On the server, this only republishes the current position. On a client, it corrects
            // toward that position using the fixed 5 m and 10 m thresholds, and rotation is always
            // left unchanged.
            if (!m_UseReconciliation)
                return;

            if (IsServer)
            {
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            // Only the Owner is responsible for smooth reconciliation
            if (m_NetworkTransform && !IsOwner)
                return;

            Vector3 clientPosition = m_Transform.position;
            // Straight-line distance in metres. For example, a deviation of 7 falls in the blend
            // band, so at 60 fps t is about 0.167 and the car moves about 1.17 m toward the server
            // position this call.
            float deviation = Vector3.Distance(m_NetworkedServerPosition.Value, clientPosition);

            // Snap: RAW (unfiltered) Deviation exceeds 10m.
            if (deviation > ReconcileSnapThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);
                m_Transform.SetPositionAndRotation(m_NetworkedServerPosition.Value, m_Transform.rotation);
                OnScreenDebug.Log($"[Client] Post-SNAP Reconciliation position: {m_Transform.position}", true);
            }
            // Smooth: RAW Deviation is within 5m - 10m.
            else if (deviation > ReconcileSmoothThreshold)
            {
                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);

                // Lerp is applied over network time for smooth position correction
                m_Transform.SetPositionAndRotation(
                    Vector3.Lerp(m_Transform.position, m_NetworkedServerPosition.Value, Time.deltaTime * 10f),
                    m_Transform.rotation);

                OnScreenDebug.Log($"[Client] Post-reconciliation position: {m_Transform.position}", true);
            }
        }

        // 3 FILTERED WITH RTT - SMOOTHER SNAPPER
        private void ReconcilePositionWithDynamicCheckAndDynamicSmoothing()
        {
            // Position reconciliation with thresholds that grow with speed and RTT. Inside the
            // blend band, the correction grows with the size of the error.
            if (!m_UseReconciliation)
                return;

            if (IsServer)
            {
                // Server authoritatively updates its networked position
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            // Only the Owner is responsible for predictive reconciliation
            if (m_NetworkTransform && !IsOwner)
                return;

            // Calculate dynamic threshold based on RTT and estimated speed
            float speed = m_NetworkVelocity.Value.magnitude;
            // Speed comes from the owner-published velocity. For example, at 20 m/s with RTT 50,
            // the snap threshold is 20 × 0.5 + 0.1 = 10.1 and the blend threshold is 5.05. If
            // velocity was never published, speed is 0 and only the 0.1 floor remains.
            float deviationThreshold = (speed * (m_CurrentRTT / 100f)) + BaseDeviationThreshold;
            float smoothDeviationThreshold = deviationThreshold * 0.5f;

            Vector3 clientPosition = m_Transform.position;

            float deviation = Vector3.Distance(m_NetworkedServerPosition.Value, clientPosition);

            if (deviation > deviationThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Server: {m_NetworkedServerPosition.Value}", true);
                m_Transform.position = m_NetworkedServerPosition.Value;
            }
            else if (deviation > smoothDeviationThreshold)
            {
                // Smooth correction factor based on RTT and current speed
                float smoothFactor = Mathf.Clamp01((deviation - smoothDeviationThreshold) / (deviationThreshold - smoothDeviationThreshold));

                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Server: {m_NetworkedServerPosition.Value}, SmoothFactor: {smoothFactor}", true);

                Vector3 correctedPosition =
                    Vector3.Lerp(clientPosition, m_NetworkedServerPosition.Value, smoothFactor * Time.deltaTime * 10f);
                m_Transform.position = correctedPosition;
            }
        }

        // 4 FILTERED WITH RTT - SMOOTHER SNAPPER
        private void ReconcileRotationB()
        {
            // Rotation reconciliation with a fixed 45° snap and 22.5° blend. Its rate rises from 2
            // to 10 per second across the blend band.
            if (!m_UseRotationReconciliation)
                return;

            if (IsServer)
            {
                // Server authoritatively updates its networked rotation
                m_NetworkedServerRotation.Value = m_Transform.rotation;
                return;
            }

            // Only the Owner client is responsible for predictive reconciliation
            if (m_NetworkTransform && !IsOwner)
                return;

            // Fixed angle thresholds
            float snapAngleThreshold = BaseAngleThreshold;
            // Blending starts at half the snap angle, so deviations of 22.5° or less are left
            // alone.
            float smoothAngleThreshold = snapAngleThreshold * 0.5f;

            // Get the client's current rotation
            Quaternion clientRotation = m_Transform.rotation;

            // Determine the shortest angular distance between the client and server rotation
            float angularDeviation = Quaternion.Angle(m_NetworkedServerRotation.Value, clientRotation);

            // Quaternion.Angle returns 0 to 180 degrees, so only deviations between 45 and 180
            // snap.
            if (angularDeviation > snapAngleThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {clientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // Snap to the server's rotation
                m_Transform.rotation = m_NetworkedServerRotation.Value;
            }
            else if (angularDeviation > smoothAngleThreshold)
            {
                OnScreenDebug.Log($"[Client] Smooth ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {clientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // Calculate a dynamic smoothing factor similar to angular velocity
                float smoothingFactor = Mathf.Lerp(2f, 10f, (angularDeviation - smoothAngleThreshold) / (snapAngleThreshold - smoothAngleThreshold));

                // Apply a gradual correction towards the server rotation, Slerp ensures proper angular interpolation
                m_Transform.rotation = Quaternion.Slerp(clientRotation, m_NetworkedServerRotation.Value, Time.deltaTime * smoothingFactor);
            }
        }

        // 4b FILTERED WITH RTT - SMOOTHER SNAPPER
        private void ReconcileRotation()
        {
            // Same thresholds as ReconcileRotationB, but the blend uses a constant rate of 10 per
            // second however large the deviation is inside the band.
            if (!m_UseRotationReconciliation)
                return;

            if (IsServer)
            {
                // Server authoritatively updates its networked rotation
                m_NetworkedServerRotation.Value = m_Transform.rotation;
                return;
            }

            // Only the Owner client is responsible for predictive reconciliation
            if (m_NetworkTransform && !IsOwner)
                return;

            // Fixed angle thresholds
            float snapAngleThreshold = BaseAngleThreshold;
            // As in ReconcileRotationB, deviations of 22.5° or less get no correction.
            float smoothAngleThreshold = snapAngleThreshold * 0.5f;

            // Get the client's current rotation
            Quaternion clientRotation = m_Transform.rotation;

            // Determine the shortest angular distance between the client and server rotation
            float angularDeviation = Quaternion.Angle(m_NetworkedServerRotation.Value, clientRotation);

            if (angularDeviation > snapAngleThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {clientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // Snap to the server's rotation
                m_Transform.rotation = m_NetworkedServerRotation.Value;
            }
            else if (angularDeviation > smoothAngleThreshold)
            {
                // At 60 fps the Slerp t is about 0.167 per call for any deviation between 22.5°
                // and 45°.
                OnScreenDebug.Log($"[Client] Smooth ROTATION Reconciliation. Angular Deviation: {angularDeviation}, Client: {clientRotation.eulerAngles}, Server: {m_NetworkedServerRotation.Value.eulerAngles}", true);

                // Constant correction factor, no dynamic threshold mapping
                float fixedCorrectionFactor = 1f;

                // Use the constant * Time.deltaTime for Slerp
                Quaternion correctedRotation = Quaternion.Slerp(
                    clientRotation,
                    m_NetworkedServerRotation.Value,
                    fixedCorrectionFactor * Time.deltaTime * 10f // Apply the constant correction
                );

                m_Transform.rotation = correctedRotation;
            }
        }

        /// <summary>
        /// The snap angle in degrees shared by both rotation reconciliation methods. The blend
        /// threshold is half of it.
        /// </summary>
        private const float BaseAngleThreshold = 45f; // degrees

        // 5 FILTERED ONLY
        private void ReconcilePositionWithDynamicCheckAndRawSmoothing()
        {
            // Uses the same speed-and-RTT snap threshold as the dynamic method. Inside the band
            // from half that threshold up to it, every blend moves at the fixed rate of deltaTime
            // × 10, regardless of the deviation.
            if (!m_UseReconciliation)
                return;

            if (IsServer)
            {
                // Server authoritatively updates its networked position
                m_NetworkedServerPosition.Value = m_Transform.position;
                return;
            }

            // Only the Owner client is responsible for predictive reconciliation
            if (m_NetworkTransform && !IsOwner)
                return;

            // Calculate dynamic threshold based on RTT and estimated speed
            float speed = m_NetworkVelocity.Value.magnitude;
            // With speed 20 and RTT 50 this is 10.1, so deviations above 5.05 and up to 10.1
            // blend, and larger ones snap.
            float deviationThreshold = (speed * (m_CurrentRTT / 100f)) + BaseDeviationThreshold;

            Vector3 clientPosition = m_Transform.position;
            float deviation = Vector3.Distance(m_NetworkedServerPosition.Value, clientPosition);

            // Snap to the networked position if the deviation is too large, otherwise smooth- We SNAP only if the deviation exceeds the dynamic threshold
            if (deviation > deviationThreshold)
            {
                OnScreenDebug.Log($"[Client] SNAP Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);
                m_Transform.SetPositionAndRotation(m_NetworkedServerPosition.Value, m_Transform.rotation);
            }
            else if (deviation > deviationThreshold * 0.5f)
            {
                OnScreenDebug.Log($"[Client] Smooth Reconciliation. Deviation: {deviation}, Client: {clientPosition}, Networked: {m_NetworkedServerPosition.Value}", true);

                m_Transform.SetPositionAndRotation(
                    Vector3.Lerp(m_Transform.position, m_NetworkedServerPosition.Value, Time.deltaTime * 10f),
                    m_Transform.rotation);
            }
        }

        //5 EXPLICIT WITH RTT
        private void CollectAndSendInputs()
        {
            // The server never sends. Each client calling this reads its local input manager and
            // sends the values to all other peers through TransmitInputsRpc.
            if (IsServer)
                return;

            if (IsClient)
            {
                // Capture RCCP inputs
                RCCP_Inputs inputs = RCCP_Singleton<RCCP_InputManager>.Instance.GetInputs();
                TransmitInputsRpc(inputs.throttleInput, inputs.brakeInput, inputs.steerInput, inputs.handbrakeInput, inputs.clutchInput, inputs.nosInput);
            }
        }

        /// <summary>
        /// SendTo.NotMe delivers the call to every peer except the caller, the server included.
        /// Each receiver applies the inputs locally.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        public void TransmitInputsRpc(float throttle, float brake, float steer, float handbrake, float clutch, float nos)
        {
            var networkManager = NetworkManager;

            // Ignores calls that arrive after networking has stopped listening, before touching
            // the car.
            if (networkManager == null || !networkManager.IsListening)
                return;

            // Apply inputs on the receiving peers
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
        /// Enables control before overriding, so the canControl check in Update passes on the next
        /// frame and input is not ignored.
        /// </summary>
        public void ApplyInputs(RCCP_Inputs inputs)
        {
            // Ensure car control is enabled
            m_Input.CarController.canControl = true;

            // Override driver inputs with the received network values
            m_Input.OverrideInputs(inputs);
        }

        private void TryToggleLights(LightType lightType)
        {
            // Only the owner may request a toggle. The flags themselves can only be written by the
            // server.
            if (!IsOwner)
                return;

            ToggleLightsServerRpc(lightType);
        }

        private void ToggleLights(LightType lightType)
        {
            // Each case flips one flag. Low and high beams are independent, but the three
            // indicator flags are mutually exclusive. For example, with left on, pressing right
            // gives right true and left and all false, and pressing left again while it is on
            // turns all three off.
            switch (lightType)
            {
                case LightType.LowBeam:
                    LowBeamLightsOn.Value = !LowBeamLightsOn.Value;
                    break;

                case LightType.HighBeam:
                    HighBeamLightsOn.Value = !HighBeamLightsOn.Value;
                    break;

                case LightType.LeftIndicator:
                    LeftIndicatorLightsOn.Value = !LeftIndicatorLightsOn.Value;
                    RightIndicatorLightsOn.Value = false; // Ensure only one at a time
                    AllIndicatorLightsOn.Value = false;   // Ensure only one at a time
                    break;

                case LightType.RightIndicator:
                    RightIndicatorLightsOn.Value = !RightIndicatorLightsOn.Value;
                    LeftIndicatorLightsOn.Value = false; // Ensure only one at a time
                    AllIndicatorLightsOn.Value = false;   // Ensure only one at a time
                    break;
                case LightType.AllIndicator:
                    // Toggle AllIndicatorLightsOn and set individual indicators to off
                    AllIndicatorLightsOn.Value = !AllIndicatorLightsOn.Value;
                    LeftIndicatorLightsOn.Value = false;
                    RightIndicatorLightsOn.Value = false;
                    break;
            }
        }

        // AI Car: Server->Clients
        public void BroadcastInputsToClients(RCCP_Inputs inputs)
        {
            // Only the server sends. Values are rounded to one decimal, so 0.734 becomes 0.7, and
            // 0.25 becomes 0.2 because Mathf.Round sends a halfway value to the even integer.
            // Clutch and NOS are not sent.
            if (IsServer)
            {
                // Send rounded values to clients
                BroadcastTrafficInputsClientRpc(
                    Mathf.Round(inputs.throttleInput * 10) / 10,
                    Mathf.Round(inputs.brakeInput * 10) / 10,
                    Mathf.Round(inputs.steerInput * 10) / 10,
                    Mathf.Round(inputs.handbrakeInput * 10) / 10
                );
            }
        }

        /// <summary>
        /// Runs on every client, a host included, and ignores the call once networking has stopped.
        /// Clutch and NOS are set to zero because the broadcast carries only four values.
        /// </summary>
        [ClientRpc]
        private void BroadcastTrafficInputsClientRpc(float throttle, float brake, float steer, float handbrake)
        {
            var networkManager = NetworkManager;

            if (networkManager == null || !networkManager.IsListening)
                return;

            // Apply inputs on client for remote control
            RCCP_Inputs clientInputs = new RCCP_Inputs
            {
                throttleInput = throttle,
                brakeInput = brake,
                steerInput = steer,
                handbrakeInput = handbrake,
                clutchInput = 0,
                nosInput = 0
            };

            // Goes through ApplyInputs, so control is re-enabled and the local input is overridden
            // with the broadcast values.
            ApplyInputs(clientInputs);
        }
    }
}
