/*
 * Points this object at whatever the shooter's LookSource is aiming at. Each frame it casts a ray
 * forward from the look source and, on a hit within m_MaxRange, turns to face the hit point; with
 * no hit the last facing is kept.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    public class VehicleWeaponLazyAimer : MonoBehaviour
    {
        #region Protected Serialized Fields

        [SerializeField]
        protected float m_MaxRange = 2000;

        #endregion Protected Serialized Fields

        #region Private Fields

        private Transform m_Transform;
        private VehicleWeapon m_Shooter;

        #endregion Private Fields

        #region Private Methods

        private void Start()
        {
            m_Transform = transform;
            m_Shooter = gameObject.GetComponent<VehicleWeapon>();
        }

        private void Update()
        {
            if (m_Shooter == null)
            {
                return;
            }

            if (m_Shooter.LookSource == null)
            {
                return;
            }

            Ray ray = new Ray(m_Shooter.LookSource.transform.position, m_Shooter.LookSource.transform.forward);
            // The mask covers every layer except Ignore Raycast, and trigger colliders are
            // skipped.
            if (Physics.Raycast(ray, out RaycastHit hit, m_MaxRange, ~(1 << LayerMask.NameToLayer("Ignore Raycast")),  QueryTriggerInteraction.Ignore))
            {
                m_Transform.LookAt(hit.point, Vector3.up);
            }
        }

        #endregion Private Methods
    }
}
