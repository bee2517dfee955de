// Stand-in for Netcode for GameObjects' NetworkTransform and AnticipatedNetworkTransform: each network tick the pose,
// where it changed, is sent as a new state and the state callback runs; anticipation and smoothing as Netcode does.
using Unity.Netcode;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public struct NetworkTransformState
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
        public Vector3 GetPosition() => Position;
        public Quaternion GetRotation() => Rotation;
    }

    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes { Server, Owner }
        public AuthorityModes AuthorityMode;
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool Interpolate = true;

        NetworkTransformState lastState;
        public bool CanCommitToTransform { get; protected set; }

        protected virtual bool OnIsServerAuthoritative() => AuthorityMode == AuthorityModes.Server;

        protected virtual void Awake() { }

        public override void OnNetworkSpawn()
        {
            CanCommitToTransform = OnIsServerAuthoritative() ? IsServer : IsOwner;
            lastState = CurrentState();
        }

        public override void OnGainedOwnership() => CanCommitToTransform = OnIsServerAuthoritative() ? IsServer : IsOwner;
        public override void OnLostOwnership() => CanCommitToTransform = OnIsServerAuthoritative() ? IsServer : IsOwner;

        /// <summary>Runs once a frame while the transform is spawned.</summary>
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }

        /// <summary>Raised when a new state of the transform has been sent.</summary>
        protected virtual void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState) { }

        NetworkTransformState CurrentState()
            => new NetworkTransformState { Position = transform.position, Rotation = transform.rotation, Scale = transform.localScale };

        /// <summary>Sends the pose as a new state if it changed since the last one (once a network tick).</summary>
        internal void PushState()
        {
            NetworkTransformState state = CurrentState();
            if (state.Position.Equals(lastState.Position) && state.Rotation.Equals(lastState.Rotation) && state.Scale.Equals(lastState.Scale)) return;
            NetworkTransformState old = lastState;
            lastState = state;
            OnNetworkTransformStateUpdated(ref old, ref state);
        }
    }

    public class AnticipatedNetworkTransform : NetworkTransform
    {
        public struct TransformState
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        TransformState anticipated, previousAnticipated, smoothFrom, smoothTo;
        float smoothDuration, smoothTime;

        public TransformState AnticipatedState => anticipated;
        public TransformState PreviousAnticipatedState => previousAnticipated;

        bool Running => NetworkManager != null && NetworkManager.IsListening;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            anticipated = previousAnticipated = new TransformState { Position = transform.position, Rotation = transform.rotation, Scale = transform.localScale };
            smoothDuration = smoothTime = 0f;
        }

        public void AnticipateMove(Vector3 newPosition)
        {
            if (!Running) return;
            transform.position = newPosition;
            anticipated.Position = newPosition;
            previousAnticipated = anticipated;
            smoothDuration = smoothTime = 0f;
        }

        public void AnticipateRotate(Quaternion newRotation)
        {
            if (!Running) return;
            transform.rotation = newRotation;
            anticipated.Rotation = newRotation;
            previousAnticipated = anticipated;
            smoothDuration = smoothTime = 0f;
        }

        void Apply(TransformState state)
        {
            transform.SetPositionAndRotation(state.Position, state.Rotation);
            transform.localScale = state.Scale;
        }

        /// <summary>Eases the anticipated state from one state to another over the given seconds, moving the transform where this side is not the authority.</summary>
        public void Smooth(TransformState from, TransformState to, float durationSeconds)
        {
            if (durationSeconds <= 0f)
            {
                anticipated = previousAnticipated = to;
                Apply(to);
                smoothDuration = smoothTime = 0f;
                return;
            }
            anticipated = previousAnticipated = from;
            if (!CanCommitToTransform) Apply(from);
            smoothFrom = from;
            smoothTo = to;
            smoothDuration = durationSeconds;
            smoothTime = 0f;
        }

        public override void OnUpdate()
        {
            if (smoothTime < smoothDuration)
            {
                smoothTime += Time.deltaTime;
                float pct = Mathf.Min(smoothTime / smoothDuration, 1f);
                anticipated = previousAnticipated = new TransformState
                {
                    Position = Vector3.Lerp(smoothFrom.Position, smoothTo.Position, pct),
                    Rotation = Quaternion.Slerp(smoothFrom.Rotation, smoothTo.Rotation, pct),
                    Scale = Vector3.Lerp(smoothFrom.Scale, smoothTo.Scale, pct),
                };
                if (!CanCommitToTransform) Apply(anticipated);
            }
            base.OnUpdate();
        }

        /// <summary>A sent state becomes the anticipated state; where this side is not the authority it is reanticipated.</summary>
        protected override void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
        {
            previousAnticipated = anticipated;
            anticipated = new TransformState { Position = newState.Position, Rotation = newState.Rotation, Scale = newState.Scale };
            if (!CanCommitToTransform) OnReanticipate(0.0);
        }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Stand-in for Netcode's NetworkAnimator: the animator it keeps in step (one process, nothing to send).</summary>
    public class NetworkAnimator : NetworkBehaviour
    {
        public UnityEngine.Animator Animator { get; set; }
    }
}
