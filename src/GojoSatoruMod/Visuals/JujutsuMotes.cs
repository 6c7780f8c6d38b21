using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal enum JujutsuMoteKind { Spark, Lift, Rise, Sparkle, Ember, Residue, Stone, Drift, Blast }

    // Particle motes: one-shot bursts thrown along a direction, and emitters carried by an object.
    internal static class JujutsuMotes
    {
        // Per kind: lifetime (s), reach (share of the radius a mote travels), size (share of the radius), count when 0
        // is asked for (and motes a second for an attached emitter).
        private static readonly Vector4[] Profiles =
        {
            new Vector4(0.35f, 1.2f, 0.05f, 12f), // Spark
            new Vector4(0.9f, 0.8f, 0.08f, 10f),  // Lift
            new Vector4(1.2f, 0.6f, 0.1f, 8f),    // Rise
            new Vector4(0.5f, 0.9f, 0.06f, 8f),   // Sparkle
            new Vector4(1f, 0.7f, 0.07f, 8f),     // Ember
            new Vector4(1.4f, 0.3f, 0.05f, 6f),   // Residue
            new Vector4(0.8f, 0.9f, 0.14f, 8f),   // Stone
            new Vector4(0.7f, 0.8f, 0.07f, 8f),   // Drift
            new Vector4(0.45f, 1.4f, 0.1f, 14f)   // Blast
        };

        private static Material material;

        internal static void Burst(Vector3 at, Vector3 direction, Color colour, float radius, JujutsuMoteKind kind, int count)
        {
            var profile = Profiles[(int)kind];
            var system = Make("JujutsuMotes " + kind, colour, radius, profile.x, profile);
            var item = system.gameObject;
            item.transform.SetPositionAndRotation(at, Aim(direction));
            var main = system.main;
            main.loop = false;
            main.duration = profile.x;
            var emission = system.emission;
            emission.enabled = false;
            system.Emit(count > 0 ? count : (int)profile.w);
            Object.Destroy(item, profile.x + 0.1f);
        }

        // A continuous emitter on parent whose motes live `seconds`; stopped (and let go) by Stop.
        internal static ParticleSystem Attach(Transform parent, Color colour, float seconds, JujutsuMoteKind kind)
        {
            if (!parent) return null;
            var profile = Profiles[(int)kind];
            var system = Make("JujutsuMotes " + kind, colour, 1f, Mathf.Max(0.05f, seconds), profile);
            system.transform.SetParent(parent, false);
            system.transform.localRotation = Aim(Vector3.up);
            var main = system.main;
            main.loop = true;
            var emission = system.emission;
            emission.rateOverTime = profile.w;
            system.Play();
            return system;
        }

        // Stops emitting and detaches the system, so the motes already out finish before it goes.
        internal static void Stop(ParticleSystem system)
        {
            if (!system) return;
            system.Stop();
            system.transform.SetParent(null, true);
            Object.Destroy(system.gameObject, system.main.startLifetime.constant + 0.1f);
        }

        private static ParticleSystem Make(string name, Color colour, float radius, float life, Vector4 profile)
        {
            var item = new GameObject(name);
            var system = item.AddComponent<ParticleSystem>();
            var renderer = item.GetComponent<ParticleSystemRenderer>();
            if (!renderer) renderer = item.AddComponent<ParticleSystemRenderer>();
            if (!material) material = JujutsuFxMaterials.CreateLayerMaterial("matJujutsuMote", Color.white, JujutsuFxLayer.CoreFlare, JujutsuFxTextures.Dot);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.PrepareRenderer(renderer);
            radius = Mathf.Max(0.2f, radius);
            var main = system.main;
            main.startColor = colour;
            main.startLifetime = life;
            main.startSpeed = radius * profile.y / life;
            main.startSize = radius * profile.z;
            return system;
        }

        private static Quaternion Aim(Vector3 direction)
            => direction.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(direction) : Quaternion.identity;
    }
}
