/*
 * Keeps one networked RCCP vehicle in step across owner, server and other clients. The owning peer
 * reads local input, pose, wheel poses and engine values each frame and writes them into
 * owner-writable network variables. The server copies those into anticipated variables and the
 * anticipated transforms. Other clients read the anticipated variables to drive their local car
 * controller and smooth the body pose. `Update` runs the role-specific steps in a fixed order:
 * kinematic state, owner, capture of the previous transform state, server, then remote clients.
 * Light toggles follow a separate path from input events to anticipated booleans whose
 * authoritative changes switch the car's lights.
 */
using System.Collections.Generic;
using FenmeVio.UltraGameCore.Utility;
using FenmeVio.UltraSeatingController.RCCP;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace FenmeVio.UltraSeatingController.RCCP
{
    public partial class RCCP_NetworkCarControllerAnticipated : NetworkBehaviour
    {
        /// <summary>
        /// Wheel transforms; each index lines up with `m_WheelAnticipatedNetworkTransforms` and
        /// with entries of `m_WheelData`.
        /// </summary>
        [SerializeField] protected Transform[] m_Wheels;
        /// <summary>
        /// Fraction of the remaining gap that remote clients close per frame when easing speed and
        /// RPM; at 0.2, a displayed 100 moves toward a networked 150 as 110, then 118.
        /// </summary>
        [SerializeField] private float m_LerpSpeed = 0.2f;
        private AnticipatedNetworkTransform[] m_WheelAnticipatedNetworkTransforms;
        /// <summary>
        /// Written by the server each frame from the rigidbody velocities.
        /// </summary>
        private AnticipatedNetworkVariable<Vector3> m_NetworkLinearVelocity = new AnticipatedNetworkVariable<Vector3>(default, StaleDataHandling.Reanticipate);
        private AnticipatedNetworkVariable<Vector3> m_NetworkAngularVelocity = new AnticipatedNetworkVariable<Vector3>(default, StaleDataHandling.Reanticipate);

        /// <summary>
        /// Anticipated values the server republishes and remote clients read. With `Reanticipate`,
        /// an authoritative update older than the local anticipation is still applied and triggers
        /// reanticipation.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedSpeed = new(0f, StaleDataHandling.Reanticipate);
        /// <summary>
        /// Unlike the others, RPM uses `Ignore`, so authoritative updates older than the latest
        /// anticipation are dropped instead of being reapplied.
        /// </summary>
        public AnticipatedNetworkVariable<float> m_NetworkedEngineRPM = new(0f, StaleDataHandling.Ignore);
        public AnticipatedNetworkVariable<int> m_NetworkedCurrentGear = new(0, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedThrottleInput = new(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedBrakeInput = new(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedSteerInput = new(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedHandbrakeInput = new(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedClutchInput = new(0f, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<float> m_NetworkedNosInput = new(0f, StaleDataHandling.Reanticipate);
        
        /// <summary>
        /// Light states. Owners anticipate these locally, and their authoritative changes drive the
        /// car's lights through the handlers registered in `OnNetworkSpawn`.
        /// </summary>
        public AnticipatedNetworkVariable<bool> LowBeamLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> HighBeamLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> LeftIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> RightIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);
        public AnticipatedNetworkVariable<bool> AllIndicatorLightsOn = new AnticipatedNetworkVariable<bool>(false, StaleDataHandling.Reanticipate);

        /// <summary>
        /// Seconds between round-trip-time refreshes in `Smooth`. Zero or below refreshes on every
        /// call.
        /// </summary>
        private float m_RTTUpdateInterval = 1f;

        /// <summary>
        /// Owner-writable mirrors of the owner's pose, inputs and engine state, which the server
        /// reads in `UpdateServer`.
        /// </summary>
        private NetworkVariable<Vector3> m_OwnerPosition = new(new Vector3(0, 0, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The all-zero quaternion is never a valid rotation, so the server treats this starting
        /// value as "owner has not written a pose yet".
        /// </summary>
        private NetworkVariable<Quaternion> m_OwnerRotation = new(new Quaternion(0, 0, 0, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerThrottleInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerBrakeInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerSteerInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerHandbrakeInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerClutchInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerNosInput = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerSpeed = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<float> m_OwnerEngineRPM = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        private NetworkVariable<int> m_OwnerCurrentGear = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Per-wheel previous states, keyed by wheel index, used by `Smooth`.
        /// </summary>
        private Dictionary<uint, AnticipatedNetworkTransform.TransformState> m_PreviousWheelStates = new Dictionary<uint, AnticipatedNetworkTransform.TransformState>();

        /// <summary>
        /// Exposes the car controller found on this object in `Awake`.
        /// </summary>
        public RCCP_CarController CarController
        {
            get
            {
                return m_CarController;
            }
        }

        private RCCP_CarController m_CarController;
        private Transform m_Transform;
        private float m_ClientSpeed;
        private float m_ClientRPM;
        private RCCP_Input m_Input;
        private Rigidbody m_Rigidbody;
        /// <summary>
        /// True only when this object has an `AnticipatedNetworkTransform` in server authority
        /// mode.
        /// </summary>
        private bool m_IsServerAuthoritative;
        private NetworkTransform m_NetworkTransform;
        private AnticipatedNetworkTransform m_AnticipatedNetworkTransform;
        private TextMesh m_NicknameText;
        /// <summary>
        /// Time after which `Smooth` may refresh `m_CurrentRTT`.
        /// </summary>
        private float m_NextRTTUpdateTime = 0f;
        private float m_CurrentRTT;
        /// <summary>
        /// Wheel poses written by the owner and read by the server. The owner rebuilds it whenever
        /// its length differs from `m_Wheels`.
        /// </summary>
        private NetworkList<WheelData> m_WheelData = new NetworkList<WheelData>(null, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Body state captured in `Update` on remote clients before `UpdateOthers` passes it to
        /// `Smooth`.
        /// </summary>
        private AnticipatedNetworkTransform.TransformState m_PreviousTransformState;

        /// <summary>
        /// Selects which light `ToggleLights` flips.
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
        /// Caches components before spawn. `m_Input` comes from a child object, while the
        /// controller and rigidbody come from this object.
        /// </summary>
        private void Awake()
        {
            m_Transform = transform;
            m_Input = GetComponentInChildren<RCCP_Input>();
            m_CarController = GetComponent<RCCP_CarController>();
            m_Rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Non-server owners subscribe to light key presses. Servers skip this, matching the guard
        /// in `OnLostOwnership`.
        /// </summary>
        public override void OnGainedOwnership()
        {
            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights += OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights += OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights += OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights += OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights += OnAllIndicatorPressed;
        }

        /// <summary>
        /// Each input event forwards to `TryToggleLights` with its light type.
        /// </summary>
        private void OnLowBeamPressed() { TryToggleLights(LightType.LowBeam); }
        private void OnHighBeamPressed() { TryToggleLights(LightType.HighBeam); }
        private void OnLeftIndicatorPressed() { TryToggleLights(LightType.LeftIndicator); }
        private void OnRightIndicatorPressed() { TryToggleLights(LightType.RightIndicator); }
        private void OnAllIndicatorPressed() { TryToggleLights(LightType.AllIndicator); }

        /// <summary>
        /// Runs on spawn on every peer. It also assigns `m_AnticipatedNetworkTransform`, which the
        /// update methods use on every frame afterward.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // The `TryGetComponent` call stays first so the component is fetched even when the
            // mode check follows.
            m_IsServerAuthoritative = TryGetComponent(out m_AnticipatedNetworkTransform) && m_AnticipatedNetworkTransform.AuthorityMode == NetworkTransform.AuthorityModes.Server;

            // Allocated only once and sized to `m_Wheels`. Wheels that are null or lack the
            // component leave a null slot, which every later loop checks.
            if (m_WheelAnticipatedNetworkTransforms == null)
                m_WheelAnticipatedNetworkTransforms = new AnticipatedNetworkTransform[m_Wheels.Length];

            for (int i = 0; i < m_Wheels.Length; i++)
            {
                if (m_Wheels[i] != null && m_Wheels[i].TryGetComponent(out AnticipatedNetworkTransform wheelNetTransform))
                {
                    m_WheelAnticipatedNetworkTransforms[i] = wheelNetTransform;
                }
            }

            // The server seeds authoritative engine values from the car so clients start from its
            // current state.
            if (IsServer)
            {
                m_NetworkedSpeed.AuthoritativeValue = m_CarController.speed;
                m_NetworkedEngineRPM.AuthoritativeValue = m_CarController.engineRPM;
                m_NetworkedCurrentGear.AuthoritativeValue = m_CarController.currentGear;
            }
            else
            {
                // Clients start their eased speed and RPM from the current networked values, so
                // the first lerp does not climb from zero.
                m_ClientSpeed = m_NetworkedSpeed.Value;
                m_ClientRPM = m_NetworkedEngineRPM.Value;
            }

            // Authoritative changes, not local anticipations, switch the actual lights.
            LowBeamLightsOn.OnAuthoritativeValueChanged += LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged += HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged += LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged += RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged += AllIndicatorLightsChanged;
        }

        /// <summary>
        /// Each light handler copies the new authoritative value onto the matching light flag. It
        /// does nothing while the input or its controller is missing.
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
        /// Removes every subscription made on spawn and on gaining ownership. Removing a handler
        /// that was never added has no effect in C#.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            LowBeamLightsOn.OnAuthoritativeValueChanged -= LowBeamChanged;
            HighBeamLightsOn.OnAuthoritativeValueChanged -= HighBeamChanged;
            LeftIndicatorLightsOn.OnAuthoritativeValueChanged -= LeftIndicatorChanged;
            RightIndicatorLightsOn.OnAuthoritativeValueChanged -= RightIndicatorChanged;
            AllIndicatorLightsOn.OnAuthoritativeValueChanged -= AllIndicatorLightsChanged;

            RCCP_InputManager.OnPressedLowBeamLights -= OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= OnAllIndicatorPressed;
        }

        /// <summary>
        /// Mirrors `OnGainedOwnership`, so only non-server owners had subscribed.
        /// </summary>
        public override void OnLostOwnership()
        {
            if (IsServer)
                return;

            RCCP_InputManager.OnPressedLowBeamLights -= OnLowBeamPressed;
            RCCP_InputManager.OnPressedHighBeamLights -= OnHighBeamPressed;
            RCCP_InputManager.OnPressedLeftIndicatorLights -= OnLeftIndicatorPressed;
            RCCP_InputManager.OnPressedRightIndicatorLights -= OnRightIndicatorPressed;
            RCCP_InputManager.OnPressedIndicatorLights -= OnAllIndicatorPressed;
        }

        /// <summary>
        /// Builds a floating label above the car at runtime. `Update` fills in its text each frame.
        /// </summary>
        private void Start()
        {
            // Nickname TextMesh
            GameObject nicknameGO = new GameObject("NickName TextMesh");
            nicknameGO.transform.SetParent(transform, false);
            nicknameGO.transform.localPosition = new Vector3(0, 2f, 0); // Arabanın 2 metre üstü
            nicknameGO.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f); // Küçültülmüş
            m_NicknameText = nicknameGO.AddComponent<TextMesh>();
            m_NicknameText.anchor = TextAnchor.MiddleCenter;
            m_NicknameText.fontSize = 25;
        }

        /// <summary>
        /// Only defers to the base class. No variable-specific reanticipation is done here.
        /// </summary>
        public override void OnReanticipate(double lastRoundTripTime)
        {
            base.OnReanticipate(lastRoundTripTime);
        }

        /// <summary>
        /// Runs the owning peer's part of each frame. Inputs and engine values go both into
        /// anticipated variables, for the local prediction, and into owner variables, for the
        /// server.
        /// </summary>
        private void UpdateOwner()
        {
            // A non-server owner stops when the car cannot be controlled. A host owner continues
            // regardless.
            if (!IsOwner || (!m_CarController.canControl && !IsServer))
                return;

            // Inputs are read once and reused, so the anticipated values, the owner values and the
            // overridden inputs all match for this frame.
            RCCP_Inputs inputs = RCCP_Singleton<RCCP_InputManager>.Instance.GetInputs();

            // anticipated values
            m_NetworkedThrottleInput.Anticipate(inputs.throttleInput);
            m_NetworkedBrakeInput.Anticipate(inputs.brakeInput);
            m_NetworkedSteerInput.Anticipate(inputs.steerInput);
            m_NetworkedHandbrakeInput.Anticipate(inputs.handbrakeInput);
            m_NetworkedClutchInput.Anticipate(inputs.clutchInput);
            m_NetworkedNosInput.Anticipate(inputs.nosInput);

            // owner values for server
            m_OwnerThrottleInput.Value = inputs.throttleInput;
            m_OwnerBrakeInput.Value = inputs.brakeInput;
            m_OwnerSteerInput.Value = inputs.steerInput;
            m_OwnerHandbrakeInput.Value = inputs.handbrakeInput;
            m_OwnerClutchInput.Value = inputs.clutchInput;
            m_OwnerNosInput.Value = inputs.nosInput;

            // apply predicted inputs
            m_Input.OverrideInputs(new RCCP_Inputs()
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value,
            });

            // anticipate speed, RPM and gear
            m_NetworkedSpeed.Anticipate(m_CarController.speed);
            m_NetworkedEngineRPM.Anticipate(m_CarController.engineRPM);
            m_NetworkedCurrentGear.Anticipate(m_CarController.currentGear);

            // update owner vars for server
            m_OwnerSpeed.Value = m_CarController.speed;
            m_OwnerEngineRPM.Value = m_CarController.engineRPM;
            m_OwnerCurrentGear.Value = m_CarController.currentGear;

            // car body movement
            m_AnticipatedNetworkTransform.AnticipateMove(m_Transform.position);
            m_AnticipatedNetworkTransform.AnticipateRotate(m_Transform.rotation);

            // update server with updated inputs every tick
            m_OwnerPosition.Value = m_Transform.position;
            m_OwnerRotation.Value = m_Transform.rotation;

            // wheel movement
            if (m_WheelData.Count != m_Wheels.Length)
            {
                // Rebuilds the list to match the wheel count, for example on the first owner frame
                // when the list starts empty. Indexed writes below rely on this.
                m_WheelData.Clear();
                for (int i = 0; i < m_Wheels.Length; i++)
                {
                    m_WheelData.Add(new WheelData()
                    {
                        Position = m_Wheels[i].transform.position,
                        Rotation = m_Wheels[i].transform.rotation
                    });
                }
            }

            // Only wheels with an anticipated transform get their pose anticipated and published.
            // Slots for the others keep their pose from the last rebuild.
            for (int i = 0; i < m_Wheels.Length; i++)
            {
                if (m_WheelAnticipatedNetworkTransforms[i] != null)
                {
                    m_WheelAnticipatedNetworkTransforms[i].AnticipateMove(m_Wheels[i].position);
                    m_WheelAnticipatedNetworkTransforms[i].AnticipateRotate(m_Wheels[i].rotation);

                    m_WheelData[i] = new WheelData()
                    {
                        Position = m_Wheels[i].position,
                        Rotation = m_Wheels[i].rotation
                    };
                }
            }
        }

        /// <summary>
        /// Server step: takes the owner-written values and republishes them through the anticipated
        /// variables and transforms. On a host, this runs after `UpdateOwner` in the same frame.
        /// </summary>
        private void UpdateServer()
        {
            if (!IsServer)
                return;

            // On the server, `Anticipate` also sets the authoritative value, which is what reaches
            // the clients.
            m_NetworkedThrottleInput.Anticipate(m_OwnerThrottleInput.Value);
            m_NetworkedBrakeInput.Anticipate(m_OwnerBrakeInput.Value);
            m_NetworkedSteerInput.Anticipate(m_OwnerSteerInput.Value);
            m_NetworkedHandbrakeInput.Anticipate(m_OwnerHandbrakeInput.Value);
            m_NetworkedClutchInput.Anticipate(m_OwnerClutchInput.Value);
            m_NetworkedNosInput.Anticipate(m_OwnerNosInput.Value);

            m_NetworkedSpeed.Anticipate(m_OwnerSpeed.Value);
            m_NetworkedEngineRPM.Anticipate(m_OwnerEngineRPM.Value);
            m_NetworkedCurrentGear.Anticipate(m_OwnerCurrentGear.Value);

            m_Input.OverrideInputs(new RCCP_Inputs()
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value,
            });

            // The server's own car controller is forced to the owner's engine state.
            m_CarController.speed = m_NetworkedSpeed.Value;
            m_CarController.engineRPM = m_NetworkedEngineRPM.Value;
            m_CarController.currentGear = m_NetworkedCurrentGear.Value;

            // Rigidbody velocities are anticipated alongside the pose.
            m_NetworkLinearVelocity.Anticipate(m_Rigidbody.linearVelocity);
            m_NetworkAngularVelocity.Anticipate(m_Rigidbody.angularVelocity);

            // body, once the owner has written its pose
            if (!m_OwnerRotation.Value.Equals(new Quaternion(0, 0, 0, 0)))
            {
                // Skipped until the owner's first write replaces the all-zero rotation, so the
                // body is not snapped to the origin with an invalid rotation.
                m_AnticipatedNetworkTransform.AnticipateMove(m_OwnerPosition.Value);
                m_AnticipatedNetworkTransform.AnticipateRotate(m_OwnerRotation.Value);
            }

            // wheels
            if (m_WheelData.Count == m_Wheels.Length)
            {
                // Applied only when the owner's list length matches the wheel count; the owner
                // keeps them equal after its rebuild.
                for (uint i = 0; i < m_Wheels.Length; i++)
                {
                    if (m_WheelAnticipatedNetworkTransforms[i] != null)
                    {
                        m_WheelAnticipatedNetworkTransforms[i].AnticipateMove(m_WheelData[(int)i].Position);
                        m_WheelAnticipatedNetworkTransforms[i].AnticipateRotate(m_WheelData[(int)i].Rotation);
                    }
                }
            }
        }

        /// <summary>
        /// Physics runs on the owner and the server. Other clients make the body kinematic so its
        /// pose comes only from the network transform.
        /// </summary>
        private void UpdateKinematicState()
        {
            if (m_Rigidbody != null)
            {
                m_Rigidbody.isKinematic = !IsOwner && !IsServer;
            }
        }

        /// <summary>
        /// Remote-client step: drives the local car from the networked inputs and engine values,
        /// then smooths the pose.
        /// </summary>
        private void UpdateOthers()
        {
            if (IsServer || IsOwner)
                return;

            m_Input.OverrideInputs(new RCCP_Inputs()
            {
                throttleInput = m_NetworkedThrottleInput.Value,
                brakeInput = m_NetworkedBrakeInput.Value,
                steerInput = m_NetworkedSteerInput.Value,
                handbrakeInput = m_NetworkedHandbrakeInput.Value,
                clutchInput = m_NetworkedClutchInput.Value,
                nosInput = m_NetworkedNosInput.Value,
            });

            // Speed and RPM are eased by `m_LerpSpeed` each frame, while gear is applied directly.
            m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, m_NetworkedSpeed.Value, m_LerpSpeed);
            m_ClientRPM = Mathf.Lerp(m_ClientRPM, m_NetworkedEngineRPM.Value, m_LerpSpeed);
            m_CarController.speed = m_ClientSpeed;
            m_CarController.engineRPM = m_ClientRPM;
            m_CarController.currentGear = m_NetworkedCurrentGear.Value;

            // Uses the state that `Update` captured before this frame's anticipation work.
            Smooth(m_PreviousTransformState);
        }

        /// <summary>
        /// The fixed order matters: the owner writes first, the previous state is captured, then
        /// the server and remote-client steps read it.
        /// </summary>
        private void Update()
        {
            if (m_NicknameText)
            {
                m_NicknameText.text = "[RCCP Anticipated] " + (IsOwner ? "Owner" : "Remote Player");
            }

            UpdateKinematicState();
            UpdateOwner();

            // Captured only on pure clients, the only peers where `Smooth` proceeds.
            if (!IsOwner && !IsServer)
            {
                m_PreviousTransformState = m_AnticipatedNetworkTransform.PreviousAnticipatedState;
            }

            UpdateServer();
            UpdateOthers();
        }

        /// <summary>
        /// Inserts or overwrites the stored previous state for one wheel index.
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
        /// Smooths the body, and any wheels with a recorded state, from the previous state to the
        /// current anticipated state. The duration is derived from round-trip time.
        /// </summary>
        private void Smooth(AnticipatedNetworkTransform.TransformState previousTransformState)
        {
            if (IsServer || IsOwner)
                return;

            // Update RTT value only at specified intervals
            if (m_RTTUpdateInterval > 0f)
            {
                // With the default 1-second interval, round-trip time is queried at most once per
                // second and cached in `m_CurrentRTT`.
                if (Time.time > m_NextRTTUpdateTime)
                {
                    m_NextRTTUpdateTime = Time.time + m_RTTUpdateInterval;
                    m_CurrentRTT = NetworkUtility.GetRTT();
                }
            }
            else
            {
                // With an interval of zero or below, round-trip time is queried on every call.
                m_CurrentRTT = NetworkUtility.GetRTT();
            }

            // Clamp between 50ms and 200ms
            float smoothingTimeInSeconds = Mathf.Clamp(m_CurrentRTT, 0.05f, 0.2f);

            // Only a new state starts a smoothing; while one runs the two states are equal.
            if (!previousTransformState.Equals(m_AnticipatedNetworkTransform.AnticipatedState))
                m_AnticipatedNetworkTransform.Smooth(previousTransformState, m_AnticipatedNetworkTransform.AnticipatedState, smoothingTimeInSeconds);

            // A wheel is handled only when an entry for its index already exists. Its current
            // anticipated state then becomes the stored previous state for the next call.
            for (uint i = 0; i < m_Wheels.Length; i++)
            {
                if (m_PreviousWheelStates.TryGetValue(i, out var currentPreviousState))
                {
                    if (m_WheelAnticipatedNetworkTransforms[i] != null)
                    {
                        m_WheelAnticipatedNetworkTransforms[i].Smooth(currentPreviousState, m_WheelAnticipatedNetworkTransforms[i].AnticipatedState, smoothingTimeInSeconds);
                    }

                    // Update our local tracking of the previous state for this wheel
                    UpdatePreviousWheelState(i, m_WheelAnticipatedNetworkTransforms[i].AnticipatedState);
                }
            }
        }

        /// <summary>
        /// Delivered to every peer except the sender. Those peers apply the given inputs only while
        /// their network manager is listening.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        public void TransmitInputsRpc(float throttle, float brake, float steer, float handbrake, float clutch, float nos)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            var inputs = new RCCP_Inputs
            {
                throttleInput = throttle,
                brakeInput = brake,
                steerInput = steer,
                handbrakeInput = handbrake,
                clutchInput = clutch,
                nosInput = nos
            };

            ApplyInputs(inputs);
        }


        /// <summary>
        /// Marks the car controllable and overrides its inputs. Both the input RPC and the traffic
        /// RPC come through here.
        /// </summary>
        public void ApplyInputs(RCCP_Inputs inputs)
        {
            m_Input.CarController.canControl = true;

            m_Input.OverrideInputs(inputs);
        }

        /// <summary>
        /// Only an owner of a controllable car acts. The light changes locally at once through
        /// anticipation, and the same request goes to the server.
        /// </summary>
        private void TryToggleLights(LightType lightType)
        {
            if (!IsOwner || !m_CarController.canControl)
                return;

            ToggleLights(lightType);
            ToggleLightsServerRpc(lightType);
        }

        /// <summary>
        /// Flips the chosen light's current value by anticipation.
        /// </summary>
        private void ToggleLights(LightType lightType)
        {
            switch (lightType)
            {
                default:
                    break;
                case LightType.LowBeam:
                    LowBeamLightsOn.Anticipate(!LowBeamLightsOn.Value);
                    break;
                case LightType.HighBeam:
                    HighBeamLightsOn.Anticipate(!HighBeamLightsOn.Value);
                    break;
                // The indicators exclude each other: flipping one forces the other two off. With
                // left on, pressing right gives right = true and both left and all off.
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
        /// Only the server broadcasts. Each input is rounded to one decimal before sending: 0.37
        /// becomes 3.7, rounds to 4, and is sent as 0.4.
        /// </summary>
        public void BroadcastInputsToClients(RCCP_Inputs inputs)
        {
            if (IsServer)
            {
                float throttle = Mathf.Round(inputs.throttleInput * 10f) / 10f;
                float brake = Mathf.Round(inputs.brakeInput * 10f) / 10f;
                float steer = Mathf.Round(inputs.steerInput * 10f) / 10f;
                float handbrake = Mathf.Round(inputs.handbrakeInput * 10f) / 10f;

                BroadcastTrafficInputsClientRpc(throttle, brake, steer, handbrake);
            }
        }

        /// <summary>
        /// Runs on clients and on a host. Clutch and nitro are not transmitted, so receivers apply
        /// zero for both.
        /// </summary>
        [ClientRpc]
        private void BroadcastTrafficInputsClientRpc(float throttle, float brake, float steer, float handbrake)
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            // Client
            if (networkManager.IsClient || networkManager.IsHost)
            {
                // Rebuilds a full input set from the four received values before applying it.
                var inputs = new RCCP_Inputs
                {
                    throttleInput = throttle,
                    brakeInput = brake,
                    steerInput = steer,
                    handbrakeInput = handbrake,
                    clutchInput = 0f,
                    nosInput = 0f
                };

                ApplyInputs(inputs);
            }
        }

    }

}
