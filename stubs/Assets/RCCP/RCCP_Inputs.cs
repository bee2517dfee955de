// Stand-in for the car controller asset's input set: the values one car is driven by.
public class RCCP_Inputs
{
    public float throttleInput;
    public float brakeInput;
    public float steerInput;
    public float handbrakeInput;
    public float clutchInput;
    public float nosInput;
}
