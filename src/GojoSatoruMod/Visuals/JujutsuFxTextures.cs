/*
 * Builds two small procedural textures on first use and caches them. Each pixel is white and takes
 * its alpha from a function of the pixel centre's u and v, both in 0..1, so the material supplies
 * the tint.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxTextures
    {
        private static Texture2D streak;
        private static Texture2D dot;

        // Soft along its length (u, stretched over a line) and brightest down its middle (v).
        internal static Texture2D Streak => streak ? streak : streak = Make("texJujutsuStreak", 64, 16,
            (u, v) => Mathf.Sqrt(Mathf.Sin(u * Mathf.PI)) * Square(1f - Mathf.Abs(2f * v - 1f)));

        // A round soft glow for flares and motes.
        internal static Texture2D Dot => dot ? dot : dot = Make("texJujutsuDot", 32, 32,
            (u, v) => Square(Mathf.Clamp01(1f - 2f * Mathf.Sqrt(Square(u - 0.5f) + Square(v - 0.5f)))));

        /// <summary>
        /// Squaring an alpha value sharpens its falloff: 0.5 becomes 0.25.
        /// </summary>
        private static float Square(float x) => x * x;

        private static Texture2D Make(string name, int width, int height, System.Func<float, float, float> alpha)
        {
            // Clamp keeps a faded edge from sampling the opposite edge. DontUnloadUnusedAsset
            // keeps the cached texture from being unloaded while the static field still points at
            // it.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { name = name, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var pixels = new Color[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    pixels[y * width + x] = new Color(1f, 1f, 1f, alpha((x + 0.5f) / width, (y + 0.5f) / height));
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
