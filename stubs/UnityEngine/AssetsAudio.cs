// Stand-in for Unity's audio (AudioClip, AudioSource): clips keep their samples; sources hold settings and track playing by clip length, playing no sound.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException($"AudioClip {name}: samples, channels and frequency must be positive");
            // The stream flag is ignored here and every clip keeps all its samples in memory,
            // unlike Unity, where a streamed clip is filled through callbacks.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels; if (values == null || at < 0 || at >= data.Length) return false;
            Array.Copy(values, 0, data, at, Math.Min(values.Length, data.Length - at)); return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
        public bool loop, mute, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        // Every PlayOneShot, in order (stand-in only: there is no mixer to hear them).
        public readonly List<(AudioClip clip, float volumeScale)> oneShots = new();
        [NonSerialized] AudioClip playing; [NonSerialized] float startedAt;
        public bool isPlaying => playing != null && playing == clip && (loop || Time.time - startedAt < playing.length);
        public void Play() { playing = clip; startedAt = Time.time; }
        public void Stop() => playing = null;
        // Disabling stops the source; enabling plays it when playOnAwake is set, as Unity does.
        internal override void Toggle(bool on) { if (!on) Stop(); else if (playOnAwake && clip != null) Play(); }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) oneShots.Add((clip, volumeScale)); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio"); go.transform.position = position;
            var source = go.AddComponent<AudioSource>(); source.clip = clip; source.spatialBlend = 1; source.volume = volume; source.Play();
            Destroy(go, clip.length);
        }
    }
}
