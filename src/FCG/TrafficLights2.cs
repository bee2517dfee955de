/*
 * Drives four TrafficLight heads from a shared networked time value so every intersection follows
 * the same 23-second cycle. Awake finds the TrafficLightTimeSync, applies the phase for the
 * current synced time, then subscribes to its changes. Each change recomputes the phase. Only on a
 * transition does it update the heads and raise the static event.
 */
using System.Diagnostics;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace FCG
    {
    public class TrafficLights2 : MonoBehaviour
        {

        public TrafficLight trafficLight_N;
        public TrafficLight trafficLight_S;
        public TrafficLight trafficLight_E;
        public TrafficLight trafficLight_W;

        public delegate void LightPhaseChanged(LightPhase newPhase);
        /// <summary>
        /// Static, so subscribers receive phase changes from every TrafficLights2 instance, with no
        /// indication of which intersection changed.
        /// </summary>
        public static event LightPhaseChanged OnLightPhaseChanged;

        /// <summary>
        /// Last applied phase. It is compared on each time change so lights and the event only fire
        /// on transitions.
        /// </summary>
        private LightPhase currentPhase;
        private float lastPhaseTime;

        private TrafficLightTimeSync m_TrafficLightTimeSync;


        void Awake()
            {
            m_TrafficLightTimeSync = FindObjectOfType<TrafficLightTimeSync>();
            if (m_TrafficLightTimeSync == null)
                {
                UnityEngine.Debug.LogWarning("TrafficLightTimeSync not found!");
                // Returning here leaves the heads untouched and never subscribes, so this
                // intersection never changes phase.
                return;
                }

            // Float modulo keeps the fraction: a synced time of 50.5 gives 4.5, which is
            // north-south green.
            float cycleTime = m_TrafficLightTimeSync.syncedTime.Value % 23;

            LightPhase startPhase = DeterminePhase(cycleTime);

            UpdateLights(startPhase);

            currentPhase = startPhase;

            // Subscribed after the initial update. The start phase never raises
            // OnLightPhaseChanged.
            m_TrafficLightTimeSync.syncedTime.OnValueChanged += CheckPhaseChange;
            }


            void CheckPhaseChange(float oldValue, float newValue)
                {
                float cycleTime = newValue % 23;

                LightPhase newPhase = DeterminePhase(cycleTime);

                if (newPhase != currentPhase)
                    {
                    currentPhase = newPhase;
                    UpdateLights(currentPhase);

                    OnLightPhaseChanged?.Invoke(currentPhase);
                    }

                }

            //Ciclos de Tempo dos Sinais de Trânsito (em 23 segundos)    
            LightPhase DeterminePhase(float cycleTime)
                {
                // Bounds are inclusive: up to 10 is NS green, 10–13 NS yellow, 13–20 EW green, and
                // above 20 EW yellow. For example, 13.0 gives yellow and 13.01 gives EW green.
                if (cycleTime <= 10)
                    {
                    return LightPhase.NorthSouthGreen;
                    }
                else if (cycleTime <= 13)
                    {
                    return LightPhase.NorthSouthYellow;
                    }
                else if (cycleTime <= 20)
                    {
                    return LightPhase.EastWestGreen;
                    }
                else
                    {
                    return LightPhase.EastWestYellow;
                    }
                }
        

            void UpdateLights(LightPhase phase)
                {
                // The cross direction stays red through both the green and yellow of the other.
                // Status "4" is never sent, so the pedestrian lights stay off and
                // StopPedestrianCollider stays active.
                switch (phase)
                    {
                    case LightPhase.NorthSouthGreen:
                        SetTrafficLightStatus(trafficLight_N, "3");
                        SetTrafficLightStatus(trafficLight_S, "3");
                        SetTrafficLightStatus(trafficLight_E, "1");
                        SetTrafficLightStatus(trafficLight_W, "1");
                        break;

                    case LightPhase.NorthSouthYellow:
                        SetTrafficLightStatus(trafficLight_N, "2");
                        SetTrafficLightStatus(trafficLight_S, "2");
                        SetTrafficLightStatus(trafficLight_E, "1");
                        SetTrafficLightStatus(trafficLight_W, "1");
                        break;

                    case LightPhase.EastWestGreen:
                        SetTrafficLightStatus(trafficLight_N, "1");
                        SetTrafficLightStatus(trafficLight_S, "1");
                        SetTrafficLightStatus(trafficLight_E, "3");
                        SetTrafficLightStatus(trafficLight_W, "3");
                        break;

                    case LightPhase.EastWestYellow:
                        SetTrafficLightStatus(trafficLight_N, "1");
                        SetTrafficLightStatus(trafficLight_S, "1");
                        SetTrafficLightStatus(trafficLight_E, "2");
                        SetTrafficLightStatus(trafficLight_W, "2");
                        break;
                    }
                }

            void OnDisable()
                {
                }

            /// <summary>
            /// Unassigned heads are skipped, so an intersection may wire fewer than four.
            /// </summary>
            void SetTrafficLightStatus(TrafficLight trafficLight, string status)
                {
                if (trafficLight != null)
                    {
                    trafficLight.SetStatus(status);
                    }
                }

            }		
        }
