// Stand-in for the car controller asset's lights manager: which of the car's lights are on.
using UnityEngine;

public class RCCP_Lights : MonoBehaviour
{
    public bool lowBeamHeadlights;
    public bool highBeamHeadlights;
    public bool indicatorsLeft;
    public bool indicatorsRight;
    public bool indicatorsAll;
}
