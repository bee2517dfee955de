/*
 * A networked vehicle shooter that turns configured parts around one local axis each, either
 * toward a custom look position or from the player's look input, and periodically reports each
 * part's angle to the server. Update opens a send window once the update interval has passed,
 * calls Rotate, runs the base shooter update and then closes the window, so Rotate sends at most
 * one RPC per part per window. The server-side RPC validates the index and angle, applies the same
 * min/max limits and sets the part's rotation.
 */
using System;
using System.Collections.Generic;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    [RequireComponent(typeof(AudioSource))]
    public class VehicleWeapon : ShooterBase
    {
        #region Public Enums

        public enum Axis
        {
            X,
            Y,
            Z
        }

        public enum AxisInput
        {
            Horizontal,
            Vertical
        }

        #endregion Public Enums

        #region Public Classes

        /// <summary>
        /// Describes one part to rotate: which input drives it, the local axis it turns around, its
        /// speed in degrees per second at full input and optional angle limits.
        /// </summary>
        [Serializable]
        public class ObjectToRotate
        {
            #region Public Constructors

            public ObjectToRotate()
            {
                m_AxisInput = AxisInput.Horizontal;
                m_AxisToRotateAround = Axis.Y;
                m_Speed = 50f;
            }

            #endregion Public Constructors

            #region Public Properties

            public Transform TransformToRotate
            {
                get { return m_TransformToRotate; }
            }

            public AxisInput AxisInput
            {
                get { return m_AxisInput; }
            }

            public Axis AxisToRotateAround
            {
                get { return m_AxisToRotateAround;}
            }

            /// <summary>
            /// x is the minimum and y the maximum angle in degrees; a component left at 0 disables
            /// that side of the limit, so (0, 45) caps only the upper end.
            /// </summary>
            public Vector2 LimitMinMaxAngle
            {
                get { return m_LimitMinMaxAngle; }
            }
            public float Speed
            {
                get { return m_Speed; }
            }

            /// <summary>
            /// The accumulated angle about the chosen axis; it is the only rotation state kept,
            /// since each update rebuilds localRotation from it with the other axes at zero.
            /// </summary>
            public float CurrentAxisAngle { get; set; }

            #endregion Public Properties

            #region Private Serialized Fields

            [SerializeField]
            private Transform m_TransformToRotate;
            [SerializeField]
            private AxisInput m_AxisInput;
            [SerializeField]
            private Axis m_AxisToRotateAround = Axis.Y;
            [SerializeField]
            private Vector2 m_LimitMinMaxAngle = Vector2.zero;
            [SerializeField]
            private float m_Speed = 50f;

            #endregion Private Serialized Fields
        }

        #endregion Public Classes

        #region Public Properties

        /// <summary>
        /// Assigning a point also switches Rotate from input-driven turning to aiming every part at
        /// that point.
        /// </summary>
        public Vector3 CustomLookPosition
        {
            set
            {
                m_CustomLookPos = value;
                m_UseCustomLookPosition = true;
            }
        }

        public List<ObjectToRotate> ObjectsToRotate
        {
            get { return m_ObjectsToRotate; }
        }

        #endregion Public Properties

        #region Protected Methods

        protected override void Awake()
        {
            base.Awake();

            for (int i = 0; i < m_ObjectsToRotate.Count; i++)
            {
                m_ObjectsToRotate[i].CurrentAxisAngle = 0f;
            }
        }

        public override void Register(GameObject player,  FenmeVio.UltraGameCore.CharacterController.Camera.CameraController cameraController)
        {
            base.Register(player, cameraController);
        }

        public override void OnNetworkSpawn()
        {
            Initialize();
            if (m_UpdateRate < 0)
            {
                // A negative update rate means one send per network tick, e.g. a tick rate of 30
                // gives about 0.033 seconds.
                m_UpdateRate = 1f / NetworkManager.NetworkTickSystem.TickRate;
            }
            m_NextUpdateTime = Time.time + m_UpdateRate;
        }

        protected override void Update()
        {
            if (m_Owner == null)
            {
                return;
            }

            // When m_HasClientToServerTransforms is set no send window opens; otherwise, once the
            // interval has passed, m_CanNetworkUpdate stays true for this frame only and is
            // cleared after base.Update.
            if (!m_HasClientToServerTransforms && Time.time >= m_NextUpdateTime)
            {
                m_CanNetworkUpdate = true;
                m_NextUpdateTime = Time.time + m_UpdateRate;
            }

            Rotate();

            base.Update();
            m_CanNetworkUpdate = false;
        }

        private void Rotate()
        {
            //Do nothing if there are not any object to rotate.
            if (m_ObjectsToRotate == null || (m_ObjectsToRotate != null && m_ObjectsToRotate.Count < 1))
            {
                return;
            }

            if (m_UseCustomLookPosition)
            {
                for (int i = 0; i < m_ObjectsToRotate.Count; i++)
                {
                    ObjectToRotate objectToRotate = m_ObjectsToRotate[i];
                    Transform lookTransform = objectToRotate.TransformToRotate;
                    // The target is moved into the part's local space and its coordinate on the
                    // rotation axis is zeroed, which projects it onto the plane the part turns in,
                    // so LookAt turns it only around that axis; a Y-axis turret, for example,
                    // ignores the target's height.
                    Vector3 relative = lookTransform.InverseTransformPoint(m_CustomLookPos);
                    relative[(int)objectToRotate.AxisToRotateAround] = 0;
                    Vector3 newPos = lookTransform.TransformPoint(relative);
                    lookTransform.LookAt(newPos, lookTransform.up);

                    // localEulerAngles reports 0 to 360, so a small turn one way reads as, say,
                    // 350 rather than -10; ClampAngle handles that wrap.
                    objectToRotate.CurrentAxisAngle = lookTransform.localEulerAngles[((int)objectToRotate.AxisToRotateAround)];
                    if (objectToRotate.LimitMinMaxAngle.x != 0 || objectToRotate.LimitMinMaxAngle.y != 0)
                    {
                        objectToRotate.CurrentAxisAngle = ClampAngle(objectToRotate.CurrentAxisAngle, objectToRotate.LimitMinMaxAngle.x,  objectToRotate.LimitMinMaxAngle.y);

                        // With limits, the rotation is rebuilt from the clamped angle alone,
                        // resetting the other two local axes to zero.
                        Vector3 euler = Quaternion.identity.eulerAngles;
                        euler[(int)objectToRotate.AxisToRotateAround] = objectToRotate.CurrentAxisAngle;
                        lookTransform.localRotation = Quaternion.identity * Quaternion.Euler(euler);
                    }

                    if (m_CanNetworkUpdate == true)
                    {
                        UpdateObjectToRotateAxisServerRpc(i, objectToRotate.CurrentAxisAngle);
                    }
                }
            }
            else
            {
                m_HorizontalInput = m_CharacterLocomotion.PlayerInput.HorizontalLook;
                
                // Top-down mode zeroes vertical look so parts driven by vertical input hold their
                // angle.
                if (!m_IsTopDownMode)
                {
                    m_VerticalInput = m_CharacterLocomotion.PlayerInput.VerticalLook;
                }
                else
                {
                    m_VerticalInput = 0;
                }

                float angleDelta;

                for (int i = 0; i < m_ObjectsToRotate.Count; i++)
                {
                    ObjectToRotate rotateObject = m_ObjectsToRotate[i];
                    Transform   transformToRotate = rotateObject.TransformToRotate;
                    float currentAxisAngle = rotateObject.CurrentAxisAngle;

                    if (rotateObject.AxisInput == AxisInput.Horizontal)
                    {
                        // Example: full input 1 over a 0.02 second frame with speed 50 adds 1
                        // degree.
                        angleDelta = m_HorizontalInput * Time.deltaTime * rotateObject.Speed;
                        currentAxisAngle += angleDelta;
                    }
                    else if (rotateObject.AxisInput == AxisInput.Vertical)
                    {
                        // Vertical input is negated, so positive vertical look decreases the angle
                        // about the axis.
                        angleDelta = -m_VerticalInput * Time.deltaTime * rotateObject.Speed;
                        currentAxisAngle += angleDelta;
                    }

                    // Limits are compared against the raw accumulated angle, not a wrapped one:
                    // with limits (-30, 45) an angle of 50 becomes 45 and -40 becomes -30.
                    if (rotateObject.LimitMinMaxAngle.y != 0 && currentAxisAngle > rotateObject.LimitMinMaxAngle.y)
                    {
                        currentAxisAngle = rotateObject.LimitMinMaxAngle.y;
                    }

                    if (rotateObject.LimitMinMaxAngle.x != 0 && currentAxisAngle < rotateObject.LimitMinMaxAngle.x)
                    {
                        currentAxisAngle = rotateObject.LimitMinMaxAngle.x;
                    }

                    rotateObject.CurrentAxisAngle = currentAxisAngle;

                    Vector3 euler = Quaternion.identity.eulerAngles;
                    euler[(int)rotateObject.AxisToRotateAround] = currentAxisAngle;
                    transformToRotate.localRotation = Quaternion.identity * Quaternion.Euler(euler);
                    
                    if (m_CanNetworkUpdate == true)
                    {
                        UpdateObjectToRotateAxisServerRpc(i, currentAxisAngle);
                    }
                }
            }
        }

        /// <summary>
        /// A client instructs the server to update the rotation of an object.
        /// </summary>
        /// <param name="index">Index in list of the object to rotate.</param>
        /// <param name="angle">The localangle the object should be set to.</param>
        [ServerRpc(RequireOwnership = false)]
        private void UpdateObjectToRotateAxisServerRpc(int index, float angle)
        {
            // Any client may call this, so the index is range-checked before use.
            if (m_ObjectsToRotate == null || index < 0 || index >= m_ObjectsToRotate.Count)
            {
                return;
            }

            // NaN or infinite angles are dropped rather than applied, so the stored angle stays
            // finite.
            if (float.IsNaN(angle) || float.IsInfinity(angle))
            {
                return;
            }

            ObjectToRotate objectToRotate = m_ObjectsToRotate[index];
            Vector2 limitMinMaxAngle = objectToRotate.LimitMinMaxAngle;
            // The same one-sided limit rules as input mode apply here, so the server clamps
            // whatever the client sent.
            if (limitMinMaxAngle.y != 0 && angle > limitMinMaxAngle.y)
            {
                angle = limitMinMaxAngle.y;
            }

            if (limitMinMaxAngle.x != 0 && angle < limitMinMaxAngle.x)
            {
                angle = limitMinMaxAngle.x;
            }

            objectToRotate.CurrentAxisAngle = angle;
            Vector3 euler = Quaternion.identity.eulerAngles;
            euler[(int)objectToRotate.AxisToRotateAround] = angle;
            objectToRotate.TransformToRotate.localRotation = Quaternion.identity * Quaternion.Euler(euler);
        }

        /// <summary>
        /// Wraps the angle and both limits into -180 to 180 before clamping: 350 becomes -10 and
        /// passes limits (-30, 45), while 200 becomes -160 and is clamped to -30.
        /// </summary>
        protected float ClampAngle(float angle, float min, float max)
        {
            //Change ange to 0-360 range
            angle = NormalizeAngle(angle);
            //Change to -180 to 180 range
            if (angle > 180f)
            {
                angle -= 360f;
            }
            else if (angle < -180f)
            {
                angle += 360f;
            }
            //Clamp angle between -180 and 180
            min = NormalizeAngle(min);
            if (min > 180f)
            {
                min -= 360f;
            }
            else if (min < -180f)
            {
                min += 360f;
            }
            max = NormalizeAngle(max);
            if (max > 180f)
            {
                max -= 360f;
            }
            else if (max < -180f)
            {
                max += 360f;
            }
            return Mathf.Clamp(angle, min, max);
        }

        protected float NormalizeAngle(float angle)
        {
            // Brings the angle into 0 to 360 by whole turns; -30 gives 330 and 725 gives 5, while
            // exactly 360 is left as is and ClampAngle then maps it to 0.
            while (angle > 360)
            {
                angle -= 360;
            }
            while (angle < 0)
            {
                angle += 360;
            }
            return angle;
        }

        #endregion Protected Methods

        #region Protected Serialized Fields

        [Tooltip("Objects that should rotate to simulate mechanics.")]
        [SerializeField]
        protected List<ObjectToRotate> m_ObjectsToRotate = new List<ObjectToRotate>();

        #endregion Protected Serialized Fields

        #region Private Serialized Fields

        /// <summary>
        /// Seconds between angle sends to the server; any negative value is replaced on network
        /// spawn with the length of one tick.
        /// </summary>
        [SerializeField]
        private float m_UpdateRate = -1f;

        #endregion Private Serialized Fields

        #region Private Fields

        private bool m_UseCustomLookPosition;
        private Vector3 m_CustomLookPos;
        
        private float m_HorizontalInput;
        private float m_VerticalInput;
        private bool m_IsTopDownMode;

        private float m_NextUpdateTime;
        /// <summary>
        /// True only during a frame whose send window is open; Rotate sends an RPC per part only
        /// then.
        /// </summary>
        private bool m_CanNetworkUpdate;

        #endregion Private Fields
    }
}
