/*
 * Places and rotates a third-person follow camera every frame from look input, in one of two
 * modes. The normal mode orbits a smoothed follow point with crouch and aim height and distance, a
 * shoulder offset and peeking. The car mode stretches its distance with the target's estimated
 * speed and swings its yaw back to the target's heading once input stops. Both modes build a
 * rotation from accumulated yaw and pitch, place the camera behind a pivot, pull it in front of
 * obstacles with a sphere cast and a ring search, then add shake and recoil before writing the
 * transform. Character and input references arrive through the "CharacterAttached" signal, and
 * LockTo, SetPlatform and SetBoardSource switch between locking, platform yaw and car mode.
 */
using System;
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Camera
{
    /// <summary>
    /// Handles the camera's follow behavior.
    /// </summary>
    public class CameraController : StateMonoBehaviour
    {
        /// <summary>
        /// Picks which Unity callback drives UpdateCamera; for any one value, only one of Update,
        /// FixedUpdate and LateUpdate gets past its early return.
        /// </summary>
        public enum UpdateType { Update, LateUpdate, FixedUpdate }

        [Header("Camera Settings")]
        [SerializeField] private UpdateType m_UpdateType = UpdateType.LateUpdate;
        /// <summary>
        /// Scales both look axes before the yaw and pitch speeds apply, in both camera modes.
        /// </summary>
        [SerializeField] private float m_InputMultiplier = 1f;
        [SerializeField] private float m_Distance = 4f;
        /// <summary>
        /// Serves twice: the car-mode distance reached at m_SpeedThreshold, and in normal mode the
        /// cap on how far the smoothed camera may sit from the pivot.
        /// </summary>
        [SerializeField] private float m_MaxDistance = 8f;
        [SerializeField] private float m_Height = 1.78f;
        [SerializeField] private float m_HorizontalOffset = 0.3f;
        [SerializeField] private float m_PeekOffset = 0.5f;
        /// <summary>
        /// Degrees per second for one unit of look input; pitch speed below works the same way.
        /// </summary>
        [SerializeField] private float m_YawSpeed = 180f;
        [SerializeField] private float m_PitchSpeed = 90f;
        /// <summary>
        /// These smoothing speeds are Lerp rates multiplied by deltaTime, so at 5 and a 0.02 s step
        /// each step closes 10% of the remaining gap.
        /// </summary>
        [SerializeField] private float m_HeightSmoothingSpeed = 5f;
        [SerializeField] private float m_DistanceSmoothingSpeed = 5f;
        [SerializeField] private float m_OffsetSmoothingSpeed = 5f;
        /// <summary>
        /// Used for both position and rotation in normal mode; zero or less makes the camera jump
        /// straight to the target pose.
        /// </summary>
        [SerializeField] private float m_PositionSmoothing = 5f;
        /// <summary>
        /// Per-axis smoothing of the follow point in camera-local right/up/forward; a zero
        /// component makes that axis follow instantly, so the default only smooths along the view
        /// direction.
        /// </summary>
        [SerializeField] private Vector3 m_AxisFollowSmoothing = new Vector3(0f, 0f, 5f);
        /// <summary>
        /// When false, HandleShoulderSwap returns at once and the offset chosen from aiming stays
        /// in place.
        /// </summary>
        [SerializeField] private bool m_SmartShoulderSwap = true;

        [Header("Pitch Constraints")]
        [SerializeField, Range(-90f, 90f)] private float m_MinPitch = -40f;
        /// <summary>
        /// Unity pitch is the Euler x angle, where positive values tilt the view down and negative
        /// values tilt it up.
        /// </summary>
        [SerializeField, Range(-90f, 90f)] private float m_MaxPitch = 75f;
        [SerializeField] private float m_MinYaw = -90f;
        [SerializeField] private float m_MaxYaw = 90f;

        [Header("Obstacle Avoidance")]
        [SerializeField] private LayerMask m_ObstacleLayers = 1;
        /// <summary>
        /// Radius for the obstacle sphere cast and for the shoulder-side CheckSphere probes.
        /// </summary>
        [SerializeField] private float m_CameraRadius = 0.3f;
        /// <summary>
        /// Lower bound on the pulled-in distance, so a very near hit still leaves the camera this
        /// far along the cast from the pivot.
        /// </summary>
        [SerializeField] private float m_CameraMinDistance = 0.5f;

        [Header("Offset Variants")]
        [SerializeField] private float m_AimOffset = 0.4f;
        /// <summary>
        /// Heights are measured upward from the follow point; crouching switches between these two
        /// through m_CurrentHeight smoothing.
        /// </summary>
        [SerializeField] private float m_CrouchHeight = 1.2f;
        [SerializeField] private float m_StandHeight = 1.78f;
        [SerializeField] private float m_AimDistance = 2.5f;
        [SerializeField] private float m_HeadClearance = 0.5f;
        [SerializeField] private float m_HeadBumpLoweringSpeed = 10f;

        [Header("Collision Search Settings")]
        [SerializeField] private int m_CollisionSearchRings = 2;
        [SerializeField] private int m_CollisionSamplesPerRing = 8;
        [SerializeField] private float m_CollisionSearchStep = 0.3f;
        [SerializeField] private float m_CollisionMaxOffset = 1f;
        [SerializeField] private bool m_UseSmartCollision = true;

        [Header("Car Camera Settings")]
        [Tooltip("If true, this camera will be allowed to be used for car cam mode. If false, it will not be allowed to be used for car cam mode.\n(TIP: Runtime changes will affect the behavior too)")]
        [SerializeField] private bool m_AllowCarCam = true;
        [Tooltip("Time before the camera starts snapping to the car's yaw when no input is detected. 0 = no snap, >0 = delay before snap starts.")]
        [SerializeField] private float m_CarYawSnapDelay = 2.0f;
        [Tooltip("How fast the camera snaps to the car's yaw when no input is detected. 0 = no snap, >0 = snap speed.")]
        [SerializeField] private float m_CarYawSnapSpeed = 5.0f;
        [Tooltip("If the car is already mostly aligned, don't snap. 0 = never stop, 1 = stop at full alignment.")]
        [SerializeField] private float m_CarYawSnapDotThreshold = 0.95f;
        /// <summary>
        /// Speed in units per second at which car distance reaches m_MaxDistance; at 5 u/s with 10
        /// the distance targets 4 + 0.5 × (8 − 4) = 6.
        /// </summary>
        [SerializeField] private float m_SpeedThreshold = 10f;

        [Header("Platform Settings")]
        [Tooltip("How much the platform's yaw influences the camera's yaw. 0 = ignore, 1 = full influence.")]
        [SerializeField, Range(0f, 1f)] private float m_PlatformYawInfluence = 1f;
        /// <summary>
        /// Car-mode counterpart of m_PositionSmoothing for both position and rotation; zero snaps.
        /// </summary>
        [SerializeField] private float m_CarPositionSmoothing;
        /// <summary>
        /// In car mode, both the seconds of velocity look-ahead and the Lerp rate toward the
        /// predicted point.
        /// </summary>
        [SerializeField] private float m_PredictionAmount;

        /// <summary>
        /// The setters clamp to ±90 to match the inspector Range, but they don't keep MinPitch
        /// below MaxPitch.
        /// </summary>
        public float MinPitch { get { return m_MinPitch; } set { m_MinPitch = Mathf.Clamp(value, -90, 90); } }
        public float MaxPitch { get { return m_MaxPitch; } set { m_MaxPitch = Mathf.Clamp(value, -90, 90); } }

        public UpdateType CameraUpdateType { get => m_UpdateType; set => m_UpdateType = value; }

        /// <summary>
        /// m_Transform is assigned in Awake, so this and Transform depend on Awake having run.
        /// </summary>
        public Vector3 CameraForward => m_Transform.forward;

        [Header("References")]
        [SerializeField] private Transform m_FollowTarget;
        public Transform FollowTarget { get { return m_FollowTarget; } set { m_FollowTarget = value; } }
        public Transform Transform => m_Transform;

        [SerializeField] private CharacterLocomotionSAPredicted m_CharacterLocomotion;
        public CharacterLocomotionSAPredicted CharacterLocomotion
        {
            get => m_CharacterLocomotion;
            set => m_CharacterLocomotion = value;
        }

        [Header("Yaw Constraints (optional)")]
        [SerializeField] private bool m_ClampYaw = false;

        private PlayerInput m_PlayerInput;
        private Transform m_Transform;
        private UnityEngine.Camera m_Camera;
        /// <summary>
        /// Looks up the Camera component on first access and caches it after that.
        /// </summary>
        public UnityEngine.Camera Camera
        {
            get
            {
                if (m_Camera == null)
                {
                    m_Camera = GetComponent<UnityEngine.Camera>();
                }
                return m_Camera;
            }
        }

        public float PlatformYawInfluence { get => m_PlatformYawInfluence; set => m_PlatformYawInfluence = Mathf.Clamp01(value); }
        public bool AllowCarCamera { get => m_AllowCarCam; set => m_AllowCarCam = value; }
        /// <summary>
        /// These setters clamp so snap timing, smoothing and prediction never go negative, and the
        /// dot threshold and influence stay within 0..1.
        /// </summary>
        public float CarYawSnapDelay { get => m_CarYawSnapDelay; set => m_CarYawSnapDelay = Mathf.Max(0f, value); }
        public float CarYawSnapSpeed { get => m_CarYawSnapSpeed; set => m_CarYawSnapSpeed = Mathf.Max(0f, value); }
        public float CarYawSnapDotThreshold { get => m_CarYawSnapDotThreshold; set => m_CarYawSnapDotThreshold = Mathf.Clamp01(value); }
        public float CarPositionSmoothing { get => m_CarPositionSmoothing; set => m_CarPositionSmoothing = Mathf.Max(0f, value); }
        public float PredictionAmount { get => m_PredictionAmount; set => m_PredictionAmount = Mathf.Max(0f, value); }

        /// <summary>
        /// Smoothed follow point the whole normal-mode pivot is built on; it is seeded from the
        /// target on attach so the first frame doesn't sweep in from the origin.
        /// </summary>
        private Vector3 m_CurrentFollowPosition = Vector3.zero;
        private float m_HeadClearanceOffset;
        private float m_Yaw;
        private float m_Pitch;
        /// <summary>
        /// True puts the camera on the negative-x (left) side of the pivot.
        /// </summary>
        private bool m_FlipOffset;
        private float m_CurrentHeight;
        private float m_CurrentDistance;
        /// <summary>
        /// Last smoothed shoulder offset; it starts at 0, so the first frames ease out from the
        /// center.
        /// </summary>
        private float m_LastHorizontalOffset;
        /// <summary>
        /// Set by the V toggle; while true, the automatic blocked-side choice is skipped.
        /// </summary>
        private bool m_ManuallyFlipped;
        private float m_PeekInput;
        private Vector3 m_CurrentShake = Vector3.zero;
        private Vector3 m_ShakeMin = new Vector3(-0.1f, -0.1f, -0.1f);
        private Vector3 m_ShakeMax = new Vector3(0.1f, 0.1f, 0.1f);
        private float m_ShakeDuration = 0.5f;
        private float m_ShakeFrequency = 30f;
        /// <summary>
        /// Counts down the remaining shake time, while m_NextShakeTime counts down to the next
        /// random shake sample.
        /// </summary>
        private float m_ShakeTimer = 0f;
        private float m_NextShakeTime = 0f;
        /// <summary>
        /// The current recoil values chase the target values, and the targets decay back to zero
        /// and identity in Recoil.
        /// </summary>
        private Vector3 m_CurrentRecoilPos = Vector3.zero;
        private Vector3 m_TargetRecoilPos = Vector3.zero;
        private Quaternion m_CurrentRecoilRot = Quaternion.identity;
        private Quaternion m_TargetRecoilRot = Quaternion.identity;
        private float m_RecoilPositionSpeed = 10f;
        private float m_RecoilRotationSpeed = 10f;
        private float m_RecoilPositionReturnSpeed = 5f;
        private float m_RecoilRotationReturnSpeed = 5f;
        /// <summary>
        /// Lets Update log when the update type changes.
        /// </summary>
        private UpdateType m_LastUpdateType = UpdateType.LateUpdate;

        /// <summary>
        /// Copied back into m_SpeedThreshold when the board source is cleared.
        /// </summary>
        private float m_OriginalSpeedThreshold = 10f;
        /// <summary>
        /// Only takes effect while m_AllowCarCam is also true.
        /// </summary>
        private bool m_EnableCarCamera = false;
        /// <summary>
        /// Seconds since the last look input above the dead zone; car-mode yaw snapping starts once
        /// it reaches m_CarYawSnapDelay.
        /// </summary>
        private float m_CarYawSnapTimer = 0f;
        private bool m_CamInputActive = false;
        /// <summary>
        /// Written only at the end of a car-mode update, so the first car frame measures velocity
        /// from the origin or from where car mode last ran.
        /// </summary>
        private Vector3 m_LastTargetPosition = Vector3.zero;
        private Transform m_LockedPivot;

        /// <summary>
        /// World yaw in degrees; the input path adds to it without wrapping into 0..360.
        /// </summary>
        public float Yaw { get => m_Yaw; set => m_Yaw = value; }
        public float RawPitch { get => m_Pitch; set => m_Pitch = value; }
        /// <summary>
        /// Unlike RawPitch, this is measured against the character's forward around the camera's
        /// right axis and needs m_CharacterLocomotion to be set.
        /// </summary>
        public float Pitch => Vector3.SignedAngle(m_CharacterLocomotion.Forward, m_Transform.forward, m_Transform.right);

        /// <summary>
        /// Platform yaw from the previous update, used to turn the camera by the platform's turn
        /// each step.
        /// </summary>
        private float m_LastPlatformYaw;
        private Transform m_CurrentPlatform;

        /// <summary>
        /// Seeds yaw and pitch from the current transform, heights and distance from the standing
        /// values, and subscribes to character attachment before the base Awake.
        /// </summary>
        protected override void Awake()
        {
            m_Transform = transform;
            m_CurrentHeight = m_StandHeight;
            m_CurrentDistance = m_Distance;
            var euler = m_Transform.eulerAngles;
            m_Yaw = euler.y;
            m_Pitch = euler.x;
            SignalDispatcher.RegisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
            base.Awake();
        }
        /// <summary>
        /// Picks up input and locomotion from the newly attached character; following in normal
        /// mode waits for m_PlayerInput to be set here.
        /// </summary>
        private void OnCharacterAttached(GameObject character)
        {
            m_PlayerInput = character.GetComponent<PlayerInput>();
            m_CharacterLocomotion = character.GetComponent<CharacterLocomotionSAPredicted>();
            if (m_FollowTarget == null)
            {
                OnScreenDebug.LogWarning("CameraController: No follow target assigned, auto assigning to characters parent...");
                // Fallback target is the first child of the root of the locomotion's transform.
                m_FollowTarget = m_CharacterLocomotion.Transform.root.GetChild(0);
            }
            m_CurrentFollowPosition = m_FollowTarget.position;
        }

        /// <summary>
        /// Removes the subscription made in Awake so the dispatcher doesn't call into a destroyed
        /// component.
        /// </summary>
        protected override void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
            base.OnDestroy();
        }

        /// <summary>
        /// The type-change log lives here because Update runs every frame whatever m_UpdateType is.
        /// </summary>
        private void Update()
        {
            if (m_LastUpdateType != m_UpdateType)
            {
                OnScreenDebug.Log($"CameraController: Update type changed to {m_UpdateType}");
                m_LastUpdateType = m_UpdateType;
            }

            if (m_UpdateType != UpdateType.Update)
            {
                return;
            }
            UpdateCamera(Time.deltaTime);
        }

        private void FixedUpdate()
        {
            if (m_UpdateType != UpdateType.FixedUpdate)
            {
                return;
            }
            // Runs in step with physics, which is where SetPlatform and SetBoardSource move the
            // camera when it rides a moving platform.
            UpdateCamera(Time.fixedDeltaTime);
        }

        private void LateUpdate()
        {
            if (m_UpdateType != UpdateType.LateUpdate)
            {
                return;
            }
            UpdateCamera(Time.deltaTime);
        }

        /// <summary>
        /// Priority order is car mode (when allowed and enabled), then a locked pivot, then the
        /// normal orbit, and each earlier branch returns before the later ones. The normal orbit
        /// smooths height, distance and follow point, adds platform and input yaw, resolves the
        /// shoulder offset, avoids obstacles, smooths and caps the position, and finally adds shake
        /// and recoil.
        /// </summary>
        private void UpdateCamera(float deltaTime)
        {
            if (m_AllowCarCam)
            {
                if (m_EnableCarCamera)
                {
                    UpdateCameraForCar(deltaTime);
                    return;
                }
            }

            if (m_LockedPivot != null)
            {
                // A lock copies the pivot pose exactly, with no smoothing, shake or recoil.
                m_Transform.SetPositionAndRotation(m_LockedPivot.position, m_LockedPivot.rotation);
                return; // If locked, don't update normal camera logic
            }

            // Following starts once the character is attached and its input is known.
            if (m_FollowTarget == null || m_PlayerInput == null)
            {
                return;
            }

            float horizontalInput = m_PlayerInput.HorizontalLook * m_InputMultiplier;
            float verticalInput = m_PlayerInput.VerticalLook * m_InputMultiplier;
            bool isAiming = m_CharacterLocomotion != null && m_CharacterLocomotion.IsAiming;

            // Compute target values
            float targetHeight = m_CharacterLocomotion != null && m_CharacterLocomotion.IsCrouching ? m_CrouchHeight : m_StandHeight;
            float targetDistance = isAiming ? m_AimDistance : m_Distance;

            // Smoothly interpolate height and distance
            m_CurrentHeight = Mathf.Lerp(m_CurrentHeight, targetHeight, deltaTime * m_HeightSmoothingSpeed);
            m_CurrentDistance = Mathf.Lerp(m_CurrentDistance, targetDistance, deltaTime * m_DistanceSmoothingSpeed);

            float horizontalOffset = isAiming ? m_AimOffset : m_HorizontalOffset;
            float platformYawDelta = 0f;

            // --- Handle Up Vector-Based Yaw Rotation ---
            // We need to rotate only around the platform's up axis
            if (m_CurrentPlatform != null)
            {
                // Calculate platform's current yaw (about its own up)
                float platformYaw = m_CurrentPlatform.eulerAngles.y; // Simplified: Assumes platform's up is always world up

                // Calculate how much the platform’s yaw changed since last frame
                platformYawDelta = Mathf.DeltaAngle(m_LastPlatformYaw, platformYaw);
                m_LastPlatformYaw = platformYaw;
            }

            // Apply the delta to your camera's yaw with influence
            m_Yaw += platformYawDelta * m_PlatformYawInfluence;

            // Now add manual mouse look (climbing on top of car/airplane)
            m_Yaw += horizontalInput * m_YawSpeed * deltaTime;
            // Keeps yaw within the locomotion's yaw limits relative to the follow target's
            // heading; with target yaw 90, camera yaw 200 and a limit of 90, relative 110 clamps
            // to 90, giving 180.
            if (m_ClampYaw)
            {
                float characterYaw = m_FollowTarget.eulerAngles.y;
                float relativeYaw = Mathf.DeltaAngle(characterYaw, m_Yaw);
                relativeYaw = Mathf.Clamp(relativeYaw, m_CharacterLocomotion.MinYawAngle, m_CharacterLocomotion.MaxYawAngle);
                m_Yaw = characterYaw + relativeYaw;
            }

            // --- Pitch from Input ---
            m_Pitch -= verticalInput * m_PitchSpeed * Time.deltaTime;
            m_Pitch = Mathf.Clamp(m_Pitch, m_MinPitch, m_MaxPitch);

            // --- Rotation quaternion ---
            Quaternion rot = Quaternion.Euler(m_Pitch, m_Yaw, 0);

            // --- Flip HorizontalOffset ---
            float currentOffset = horizontalOffset;

            // When smart swap is on, this replaces currentOffset outright with ±m_HorizontalOffset
            // plus peek, so the aim offset chosen above survives only with smart swap off.
            HandleShoulderSwap(ref currentOffset, deltaTime);

            // Shoulder offset along the right axis of the target rotation, shifting the pivot
            // sideways.
            Vector3 zoomOffset = rot * new Vector3(currentOffset, 0, 0);

            // --- Position smoothing toward target ---
            Vector3 currentFollowLocal = m_Transform.InverseTransformPoint(m_FollowTarget.position)
                                 - m_Transform.InverseTransformPoint(m_CurrentFollowPosition);
            // Lerp(0, x, t) is x × t with t clamped to 1: a 1-unit z gap at rate 5 and a 0.02 s
            // step moves 0.1, while a zero rate takes the whole gap.
            currentFollowLocal.x = m_AxisFollowSmoothing.x > 0 ? Mathf.Lerp(0, currentFollowLocal.x, deltaTime * m_AxisFollowSmoothing.x) : currentFollowLocal.x;
            currentFollowLocal.y = m_AxisFollowSmoothing.y > 0 ? Mathf.Lerp(0, currentFollowLocal.y, deltaTime * m_AxisFollowSmoothing.y) : currentFollowLocal.y;
            currentFollowLocal.z = m_AxisFollowSmoothing.z > 0 ? Mathf.Lerp(0, currentFollowLocal.z, deltaTime * m_AxisFollowSmoothing.z) : currentFollowLocal.z;
            // The gap is a difference of points, so TransformDirection turns it back into a world
            // vector without adding the camera's position.
            Vector3 currentFollow = m_Transform.TransformDirection(currentFollowLocal);
            m_CurrentFollowPosition += currentFollow;

            // --- Base position on follow target + current height ---
            Vector3 pivotPosition = m_CurrentFollowPosition + Vector3.up * m_CurrentHeight + zoomOffset;

            // --- Desired camera position before collision ---
            Vector3 desiredPos = pivotPosition + rot * new Vector3(0, 0, -m_CurrentDistance);

            // --- Obstacle avoidance ---
            Vector3 dir = (desiredPos - pivotPosition).normalized;
            // Hits whose root transform is the locomotion's Transform are skipped so the
            // character's own colliders don't pull the camera in.
            if (Physics.SphereCast(
                    pivotPosition,
                    m_CameraRadius,
                    dir,
                    out RaycastHit hit,
                    m_CurrentDistance,
                    m_ObstacleLayers,
                    QueryTriggerInteraction.Ignore)
                && hit.transform.root != m_CharacterLocomotion.Transform)
            {
                // Initial snap point near the hit
                float safeDistance = Mathf.Clamp(hit.distance, m_CameraMinDistance, m_CurrentDistance);
                Vector3 snappedPos = pivotPosition + dir * safeDistance;

                // If the snapped position is visible, use it
                if (!Physics.Linecast(pivotPosition, snappedPos, m_ObstacleLayers, QueryTriggerInteraction.Ignore))
                {
                    desiredPos = snappedPos;
                }
                else if (m_UseSmartCollision)
                {
                    // Try to find a better visible position by sampling around it
                    Vector3 bestPos = snappedPos;
                    float bestScore = float.MaxValue;

                    for (int ring = 1; ring <= m_CollisionSearchRings; ring++)
                    {
                        float radius = ring * m_CollisionSearchStep;
                        for (int i = 0; i < m_CollisionSamplesPerRing; i++)
                        {
                            // With 8 samples the angles step by 45 degrees.
                            float angle = i * Mathf.PI * 2f / m_CollisionSamplesPerRing;
                            Vector3 offset = new Vector3(
                                Mathf.Cos(angle) * radius,
                                Mathf.Sin(angle) * radius,
                                0f
                            );

                            // Rotate offset to follow camera rotation
                            Vector3 worldOffset = m_Transform.TransformDirection(offset);

                            // Candidate position = snapped position + perpendicular offset
                            Vector3 candidatePos = desiredPos + worldOffset;

                            // Check visibility
                            if (!Physics.Linecast(pivotPosition, candidatePos, m_ObstacleLayers, QueryTriggerInteraction.Ignore))
                            {
                                float score = (candidatePos - desiredPos).sqrMagnitude;
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestPos = candidatePos;
                                }
                            }
                        }
                    }

                    // Apply best visible position if found
                    desiredPos = (bestScore < float.MaxValue) ? bestPos : snappedPos;
                }
                else
                {
                    desiredPos = snappedPos;
                }
            }

            // --- Ensure camera doesn't move too far from pivot ---
            Vector3 finalPos;
            if (m_PositionSmoothing > 0f)
            {
                // Smooth camera movement toward desiredPos
                finalPos = Vector3.Lerp(m_Transform.position, desiredPos, m_PositionSmoothing * deltaTime);
            }
            else
            {
                finalPos = desiredPos;
            }

            // Clamp distance from pivot to avoid over-dragging
            Vector3 offsetFromPivot = finalPos - pivotPosition;
            // Caps the result so that, for example, a smoothed position 9 units from the pivot
            // with a maximum of 8 is pulled in to 8 along the same direction.
            if (offsetFromPivot.magnitude > m_MaxDistance)
            {
                finalPos = pivotPosition + offsetFromPivot.normalized * m_MaxDistance;
            }

            // A new random world-space offset is drawn every 1/frequency seconds and held in
            // between, so 30 Hz redraws about every 0.033 s. It fades linearly with the time left:
            // 0.25 s remaining of 0.5 gives half strength.
            if (m_ShakeTimer > 0)
            {
                m_ShakeTimer -= deltaTime;
                m_NextShakeTime -= deltaTime;
                if (m_NextShakeTime <= 0)
                {
                    m_NextShakeTime = 1f / m_ShakeFrequency;
                    m_CurrentShake = new Vector3(UnityEngine.Random.Range(m_ShakeMin.x, m_ShakeMax.x), UnityEngine.Random.Range(m_ShakeMin.y, m_ShakeMax.y), UnityEngine.Random.Range(m_ShakeMin.z, m_ShakeMax.z));
                }
                float strength = Mathf.Clamp01(m_ShakeTimer / m_ShakeDuration);
                finalPos += m_CurrentShake * strength;
            }

            // --- Rotation smoothing ---
            Quaternion finalRot = m_PositionSmoothing > 0f
            ? Quaternion.Lerp(m_Transform.rotation, rot, m_PositionSmoothing * deltaTime)
            : rot;

            // Recoil is added after smoothing, so its kick isn't damped by the position and
            // rotation Lerps.
            Recoil(deltaTime, ref finalPos, ref finalRot);

            m_Transform.SetPositionAndRotation(finalPos, finalRot);
        }

        /// <summary>
        /// A two-stage response: the current offset and rotation chase their targets, while the
        /// targets decay toward zero and identity, which gives a kick and then a return.
        /// LerpUnclamped lets the position overshoot when deltaTime × speed exceeds 1.
        /// </summary>
        private void Recoil(float deltaTime, ref Vector3 finalCamPos, ref Quaternion finalCamRot)
        {
            m_CurrentRecoilPos = Vector3.LerpUnclamped(m_CurrentRecoilPos, m_TargetRecoilPos, deltaTime * m_RecoilPositionSpeed);
            m_TargetRecoilPos = Vector3.Lerp(m_TargetRecoilPos, Vector3.zero, deltaTime * m_RecoilPositionReturnSpeed);

            // The recoil offset is in camera-local axes, read from the transform as it stood
            // before this update writes it.
            finalCamPos += m_Transform.TransformDirection(m_CurrentRecoilPos);

            m_CurrentRecoilRot = Quaternion.Slerp(m_CurrentRecoilRot, m_TargetRecoilRot, deltaTime * m_RecoilRotationSpeed);
            m_TargetRecoilRot = Quaternion.Slerp(m_TargetRecoilRot, Quaternion.identity, deltaTime * m_RecoilRotationReturnSpeed);

            // Pre-multiplying applies the recoil rotation in world space on top of the computed
            // view.
            finalCamRot = m_CurrentRecoilRot * finalCamRot;
        }


        /// <summary>
        /// Decides which shoulder the camera sits on, reads the V toggle and the Comma and Period
        /// peek keys straight from UnityEngine.Input, then eases the offset from the last frame's
        /// value.
        /// </summary>
        private void HandleShoulderSwap(ref float horizontalOffset, float deltaTime)
        {
            if (!m_SmartShoulderSwap)
            {
                return;
            }

            // The automatic choice runs only while aiming and not manually flipped. It probes both
            // shoulders with yaw-only rotation, at the current height and half the normal distance
            // behind the follow point.
            if (m_SmartShoulderSwap && m_CharacterLocomotion.IsAiming && !m_ManuallyFlipped)
            {
                Vector3 rightPos = m_CurrentFollowPosition + Quaternion.Euler(0, m_Yaw, 0) * new Vector3(m_HorizontalOffset, m_CurrentHeight, -m_Distance * 0.5f);
                Vector3 leftPos = m_CurrentFollowPosition + Quaternion.Euler(0, m_Yaw, 0) * new Vector3(-m_HorizontalOffset, m_CurrentHeight, -m_Distance * 0.5f);

                bool rightBlocked = Physics.CheckSphere(rightPos, m_CameraRadius, m_ObstacleLayers);
                bool leftBlocked = Physics.CheckSphere(leftPos, m_CameraRadius, m_ObstacleLayers);

                // Only the right side blocked picks the left; only the left blocked picks the
                // right. When both or neither are blocked, a look position to the character's
                // right (positive dot) also selects the left side.
                if (rightBlocked && !leftBlocked)
                    m_FlipOffset = true;
                else if (leftBlocked && !rightBlocked)
                    m_FlipOffset = false;
                else
                {
                    // fallback: pick shoulder closer to aim direction
                    Vector3 toAim = m_CharacterLocomotion.LookPosition - m_CharacterLocomotion.transform.position;
                    m_FlipOffset = Vector3.Dot(toAim, m_CharacterLocomotion.transform.right) > 0f;
                }
            }

            // V flips both flags, so a second press returns control to the automatic choice while
            // reversing the side again.
            if (Input.GetKeyDown(KeyCode.V))
            {
                m_ManuallyFlipped = !m_ManuallyFlipped;
                m_FlipOffset = !m_FlipOffset;
            }

            horizontalOffset = m_FlipOffset ? -m_HorizontalOffset : m_HorizontalOffset;

            // Comma takes priority over Period when both are held; the result shifts the offset by
            // one peek offset either way.
            m_PeekInput = Input.GetKey(KeyCode.Comma) ? -1f : Input.GetKey(KeyCode.Period) ? 1f : 0f;
            horizontalOffset += m_PeekInput * m_PeekOffset;

            // --- Smooth horizontal offset ---
            if (m_OffsetSmoothingSpeed > 0)
                horizontalOffset = Mathf.Lerp(m_LastHorizontalOffset, horizontalOffset, deltaTime * m_OffsetSmoothingSpeed);

            // Store last offset for smoothing
            m_LastHorizontalOffset = horizontalOffset;
        }

        /// <summary>
        /// Applies camera shake
        /// </summary>
        /// <param name="shakeMin">The minimum shake value</param>
        /// <param name="shakeMax">The maximum shake value</param>
        /// <param name="duration">The duration of the shake</param>
        /// <param name="frequency">The frequency of the shake</param>
        public void ApplyShake(Vector3 shakeMin, Vector3 shakeMax, float duration, float frequency = 30f)
        {
            // Restarts the shake from full strength; a zero m_NextShakeTime draws a fresh sample
            // on the next update, and a duration of zero or less never lets the shake branch run.
            m_ShakeDuration = duration;
            m_ShakeMin = shakeMin;
            m_ShakeMax = shakeMax;
            m_ShakeFrequency = frequency;
            m_ShakeTimer = duration;
            m_NextShakeTime = 0f;
        }

        /// <summary>
        /// Applies camera recoil
        /// </summary>
        /// <param name="positionAmount">The position amount</param>
        /// <param name="rotationAmount">The rotation amount</param>
        /// <param name="positionSpeed">The position speed</param>
        /// <param name="rotationSpeed">The rotation speed</param>
        /// <param name="positionReturnSpeed">The position return speed</param>
        /// <param name="rotationReturnSpeed">The rotation return speed</param>
        /// <param name="stackPosition">Whether to stack the position</param>
        /// <param name="stackRotation">Whether to stack the rotation</param>
        public void ApplyRecoil(Vector3 positionAmount, Vector3 rotationAmount, float positionSpeed, float rotationSpeed, float positionReturnSpeed, float rotationReturnSpeed, bool stackPosition, bool stackRotation)
        {
            // These speeds overwrite the earlier ones for any recoil still settling.
            m_RecoilPositionSpeed = positionSpeed;
            m_RecoilRotationSpeed = rotationSpeed;
            m_RecoilPositionReturnSpeed = positionReturnSpeed;
            m_RecoilRotationReturnSpeed = rotationReturnSpeed;

            // For positive amounts, x and y range both ways, while z always falls between 0 and
            // −z, pushing the camera back along its local forward.
            Vector3 targetPos = new Vector3(
                UnityEngine.Random.Range(-positionAmount.x, positionAmount.x),
                UnityEngine.Random.Range(-positionAmount.y, positionAmount.y),
                UnityEngine.Random.Range(0f, -positionAmount.z)
                );
            if (stackPosition)
            {
                m_TargetRecoilPos += targetPos;
            }
            else
            {
                m_TargetRecoilPos = targetPos;
            }

            // X picks between full and half strength, always negative, so the view kicks upward.
            // Each axis is taken from the camera as it stands at the time of the call.
            Quaternion rotationX = Quaternion.AngleAxis(UnityEngine.Random.Range(-rotationAmount.x, -rotationAmount.x * 0.5f), m_Transform.right);
            Quaternion rotationY = Quaternion.AngleAxis(UnityEngine.Random.Range(-rotationAmount.y, rotationAmount.y), m_Transform.up);
            Quaternion rotationZ = Quaternion.AngleAxis(UnityEngine.Random.Range(-rotationAmount.z, rotationAmount.z), m_Transform.forward);

            // Composed so the x kick applies first, then y, then z.
            Quaternion finalRot = rotationZ * rotationY * rotationX;
            if (stackRotation)
            {
                // Stacking composes onto any recoil target not yet decayed, instead of replacing
                // it.
                m_TargetRecoilRot *= finalRot;
            }
            else
            {
                m_TargetRecoilRot = finalRot;
            }
        }

        /// <summary>
        /// Locks camera to pivot position and rotation
        /// </summary>
        /// <param name="pivot">The pivot transform to lock to</param>
        public void LockTo(Transform pivot)
        {
            // Passing null releases the lock, and the next update resumes the normal orbit.
            m_LockedPivot = pivot;
        }

        /// <summary>
        /// Sets the current platform for camera yaw influence
        /// </summary>
        /// <param name="platform">The platform transform to set</param>
        public void SetPlatform(Transform platform)
        {
            // Storing the current yaw makes the first platform delta zero. Clearing always returns
            // to LateUpdate, whatever type was set before.
            m_CurrentPlatform = platform;
            if (platform != null)
            {
                m_UpdateType = UpdateType.FixedUpdate;
                m_LastPlatformYaw = platform.eulerAngles.y; // In world space
            }
            else
            {
                m_UpdateType = UpdateType.LateUpdate;
            }
        }

        /// <summary>
        /// Sets the board source for camera yaw influence and car camera enable
        /// </summary>
        /// <param name="boardSource">The board source to set</param>
        /// <param name="enableCarCamera">Whether to enable car camera</param>
        /// <param name="speedThreshold">The speed threshold for the camera to be more seperated as if in the back of a car/truck</param>
        public void SetBoardSource(BoardSource boardSource, bool enableCarCamera, float speedThreshold = 100f)
        {
            // Negative thresholds are replaced by 100. Setting a board also makes it the platform
            // and moves updates to FixedUpdate, while clearing turns car mode off and restores
            // platform, update type and threshold.
            if (speedThreshold < 0)
            {
                speedThreshold = 100f;
            }
            if (boardSource)
            {
                m_EnableCarCamera = enableCarCamera;
                m_CurrentPlatform = boardSource.Transform;
                m_UpdateType = UpdateType.FixedUpdate;
                m_LastPlatformYaw = m_CurrentPlatform.eulerAngles.y; // In world space
                // Whenever the requested threshold differs from the current one, it is also stored
                // as the value the clearing branch copies back.
                if (speedThreshold != m_SpeedThreshold)
                {
                    m_OriginalSpeedThreshold = speedThreshold;
                }
                m_SpeedThreshold = speedThreshold;
            }
            else
            {
                m_EnableCarCamera = false;
                m_CurrentPlatform = null;
                m_UpdateType = UpdateType.LateUpdate;

                m_SpeedThreshold = m_OriginalSpeedThreshold;
            }
        }

        /// <summary>
        /// Like the normal orbit, but at a fixed standing height with no shoulder swap or lock.
        /// Distance comes from the target's speed, yaw returns to the car's heading after idle
        /// time, and the camera may lead the target by velocity prediction, with no max-distance
        /// cap.
        /// </summary>
        private void UpdateCameraForCar(float deltaTime)
        {
            if (m_FollowTarget == null)
            {
                return;
            }

            float horizontalInput = m_PlayerInput.HorizontalLook * m_InputMultiplier;
            float verticalInput = m_PlayerInput.VerticalLook * m_InputMultiplier;

            // Track input timer: if any look input, reset timer, otherwise accumulate
            if (Mathf.Abs(horizontalInput) > 0.01f || Mathf.Abs(verticalInput) > 0.01f)
            {
                m_CarYawSnapTimer = 0f;
                m_CamInputActive = true;
            }
            else
            {
                m_CarYawSnapTimer += deltaTime;
                m_CamInputActive = false;
            }

            m_Yaw += horizontalInput * m_YawSpeed * deltaTime;

            // If no look input for long enough, snap camera yaw to the car yaw
            if (!m_CamInputActive && m_CarYawSnapTimer >= m_CarYawSnapDelay)
            {
                float carYaw = m_FollowTarget.eulerAngles.y;
                m_Yaw = Mathf.LerpAngle(m_Yaw, carYaw, m_CarYawSnapSpeed * deltaTime);
            }

            // Update pitch from input
            m_Pitch -= verticalInput * m_PitchSpeed * deltaTime;
            m_Pitch = Mathf.Clamp(m_Pitch, m_MinPitch, m_MaxPitch);

            // Build rotation from yaw and clamped pitch
            Quaternion yawRot = Quaternion.Euler(m_Pitch, m_Yaw, 0f);

            // Horizontal offset around central orbit
            Vector3 zoomOffset = yawRot * new Vector3(m_HorizontalOffset, 0f, 0f);

            // Pivot at car head with vertical offset
            Vector3 pivot = m_FollowTarget.position + Vector3.up * m_StandHeight + zoomOffset;

            // Distance based on speed (velocity magnitude)
            Vector3 estimatedVelocity = (m_FollowTarget.position - m_LastTargetPosition) / deltaTime;
            float speed = estimatedVelocity.magnitude;

            float normalizedSpeed = Mathf.Clamp01(speed / m_SpeedThreshold);
            float targetDistance = Mathf.Lerp(m_Distance, m_MaxDistance, normalizedSpeed);

            m_CurrentDistance = Mathf.Lerp(m_CurrentDistance, targetDistance, deltaTime * m_DistanceSmoothingSpeed);

            // Desired camera position behind the pivot
            Vector3 desiredPos = pivot + yawRot * new Vector3(0f, 0f, -m_CurrentDistance);

            // Obstacle avoidance from pivot
            Vector3 dir = (desiredPos - pivot).normalized;
            if (Physics.SphereCast(
                    pivot,
                    m_CameraRadius,
                    dir,
                    out RaycastHit hit,
                    m_CurrentDistance,
                    m_ObstacleLayers,
                    QueryTriggerInteraction.Ignore)
                && hit.transform.root != m_CharacterLocomotion?.Transform)
            {
                float safeDistance = Mathf.Clamp(hit.distance, m_CameraMinDistance, m_CurrentDistance);
                Vector3 snappedPos = pivot + dir * safeDistance;
                if (!Physics.Linecast(pivot, snappedPos, m_ObstacleLayers, QueryTriggerInteraction.Ignore))
                {
                    desiredPos = snappedPos;
                }
                else if (m_UseSmartCollision)
                {
                    Vector3 bestPos = snappedPos;
                    float bestScore = float.MaxValue;

                    for (int ring = 1; ring <= m_CollisionSearchRings; ring++)
                    {
                        float radius = ring * m_CollisionSearchStep;
                        for (int i = 0; i < m_CollisionSamplesPerRing; i++)
                        {
                            float angle = i * Mathf.PI * 2f / m_CollisionSamplesPerRing;
                            Vector3 offset = new Vector3(
                                Mathf.Cos(angle) * radius,
                                Mathf.Sin(angle) * radius,
                                0f
                            );
                            Vector3 worldOffset = m_Transform.TransformDirection(offset);

                            Vector3 candidatePos = desiredPos + worldOffset;
                            if (!Physics.Linecast(pivot, candidatePos, m_ObstacleLayers, QueryTriggerInteraction.Ignore))
                            {
                                float score = (candidatePos - desiredPos).sqrMagnitude;
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestPos = candidatePos;
                                }
                            }
                        }
                    }
                    desiredPos = (bestScore < float.MaxValue) ? bestPos : snappedPos;
                }
                else
                {
                    desiredPos = snappedPos;
                }
            }

            // Unlike normal mode, shake is added before prediction and smoothing, so those steps
            // soften it.
            if (m_ShakeTimer > 0)
            {
                m_ShakeTimer -= deltaTime;
                m_NextShakeTime -= deltaTime;
                if (m_NextShakeTime <= 0)
                {
                    m_NextShakeTime = 1f / m_ShakeFrequency;
                    m_CurrentShake = new Vector3(UnityEngine.Random.Range(m_ShakeMin.x, m_ShakeMax.x), UnityEngine.Random.Range(m_ShakeMin.y, m_ShakeMax.y), UnityEngine.Random.Range(m_ShakeMin.z, m_ShakeMax.z));
                }
                float strength = Mathf.Clamp01(m_ShakeTimer / m_ShakeDuration);
                desiredPos += m_CurrentShake * strength;
            }

            // Pulls the camera toward a point ahead of the target by velocity × m_PredictionAmount
            // seconds, with the shoulder offset but without height or distance.
            if (m_PredictionAmount > 0)
            {
                // Predicted target position: current pivot + estimated velocity * prediction time
                Vector3 predictedPivot = m_FollowTarget.position + estimatedVelocity * m_PredictionAmount;

                // Blend desiredPos with the predicted pivot position
                desiredPos = Vector3.Lerp(desiredPos, predictedPivot + zoomOffset, m_PredictionAmount * deltaTime);
            }

            // Final smoothing toward desiredPos
            float smooth = m_CarPositionSmoothing;
            Vector3 finalPos = smooth > 0f ? Vector3.Lerp(m_Transform.position, desiredPos, smooth * deltaTime) : desiredPos;
            // Rotation eases with the same factor as position, and both snap when
            // m_CarPositionSmoothing is zero.
            Quaternion finalRot = smooth > 0f ? Quaternion.Lerp(m_Transform.rotation, yawRot, smooth * deltaTime) : yawRot;

            Recoil(deltaTime, ref finalPos, ref finalRot);
            m_Transform.SetPositionAndRotation(finalPos, finalRot);

            // Recorded after everything else so the next car update measures velocity across
            // exactly one step.
            m_LastTargetPosition = m_FollowTarget.position;
        }
    }
}
