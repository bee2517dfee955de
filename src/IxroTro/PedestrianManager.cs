/*
 * Keeps the enabled pedestrians in a list with no duplicates and, when UpdatePedestrians runs,
 * updates each one in list order.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace IxroTro
{
    public class PedestrianManager : MonoBehaviour
    {
        
        private List<PedestrianAI> pedestrians = new List<PedestrianAI>();

        public void RegisterPedestrian(PedestrianAI pedestrian)
        {
            if (!pedestrians.Contains(pedestrian))
            {
                pedestrians.Add(pedestrian);
            }
        }

        public void DeregisterPedestrian(PedestrianAI pedestrian)
        {
            if (pedestrians.Contains(pedestrian))
            {
                pedestrians.Remove(pedestrian);
            }
        }

        public void UpdatePedestrians()
        {
            // UpdateEntity must not register or deregister a pedestrian here, because changing a
            // List during foreach throws InvalidOperationException.
            foreach (var pedestrian in pedestrians)
            {
                pedestrian.UpdateEntity();
            }
        }
    }
}
