/*
 * Drives a helicopter flight display from a HelicopterController's readings every frame. The
 * controller reference arrives through the "ShowHelicopterFullScreenUI" signal registered on the
 * attached character, and only signals whose id equals m_ID set or clear it and switch the display
 * on or off. Awake records the starting anchored positions and the indicator colour, and Update
 * offsets from those so movement stays relative to the authored layout. Update does nothing while
 * no controller is held; otherwise it rotates, slides and relabels each assigned element, skipping
 * any left unassigned, and flashes a warning image while the helicopter is immobilized.
 */
using FenmeVio.Shared.Signalling;
using UnityEngine;
using UnityEngine.UI;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.Addons.Helicopter.UI
{
    public class HelicopterUIMonitor : UIMonitor
    {
        /// <summary>
        /// Compared with the id carried by each show signal; signals with id -1 are ignored even
        /// when this is -1.
        /// </summary>
        [Tooltip("The id reference to use")]
        [SerializeField]
        protected int m_ID;
        [Tooltip("A reference to the container the I Beam will float around in")]
        [SerializeField]
        protected RectTransform m_IBeamContainer;
        [Tooltip("A reference to the I Beam.")]
        [SerializeField]
        protected RectTransform m_IBeam;
        [Tooltip("A reference to the pitch ladder.")]
        [SerializeField]
        protected RectTransform m_PitchLadder;
        [Tooltip("A reference to the pitch ladder pivot point.")]
        [SerializeField]
        protected RectTransform m_PitchLadderPivot;
        [Tooltip("A reference to the heading indicator (compass).")]
        [SerializeField]
        protected RectTransform m_HeadingIndicator;
        [Tooltip("A reference to the roll indicator pivot point.")]
        [SerializeField]
        protected RectTransform m_RollIndicatorPivot;
        [Tooltip("A reference to the vertical velocity indicator.")]
        [SerializeField]
        protected RectTransform m_VerticalVelocityIndicator;
        [Tooltip("A reference to the vertical velocity indicator container it will slide up and down in.")]
        [SerializeField]
        protected RectTransform m_VerticalVelocityIndicatorContainer;
        [Tooltip("A reference to the image to display if the pilots weapon 1 is ready.")]
        [SerializeField]
        protected Image m_PilotWeapon1ReadyImage;
        [Tooltip("A reference to the image to display if the pilots weapon 2 is ready.")]
        [SerializeField]
        protected Image m_PilotWeapon2ReadyImage;
        [Tooltip("A reference to the image to display if the copilots weapon 1 is ready.")]
        [SerializeField]
        protected Image m_CoPilotWeapon1ReadyImage;
        [Tooltip("A reference to the image to display if the copilots weapon 2 is ready")]
        [SerializeField]
        protected Image m_CoPilotWeapon2ReadyImage;
        [Tooltip("A reference to the container that the copilot weapon indicator will float around in.")]
        [SerializeField]
        protected RectTransform m_CoPilotWeaponIndicatorContainer;
        [Tooltip("A reference to the copilot weapon indicator.")]
        [SerializeField]
        protected RectTransform m_CoPilotWeaponIndicator;
        [Tooltip("The color that the copilot weapon indicator will change to if the copilot is firing.")]
        [SerializeField]
        protected Color m_CoPilotFiringColor = Color.red;
        [Tooltip("A reference to the container the sideslip indicator will slide sideways in.")]
        [SerializeField]
        protected RectTransform m_SideSlipIndicatorContainer;
        [Tooltip("A reference to the side slip indicator.")]
        [SerializeField]
        protected RectTransform m_SideSlipIndicator;
        [Tooltip("A reference to the altitude fill bar.")]
        [SerializeField]
        protected Image m_AltitudeBar;
        [Tooltip("A reference to the throttle text.")]
        [SerializeField]
        protected Text m_ThrottleText;
        [Tooltip("A reference to the health text.")]
        [SerializeField]
        protected Text m_HealthText;
        [Tooltip("A reference to the sea level altitude text.")]
        [SerializeField]
        protected Text m_SeaLevelAltitudeText;
        [Tooltip("A reference to the radar altitude text.")]
        [SerializeField]
        protected Text m_RadarAltitudeText;
        [Tooltip("A reference to the airspeed text.")]
        [SerializeField]
        protected Text m_AirspeedText;
        [Tooltip("A reference to the warning image to display when immobilized.")]
        [SerializeField]
        protected Image m_WarningImage;
        [Tooltip("The speed that the warning image will flash.")]
        [SerializeField]
        protected float m_WarningFlashSpeed = 3f;
        [Tooltip("The maximum alpha to apply to the warning image and or children when the warning is flashing.")]
        [Range(0.01f, 1f), SerializeField]
        protected float m_MaxWarningFlashAlpha = 1f;
        [Tooltip("Should the child warning images be faded when the warning flash is active?.")]
        [SerializeField]
        protected bool m_FadeWarningChildren = true;
        /// <summary>
        /// Gates both the signal-driven activation and CanShowUI, so clearing it keeps the display
        /// hidden whatever signals arrive.
        /// </summary>
        [SerializeField]
        protected bool m_CanShowUI = true;
        private HelicopterController m_HelicopterController;
        /// <summary>
        /// Last show flag from a matching signal; combined with m_CanShowUI when a character is
        /// attached.
        /// </summary>
        private bool m_FullScreenUIShown;
        private float m_OriginalVerticalVelocityXPos;
        private float m_OriginalPitchLadderYPos;
        /// <summary>
        /// Filled only when m_FadeWarningChildren is set at Awake; GetComponentsInChildren also
        /// returns the Image on the warning object itself.
        /// </summary>
        private Image[] m_WarningImageChildren;
        private Image m_CoPilotWeaponIndicatorImage;
        private Color m_OriginalCoPilotWeaponIndicatorColor;
        private Vector2 m_OriginalHeading = Vector2.zero;
        /// <summary>
        /// Accumulates only while a controller is held and is never reset; it feeds the PingPong
        /// that sets the flash alpha.
        /// </summary>
        private float m_WarningFlashTime;

        public int ID
        {
            get => m_ID;
            set => m_ID = value;
        }

        /// <summary>
        /// Captures the layout values Update offsets from, so it must run before the first Update
        /// that has a controller.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (m_HeadingIndicator)
                m_OriginalHeading = m_HeadingIndicator.anchoredPosition;

            if (m_VerticalVelocityIndicator)
                m_OriginalVerticalVelocityXPos = m_VerticalVelocityIndicator.anchoredPosition.x;

            if (m_PitchLadder)
                m_OriginalPitchLadderYPos = m_PitchLadder.anchoredPosition.y;

            if (m_WarningImage)
            {
                if (m_FadeWarningChildren)
                    m_WarningImageChildren = m_WarningImage.GetComponentsInChildren<Image>();
            }

            if (m_CoPilotWeaponIndicator)
            {
                m_CoPilotWeaponIndicatorImage = m_CoPilotWeaponIndicator.GetComponent<Image>();
                // Expects an Image on the copilot indicator object, since its colour is read here
                // without a check.
                m_OriginalCoPilotWeaponIndicatorColor = m_CoPilotWeaponIndicatorImage.color;
            }
        }

        protected override void OnCharacterAttached(GameObject character)
        {
            // Unregisters from the previous character before the base replaces m_Character, so the
            // old character's signals stop reaching this monitor.
            if (m_Character != null)
                SignalDispatcher.UnregisterSignal<int, bool, HelicopterController>(m_Character, "ShowHelicopterFullScreenUI", OnShowHelicopterFullScreenUI);

            base.OnCharacterAttached(character);

            if (m_Character == null)
                return;

            SignalDispatcher.RegisterSignal<int, bool, HelicopterController>(m_Character, "ShowHelicopterFullScreenUI", OnShowHelicopterFullScreenUI);
            // Visibility follows the last show state, so a freshly attached character keeps the
            // display hidden until a matching show signal arrives.
            m_GameObject.SetActive(CanShowUI());
        }

        private void Update()
        {
            if (m_HelicopterController == null)
                return;

            m_WarningFlashTime += Time.deltaTime;

            // One roll rotation is shared by the roll pivot and the pitch ladder pivot so both
            // tilt together.
            var newRotation = Quaternion.AngleAxis(m_HelicopterController.Roll, Vector3.forward);

            if (m_RollIndicatorPivot)
                m_RollIndicatorPivot.rotation = newRotation;

            if (m_PitchLadderPivot)
                m_PitchLadderPivot.rotation = newRotation;

            // Pitch maps onto the ladder at its height per 90 degrees: height 900 and pitch 10
            // place it 100 units above its original Y, with X forced to 0.
            if (m_PitchLadder)
                m_PitchLadder.anchoredPosition = new Vector2(0, m_OriginalPitchLadderYPos + (m_HelicopterController.Pitch * (m_PitchLadder.rect.height / 90f)));

            // Heading maps at the indicator width per 720 degrees: width 1440 and heading 90 shift
            // it 180 units right of its original X.
            if (m_HeadingIndicator)
                m_HeadingIndicator.anchoredPosition = new Vector2(m_OriginalHeading.x + (m_HelicopterController.Heading * (m_HeadingIndicator.rect.width / 720f)), m_OriginalHeading.y);

            // Rate of climb is divided by the climb maximum when positive and by the descent
            // maximum otherwise, then scaled by half the container height: climb 5, maximum 10,
            // container 200 gives Y 50.
            if (m_VerticalVelocityIndicator)
                m_VerticalVelocityIndicator.anchoredPosition = new Vector2(m_OriginalVerticalVelocityXPos, m_HelicopterController.RateOfClimb / (m_HelicopterController.RateOfClimb > 0 ? m_HelicopterController.MaxRateOfClimb : m_HelicopterController.MaxRateOfDescent) * (m_VerticalVelocityIndicatorContainer.rect.height / 2f));

            if (m_CoPilotWeaponIndicator)
            {
                // Yaw and pitch, as fractions of their limits, scale the free space left once the
                // indicator size is removed: container 300, indicator 50, yaw at half its limit
                // gives X 125. The Vector3's Z is dropped when assigned to the 2D anchored
                // position.
                m_CoPilotWeaponIndicator.anchoredPosition = new Vector3((m_CoPilotWeaponIndicatorContainer.rect.width - m_CoPilotWeaponIndicator.rect.width) * m_HelicopterController.CoPilotWeaponYaw / m_HelicopterController.CoPilotWeaponYawLimit,
                    m_HelicopterController.CoPilotWeaponIndicatorOffset.y + ((m_CoPilotWeaponIndicatorContainer.rect.height - m_CoPilotWeaponIndicator.rect.height) * m_HelicopterController.CoPilotWeaponPitch / m_HelicopterController.CoPilotWeaponPitchLimit), 0);

                if (m_CoPilotWeaponIndicatorImage)
                    m_CoPilotWeaponIndicatorImage.color = m_HelicopterController.IsCoPilotFiring ? m_CoPilotFiringColor : m_OriginalCoPilotWeaponIndicatorColor;
            }

            // Weapon indices 0 and 1 are queried separately for pilot and copilot, and each image
            // is shown only while that weapon can fire.
            if (m_PilotWeapon1ReadyImage)
                m_PilotWeapon1ReadyImage.enabled = m_HelicopterController.CanPilotFire(0);

            if (m_PilotWeapon2ReadyImage)
                m_PilotWeapon2ReadyImage.enabled = m_HelicopterController.CanPilotFire(1);

            if (m_CoPilotWeapon1ReadyImage)
                m_CoPilotWeapon1ReadyImage.enabled = m_HelicopterController.CanCoPilotFire(0);

            if (m_CoPilotWeapon2ReadyImage)
                m_CoPilotWeapon2ReadyImage.enabled = m_HelicopterController.CanCoPilotFire(1);

            // Side slip is scaled by the free width over the full width: container 200, indicator
            // 20, slip 50 gives X 45, with Y kept.
            if (m_SideSlipIndicator)
                m_SideSlipIndicator.anchoredPosition = new Vector2((m_SideSlipIndicatorContainer.rect.width - m_SideSlipIndicator.rect.width) * m_HelicopterController.SideSlip / m_SideSlipIndicatorContainer.rect.width, m_SideSlipIndicator.anchoredPosition.y);

            // Evaluated left to right, the container size cancels, so X works out to -2 times
            // YawTorque and Y to -2 times EngineVelocity: a yaw torque of 0.5 gives X -1.
            if (m_IBeam)
                m_IBeam.anchoredPosition = new Vector2(m_IBeamContainer.rect.width * -m_HelicopterController.YawTorque / m_IBeamContainer.rect.width * 2, m_IBeamContainer.rect.height * -m_HelicopterController.EngineVelocity / m_IBeamContainer.rect.height * 2);

            if (m_ThrottleText)
                m_ThrottleText.text = m_HelicopterController.SmoothedThrottleInput.ToString("F4");

            if (m_SeaLevelAltitudeText)
                m_SeaLevelAltitudeText.text = Mathf.CeilToInt(m_HelicopterController.LocalisedAltitudeAboveSeaLevel) + "B";

            if (m_RadarAltitudeText)
                m_RadarAltitudeText.text = Mathf.CeilToInt(m_HelicopterController.LocalisedRadarAltitude) + "f";

            if (m_AirspeedText)
                m_AirspeedText.text = Mathf.FloorToInt(m_HelicopterController.LocalisedAirSpeed) + "kt";

            if (m_HealthText)
                m_HealthText.text = Mathf.CeilToInt(m_HelicopterController.HealthValue) + "%";

            if (m_AltitudeBar)
            {
                // Both altitudes become fractions of MaxAltitude, and the fill is sea-level
                // fraction minus their gap: MaxAltitude 1000, sea 400, radar 300 gives 0.4 - 0.1 =
                // 0.3.
                var seaAlt = m_HelicopterController.LocalisedAltitudeAboveSeaLevel / m_HelicopterController.MaxAltitude;
                var radAlt = m_HelicopterController.LocalisedRadarAltitude / m_HelicopterController.MaxAltitude;
                var seaRadDif = Mathf.Abs(seaAlt - radAlt);
                m_AltitudeBar.fillAmount = seaAlt - seaRadDif;
            }

            if (m_WarningImage)
            {
                if (m_HelicopterController.Immobilized)
                {
                    // Activated only when inactive, so each frame does not repeat the SetActive
                    // call.
                    if (!m_WarningImage.gameObject.activeInHierarchy)
                        m_WarningImage.gameObject.SetActive(true);

                    // With a flash speed of zero or less the image is shown without any alpha
                    // fading.
                    if (m_WarningFlashSpeed > 0)
                    {
                        // PingPong swings the target alpha between 0 and the maximum over
                        // accumulated time (maximum 1, time 1.5 gives 0.5); flash speed only sets
                        // the cross-fade duration, as that many frames' worth of delta time.
                        var fadeAlpha = Mathf.PingPong(m_WarningFlashTime, m_MaxWarningFlashAlpha);
                        var secondsFade = Time.deltaTime * m_WarningFlashSpeed;

                        if (m_FadeWarningChildren)
                        {
                            // Uses the child array captured in Awake, which includes the warning
                            // image itself.
                            for (var i = 0; i < m_WarningImageChildren.Length; i++)
                                m_WarningImageChildren[i].CrossFadeAlpha(fadeAlpha, secondsFade, false);
                        }
                        else
                            m_WarningImage.CrossFadeAlpha(fadeAlpha, secondsFade, false);
                    }
                }
                else
                {
                    // Hidden as soon as the helicopter is no longer immobilized, leaving whatever
                    // alpha the last fade reached.
                    if (m_WarningImage.gameObject.activeInHierarchy)
                        m_WarningImage.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Signal handler that takes or drops the controller Update reads from and sets the
        /// display's visibility.
        /// </summary>
        private void OnShowHelicopterFullScreenUI(int id, bool show, HelicopterController helicopterController)
        {
            // Logged for every signal received, including ones this monitor then ignores.
            Debug.Log($"OnShowItemUI: {id}, {show}, {helicopterController}");

            if (id == -1 || id != m_ID)
                return;

            m_FullScreenUIShown = show;

            // The controller is held only while shown; clearing it makes Update return at once.
            if (show)
                m_HelicopterController = helicopterController;
            else
                m_HelicopterController = null;

            // Activation requires both the inspector flag and the show flag from this signal.
            m_GameObject.SetActive(m_CanShowUI && show);
        }

        /// <summary>
        /// Used by the attach path, which derives visibility from the inspector flag and the last
        /// matching show signal.
        /// </summary>
        protected override bool CanShowUI() => m_CanShowUI && m_FullScreenUIShown;
    }
}
