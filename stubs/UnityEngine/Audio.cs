// Stand-in for the Unity engine: AudioClip (sample storage), AudioSource (play state, no sound output) and UnityEvent.
using System;

namespace UnityEngine
{
    /// <summary>Interleaved float samples: lengthSamples frames of channels values each.</summary>
    public class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs positive lengthSamples, channels and frequency");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes data from frame offsetSamples on; what runs past the end is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        /// <summary>Reads data.Length values from frame offsetSamples on, wrapping around the end of the clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;

        /// <summary>True from Play until the clip has run out (never for a looping source).</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null || this == null) return false;
                if (loop) return true;
                float p = Math.Abs(pitch);
                return p > 0f && Time.time - startedAt < clip.length / p;
            }
        }

        public void Play()
        {
            playing = clip != null;
            startedAt = Time.time;
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>The mod only makes one and assigns it; no listener is ever added, so there is nothing to call.</summary>
    public class UnityEvent
    {
    }
}
