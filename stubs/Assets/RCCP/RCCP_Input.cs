// Stand-in for the car controller asset's input component: the inputs a car is driven by, the player's or overridden ones.
using UnityEngine;

public class RCCP_Input : MonoBehaviour
{
    private RCCP_CarController m_CarController;
    private readonly RCCP_Inputs m_Inputs = new RCCP_Inputs();
    private bool m_Overridden;

    public RCCP_CarController CarController
    {
        get
        {
            if (m_CarController == null) m_CarController = GetComponentInParent<RCCP_CarController>();
            return m_CarController;
        }
    }

    /// <summary>
    /// The inputs in force: the overridden ones once OverrideInputs was called, else the player's
    /// while the car is under the player's control (canControl on, externalControl off), else none.
    /// </summary>
    public RCCP_Inputs inputs
    {
        get
        {
            if (!m_Overridden)
            {
                RCCP_CarController car = CarController;
                Copy(car != null && car.canControl && !car.externalControl ? RCCP_InputManager.Instance.GetInputs() : new RCCP_Inputs());
            }
            return m_Inputs;
        }
    }

    /// <summary>From now on the car is driven by the given values instead of the player's input.</summary>
    public void OverrideInputs(RCCP_Inputs newInputs)
    {
        m_Overridden = true;
        Copy(newInputs);
    }

    private void Copy(RCCP_Inputs from)
    {
        m_Inputs.throttleInput = from.throttleInput;
        m_Inputs.brakeInput = from.brakeInput;
        m_Inputs.steerInput = from.steerInput;
        m_Inputs.handbrakeInput = from.handbrakeInput;
        m_Inputs.clutchInput = from.clutchInput;
        m_Inputs.nosInput = from.nosInput;
    }
}
