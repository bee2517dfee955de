using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Helicopter
{
    /// <summary>
    /// The helicopter's flight readouts for its HUD, computed from its body: attitude from its
    /// transform; speeds, climb and lift from its rigidbody; heights from the sea level and a ray
    /// to the ground; health from its MPHealth; and the state of the pilot's and co-pilot's weapons.
    /// Each character that takes a seat is told to show the HUD of this helicopter, and to hide it
    /// as it leaves the seat ("ShowHelicopterFullScreenUI").
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class HelicopterController : MonoBehaviour
    {
        private const float k_FeetPerMetre = 3.28084f;
        private const float k_KnotsPerMetrePerSecond = 1.943844f;

        [Tooltip("The world height of the sea.")]
        [SerializeField] protected float m_SeaLevel;
        [Tooltip("The altitude at the top of the altitude bar, in feet.")]
        [SerializeField] protected float m_MaxAltitude = 10000f;
        [Tooltip("The climb rate at the top of the vertical speed scale, in metres per second.")]
        [SerializeField] protected float m_MaxRateOfClimb = 10f;
        [Tooltip("The descent rate at the bottom of the vertical speed scale, in metres per second.")]
        [SerializeField] protected float m_MaxRateOfDescent = 10f;
        [Tooltip("The layers that the radar altimeter sees as ground.")]
        [SerializeField] protected LayerMask m_GroundLayers = 1;
        [Tooltip("How fast the throttle readout follows the lift, per second.")]
        [SerializeField] protected float m_ThrottleSmoothing = 5f;
        [Tooltip("The weapons the pilot fires, in the HUD's slot order.")]
        [SerializeField] protected VehicleWeapon[] m_PilotWeapons = new VehicleWeapon[0];
        [Tooltip("The weapons the co-pilot fires, in the HUD's slot order; the first one's turret is shown.")]
        [SerializeField] protected VehicleWeapon[] m_CoPilotWeapons = new VehicleWeapon[0];
        [Tooltip("The offset of the co-pilot weapon indicator on the HUD.")]
        [SerializeField] protected Vector2 m_CoPilotWeaponIndicatorOffset;
        [Tooltip("The ID of the helicopter HUD (HelicopterUIMonitor) that shows this helicopter to its riders.")]
        [SerializeField] protected int m_FullScreenUIID;

        private Transform m_Transform;
        private Rigidbody m_Rigidbody;
        private MPHealth m_Health;
        private float m_LastVerticalVelocity;
        private float m_SmoothedThrottle = 1f;
        private readonly RaycastHit[] m_GroundHits = new RaycastHit[8];

        public float Roll => Mathf.DeltaAngle(0f, m_Transform.eulerAngles.z);
        public float Pitch => Mathf.DeltaAngle(0f, m_Transform.eulerAngles.x);
        public float Heading => m_Transform.eulerAngles.y;
        public float RateOfClimb => m_Rigidbody.linearVelocity.y;
        public float MaxRateOfClimb => m_MaxRateOfClimb;
        public float MaxRateOfDescent => m_MaxRateOfDescent;
        public float SideSlip => m_Transform.InverseTransformDirection(m_Rigidbody.linearVelocity).x;
        public float YawTorque => m_Transform.InverseTransformDirection(m_Rigidbody.angularVelocity).y;

        /// <summary>
        /// The lift the rotor gives as a share of the helicopter's weight: 1 while it hovers.
        /// </summary>
        public float SmoothedThrottleInput => m_SmoothedThrottle;

        /// <summary>
        /// The lift beyond what holds the helicopter up: above 0 it speeds its climb.
        /// </summary>
        public float EngineVelocity => m_SmoothedThrottle - 1f;

        public float MaxAltitude => m_MaxAltitude;
        public float LocalisedAltitudeAboveSeaLevel => (m_Transform.position.y - m_SeaLevel) * k_FeetPerMetre;
        public float LocalisedRadarAltitude => GroundDistance() * k_FeetPerMetre;
        public float LocalisedAirSpeed => m_Rigidbody.linearVelocity.magnitude * k_KnotsPerMetrePerSecond;

        public float HealthValue => m_Health != null && m_Health.MaxHealth > 0f ? m_Health.CurrentHealth / m_Health.MaxHealth * 100f : 100f;
        public bool Immobilized => m_Health != null && !m_Health.IsAlive;

        public bool IsCoPilotFiring
        {
            get
            {
                for (int i = 0; i < m_CoPilotWeapons.Length; i++)
                {
                    if (m_CoPilotWeapons[i] != null && m_CoPilotWeapons[i].IsFiring)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public float CoPilotWeaponYaw => TurretAngle(VehicleWeapon.AxisInput.Horizontal);
        public float CoPilotWeaponYawLimit => TurretLimit(VehicleWeapon.AxisInput.Horizontal);
        public float CoPilotWeaponPitch => TurretAngle(VehicleWeapon.AxisInput.Vertical);
        public float CoPilotWeaponPitchLimit => TurretLimit(VehicleWeapon.AxisInput.Vertical);
        public Vector2 CoPilotWeaponIndicatorOffset => m_CoPilotWeaponIndicatorOffset;

        public bool CanPilotFire(int index) => CanFire(m_PilotWeapons, index);
        public bool CanCoPilotFire(int index) => CanFire(m_CoPilotWeapons, index);

        private void Awake()
        {
            m_Transform = transform;
            m_Rigidbody = GetComponent<Rigidbody>();
            m_Health = GetComponent<MPHealth>();
        }

        private void OnEnable()
        {
            GetComponent<BoardSource>().SetSeatEvent += OnSetSeat;
        }

        private void OnDisable()
        {
            GetComponent<BoardSource>().SetSeatEvent -= OnSetSeat;
        }

        private void OnSetSeat(SeatChangeData data)
        {
            SignalDispatcher.DispatchSignal(data.Character, "ShowHelicopterFullScreenUI", m_FullScreenUIID, data.SeatActive, this);
        }

        private void FixedUpdate()
        {
            // The lift is what the vertical acceleration needs on top of gravity, over gravity.
            float verticalVelocity = m_Rigidbody.linearVelocity.y;
            float acceleration = (verticalVelocity - m_LastVerticalVelocity) / Time.fixedDeltaTime;
            m_LastVerticalVelocity = verticalVelocity;

            float gravity = -Physics.gravity.y;
            float lift = gravity > 0f ? (acceleration + gravity) / gravity : 1f;
            m_SmoothedThrottle = Mathf.Lerp(m_SmoothedThrottle, lift, Mathf.Clamp01(m_ThrottleSmoothing * Time.fixedDeltaTime));
        }

        /// <summary>
        /// The distance down to the nearest ground that is not part of the helicopter; the height
        /// above the sea where no ground is below.
        /// </summary>
        private float GroundDistance()
        {
            float distance = Mathf.Max(0f, m_Transform.position.y - m_SeaLevel);
            int count = Physics.RaycastNonAlloc(m_Transform.position, Vector3.down, m_GroundHits, Mathf.Infinity, m_GroundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!m_GroundHits[i].transform.IsChildOf(m_Transform) && m_GroundHits[i].distance < distance)
                {
                    distance = m_GroundHits[i].distance;
                }
            }

            return distance;
        }

        private static bool CanFire(VehicleWeapon[] weapons, int index)
        {
            return index >= 0 && index < weapons.Length && weapons[index] != null && weapons[index].CanUseWeapon();
        }

        private VehicleWeapon.ObjectToRotate Turret(VehicleWeapon.AxisInput input)
        {
            if (m_CoPilotWeapons.Length == 0 || m_CoPilotWeapons[0] == null)
            {
                return null;
            }

            return m_CoPilotWeapons[0].ObjectsToRotate.Find(o => o.AxisInput == input);
        }

        private float TurretAngle(VehicleWeapon.AxisInput input)
        {
            VehicleWeapon.ObjectToRotate turret = Turret(input);
            return turret != null ? Mathf.DeltaAngle(0f, turret.CurrentAxisAngle) : 0f;
        }

        /// <summary>
        /// The turret's largest turn either way; 180 when it is not limited.
        /// </summary>
        private float TurretLimit(VehicleWeapon.AxisInput input)
        {
            VehicleWeapon.ObjectToRotate turret = Turret(input);
            float limit = turret != null ? Mathf.Max(Mathf.Abs(turret.LimitMinMaxAngle.x), Mathf.Abs(turret.LimitMinMaxAngle.y)) : 0f;
            return limit > 0f ? limit : 180f;
        }
    }
}
