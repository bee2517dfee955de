/*
 * Pedestrian agent that picks its per-tick routine from currentState and, while enabled, is
 * enrolled with the shared manager and the pedestrian manager.
 */
using UnityEngine;

namespace IxroTro
{
    public class PedestrianAI : AIEntity
    {
        public enum PedestrianState
        {
            Wandering,
            CrossingStreet,
            Fleeing
        }

        /// <summary>
        /// Read on each UpdateEntity call, so a change takes effect on the next tick.
        /// </summary>
        public PedestrianState currentState;

        public override void UpdateEntity()
        {
            switch (currentState)
            {
                case PedestrianState.Wandering:
                    Wander();
                    break;
                case PedestrianState.CrossingStreet:
                    CrossStreet();
                    break;
                case PedestrianState.Fleeing:
                    Flee();
                    break;
            }
        }

        private void Wander()
        {
        }

        private void CrossStreet()
        {
        }

        private void Flee()
        {
        }

        protected override void Awake()
        {
            base.Awake();
            // Set after base.Awake, which has already drawn this entity's EntityID from the shared
            // counter.
            Type = EntityType.Pedestrian;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Unlike the base registration, this runs whether or not IsServer is true.
            AIManager.Instance.m_PedestrianManager.RegisterPedestrian(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            AIManager.Instance.m_PedestrianManager.DeregisterPedestrian(this);
        }
    }
}
