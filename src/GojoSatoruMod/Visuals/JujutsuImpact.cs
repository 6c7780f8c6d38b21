using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Hit effects built from the toolkit's pieces. weight is normalised (about 0..1, see JujutsuFxScale.Weight);
    // black: Black Flash styling (a dark core, red sparks); visualOnly: no sound of its own, for callers that play theirs.
    internal static class JujutsuImpact
    {
        private static readonly Color BlackCore = new Color(0.05f, 0.02f, 0.06f, 0.9f);
        private static readonly Color BlackSpark = new Color(1f, 0.12f, 0.18f, 1f);
        private static readonly Color Soot = new Color(0.07f, 0.06f, 0.06f, 0.75f);
        private static readonly List<(Vector3 at, float radius, float until)> reserved = new List<(Vector3, float, float)>();

        // A hit along direction.
        internal static void Strike(Vector3 at, Vector3 direction, Color colour, float radius, float weight, bool black, bool visualOnly = false)
        {
            Hit(at, direction, colour, radius * 0.6f, radius, Mathf.Clamp01(weight), black, JujutsuMoteKind.Spark, 0.1f);
            if (!visualOnly) JujutsuSfxAssets.PlayMeleeLight(at);
        }

        // A blast all around, with a shake.
        internal static void Detonate(Vector3 at, Color colour, float radius, float weight, bool black, bool visualOnly = false)
        {
            weight = Mathf.Clamp01(weight);
            Hit(at, Vector3.up, colour, radius, radius, weight, black, JujutsuMoteKind.Blast, 0.15f);
            JujutsuFxShake.Tier(at, 0.15f + 0.45f * weight);
            if (!visualOnly) JujutsuSfxAssets.PlayMeleeHeavy(at);
        }

        // The mark a blow leaves on the surface it hit: a soot disc for 4 s. Nothing networked, so a client may call it.
        // reservation: the mark reserves its spot while it lasts, so a later reserving call inside it adds no second mark
        // (a clap's blast and its hits ask for the same spot).
        internal static void Surface(Vector3 at, Vector3 normal, float radius, bool reservation = false)
        {
            const float Seconds = 4f;
            if (reservation)
            {
                reserved.RemoveAll(spot => spot.until <= Time.time);
                foreach (var spot in reserved)
                    if ((spot.at - at).sqrMagnitude < spot.radius * spot.radius) return;
                reserved.Add((at, radius, Time.time + Seconds));
            }
            JujutsuFxScorch.Lay(at, normal, Soot, radius * 0.6f, Seconds);
        }

        private static void Hit(Vector3 at, Vector3 axis, Color colour, float wave, float radius, float weight, bool black,
            JujutsuMoteKind kind, float flash)
        {
            var spark = black ? BlackSpark : colour;
            GojoTechniqueVisuals.CreateBurst(at, black ? BlackCore : colour, wave, 0.2f + 0.15f * weight, GojoTechniqueStyle.AmbientWave, axis);
            JujutsuMotes.Burst(at, axis, spark, radius, kind, 6 + Mathf.RoundToInt(14f * weight));
            JujutsuFxLights.Borrow(at, Color.Lerp(spark, Color.white, 0.4f), 3f + 4f * weight, Mathf.Max(3f, radius * 2.5f), flash);
        }
    }
}
