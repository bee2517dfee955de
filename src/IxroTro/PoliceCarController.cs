/*
 * Police car agent that picks its per-tick routine from currentState and, while enabled, is
 * enrolled with the shared manager and the police manager.
 */
using UnityEngine;
using IxroTro;

namespace IxroTro
{
    public class PoliceCarController : AIEntity
    {
        public enum PoliceState
        {
            Patrol,
            Chase,
            Traffic
        }

        /// <summary>
        /// Read on each UpdateEntity call, so a change takes effect on the next tick.
        /// </summary>
        public PoliceState currentState;

        public override void UpdateEntity()
        {
            switch (currentState)
            {
                case PoliceState.Patrol:
                    Patrol();
                    break;
                case PoliceState.Chase:
                    Chase();
                    break;
                case PoliceState.Traffic:
                    TrafficDuty();
                    break;
            }
        }

        private void Patrol()
        {
        }

        private void Chase()
        {
        }

        private void TrafficDuty()
        {
        }

        protected override void Awake()
        {
            base.Awake();
            // Set after base.Awake, which has already drawn this entity's EntityID from the shared
            // counter.
            Type = EntityType.PoliceCar;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Unlike the base registration, this runs whether or not IsServer is true.
            AIManager.Instance.m_PoliceManager.RegisterPoliceCar(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            AIManager.Instance.m_PoliceManager.DeregisterPoliceCar(this);
        }
    }
}
