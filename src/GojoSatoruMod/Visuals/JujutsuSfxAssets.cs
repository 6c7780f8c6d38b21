/*
 * Plays a short one-shot 3D sound at a point. It creates a clip per name on first use and caches
 * it by name, then spawns a throwaway AudioSource object that is destroyed once the clip's length
 * has passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The four melee sounds: each is a silent clip of the sound's length, named after it, played at the blow's place.
    internal static class JujutsuSfxAssets
    {
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static void PlayMeleeLight(Vector3 at) => Play("MeleeLight", at, 1f, 0.15f);

        internal static void PlayMeleeHeavy(Vector3 at) => Play("MeleeHeavy", at, 1f, 0.35f);

        internal static void PlayLightWhoosh(Vector3 at, float volume) => Play("LightWhoosh", at, volume, 0.25f);

        internal static void PlayHeavyWhoosh(Vector3 at, float volume) => Play("HeavyWhoosh", at, volume, 0.4f);

        private static void Play(string name, Vector3 at, float volume, float seconds)
        {
            // A clip that is missing or destroyed is rebuilt, so the seconds argument only shapes
            // the clip the first time a name needs one.
            if (!clips.TryGetValue(name, out var clip) || !clip)
            {
                const int Rate = 22050;
                // The sample count is seconds times rate: 0.35 s at 22050 Hz is 7717.5, which
                // rounds to 7718. The clip is mono and not streamed.
                clips[name] = clip = AudioClip.Create(name, Mathf.RoundToInt(seconds * Rate), 1, Rate, false);
            }
            var item = new GameObject("Sound " + name) { transform = { position = at } };
            var source = item.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(volume);
            // A spatialBlend of 1 makes the source fully 3D, so its loudness depends on distance
            // from the listener.
            source.spatialBlend = 1f;
            source.playOnAwake = false;
            source.Play();
            // This waits the clip's full length, which at normal pitch is when a single play ends.
            Object.Destroy(item, clip.length);
        }
    }
}
