// Stand-in for Unity's ParticleSystem: it keeps whether it plays and its main module's settings, and emits nothing.
using System;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        MinMaxCurve m_StartLifetime = 5f;
        [NonSerialized] bool playing;

        public bool isPlaying => playing;
        public MainModule main => new MainModule(this);

        /// <summary>Plays this system and, by default, the systems under it.</summary>
        public void Play(bool withChildren = true)
        {
            if (!withChildren) { playing = true; return; }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.playing = true;
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxCurve startLifetime { get => system.m_StartLifetime; set => system.m_StartLifetime = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float Evaluate(float time) => constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }
}
