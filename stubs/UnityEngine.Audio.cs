// Stand-in for the Unity engine's audio module (AudioClip, AudioSource, filters, mixer groups):
// sources mix their clips per frame at 48 kHz into OnAudioFilterRead; nothing reaches a speaker.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        // Stand-in-only: the game stand-in creates its mixer groups by name.
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>
    /// Fixed at 48000 in this stub, whereas Unity reports the rate the audio output actually runs
    /// at.
    /// </summary>
    public static class AudioSettings { public static int outputSampleRate => 48000; }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0]; // interleaved frames
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
            c.name = name; return c;
        }
        // Offsets are in frames; data longer than the clip wraps around its start, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
        internal float Sample(int frame, int channel) => data[frame * channels + channel % channels];
    }

    /// <summary>
    /// This stub keeps the cutoff and resonance values but filters nothing, unlike Unity's low-pass
    /// filter, which removes high frequencies from the source's output.
    /// </summary>
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
        public float lowpassResonanceQ { get; set; } = 1;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        sealed class Voice { public AudioClip clip; public double cursor; public float scale; public bool shot; }
        [NonSerialized] List<Voice> voices = new List<Voice>();
        [NonSerialized] bool awoke;
        static readonly Dictionary<Type, MethodInfo> filters = new Dictionary<Type, MethodInfo>();

        // Unity counts one-shots as playing too.
        public bool isPlaying => voices.Count > 0;
        public void Play()
        {
            voices.RemoveAll(v => !v.shot);
            if (clip) voices.Insert(0, new Voice { clip = clip, scale = 1 });
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip) voices.Add(new Voice { clip = clip, scale = volumeScale, shot = true }); }
        public void Stop() => voices.Clear();

        // One frame of output: every voice advances Step seconds at pitch, resampled (linear) to the
        // output rate, mixed at volume into the first voice's channel layout, then filtered.
        internal override void Tick()
        {
            if (!awoke) { awoke = true; if (playOnAwake && clip && !isPlaying) Play(); }
            voices.RemoveAll(v => !v.clip);
            if (voices.Count == 0) return;
            // The buffer takes the first clip's channel count here, where Unity's matches the
            // output speaker layout; spatialBlend, distances, rolloff, doppler and the mixer group
            // are ignored, though Unity applies them, and OnAudioFilterRead runs from the frame
            // update instead of Unity's audio thread.
            int rate = AudioSettings.outputSampleRate, frames = (int)Math.Round(rate * PlayerLoop.Step), ch = voices[0].clip.channels;
            var data = new float[frames * ch];
            foreach (var v in voices)
            {
                var c = v.clip; double inc = pitch * c.frequency / rate; float gain = mute ? 0 : volume * v.scale;
                for (int f = 0; f < frames && v.cursor < c.samples; f++, v.cursor += inc)
                {
                    int i = (int)v.cursor, j = Math.Min(i + 1, c.samples - 1); float t = (float)(v.cursor - i);
                    for (int k = 0; k < ch; k++) data[f * ch + k] += (c.Sample(i, k) * (1 - t) + c.Sample(j, k) * t) * gain;
                }
            }
            voices.RemoveAll(v => v.cursor >= v.clip.samples);
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                if (!b || !b.enabled) continue;
                var m = Filter(b.GetType());
                try { m?.Invoke(b, new object[] { data, ch }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
        static MethodInfo Filter(Type type)
        {
            if (filters.TryGetValue(type, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            return filters[type] = m;
        }
    }
}
