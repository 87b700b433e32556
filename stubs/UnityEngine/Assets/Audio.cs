using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        ACC = 1,
        AIFF = 2,
        IT = 10,
        MOD = 12,
        MPEG = 13,
        OGGVORBIS = 14,
        S3M = 17,
        WAV = 20,
        XM = 21,
        XMA = 22,
        VAG = 23,
        AUDIOQUEUE = 24,
    }

    /// <summary>A sound: name and length only, no sample data (nothing is decoded or played here).</summary>
    public sealed class AudioClip : Object
    {
        private int m_Samples;
        private int m_Channels;
        private int m_Frequency;

        private AudioClip() { }

        /// <summary>Length in seconds (samples / frequency).</summary>
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0F; } }
        public int samples { get { return m_Samples; } }
        public int channels { get { return m_Channels; } }
        public int frequency { get { return m_Frequency; } }

        /// <summary>Makes a clip of lengthSamples samples per channel at frequency Hz (as Unity's AudioClip.Create).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1) throw new System.ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new System.ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples < 0) throw new System.ArgumentException("Length must not be negative.");
            AudioClip c = new AudioClip();
            c.name = name;
            c.m_Samples = lengthSamples;
            c.m_Channels = channels;
            c.m_Frequency = frequency;
            return c;
        }
    }

    /// <summary>
    /// Playback as state: Play/PlayOneShot start the clip, which counts as playing for clip.length seconds of real time
    /// (a looping Play until Stop). A clip of unknown (zero) length ends at once. Stop ends everything.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        private float m_Volume = 1F;
        private bool m_Playing;
        private double m_PlayEnd;
        private readonly List<double> m_OneShotEnds = new List<double>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }

        /// <summary>Clamped to [0, 1], as Unity.</summary>
        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        private static double Now { get { return s_Clock.Elapsed.TotalSeconds; } }

        public bool isPlaying
        {
            get
            {
                double now = Now;
                if (m_Playing && (loop || now < m_PlayEnd)) return true;
                m_Playing = false;
                m_OneShotEnds.RemoveAll(end => end <= now);
                return m_OneShotEnds.Count > 0;
            }
        }

        /// <summary>Restarts the clip from the beginning (nothing happens without a clip).</summary>
        public void Play()
        {
            if (ReferenceEquals(clip, null)) return;
            m_Playing = true;
            m_PlayEnd = Now + clip.length;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (ReferenceEquals(clip, null)) return;
            m_OneShotEnds.Add(Now + clip.length);
        }

        public void Stop()
        {
            m_Playing = false;
            m_OneShotEnds.Clear();
        }
    }
}
