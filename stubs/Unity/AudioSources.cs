// Stand-in for UnityEngine (engine) audio: AudioSource settings and play state (no sound is made), AudioClip sample storage, mixer groups.
#nullable disable
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        /// <summary>Audio clock in seconds; the host advances it.</summary>
        public static double dspTime { get; set; }
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[checked(lengthSamples * channels)] };
        }
        /// <summary>Writes interleaved samples starting at sample frame offsetSamples.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || (long)offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(values, 0, data, offsetSamples * channels, values.Length); return true;
        }
        /// <summary>Reads interleaved samples starting at sample frame offsetSamples.</summary>
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || (long)offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(data, offsetSamples * channels, values, 0, values.Length); return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        /// <summary>True from Play/PlayScheduled until Stop.</summary>
        public bool isPlaying { get; private set; }
        /// <summary>
        /// With no playback, isPlaying stays true until Stop, unlike Unity, where it turns false
        /// when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        /// <summary>
        /// The start time is ignored and play begins at once, unlike Unity, which starts at that
        /// dspTime.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        /// <summary>
        /// The end time is ignored here, unlike Unity, which stops the source at that dspTime.
        /// </summary>
        public void SetScheduledEndTime(double time) { }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
