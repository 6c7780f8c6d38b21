using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // One mesh with its own material, tint and glow.
    internal sealed class TodoFxPart
    {
        internal readonly GameObject Item;
        internal readonly Mesh Mesh;
        internal readonly Material Material;
        private Color tint;
        private float glow;

        internal TodoFxPart(GameObject item, Mesh mesh, Material material, Color partTint, float partGlow)
        {
            Item = item; Mesh = mesh; Material = material; tint = partTint; glow = partGlow;
        }

        /// <summary>
        /// Uses Unity's object truth test, so it turns false once Item is destroyed.
        /// </summary>
        internal bool Alive => Item;

        /// <summary>
        /// Only stores the values; they take effect at the next Envelope call.
        /// </summary>
        internal void Retint(Color newTint, float newGlow) { tint = newTint; glow = newGlow; }

        internal void Envelope(float alpha)
        {
            if (!Material) return;
            JujutsuFxMaterials.SetEnvelope(Material, tint, alpha, glow);
        }

        internal void Place(Vector3 position)
        {
            if (Item) Item.transform.position = position;
        }

        internal void Aim(Quaternion rotation)
        {
            if (Item) Item.transform.rotation = rotation;
        }

        internal void Scale(Vector3 scale)
        {
            if (Item) Item.transform.localScale = scale;
        }
    }

    // Holds a runtime mesh and destroys it together with the object that owns it.
    internal sealed class TodoMeshKeeper : MonoBehaviour
    {
        private Mesh mesh;

        /// <summary>
        /// The kept mesh is destroyed in OnDestroy, tying its lifetime to this component's object.
        /// </summary>
        internal void Own(Mesh owned) { mesh = owned; }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }
}
