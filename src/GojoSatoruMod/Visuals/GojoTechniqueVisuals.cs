/*
 * Builds one shared ring mesh on first use and dresses a new object with it for each burst; a
 * timed sequence grows and fades it, and the object is destroyed when its seconds end.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal enum GojoTechniqueStyle { AmbientWave }

    internal static class GojoTechniqueVisuals
    {
        /// <summary>
        /// Shared by every burst, built once, and kept when unused assets are unloaded.
        /// </summary>
        private static Mesh wave;

        // A ring of light swelling out to the radius across the plane normal to axis, fading over `seconds`.
        internal static GameObject CreateBurst(Vector3 at, Color colour, float radius, float seconds, GojoTechniqueStyle style, Vector3 axis)
        {
            // Makes nothing and returns null for a zero or negative radius or time.
            if (radius <= 0f || seconds <= 0f) return null;
            if (!wave)
            {
                wave = new Mesh { name = "GojoAmbientWave", hideFlags = HideFlags.DontUnloadUnusedAsset };
                JujutsuFxMesh.Ring(wave, 0.72f, 1f, new Color(1f, 1f, 1f, 0.1f), Color.white, new Color(1f, 1f, 1f, 0f), 48, 0.4f, 3);
            }
            // An axis of near-zero length falls back to world up.
            var normal = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.up;
            var item = JujutsuFxMesh.Dressed("GojoBurst " + style, wave, colour, JujutsuFxLayer.EnergyArc, null, out Material material);
            item.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, normal));
            // Starts at a fifth of the radius and grows on OutExpo. With radius 10, it starts at 2
            // and is about 9.75 at t = 0.5.
            item.transform.localScale = Vector3.one * (radius * 0.2f);
            var glow = JujutsuFxMaterials.GlowFor(JujutsuFxLayer.EnergyArc);
            JujutsuFxSequence.Run(seconds).While(t =>
            {
                if (!item) return;
                item.transform.localScale = Vector3.one * (radius * Mathf.Lerp(0.2f, 1f, JujutsuEase.OutExpo(t)));
                // Alpha falls as 1 - t squared.
                JujutsuFxMaterials.SetEnvelope(material, colour, 1f - JujutsuEase.InQuad(t), glow);
            });
            Object.Destroy(item, seconds);
            return item;
        }
    }
}
