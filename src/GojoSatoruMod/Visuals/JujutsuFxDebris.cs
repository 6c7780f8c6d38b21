/*
 * Spawns one parent holding count quad shards that share one material, which the parent owns. Each
 * shard gets a fixed random launch velocity, and each tick a sequence places it by the projectile
 * formula rather than by physics, spinning it while the material fades. Destroying the parent
 * after seconds removes the shards and, through Claim, the material.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxDebris
    {
        // `count` tumbling shards thrown along direction (spread over a wide cone) to about the radius within `seconds`,
        // under `gravity` times the world's gravity (0: they drift weightless), fading as they go.
        internal static void Throw(Vector3 at, Vector3 direction, Color colour, float radius, int count, float gravity, float seconds)
        {
            // Makes nothing for a zero or negative count or time.
            if (count <= 0 || seconds <= 0f) return;
            var item = new GameObject("JujutsuDebris") { transform = { position = at } };
            var material = JujutsuFxMaterials.CreateLayerMaterial("matJujutsuDebris", colour, JujutsuFxLayer.Core, null);
            JujutsuFxMaterials.Claim(item, material);
            var heading = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.up;
            var shards = new Transform[count];
            var velocities = new Vector3[count];
            for (var i = 0; i < count; i++)
            {
                var shard = new GameObject("JujutsuDebrisShard").transform;
                shard.SetParent(item.transform, false);
                // Each shard is 6 to 14 percent of the radius and never below 0.05: a radius of 2
                // gives 0.12 to 0.28.
                shard.localScale = Vector3.one * Mathf.Max(0.05f, radius * Random.Range(0.06f, 0.14f));
                shard.gameObject.AddComponent<MeshFilter>().sharedMesh = JujutsuPrimitives.Quad;
                var renderer = shard.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                JujutsuFxMaterials.PrepareRenderer(renderer);
                shards[i] = shard;
                // Adding up to 0.8 of a random unit offset to the heading before normalising makes
                // the cone. The speed is radius times 0.7 to 1.3 over seconds, so a weightless
                // shard ends that far out: radius 5 over 0.5 s gives 7 to 13 m/s.
                velocities[i] = (heading + Random.insideUnitSphere * 0.8f).normalized * (radius * Random.Range(0.7f, 1.3f) / seconds);
            }
            JujutsuFxSequence.Run(seconds).While(t =>
            {
                // t is the elapsed share, so this is the elapsed time in seconds.
                var time = t * seconds;
                for (var i = 0; i < count; i++)
                {
                    // Skips shards destroyed before the sequence ends.
                    if (!shards[i]) continue;
                    // Position is at + v·time + half of gravity times the world's gravity times
                    // time squared, so a gravity of 0 gives a straight line.
                    shards[i].position = at + velocities[i] * time + Physics.gravity * (0.5f * gravity * time * time);
                    // Two full turns per second about the shard's own velocity.
                    shards[i].rotation = Quaternion.AngleAxis(720f * time, velocities[i]);
                }
                JujutsuFxMaterials.SetEnvelope(material, colour, 1f - JujutsuEase.InQuad(t), JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core));
            });
            Object.Destroy(item, seconds);
        }
    }
}
