using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    // Runtime FX materials: the game's cloud-remap FX shader multiplies vertex colour by _TintColor and the main texture.
    internal static class JujutsuFxMaterials
    {
        private const string ShaderName = "Hopoo Games/FX/Cloud Remap";

        internal static Material CreateLayerMaterial(string name, Color colour, JujutsuFxLayer layer, Texture2D texture)
        {
            var material = new Material(Shader.Find(ShaderName)) { name = name, renderQueue = 3000 };
            // Hazes and skirts blend over the scene (they may darken it); everything else adds light.
            var blended = layer == JujutsuFxLayer.MeetFlash || layer == JujutsuFxLayer.Accent || layer == JujutsuFxLayer.Outer;
            material.SetFloat("_SrcBlend", blended ? 5f : 1f);
            material.SetFloat("_DstBlend", blended ? 10f : 1f);
            if (texture) material.mainTexture = texture;
            SetEnvelope(material, colour, 1f, GlowFor(layer));
            return material;
        }

        // The material is destroyed with its owner; nothing ever hands it back.
        internal static void Claim(GameObject owner, Material material)
        {
            if (owner && material) owner.AddComponent<Keeper>().Held = material;
        }

        // The layer's brightness ceiling, an HDR multiplier on its tint.
        internal static float GlowFor(JujutsuFxLayer layer) => layer switch
        {
            JujutsuFxLayer.CoreFlare => 3.4f,
            JujutsuFxLayer.EnergyArc => 2.2f,
            JujutsuFxLayer.MeetFlash => 0.9f,
            JujutsuFxLayer.Secondary => 1.6f,
            JujutsuFxLayer.Accent => 0.55f,
            JujutsuFxLayer.WindingIn => 0.8f,
            JujutsuFxLayer.Core => 2.6f,
            JujutsuFxLayer.InsideIn => 3.2f,
            JujutsuFxLayer.Outer => 0.7f,
            _ => 1.5f
        };

        // Called every frame: changes the material in place.
        internal static void SetEnvelope(Material m, Color tint, float alpha, float glow)
        {
            if (!m) return;
            var colour = tint * glow;
            colour.a = tint.a * Mathf.Clamp01(alpha);
            m.SetColor("_TintColor", colour);
        }

        internal static void PrepareRenderer(Renderer r)
        {
            if (!r) return;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        private sealed class Keeper : MonoBehaviour
        {
            internal Material Held;

            private void OnDestroy()
            {
                if (Held) Destroy(Held);
            }
        }
    }
}
