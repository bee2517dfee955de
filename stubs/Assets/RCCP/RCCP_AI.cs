// Stand-in for the car controller asset's AI driver: a marker that the car is driven by traffic, not a player.
using UnityEngine;

public class RCCP_AI : MonoBehaviour
{
}
