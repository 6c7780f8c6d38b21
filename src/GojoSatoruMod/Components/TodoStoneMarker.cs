/*
 * Draws a spinning mark on its object: a three-layer beam, plus a core flare and a halo parented
 * to it, all pulsing with a flicker that fades over the final seconds. Initialize must run before
 * the first Update, since a zero lifetime destroys the object at once. Once Settle and Rest are
 * called, it adds a floor ring that lasts out the remaining lifetime, periodic pings and embers;
 * OnDestroy removes the ring and stops the embers.
 */
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // The stone's mark: a glowing beam with a core flare and a halo, a floor ring
    // and periodic pings once it has landed.
    internal sealed class TodoStoneMarker : MonoBehaviour
    {
        /// <summary>
        /// The beam runs 2.4 m straight up from the marker's origin in local space.
        /// </summary>
        private const float BeamHeight = 2.4f;
        /// <summary>
        /// Pings repeat every 1.35 s once settled; OnEnable delays the first check to half that,
        /// 0.675 s.
        /// </summary>
        private const float PingSeconds = 1.35f;
        private const float PingLife = 0.7f;

        private TodoFxPart flare;
        private TodoFxPart halo;
        private TodoFxPart floorRing;
        private readonly LineRenderer[] beams = new LineRenderer[3];
        private readonly Material[] beamMaterials = new Material[3];
        private readonly Color[] beamColours = new Color[3];
        private readonly float[] beamGlows = new float[3];
        private ParticleSystem embers;
        private Color colour;
        private float lifetime;
        private float age;
        private float pingAt;
        private bool settled;

        internal void Initialize(Color tint, float seconds)
        {
            lifetime = seconds;
            colour = tint;

            // The flares are parented to the marker so they travel with it.
            flare = TodoFx.Flare("TodoMarkCore", transform.position, tint, 0.85f, 34f);
            halo = TodoFx.Flare("TodoMarkHalo", transform.position, tint, 2.1f, -13f);
            if (halo != null)
            {
                // The halo is shifted 15% toward black so it sits darker than the core flare.
                halo.Retint(Color.Lerp(tint, Color.black, 0.15f), 0.55f);
                halo.Envelope(0.55f);
            }
            // Carry skips a part that is null or no longer alive.
            Carry(flare);
            Carry(halo);

            BuildBeam();
        }

        private void Carry(TodoFxPart part)
        {
            if (part == null || !part.Alive)
            {
                return;
            }

            part.Item.transform.SetParent(transform, false);
            part.Item.transform.localPosition = Vector3.zero;
        }

        internal void Settle()
        {
            settled = true;
            if (floorRing != null && floorRing.Alive)
            {
                Destroy(floorRing.Item);
            }

            // The ring is not parented and lasts lifetime minus age, so it ends with the marker; a
            // second Settle replaces it rather than stacking another.
            floorRing = TodoFx.FloorRing(transform.position, colour, 1.5f, lifetime - age);
        }

        private void BuildBeam()
        {
            JujutsuFxLayer[] layers =
            {
                JujutsuFxLayer.Outer,
                JujutsuFxLayer.Inner,
                JujutsuFxLayer.Core
            };

            float[] baseWidth = { 0.42f, 0.17f, 0.06f };

            for (int index = 0; index < layers.Length; index++)
            {
                GameObject holder = new GameObject("TodoMarkBeam" + layers[index]);
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = Vector3.zero;

                LineRenderer beam = holder.AddComponent<LineRenderer>();
                beam.useWorldSpace = false;
                beam.alignment = LineAlignment.View;
                beam.textureMode = LineTextureMode.Stretch;
                beam.numCapVertices = 2;
                beam.positionCount = 2;
                beam.SetPosition(0, Vector3.zero);
                beam.SetPosition(1, Vector3.up * BeamHeight);
                // Width tapers from full at the base to 6% at the top, easing in.
                beam.widthCurve = JujutsuEase.Curve(
                    t => Mathf.Lerp(1f, 0.06f, JujutsuEase.InQuad(t)));
                beam.widthMultiplier = baseWidth[index];

                // The per-layer colour and glow are stored for Update's envelope, while the
                // material itself is created from the base colour.
                Color layerColour = TodoFx.Tinted(colour, layers[index]);
                Material material = JujutsuFxMaterials.CreateLayerMaterial(
                    "matTodoMarkBeam" + layers[index], colour, layers[index],
                    JujutsuFxTextures.Streak);

                beam.sharedMaterial = material;
                JujutsuFxMaterials.Claim(holder, material);
                JujutsuFxMaterials.PrepareRenderer(beam);

                beams[index] = beam;
                beamMaterials[index] = material;
                beamColours[index] = layerColour;
                beamGlows[index] = JujutsuFxMaterials.GlowFor(layers[index]);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Age counts from the first Update; at the lifetime the whole object goes, including
            // its child beams and carried flares.
            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // 90° per second around world up, one turn every 4 s.
            transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);

            // backing comes from a window over the last 2.2 s of life, and glow is scaled by 1 −
            // InQuad(backing).
            float backing = JujutsuEase.Window(age, lifetime - 2.2f, lifetime);
            float glow = JujutsuEase.FlickerScaled(Time.time, 0.68f, 3.4f)
                * (1f - JujutsuEase.InQuad(backing));

            for (int index = 0; index < beams.Length; index++)
            {
                if (beamMaterials[index])
                {
                    JujutsuFxMaterials.SetEnvelope(
                        beamMaterials[index], beamColours[index], glow, beamGlows[index]);
                }
            }

            flare?.Envelope(glow);
            halo?.Envelope(glow * 0.55f);
            // Mathf.Lerp clamps its factor, so the flare stays between 0.68 and about 0.98 and the
            // halo between about 1.93 and 2.27 whatever glow is.
            flare?.Scale(Vector3.one * (0.85f * Mathf.Lerp(0.8f, 1.15f, glow)));
            halo?.Scale(Vector3.one * (2.1f * Mathf.Lerp(0.92f, 1.08f, glow)));

            // No pings before settling; if pingAt has already passed by then, the first ping fires
            // on the next Update.
            if (!settled || Time.time < pingAt)
            {
                return;
            }

            pingAt = Time.time + PingSeconds;
            Ping();
        }

        private void Ping()
        {
            // Lifted 0.12 m above the marker's origin.
            TodoFx.Ping(transform.position + Vector3.up * 0.12f, colour, 2.6f, PingLife);
        }

        private void OnEnable()
        {
            pingAt = Time.time + PingSeconds * 0.5f;
        }

        private void OnDestroy()
        {
            if (embers)
            {
                JujutsuMotes.Stop(embers);
                embers = null;
            }

            // The floor ring is not a child, so it has to be destroyed here.
            if (floorRing != null && floorRing.Alive)
            {
                Destroy(floorRing.Item);
            }
        }

        // Lingering embers once the mark has landed, attached only once.
        internal void Rest()
        {
            // Keeps a second call from attaching another emitter.
            if (embers)
            {
                return;
            }

            embers = JujutsuMotes.Attach(transform, colour, PingLife,
                JujutsuMoteKind.Residue);
        }
    }
}
