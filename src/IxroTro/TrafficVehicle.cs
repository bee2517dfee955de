using UnityEngine;
using System;
using FenmeVio.UltraSeatingController.RCCP;


namespace IxroTro {
    /// <summary>
    /// Main script of the Traffic Vehicle AI.
    /// </summary>
    public class TrafficVehicle : AIEntity {

        // Main references.
        [Space()]
        public RCCP_CarController m_CarController; // Main car controller reference.
        public RCCP_NetworkCarController_SA_Predicted m_NetworkCarController; // Network car controller reference.


        // Waypoints.
        [Space()]
        public RTC_Waypoint CurrentWaypoint;  // Current waypoint.
        public RTC_Waypoint NextWaypoint; // Target waypoint.
        public RTC_Waypoint PastWaypoint; // Last waypoint.
        public RTC_VehicleTypes.VehicleType vehicleType; // Vehicle Type (For Civilian, Police, and etc...)
        public float desiredSpeed; // For Making Them Drive For A set speed

        // Core variables
        public float overtakingTimer = 2f;
        public float waitingAtWaypoint = 0f; // waiting time
        public bool stoppedForReason = false; // is stopped for reason (obstacle, red lights)?
        public bool interconnecting = false; // is between two waypoints?
        public bool willTurnLeft = false; // Turning direction.
        public bool willTurnRight = false; // Turning direction.
        public bool stopNow = false; // To Make Sure They Dont Hit Anything
        public bool crashed = false; // To Seeif they Crashed
        public bool reversingNow = false; // if reversing now
        // Navigation
        [Space()]
        public Transform Navigator; // Main navigator to look the waypoint.
        public Transform NavigatorPoint; // Projected result.
        public BoxCollider Projection; // Parented to the car bounds.
        public bool passingObstacle = false; // is passing a stopped vehicle?
        public bool useSideRaycasts = false; // Use side Raycasts for overtaking. It may be useful for some situations, like wrong-parked cars, but in other situations it can cause the nearby vehicles to wander around.
        public TrafficController.NavigationMode navigationMode;
        public Transform targetChase;

        /// <summary>
        /// Awakereferences.
        /// </summary>
        protected override void Awake() {

            base.Awake();

            // The network controller is looked up in children, while the car controller must sit
            // on this same object.
            m_NetworkCarController = GetComponentInChildren<RCCP_NetworkCarController_SA_Predicted>();
            m_CarController = GetComponent<RCCP_CarController>();
        }

        protected override void OnEnable() {
            
            base.OnEnable();
            
            // Flags the network controller as AI driven while this vehicle is enabled; a missing
            // controller is skipped silently.
            if (m_NetworkCarController) m_NetworkCarController.IsTrafficControlled = true;
        }


        protected override void OnDisable() {
            
            base.OnDisable();
            
            // Clears the flag on disable so a pooled or reused car is not left marked as traffic
            // controlled.
            if (m_NetworkCarController) m_NetworkCarController.IsTrafficControlled = false;
        }
        /// <summary>
        /// Registering this vehicle with the traffic controller.
        /// </summary>
        public override void OnNetworkSpawn() {

            base.OnNetworkSpawn();

            // Set before the server check, so clients also tag this entity as traffic.
            Type = EntityType.Traffic;

            // Instantiating a navigator to look the waypoints.
            CreateNavigator();

            // Navigator objects exist on every peer, but only the server registers the car for AI
            // updates.
            if (!IsServer)
                return;

            // Adding this vehicle to AI controller list.
            TrafficController.Instance?.vehicles.Add(this);
            // Both the list and the queue are skipped without error if no controller instance
            // exists yet.
            TrafficController.Instance?.updateQueue.Enqueue(this);
        }

        public override void OnNetworkDespawn() {

            base.OnNetworkDespawn();

            // Only the server registered the car, so only the server removes it; the update queue
            // drops it at its next turn.
            if (!IsServer)
                return;

            // Removing this vehicle to AI controller list.
            if (TrafficController.Instance != null)
                TrafficController.Instance.vehicles.Remove(this);
        }

        /// <summary>
        /// Instantiating a navigator to look the waypoints.
        /// </summary>
        private void CreateNavigator() {

            // Each spawn adds three child objects, so spawning the same object twice leaves
            // duplicates under it.
            GameObject newNavigator = new GameObject("RCCP_Navigator");
            newNavigator.transform.SetParent(transform);
            Navigator = newNavigator.transform;
            Navigator.localPosition = Vector3.zero;
            Navigator.localRotation = Quaternion.identity;

            GameObject newNavTarget = new GameObject("RCCP_NavTarget");
            newNavTarget.transform.SetParent(transform);
            NavigatorPoint = newNavTarget.transform;
            NavigatorPoint.localPosition = Vector3.zero;
            NavigatorPoint.localRotation = Quaternion.identity;

            GameObject newProjector = new GameObject("Projector");
            newProjector.transform.SetParent(transform);
            Projection = newProjector.AddComponent<BoxCollider>();
            Projection.isTrigger = true;
            // The trigger box sits 2.5 units ahead of the pivot and is twice as wide as it is
            // deep.
            Projection.transform.localPosition = new Vector3(0f, 0f, 2.5f);
            Projection.transform.localRotation = Quaternion.identity;
            Projection.transform.localScale = new Vector3(2f, 1f, 1f);

        }

        #region Apply Inputs
        public void SetInputs(RCCP_Inputs inputs)
        {
            // Inputs are applied only where the network controller runs as server; on clients the
            // call does nothing.
            if (m_NetworkCarController != null && m_NetworkCarController.IsServer)
                m_NetworkCarController.ApplyInputs(inputs);
        }
        #endregion

        /// <summary>
        /// Intentionally empty override; driving is fed through SetInputs instead.
        /// </summary>
        public override void UpdateEntity()
        {
        }
    }
}
