/*
 * Keeps the enabled police cars in a list with no duplicates and, when UpdateCops runs, updates
 * each one in list order.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace IxroTro
{
    public class PoliceManager : MonoBehaviour
    {
        
        private List<PoliceCarController> policeCars = new List<PoliceCarController>();

        public void RegisterPoliceCar(PoliceCarController car)
        {
            if (!policeCars.Contains(car))
            {
                policeCars.Add(car);
            }
        }

        public void DeregisterPoliceCar(PoliceCarController car)
        {
            if (policeCars.Contains(car))
            {
                policeCars.Remove(car);
            }
        }

        public void UpdateCops()
        {
            // Cars must not register or deregister during this loop, because changing a List
            // inside foreach throws InvalidOperationException.
            foreach (var car in policeCars)
            {
                car.UpdateEntity();
            }
        }
    }
}
