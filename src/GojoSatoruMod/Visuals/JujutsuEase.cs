using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Easing curves on t in [0,1] (clamped), each 0 at t = 0 and 1 at t = 1 unless said otherwise.
    internal static class JujutsuEase
    {
        internal static float OutCubic(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t;
        }

        internal static float InQuad(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        internal static float OutExpo(float t)
        {
            t = Mathf.Clamp01(t);
            return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
        }

        internal static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        internal static float OutQuint(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t * t * t;
        }

        internal static float OutBack(float t, float overshoot)
        {
            t = Mathf.Clamp01(t) - 1f;
            return 1f + (overshoot + 1f) * t * t * t + overshoot * t * t;
        }

        // A pulse: 0 at both ends, rising fast to 1 at t = peak, then falling away to 0 at t = 1.
        internal static float Snap(float t, float peak)
        {
            t = Mathf.Clamp01(t);
            peak = Mathf.Clamp(peak, 1e-4f, 1f - 1e-4f);
            return t < peak ? OutCubic(t / peak) : 1f - InQuad((t - peak) / (1f - peak));
        }

        // Where x stands between from and to, clamped to [0,1] (also used in seconds).
        internal static float Window(float x, float from, float to)
            => to > from ? Mathf.Clamp01((x - from) / (to - from)) : (x >= to ? 1f : 0f);

        // A breathing level in [floor, 1]: two sines at rate and 1.37 x rate (radians per second) so it never repeats exactly.
        internal static float FlickerScaled(float time, float floor, float rate)
        {
            var wave = 0.5f + 0.25f * (Mathf.Sin(time * rate) + Mathf.Sin(time * rate * 1.37f + 1.3f));
            return Mathf.Lerp(floor, 1f, wave);
        }

        // f sampled at 11 evenly spaced keys over [0,1], for a Line/Trail widthCurve.
        internal static AnimationCurve Curve(Func<float, float> f)
        {
            var keys = new Keyframe[11];
            for (var i = 0; i < keys.Length; i++) keys[i] = new Keyframe(i / 10f, f(i / 10f));
            return new AnimationCurve(keys);
        }
    }
}
