/*
 * Turns a steering-wheel model with horizontal input, but only while a character occupies the
 * configured driver seat. Seat-change events from the BoardSource set or clear the owner, and
 * Update rotates the wheel relative to its rest rotation only while an owner is set.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo
{
    public class DemoSteeringWheel : MonoBehaviour
    {
        #region Public Enums

        public enum AxisToRotateAround
        {
            X,
            Y,
            Z
        }

        #endregion Public Enums

        #region Protected Serialized Fields

        /// <summary>
        /// Only seat-change events whose SeatIndex equals this value change the owner.
        /// </summary>
        [SerializeField]
        protected int m_DriverSeatID;
        [SerializeField]
        protected Transform m_SteeringWheelModel;
        [SerializeField]
        protected AxisToRotateAround m_AxisToRotateAround;
        [SerializeField]
        protected BoardSource m_BoardSource;
        /// <summary>
        /// Degrees per unit of input: with the default 12, a full right input of 1 tilts the wheel
        /// 12 degrees from rest.
        /// </summary>
        [SerializeField]
        protected float m_AngleMultiplier = 12f;

        #endregion Protected Serialized Fields

        #region Private Fields

        private Quaternion m_OriginalRotation;

        private GameObject m_Owner;

        #endregion Private Fields

        #region Private Methods

        private void OnEnable()
        {
            //Listen for the set seat event.
            m_BoardSource.SetSeatEvent += OnSetSeat;
        }

        private void OnSetSeat(SeatChangeData seatChangeData)
        {
            // Events for other seats are ignored, so a passenger entering or leaving never takes
            // or drops control of the wheel.
            if (seatChangeData.SeatIndex != m_DriverSeatID)
            {
                return;
            }

            if (seatChangeData.SeatActive)
            {
                m_Owner = seatChangeData.Character;
            }
            else
            {
                m_Owner = null;
            }
        }

        private void OnDisable()
        {
            m_BoardSource.SetSeatEvent -= OnSetSeat;
            m_Owner = null;
        }

        private void Awake()
        {
            // Falls back to a BoardSource on this object, then anywhere under the root; Unity runs
            // Awake before OnEnable, so the subscription in OnEnable uses whichever source was
            // found here.
            if (m_BoardSource == null)
            {
                m_BoardSource = gameObject.GetComponent<BoardSource>();
                if (m_BoardSource == null)
                {
                    m_BoardSource = transform.root.GetComponentInChildren<BoardSource>();
                }
            }
            m_OriginalRotation = m_SteeringWheelModel.transform.localRotation;
        }

        private void Update()
        {
            //Do nothing if owner is null.
            if (m_Owner == null)
            {
                return;
            }

            float input = Input.GetAxisRaw("Horizontal");

            if (m_SteeringWheelModel)
            {
                Quaternion localRotation;
                if (m_AxisToRotateAround == AxisToRotateAround.X)
                {
                    localRotation = m_OriginalRotation * Quaternion.AngleAxis(input * m_AngleMultiplier, Vector3.right);
                }
                else if (m_AxisToRotateAround == AxisToRotateAround.Y)
                {
                    localRotation = m_OriginalRotation * Quaternion.AngleAxis(input * m_AngleMultiplier, Vector3.up);
                }
                else
                {
                    localRotation = m_OriginalRotation * Quaternion.AngleAxis(input * m_AngleMultiplier, Vector3.forward);
                }

                // Each frame the wheel covers half the remaining gap to the target: from 0 toward
                // 12 degrees it reads 6, 9, then 10.5.
                m_SteeringWheelModel.localRotation = Quaternion.Lerp(m_SteeringWheelModel.localRotation, localRotation, 0.5f);
            }
        }

        #endregion Private Methods
    }
}
