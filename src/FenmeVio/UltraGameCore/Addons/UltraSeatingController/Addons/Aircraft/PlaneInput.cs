/*
 * Polls player input each frame and drives the AeroplaneController on the same object, but only
 * while a character holds the driver seat of the linked BoardSource. Awake finds the controller
 * and the board source. OnEnable subscribes to seat changes, and OnSetSeat stores the pilot and
 * the active flag. Update reads the axes, or uses zeros when no pilot is set.
 */
using UnityEngine;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo.UnityStandardAssets.Vehicles.Aircraft;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Aircraft
{
    public class PlaneInput : MonoBehaviour
    {
        [SerializeField] protected string m_EngineSwitchInput = "Jump";
        [SerializeField] protected bool m_UseButtonsForThrottle;
        [SerializeField] protected string m_ThrottleIncreaseButton = "Equip Next Item";
        [SerializeField] protected string m_ThrottleDecreaseButton = "Equip Previous Item";
        [SerializeField] protected string m_ThrottleInputAxis = "Vertical";
        [SerializeField] protected string m_YawInputAxis = "Horizontal";
        [SerializeField] protected string m_PitchInputAxis = "Mouse Y";
        [SerializeField] protected string m_RollInputAxis = "Mouse X";
        [SerializeField] protected string m_PilotCameraInputButton = "Fire2";
        [SerializeField] protected BoardSource m_BoardSource;

        private AeroplaneController m_Aeroplane;
        private bool m_Active = true;

        private GameObject m_Owner;

        private void Awake()
        {
            // get the plane controller
            m_Aeroplane = GetComponent<AeroplaneController>();

            // The search runs in this order: the Inspector reference, then this object, then
            // anything under the hierarchy root.
            if (m_BoardSource == null)
            {
                m_BoardSource = GetComponent<BoardSource>();
                if (m_BoardSource == null)
                {
                    m_BoardSource = transform.root.GetComponentInChildren<BoardSource>();
                }
            }
        }
        
        private void OnEnable()
        {
            // The handler is removed again in OnDisable, so a disabled plane ignores seat changes.
            m_BoardSource.SetSeatEvent += OnSetSeat;
        }

        private void OnEnableGameplayInput(bool enable)
        {
            m_Active = enable;
        }

        private void OnSetSeat(SeatChangeData seatChangeData)
        {
            // Only the pilot's seat hands the controls over; passengers come and go.
            if (seatChangeData.BoardSource.GetSeats[seatChangeData.SeatIndex].Type != Seat.SeatType.Driver) return;

            if (seatChangeData.SeatActive)
            {
                m_Active = true;
                // Recording the character is what lets Update read input; the seat index alone is
                // not kept.
                m_Owner = seatChangeData.Character;
            }
            else
            {
                m_Owner = null;
                m_Active = false;
            }
        }

        private void OnDisable()
        {
            m_BoardSource.SetSeatEvent -= OnSetSeat;
            // After being re-enabled, the plane ignores input until a new driver seat event sets
            // an owner.
            m_Owner = null;
        }

        private void Update()
        {
            // get the input values
            float yaw = 0f, throttle = 0f, roll = 0f, pitch = 0f;
            // Both conditions must hold; otherwise Move still runs every frame with all zeros, so
            // the plane keeps getting updates without a pilot.
            if (m_Owner != null && m_Active)
            {
                yaw = Input.GetAxisRaw(m_YawInputAxis);
                // In button mode the increase button wins: with both held the throttle is 1, and
                // with neither held it is 0.
                throttle = m_UseButtonsForThrottle ? (Input.GetButton(m_ThrottleIncreaseButton) ? 1 : (Input.GetButton(m_ThrottleDecreaseButton) ? -1 : 0)) : Input.GetAxisRaw(m_ThrottleInputAxis);
                roll = Input.GetAxisRaw(m_RollInputAxis);
                pitch = Input.GetAxisRaw(m_PitchInputAxis);
            }
            // pass the input to the plane
            m_Aeroplane.Move(roll, pitch, yaw, throttle, m_Aeroplane.AirBrakes);
        }
    }
}
