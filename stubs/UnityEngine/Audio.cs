// Stand-in for the Unity engine (UnityEngine): audio clips and sources as plain holders (nothing is heard), written for this project. Not Unity's code.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
        };

        // Nothing is heard, so the samples are not kept.
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public float volume = 1f;

        public float pitch = 1f;

        public float spatialBlend;

        public bool playOnAwake = true;

        float startedAt = float.NaN;

        // From Play until the clip's length has passed at this pitch.
        public bool isPlaying => !float.IsNaN(startedAt) && clip && (Time.time - startedAt) * Math.Max(Math.Abs(pitch), 1e-6f) < clip.length;

        public void Play() => startedAt = Time.time;
    }
}
