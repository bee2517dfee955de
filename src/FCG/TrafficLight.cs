/*
 * Switches one signal head's light objects and stop colliders from a status string: "1" red, "2"
 * yellow, "3" green, "4" pedestrians.
 */
using UnityEngine;

namespace FCG
    {
    public class TrafficLight : MonoBehaviour
        {        
        public GameObject Green; 
        public GameObject Yellow; 
        public GameObject Red; 
        public GameObject Pedestrians; 

        public GameObject StopCollider;
        public GameObject StopPedestrianCollider;
       


        /// <summary>
        /// Any other string hides all four lights and enables both colliders.
        /// </summary>
        public void SetStatus( string status )
            {
            Red.SetActive(status == "1");
            Yellow.SetActive(status == "2");
            Green.SetActive(status == "3");
            Pedestrians.SetActive(status == "4");

            // Vehicles are blocked in every state except green, including yellow.
            StopCollider.SetActive(status != "3");
            StopPedestrianCollider.SetActive(status != "4");
                       
            }
        }
    }
