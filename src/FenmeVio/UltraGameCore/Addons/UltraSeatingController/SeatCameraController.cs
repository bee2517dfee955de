/*
 * Rotates the object it sits on, a seat's camera pivot, from the look input of whoever occupies
 * the matching seat. Awake finds that seat by matching its CameraPivot to this transform. The
 * BoardSource seat event then supplies or clears the occupant's PlayerInput. Each Update adds the
 * look deltas, clamps yaw and pitch, and applies them relative to the vehicle root. When the seat
 * is empty, the pivot eases back to its rest rotation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    public class SeatCameraController : MonoBehaviour
    {
        [SerializeField] protected Vector2 m_MinMaxYaw = new Vector2(-60, 60);
        [SerializeField] protected Vector2 m_MinMaxPitch = new Vector2(-32, 32);

        public Vector2 MinMaxYaw { get => m_MinMaxYaw; set => m_MinMaxYaw = value; }
        public Vector2 MinMaxPitch { get => m_MinMaxPitch; set => m_MinMaxPitch = value; }

        private float m_Yaw;
        private float m_Pitch;

        private BoardSource m_BoardSource;
        private GameObject m_GameObject;
        private Transform m_Transform;
        private int m_SeatIndex;
        private PlayerInput m_Input;

        protected void Awake()
        {
            m_GameObject = gameObject;
            m_Transform = transform;

            m_BoardSource = m_GameObject.GetComponentInParent<BoardSource>();
            List<Seat> seats = m_BoardSource.GetSeats;
            // If no seat lists this transform as its CameraPivot, m_SeatIndex stays 0 and the
            // controller follows the first seat.
            for (int i = 0; i < seats.Count; i++)
            {
                if (seats[i].CameraPivot == m_Transform)
                {
                    m_SeatIndex = i;
                    break;
                }
            }
        }

        protected void OnEnable()
        {
            // Awake runs before OnEnable, so m_BoardSource is already set when subscribing here.
            m_BoardSource.SetSeatEvent += OnSetSeat;
        }

        protected void OnDisable()
        {
            m_BoardSource.SetSeatEvent -= OnSetSeat;
        }

        /// <summary>
        /// Only events for this controller's seat matter. Entering takes the occupant's
        /// PlayerInput; leaving drops it, which switches UpdateCam to its reset branch.
        /// </summary>
        private void OnSetSeat(SeatChangeData seatChangeData)
        {
            if (m_SeatIndex != seatChangeData.SeatIndex)
            {
                return;
            }

            if (seatChangeData.SeatActive)
            {
                m_Input = seatChangeData.Character.GetComponentInChildren<PlayerInput>();
            }
            else
            {
                m_Input = null;
            }
        }

        protected void Update()
        {
            if (!m_Transform)
            {
                return;
            }

            UpdateCam();
        }

        private void UpdateCam()
        {
            if (m_Input != null)
            {
                // Look deltas accumulate each frame. Yaw and pitch are kept as totals rather than
                // read back from the transform.
                m_Yaw += m_Input.HorizontalLook;
                m_Pitch += m_Input.VerticalLook;

                // For example, with the default yaw range (-60, 60), a yaw of 58 plus an input of
                // 5 gives 63, which is clamped to 60.
                if (m_Yaw >= m_MinMaxYaw.y) { m_Yaw = m_MinMaxYaw.y; }
                if (m_Yaw <= m_MinMaxYaw.x) { m_Yaw = m_MinMaxYaw.x; }
                if (m_Pitch >= m_MinMaxPitch.y) { m_Pitch = m_MinMaxPitch.y; }
                if (m_Pitch <= m_MinMaxPitch.x) { m_Pitch = m_MinMaxPitch.x; }

                // Pitch is negated so positive vertical input tilts the view upward. Composing
                // with the root rotation keeps the angles relative to the vehicle as it turns.
                m_Transform.rotation = m_Transform.root.rotation * Quaternion.Euler(-m_Pitch, m_Yaw, 0) * Quaternion.LookRotation(Vector3.forward);
            }
            else
            {
                // Zeroing the totals means the next occupant starts centred.
                m_Pitch = 0;
                m_Yaw = 0;
                // Using deltaTime times 5 as the slerp factor eases the pivot in exponentially. At
                // 60 fps each frame covers about 8% of the remaining angle.
                m_Transform.localRotation = Quaternion.Slerp(m_Transform.localRotation, Quaternion.identity, Time.deltaTime * 5);
            }
        }
    }
}
