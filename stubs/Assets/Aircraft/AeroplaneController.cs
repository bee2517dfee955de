// Stand-in for the aircraft controller asset that PlaneInput drives: throttle, air brakes, turning and flight.
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.Demo.UnityStandardAssets.Vehicles.Aircraft
{
    public class AeroplaneController : MonoBehaviour
    {
        [SerializeField] private float m_MaxSpeed = 60f;          // m/s at full throttle
        [SerializeField] private float m_TakeoffSpeed = 25f;      // m/s from which the wings carry the plane
        [SerializeField] private float m_ThrottleChangeSpeed = 0.3f;
        [SerializeField] private float m_TurnRate = 60f;          // degrees a second at full input

        public float Throttle { get; private set; }
        public bool AirBrakes { get; private set; }
        public float ForwardSpeed { get; private set; }

        private Rigidbody m_Rigidbody;

        private void Awake()
        {
            m_Rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Throttle input moves the throttle up or down; the speed follows the throttle (air brakes
        /// pull it down); roll, pitch and yaw turn the plane, which flies where it points once fast
        /// enough to lift.
        /// </summary>
        public void Move(float rollInput, float pitchInput, float yawInput, float throttleInput, bool airBrakes)
        {
            float dt = Time.deltaTime;
            AirBrakes = airBrakes;
            Throttle = Mathf.Clamp01(Throttle + throttleInput * m_ThrottleChangeSpeed * dt);
            float targetSpeed = AirBrakes ? 0f : Throttle * m_MaxSpeed;
            ForwardSpeed = Mathf.Lerp(ForwardSpeed, targetSpeed, (AirBrakes ? 0.5f : 0.2f) * dt);

            float lift = Mathf.Clamp01(ForwardSpeed / m_TakeoffSpeed);
            transform.rotation *= Quaternion.Euler(pitchInput * m_TurnRate * lift * dt, yawInput * m_TurnRate * 0.5f * dt, -rollInput * m_TurnRate * lift * dt);

            Vector3 velocity = transform.forward * ForwardSpeed;
            if (m_Rigidbody != null && !m_Rigidbody.isKinematic)
                m_Rigidbody.linearVelocity = new Vector3(velocity.x, Mathf.Lerp(m_Rigidbody.linearVelocity.y, velocity.y, lift), velocity.z);
            else
                transform.position += velocity * dt;
        }
    }
}
