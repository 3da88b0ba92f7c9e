using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MiraVia.Shared
{
    /// <summary>The mod's sounds: clips from samples or from .wav files next to the plug-in, played in 2D.</summary>
    internal static class ModAudio
    {
        private const int Rate = 44100;
        private const int Voices = 8;

        private static GameObject holder;
        private static AudioSource[] voices;
        private static int nextVoice;

        /// <summary>A mono clip at 44100 Hz from samples in -1..1.</summary>
        public static AudioClip FromSamples(string name, float[] samples)
        {
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// The .wav file next to the plug-in (or in its "sounds" folder) as a clip; null when it is absent or cannot
        /// be read.
        /// </summary>
        public static AudioClip LoadWavIfExists(string fileName)
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(fileName))
                {
                    return null;
                }
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path))
                {
                    path = Path.Combine(dir, "sounds", fileName);
                }
                if (!File.Exists(path))
                {
                    return null;
                }
                return ReadWav(Path.GetFileNameWithoutExtension(fileName), File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ses dosyasi okunamadi: " + fileName + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>Plays the clip once in 2D at volume times the game's volume; a null clip does nothing.</summary>
        public static void Play(AudioClip clip, float volume, float pitch = 1f)
        {
            if (clip == null)
            {
                return;
            }
            try
            {
                // Each call takes the next source of a small ring, so calls with different pitches do not cut each
                // other off.
                if (holder == null)
                {
                    holder = new GameObject("MitarelMod_Audio");
                    voices = new AudioSource[Voices];
                    for (int i = 0; i < Voices; i++)
                    {
                        voices[i] = holder.AddComponent<AudioSource>();
                        voices[i].playOnAwake = false;
                        voices[i].spatialBlend = 0f;
                    }
                }
                AudioSource src = voices[nextVoice];
                nextVoice = (nextVoice + 1) % Voices;
                src.clip = clip;
                src.volume = Mathf.Clamp01(volume * GameVolume());
                src.pitch = pitch;
                src.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ses calinamadi: " + e.Message);
            }
        }

        /// <summary>The game's effect volume in 0..1, from the game's settings; 1 without them.</summary>
        public static float GameVolume()
        {
            Settings settings = Settings.Get();
            return settings != null ? Mathf.Clamp01(settings.SfxVolume) : 1f;
        }

        // RIFF/WAVE: PCM 8, 16, 24 or 32 bit, or 32-bit float; any channel count and rate.
        private static AudioClip ReadWav(string name, byte[] data)
        {
            if (data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE")
            {
                throw new InvalidDataException("RIFF/WAVE degil");
            }
            int format = 0, channels = 0, rate = 0, bits = 0, start = -1, length = 0;
            for (int at = 12; at + 8 <= data.Length;)
            {
                string tag = Tag(data, at);
                int size = BitConverter.ToInt32(data, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > data.Length)
                {
                    size = data.Length - body;
                }
                if (tag == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its sub-format.
                    if (format == 0xFFFE && size >= 26)
                    {
                        format = BitConverter.ToUInt16(data, body + 24);
                    }
                }
                else if (tag == "data")
                {
                    start = body;
                    length = size;
                }
                // Chunks are padded to an even size.
                at = body + size + (size & 1);
            }
            int width = bits / 8;
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (start < 0 || channels < 1 || rate < 1 || !(pcm || ieee))
            {
                throw new InvalidDataException("desteklenmeyen bicim " + format + "/" + bits);
            }
            int frames = length / (width * channels);
            if (frames < 1)
            {
                throw new InvalidDataException("ses verisi yok");
            }
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int p = start + i * width;
                switch (ieee ? 0 : bits)
                {
                    case 0: samples[i] = BitConverter.ToSingle(data, p); break;
                    case 8: samples[i] = (data[p] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(data, p) / 32768f; break;
                    case 24: samples[i] = ((data[p] << 8 | data[p + 1] << 16 | data[p + 2] << 24) >> 8) / 8388608f; break;
                    default: samples[i] = BitConverter.ToInt32(data, p) / 2147483648f; break;
                }
            }
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static string Tag(byte[] data, int at)
        {
            return Encoding.ASCII.GetString(data, at, 4);
        }
    }
}
