/*
 * Mirrors a vehicle's speed, engine RPM and gear from the server to clients through server-written
 * network variables. The server copies the car controller's values into them every frame. The
 * owning client eases speed and RPM toward them with a fixed lerp factor and takes the gear
 * directly. Other clients apply all three as they are and switch control on. Change callbacks,
 * hooked in Awake and removed at despawn, also push new values straight into the controller on
 * clients that are neither server nor owner.
 */
using Unity.Netcode;
using UnityEngine;

public class RCCP_NetcodeSync : NetworkBehaviour
{
    public RCCP_CarController CarController
    {
        get
        {
            return m_CarController;
        }
    }

    private RCCP_CarController m_CarController;

    [SerializeField]
    private float m_LerpSpeed = .2f;

    public NetworkVariable<float> Speed = new NetworkVariable<float>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<float> EngineRPM = new NetworkVariable<float>(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<int> CurrentGear = new NetworkVariable<int>(writePerm: NetworkVariableWritePermission.Server);

    private void Awake()
    {
        m_CarController = GetComponent<RCCP_CarController>();

        // Subscribe to changes.
        Speed.OnValueChanged += OnSpeedChanged;
        EngineRPM.OnValueChanged += OnEngineRPMChanged;
        CurrentGear.OnValueChanged += OnGearChanged;
    }

    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            Speed.Value = m_CarController.speed;
            EngineRPM.Value = m_CarController.engineRPM;
            CurrentGear.Value = m_CarController.currentGear;
        }
        else
        {
            // Seeds the smoothed values from the current synced state so the owner's first lerp
            // does not start from zero; gear is not smoothed, so it needs no seed.
            m_ClientSpeed = Speed.Value;
            m_ClientRPM = EngineRPM.Value;
        }
    }

    public override void OnNetworkDespawn()
    {
        Speed.OnValueChanged -= OnSpeedChanged;
        EngineRPM.OnValueChanged -= OnEngineRPMChanged;
        CurrentGear.OnValueChanged -= OnGearChanged;
    }

    private void Update()
    {
        if (IsServer)
        {
            Speed.Value = m_CarController.speed;
            EngineRPM.Value = m_CarController.engineRPM;
            CurrentGear.Value = m_CarController.currentGear;
        }
        else if (IsOwner)
        {
            m_ClientSpeed = Mathf.Lerp(m_ClientSpeed, Speed.Value, m_LerpSpeed);
            m_ClientRPM = Mathf.Lerp(m_ClientRPM, EngineRPM.Value, m_LerpSpeed);

            m_CarController.speed = m_ClientSpeed;
            m_CarController.engineRPM = m_ClientRPM;
            m_CarController.currentGear = CurrentGear.Value;
        }
        else
        {
            ApplyServerStateToNonOwners();
        }
    }
    
    private void ApplyServerStateToNonOwners()
    {
        m_CarController.speed = Speed.Value;
        m_CarController.engineRPM = EngineRPM.Value;
        m_CarController.currentGear = CurrentGear.Value;

        // Non-owners keep canControl set while they mirror the server's state.
        if (!m_CarController.canControl)
            m_CarController.canControl = true;
    }

    private float m_ClientSpeed;
    private float m_ClientRPM;

    // Optionally, handle events when the variable changes:
    private void OnSpeedChanged(float oldSpeed, float newSpeed)
    {
        // Server and owner are skipped here because Update gives them these values.
        if (!IsServer && !IsOwner)
        {
            m_CarController.speed = newSpeed;
        }
    }

    private void OnEngineRPMChanged(float oldRPM, float newRPM)
    {
        if (!IsServer && !IsOwner)
        {
            m_CarController.engineRPM = newRPM;
        }
    }

    private void OnGearChanged(int oldGear, int newGear)
    {
        if (!IsServer && !IsOwner)
        {
            m_CarController.currentGear = newGear;
        }
    }
}
