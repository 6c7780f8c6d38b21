// Stand-in for the Unity engine (UnityEngine): audio clips and sources as plain holders (nothing is heard), written for this project. Not Unity's code.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] pcm = new float[0];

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
            pcm = new float[Math.Max(0, lengthSamples * channels)],
        };

        // Interleaved values from a sample-frame offset, wrapping round as Unity does.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || pcm.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) pcm[(offsetSamples * channels + i) % pcm.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public float volume = 1f;

        public float pitch = 1f;

        public float spatialBlend;

        public bool loop;

        public bool playOnAwake = true;

        public float maxDistance = 500f;

        float startedAt = float.NaN, offset, oneShotsEnd = float.NegativeInfinity;

        float Rate => Math.Max(Math.Abs(pitch), 1e-6f);

        bool ClipPlaying => !float.IsNaN(startedAt) && clip && (loop || (Time.time - startedAt) * Rate < clip.length);

        public bool isPlaying => ClipPlaying || Time.time < oneShotsEnd;

        // Position in the clip; set before Play, it is where Play starts.
        public float time
        {
            get
            {
                if (!ClipPlaying) return offset;
                float at = (Time.time - startedAt) * Rate;
                return clip.length > 0f ? at % clip.length : 0f;
            }
            set
            {
                if (ClipPlaying) startedAt = Time.time - value / Rate;
                else offset = value;
            }
        }

        public void Play()
        {
            startedAt = Time.time - offset / Rate;
            offset = 0f;
        }

        public void Stop()
        {
            startedAt = float.NaN;
            offset = 0f;
            oneShotsEnd = float.NegativeInfinity;
        }
    }
}
