using System;
using System.IO;
using UnityEngine;

namespace GojoSatoruMod
{
    internal static class JujutsuTextures
    {
        // An image file decoded into a named texture; fallback (the fifth argument) is returned when it can't be.
        // `linear`: the file holds data rather than colours, so it is read without sRGB conversion.
        internal static Texture2D Load(string path, string name, TextureWrapMode wrap, bool linear, Texture2D fallback)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = name, wrapMode = wrap };
                if (texture.LoadImage(data))
                {
                    texture.Apply();
                    return texture;
                }
                UnityEngine.Object.Destroy(texture);
            }
            catch (Exception)
            {
                // The caller logs the failure with its own context.
            }
            return fallback;
        }
    }
}
