/*
 * An empty MonoBehaviour: attaching it adds no behaviour.
 */
using UnityEngine;
using FenmeVio;
using FenmeVio.UltraSeatingController;

namespace FenmeVio.UltraSeatingController.Addons.Helicopter
{
    public class HelicopterControllerPun : MonoBehaviour
    {


    }
}
