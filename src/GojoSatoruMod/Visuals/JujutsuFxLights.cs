/*
 * Keeps a list of the lights it made and prunes destroyed ones before each request. A new light is
 * made only below the cap; it dims along the sequence and is destroyed with its object after
 * seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxLights
    {
        private const int MostAtOnce = 8;
        private static readonly List<Light> lit = new List<Light>();

        // A short point-light flash fading out over `seconds`; at most eight are lit at once, more are skipped.
        internal static void Borrow(Vector3 at, Color colour, float intensity, float range, float seconds)
        {
            lit.RemoveAll(light => !light);
            // At the cap, the flash is dropped rather than queued.
            if (lit.Count >= MostAtOnce) return;
            var item = new GameObject("JujutsuLight") { transform = { position = at } };
            var light = item.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            lit.Add(light);
            JujutsuFxSequence.Run(seconds).While(t =>
            {
                // Intensity falls as 1 - OutCubic, so it drops fast. At t = 0.5 it is an eighth of
                // the start value.
                if (light) light.intensity = intensity * (1f - JujutsuEase.OutCubic(t));
            });
            Object.Destroy(item, seconds);
        }
    }
}
