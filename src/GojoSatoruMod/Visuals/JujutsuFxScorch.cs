using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxScorch
    {
        private static Mesh disc;

        // A dark mark of the colour on the ground, fading out over `seconds`; toFloor first drops it onto the world
        // floor below (and lays it along that floor's slope).
        internal static void Mark(Vector3 at, Color colour, float radius, float seconds, bool toFloor)
        {
            var normal = Vector3.up;
            if (toFloor && Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 4f, RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
                normal = hit.normal;
            }
            var tint = Color.Lerp(colour, Color.black, 0.75f);
            tint.a = 0.8f;
            Lay(at, normal, tint, radius, seconds);
        }

        // A disc lying on the surface with the given normal, holding its tint and fading in its last half.
        internal static GameObject Lay(Vector3 at, Vector3 normal, Color tint, float radius, float seconds)
        {
            if (radius <= 0f || seconds <= 0f) return null;
            if (!disc)
            {
                disc = new Mesh { name = "JujutsuScorchDisc", hideFlags = HideFlags.DontUnloadUnusedAsset };
                JujutsuFxMesh.Ring(disc, 0.02f, 1f, Color.white, new Color(1f, 1f, 1f, 0.7f), new Color(1f, 1f, 1f, 0f), 32, 0.5f, 11);
            }
            var up = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            var item = JujutsuFxMesh.Dressed("JujutsuScorch", disc, tint, JujutsuFxLayer.MeetFlash, null, out Material material);
            item.transform.SetPositionAndRotation(at + up * 0.03f, Quaternion.FromToRotation(Vector3.up, up));
            item.transform.localScale = Vector3.one * radius;
            JujutsuFxSequence.Run(seconds).While(t => JujutsuFxMaterials.SetEnvelope(material, tint,
                1f - JujutsuEase.InQuad(JujutsuEase.Window(t, 0.5f, 1f)), 1f));
            Object.Destroy(item, seconds);
            return item;
        }
    }
}
