// Stand-in for the car controller asset's main component: turns its inputs into speed, gear, RPM and movement.
using System;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class RCCP_CarController : MonoBehaviour
{
    /// <summary>Forward speed in km/h, negative when reversing.</summary>
    public float speed;
    public float engineRPM;
    public int currentGear;
    public bool canControl = true;
    /// <summary>On: the player's input is not read; the car goes by overridden inputs alone.</summary>
    public bool externalControl;
    public bool engineRunning = true;

    [SerializeField] private float m_MaxSpeed = 180f;        // km/h
    [SerializeField] private float m_MaxReverseSpeed = 35f;  // km/h
    [SerializeField] private float m_Acceleration = 8f;      // m/s² at full throttle from rest
    [SerializeField] private float m_BrakeDeceleration = 12f;
    [SerializeField] private float m_MaxSteerAngle = 35f;
    [SerializeField] private float m_WheelBase = 2.6f;
    [SerializeField] private float m_Grip = 9f;              // most sideways acceleration in a turn, m/s²
    [SerializeField] private float m_GearSpan = 35f;         // km/h covered by each gear
    [SerializeField] private int m_GearCount = 6;
    [SerializeField] private float m_IdleRPM = 800f;
    [SerializeField] private float m_MaxRPM = 7000f;

    private Rigidbody m_Rigidbody;
    private RCCP_Input m_Input;
    private RCCP_Lights m_Lights;

    public RCCP_Lights Lights
    {
        get
        {
            if (m_Lights == null) m_Lights = GetComponentInChildren<RCCP_Lights>(true);
            if (m_Lights == null) m_Lights = gameObject.AddComponent<RCCP_Lights>();
            return m_Lights;
        }
    }

    public RCCP_WheelCollider[] AllWheelColliders => GetComponentsInChildren<RCCP_WheelCollider>(true);

    public void StartEngine() { engineRunning = true; }

    public void KillEngine() { engineRunning = false; }

    private void Awake()
    {
        m_Rigidbody = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        // A kinematic car is placed by others (the network); its speed, gear and RPM are set by them too.
        if (m_Rigidbody.isKinematic) return;

        float dt = Time.fixedDeltaTime;
        // The wheels hold the car to the ground: it drives along its heading, levelled.
        Vector3 heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        float v = Vector3.Dot(m_Rigidbody.linearVelocity, heading);
        if (m_Input == null) m_Input = GetComponentInChildren<RCCP_Input>(true);
        RCCP_Inputs inputs = m_Input != null ? m_Input.inputs : new RCCP_Inputs();
        float throttle = canControl && engineRunning ? inputs.throttleInput * (1f + inputs.nosInput * 0.5f) : 0f;
        float brake = canControl ? inputs.brakeInput : 0f;
        float handbrake = canControl ? inputs.handbrakeInput : 1f;

        // Throttle pushes forward, easing off towards top speed; brake slows a forward car and backs up a stopped one.
        v += throttle * m_Acceleration * Mathf.Max(0f, 1f - v * 3.6f / m_MaxSpeed) * dt;
        if (v > 0.5f) v = Toward(v, 0f, brake * m_BrakeDeceleration * dt);
        else if (engineRunning) v = Mathf.Max(v - brake * m_Acceleration * 0.5f * dt, -m_MaxReverseSpeed / 3.6f);
        float drag = handbrake * m_BrakeDeceleration * 1.5f + (throttle == 0f && brake == 0f ? 0.5f : 0f);
        v = Toward(v, 0f, drag * dt);

        // Steering turns the car about its rear axle; the lock narrows as speed rises and the grip bounds the turn.
        float steerAngle = (canControl ? inputs.steerInput : 0f) * m_MaxSteerAngle * Mathf.Lerp(1f, 0.25f, Mathf.Abs(v) * 3.6f / m_MaxSpeed);
        float yawRate = v * (float)Math.Tan(steerAngle * Math.PI / 180.0) / m_WheelBase;
        if (Mathf.Abs(v) > 1f) yawRate = Mathf.Clamp(yawRate, -m_Grip / Mathf.Abs(v), m_Grip / Mathf.Abs(v));

        m_Rigidbody.linearVelocity = heading * v + Vector3.up * m_Rigidbody.linearVelocity.y;
        m_Rigidbody.angularVelocity = transform.up * yawRate;

        speed = v * 3.6f;
        float abs = Mathf.Abs(speed);
        currentGear = Mathf.Min(m_GearCount - 1, (int)(abs / m_GearSpan));
        engineRPM = engineRunning ? m_IdleRPM + (m_MaxRPM - m_IdleRPM) * Mathf.Clamp01((abs - currentGear * m_GearSpan) / m_GearSpan) : 0f;
    }

    private static float Toward(float value, float target, float step)
    {
        return value > target ? Mathf.Max(value - step, target) : Mathf.Min(value + step, target);
    }
}
