// Stand-in for Unity's audio (AudioClip, AudioSource, AudioListener, UnityEngine.Audio.AudioMixerGroup): sources keep
// their clip, volume and play position, which advances each frame while they play; no sound is made.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>A blank clip of lengthSamples samples per channel at frequency Hz.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> playingSources = new List<AudioSource>();

        [SerializeField] AudioClip m_Clip;
        [NonSerialized] float playTime;
        [NonSerialized] bool playing;

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => playing;

        /// <summary>Stand-in only: the last clip given to PlayOneShot and how many one-shots were played.</summary>
        [field: NonSerialized] public AudioClip lastOneShot { get; private set; }
        [field: NonSerialized] public int oneShotCount { get; private set; }

        /// <summary>Giving another clip stops the source.</summary>
        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(value, m_Clip)) return;
                Stop();
                m_Clip = value;
            }
        }

        /// <summary>The play position in seconds, within the clip; Play starts from it.</summary>
        public float time { get => playTime; set => playTime = m_Clip == null ? 0f : Mathf.Clamp(value, 0f, m_Clip.length); }

        public void Play()
        {
            if (m_Clip == null) return;
            if (!playing) playingSources.Add(this);
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            playTime = 0f;
            playingSources.Remove(this);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            lastOneShot = clip;
            oneShotCount++;
        }

        /// <summary>Plays the clip from a new object at the position, destroyed when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();

        /// <summary>Moves every playing source on by deltaTime * pitch; at the clip's end a looping source wraps, another stops.</summary>
        internal static void Advance(float deltaTime)
        {
            playingSources.RemoveAll(s => !s || !s.playing);
            foreach (AudioSource s in playingSources.ToArray())
            {
                s.playTime += deltaTime * s.pitch;
                float length = s.m_Clip.length;
                if (s.playTime < length) continue;
                if (s.loop && length > 0f) s.playTime %= length;
                else s.Stop();
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
