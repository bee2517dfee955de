// Stand-in for the car controller asset's input manager: the player's driving input from the legacy Input, and the light keys.
using System;
using UnityEngine;

public class RCCP_InputManager : RCCP_Singleton<RCCP_InputManager>
{
    public static event Action OnPressedLowBeamLights;
    public static event Action OnPressedHighBeamLights;
    public static event Action OnPressedLeftIndicatorLights;
    public static event Action OnPressedRightIndicatorLights;
    public static event Action OnPressedIndicatorLights;

    /// <summary>Vertical forward is throttle and backward is brake, Horizontal steers, Space is the handbrake, LeftShift the NOS.</summary>
    public RCCP_Inputs GetInputs()
    {
        float vertical = Input.GetAxis("Vertical");
        return new RCCP_Inputs
        {
            throttleInput = Mathf.Clamp01(vertical),
            brakeInput = Mathf.Clamp01(-vertical),
            steerInput = Mathf.Clamp(Input.GetAxis("Horizontal"), -1f, 1f),
            handbrakeInput = Input.GetKey(KeyCode.Space) ? 1f : 0f,
            nosInput = Input.GetKey(KeyCode.LeftShift) ? 1f : 0f
        };
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.L)) OnPressedLowBeamLights?.Invoke();
        if (Input.GetKeyDown(KeyCode.K)) OnPressedHighBeamLights?.Invoke();
        if (Input.GetKeyDown(KeyCode.Q)) OnPressedLeftIndicatorLights?.Invoke();
        if (Input.GetKeyDown(KeyCode.E)) OnPressedRightIndicatorLights?.Invoke();
        if (Input.GetKeyDown(KeyCode.Z)) OnPressedIndicatorLights?.Invoke();
    }
}
