/*
 * Carries a vehicle's driving inputs and light switches across the network. On an owning client
 * that is not the server, Update gathers local inputs each frame and sends them to every other
 * peer, which clamps them and overrides its own RCCP_Input through ApplyInputs. The server can
 * also broadcast rounded throttle, brake, steer and handbrake values to clients. Light key presses
 * on the owner go to the server as a light type, and the server-written light variables then fire
 * change callbacks on each instance that copy the new state into the car controller's lights.
 */
using Unity.Netcode;
using UnityEngine;

public partial class RCCP_NetworkInputs : NetworkBehaviour
{
    /// <summary>
    /// Filled in Awake from the same GameObject; every handler reaches the car controller through
    /// it, so it must be present.
    /// </summary>
    public RCCP_Input m_Input;

    /// <summary>
    /// Only the server may write these; owners ask for a change through an RPC instead of setting
    /// them.
    /// </summary>
    public NetworkVariable<bool> LowBeamLightsOn = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> HighBeamLightsOn = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> LeftIndicatorLightsOn = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> RightIndicatorLightsOn = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> AllIndicatorLightsOn = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Tells the server which light switch to flip; ToggleLights maps each value to its network
    /// variables.
    /// </summary>
    public enum LightType
    {
        LowBeam,
        HighBeam,
        LeftIndicator,
        RightIndicator,
        AllIndicator
    }

    private void Awake()
    {
        m_Input = GetComponent<RCCP_Input>();
    }

    /// <summary>
    /// Light key handlers are hooked only on a non-server owner and unhooked in OnLostOwnership or
    /// at despawn. A host never subscribes here.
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
    /// Each key handler only forwards its light type, so ownership is checked once in
    /// TryToggleLights.
    /// </summary>
    private void OnLowBeamPressed() { TryToggleLights(LightType.LowBeam); }
    private void OnHighBeamPressed() { TryToggleLights(LightType.HighBeam); }
    private void OnLeftIndicatorPressed() { TryToggleLights(LightType.LeftIndicator); }
    private void OnRightIndicatorPressed() { TryToggleLights(LightType.RightIndicator); }
    private void OnAllIndicatorPressed() { TryToggleLights(LightType.AllIndicator); }

    /// <summary>
    /// Callbacks are hooked on every peer, so lights change on all instances when the server flips
    /// a variable.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        LowBeamLightsOn.OnValueChanged += LowBeamChanged;
        HighBeamLightsOn.OnValueChanged += HighBeamChanged;
        LeftIndicatorLightsOn.OnValueChanged += LeftIndicatorChanged;
        RightIndicatorLightsOn.OnValueChanged += RightIndicatorChanged;
        AllIndicatorLightsOn.OnValueChanged += AllIndicatorLightsChanged;
    }

    public override void OnNetworkDespawn()
    {
        LowBeamLightsOn.OnValueChanged -= LowBeamChanged;
        HighBeamLightsOn.OnValueChanged -= HighBeamChanged;
        LeftIndicatorLightsOn.OnValueChanged -= LeftIndicatorChanged;
        RightIndicatorLightsOn.OnValueChanged -= RightIndicatorChanged;
        AllIndicatorLightsOn.OnValueChanged -= AllIndicatorLightsChanged;

        // Input events are removed here as well so despawn leaves no handler on the static input
        // manager events whether or not OnLostOwnership ran; removing one that was never added has
        // no effect.
        RCCP_InputManager.OnPressedLowBeamLights -= OnLowBeamPressed;
        RCCP_InputManager.OnPressedHighBeamLights -= OnHighBeamPressed;
        RCCP_InputManager.OnPressedLeftIndicatorLights -= OnLeftIndicatorPressed;
        RCCP_InputManager.OnPressedRightIndicatorLights -= OnRightIndicatorPressed;
        RCCP_InputManager.OnPressedIndicatorLights -= OnAllIndicatorPressed;
    }

    private void AllIndicatorLightsChanged(bool previousValue, bool newValue)
    {
        m_Input.CarController.Lights.indicatorsAll = newValue;
    }

    private void RightIndicatorChanged(bool previousValue, bool newValue)
    {
        m_Input.CarController.Lights.indicatorsRight = newValue;
    }

    private void LeftIndicatorChanged(bool previousValue, bool newValue)
    {
        m_Input.CarController.Lights.indicatorsLeft = newValue;
    }

    private void HighBeamChanged(bool previousValue, bool newValue)
    {
        m_Input.CarController.Lights.highBeamHeadlights = newValue;
    }

    private void LowBeamChanged(bool previousValue, bool newValue)
    {
        m_Input.CarController.Lights.lowBeamHeadlights = newValue;
    }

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

    private void Update()
    {
        if (!IsOwner)
            return;

        // Nothing is sent while the car cannot be controlled.
        if (!m_Input.CarController.canControl)
            return;

        CollectAndSendInputs();
    }

    private void CollectAndSendInputs()
    {
        // A host owner sends nothing from here; only a client that is not the server relays its
        // inputs.
        if (IsServer)
            return;

        RCCP_Inputs currentInputs = RCCP_InputManager.Instance.GetInputs();

        TransmitInputsRpc(
            currentInputs.throttleInput,
            currentInputs.brakeInput,
            currentInputs.steerInput,
            currentInputs.handbrakeInput,
            currentInputs.clutchInput,
            currentInputs.nosInput
        );
    }

    /// <summary>
    /// Runs on every peer except the sender, the server included, and only the owner may invoke it.
    /// </summary>
    [Rpc(SendTo.NotMe, RequireOwnership = true)]
    private void TransmitInputsRpc(
        float throttle,
        float brake,
        float steer,
        float handbrake,
        float clutch,
        float nos
    )
    {
        var nm = NetworkManager;
        if (nm == null || !nm.IsListening)
            return;

        // Clamping bounds what a sender can push: a steer of 1.7 becomes 1, and a negative
        // throttle becomes 0.
        RCCP_Inputs receivedInput = new RCCP_Inputs()
        {
            throttleInput = Mathf.Clamp01(throttle),
            brakeInput = Mathf.Clamp01(brake),
            steerInput = Mathf.Clamp(steer, -1f, 1f),
            handbrakeInput = Mathf.Clamp01(handbrake),
            clutchInput = Mathf.Clamp01(clutch),
            nosInput = Mathf.Clamp01(nos)
        };

        ApplyInputs(receivedInput);
    }

    public void BroadcastInputsToClients(RCCP_Inputs inputs)
    {
        if (IsServer)
        {
            // Each value is rounded to one decimal: 0.47 becomes 4.7, rounds to 5 and arrives as
            // 0.5.
            BroadcastTrafficInputsClientRpc(
                Mathf.Round(inputs.throttleInput * 10f) / 10f,
                Mathf.Round(inputs.brakeInput * 10f) / 10f,
                Mathf.Round(inputs.steerInput * 10f) / 10f,
                Mathf.Round(inputs.handbrakeInput * 10f) / 10f
            );
        }
    }

    [ClientRpc]
    void BroadcastTrafficInputsClientRpc(
        float throttle,
        float brake,
        float steer,
        float handbrake
    )
    {
        var nm = NetworkManager;
        if (nm == null || !nm.IsListening)
            return;

        // A host counts as a client too, so it applies the broadcast as well.
        if (nm.IsClient || nm.IsHost)
        {
            // Clutch and nitrous are not broadcast, so they are set to zero here.
            RCCP_Inputs receivedInput = new RCCP_Inputs()
            {
                throttleInput = throttle,
                brakeInput = brake,
                steerInput = steer,
                handbrakeInput = handbrake,
                clutchInput = 0f,
                nosInput = 0f
            };

            ApplyInputs(receivedInput);
        }
    }

    public void ApplyInputs(RCCP_Inputs inputs)
    {
        // Control is switched on first, so any received input marks the car as controllable.
        m_Input.CarController.canControl = true;
        m_Input.OverrideInputs(inputs);
    }

    private void TryToggleLights(LightType lightType)
    {
        // Only the owner may ask for a toggle; key presses on other peers are dropped.
        if (!IsOwner)
            return;

        ToggleLightsServerRpc(lightType);
    }

    /// <summary>
    /// Writes server-owned variables, so it has to run on the server.
    /// </summary>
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
            // The three indicator modes exclude each other: with left on, pressing right sets
            // right true and clears left and all.
            case LightType.LeftIndicator:
                LeftIndicatorLightsOn.Value = !LeftIndicatorLightsOn.Value;
                RightIndicatorLightsOn.Value = AllIndicatorLightsOn.Value = false;
                break;
            case LightType.RightIndicator:
                RightIndicatorLightsOn.Value = !RightIndicatorLightsOn.Value;
                LeftIndicatorLightsOn.Value = AllIndicatorLightsOn.Value = false;
                break;
            case LightType.AllIndicator:
                AllIndicatorLightsOn.Value = !AllIndicatorLightsOn.Value;
                LeftIndicatorLightsOn.Value = RightIndicatorLightsOn.Value = false;
                break;
        }
    }
}
