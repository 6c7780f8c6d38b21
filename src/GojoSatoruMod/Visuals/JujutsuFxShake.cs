using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxShake
    {
        private const float Reach = 30f;

        // A camera shake from a point: strength 1 nudges the main camera up to 0.3 m for 0.5 s, less with distance.
        internal static void Tier(Vector3 at, float strength)
        {
            var camera = Camera.main;
            if (!camera || strength <= 0f) return;
            var near = 1f - Mathf.Clamp01(Vector3.Distance(camera.transform.position, at) / Reach);
            if (near <= 0f) return;
            var seconds = 0.15f + 0.35f * Mathf.Clamp01(strength);
            var item = new GameObject("JujutsuShake") { transform = { position = at } };
            var shaker = item.AddComponent<Shaker>();
            shaker.Target = camera.transform;
            shaker.Amplitude = 0.3f * strength * near;
            shaker.Seconds = seconds;
            Object.Destroy(item, seconds);
        }

        // Takes back last frame's nudge before giving the next, so the camera ends where it was.
        private sealed class Shaker : MonoBehaviour
        {
            internal Transform Target;
            internal float Amplitude;
            internal float Seconds;
            private float age;
            private Vector3 given;

            private void LateUpdate()
            {
                if (!Target) return;
                age += Time.deltaTime;
                Target.position -= given;
                given = Random.insideUnitSphere * (Amplitude * (1f - JujutsuEase.OutCubic(age / Seconds)));
                Target.position += given;
            }

            private void OnDestroy()
            {
                if (Target) Target.position -= given;
            }
        }
    }
}
