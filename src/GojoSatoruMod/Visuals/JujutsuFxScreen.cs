using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxScreen
    {
        // A full-screen flash: a quad just in front of the main camera, colour.a its peak opacity, fading over `seconds`.
        internal static void Flash(Color colour, float seconds)
        {
            var camera = Camera.main;
            if (!camera) return;
            var item = JujutsuFxMesh.Dressed("JujutsuScreenFlash", JujutsuPrimitives.Quad, colour, JujutsuFxLayer.MeetFlash, null,
                out Material material);
            material.renderQueue = 4000;
            item.transform.SetParent(camera.transform, false);
            item.transform.localPosition = Vector3.forward * 0.35f;
            item.transform.localScale = Vector3.one * 4f;
            JujutsuFxSequence.Run(seconds).While(t => JujutsuFxMaterials.SetEnvelope(material, colour, 1f - JujutsuEase.InQuad(t), 1f));
            Object.Destroy(item, seconds);
        }
    }
}
