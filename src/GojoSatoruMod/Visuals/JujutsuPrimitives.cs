using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuPrimitives
    {
        private static Mesh quad;

        // A unit quad in local XY facing -Z, shared by every flare, shard and screen flash (never destroyed).
        internal static Mesh Quad
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "JujutsuQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
                quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad.RecalculateNormals();
                return quad;
            }
        }

        // One camera-facing quad with its own material (destroyed with it), localScale = size, turning spin degrees a
        // second about the view axis. Callers own the scale from then on.
        internal static GameObject Flare(string name, Vector3 position, Color colour, float size, float spin)
        {
            var flare = JujutsuFxMesh.Dressed(name, Quad, colour, JujutsuFxLayer.CoreFlare, JujutsuFxTextures.Dot, out _);
            flare.transform.position = position;
            flare.transform.localScale = Vector3.one * size;
            flare.AddComponent<Spinner>().Spin = spin;
            return flare;
        }

        // Turns to the camera in world space (flares may ride a rotating parent); rotation only, never the scale.
        private sealed class Spinner : MonoBehaviour
        {
            internal float Spin;
            private float roll;

            private void LateUpdate()
            {
                roll += Spin * Time.deltaTime;
                var camera = Camera.main;
                var view = camera ? camera.transform.forward : Vector3.forward;
                var up = camera ? camera.transform.up : Vector3.up;
                transform.rotation = Quaternion.AngleAxis(roll, view) * Quaternion.LookRotation(view, up);
            }
        }
    }
}
