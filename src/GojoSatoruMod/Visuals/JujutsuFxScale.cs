using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Sizes for effects, following the body's model scale.
    internal static class JujutsuFxScale
    {
        // Metres at model scale 1, scaled by the body's model (its transform's localScale.y); 1 when unknown.
        internal static float Of(CharacterBody body, float metres) => metres * ModelScale(body);

        internal static float BodyRadius(CharacterBody body) => body && body.radius > 0f ? body.radius : Of(body, 0.5f);

        // A damage coefficient read as how heavy a blow looks: 0 for none, half at 400% (the clap's blast), near 1
        // for the heaviest.
        internal static float Weight(float coefficient) => coefficient <= 0f ? 0f : coefficient / (coefficient + 4f);

        internal static Vector3 Core(CharacterBody body) => body ? body.corePosition : Vector3.zero;

        private static float ModelScale(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            float scale = model ? model.localScale.y : 1f;
            return scale > 0f ? scale : 1f;
        }
    }
}
