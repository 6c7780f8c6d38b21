/*
 * Draws a character's beat as one mote per earned stack circling the hip, with two rings beneath,
 * and moves them with the body each frame. The rhythm component creates it through Attach, calls
 * Step when stacks rise, and calls Leave to fade it out. LateUpdate reads the stack count and
 * decay charge from the rhythm to place, size, tint and fade every part. Any exception destroys
 * the instance and sets a static flag, so every later Attach returns null while the beat itself
 * keeps counting. The visual destroys its parts' objects in OnDestroy.
 */
using GojoSatoruMod.Shared;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Todo's beat shown at the hip: one mote per stack circling the body, with two rings beneath.
    internal sealed class TodoBeatVisual : MonoBehaviour
    {
        /// <summary>
        /// The whole ring of motes advances 72 degrees per second, so one full turn takes 5
        /// seconds.
        /// </summary>
        private const float SpinDegrees = 72f;
        /// <summary>
        /// After Leave, visibility falls from 1 to 0 over this many seconds.
        /// </summary>
        private const float LeaveSeconds = 0.4f;
        private static readonly Color Warm = new Color(1f, 0.66f, 0.36f, 1f);
        /// <summary>
        /// Shared by every instance; once Break sets it, Attach refuses to build any more visuals.
        /// </summary>
        private static bool disabled;

        /// <summary>
        /// One slot per possible stack: mote i is shown while shown &gt; i.
        /// </summary>
        private readonly TodoFxPart[] motes = new TodoFxPart[TodoRhythm.MaximumStacks];
        private TodoRhythm rhythm;
        private CharacterBody body;
        private TodoFxPart band;
        private TodoFxPart skirt;
        /// <summary>
        /// Passed as the ring seed; the skirt uses seed + 19 so the two rings do not share one.
        /// </summary>
        private int seed;
        /// <summary>
        /// Frozen at its last value while leaving, so the fading motes keep their count.
        /// </summary>
        private int shown;
        private float roll;
        /// <summary>
        /// Below zero means not leaving; from zero up it counts seconds since Leave.
        /// </summary>
        private float leaving = -1f;
        /// <summary>
        /// The colour state last applied, so Recolour runs only when the count crosses
        /// HealFromStack.
        /// </summary>
        private bool healing;
        private bool broken;

        internal static TodoBeatVisual Attach(TodoRhythm owner, CharacterBody who)
        {
            if (disabled || !owner || !who) return null;
            // Starts at the feet; Draw moves it to the hip every frame.
            var host = new GameObject("TodoBeat") { transform = { position = who.footPosition } };
            var visual = host.AddComponent<TodoBeatVisual>();
            visual.rhythm = owner; visual.body = who; visual.seed = who.GetInstanceID();
            try { visual.Build(); }
            catch (System.Exception exception) { visual.Break(exception); return null; }
            return visual;
        }

        private void Build()
        {
            var colour = TodoFx.Colour;
            for (int i = 0; i < motes.Length; i++)
            {
                // Every mote starts hidden and is shown once its stack is earned.
                motes[i] = TodoFx.Flare("TodoBeatMote", transform.position, colour,
                    size: 0.3f, spin: (i % 2 == 0 ? 1f : -1f) * (55f + i * 9f));
                motes[i]?.Item.SetActive(false);
            }

            band = TodoFx.Part("TodoBeatBand", transform.position, Quaternion.identity, colour,
                JujutsuFxLayer.Secondary);
            skirt = TodoFx.Part("TodoBeatSkirt", transform.position, Quaternion.identity, colour,
                JujutsuFxLayer.Accent);
        }

        // Each earned stack pings; the full beat also gets a light and embers.
        internal void Step(int before, int now)
        {
            // Only a rise in stacks pings; drops show up through Draw's count instead.
            if (broken || now <= before || !body) return;
            try
            {
                float radius = JujutsuFxScale.BodyRadius(body);
                Vector3 centre = Hip(radius);
                bool full = now >= TodoRhythm.MaximumStacks;
                // The ping reaches 3.4 body radii on a full beat and 2.1 otherwise.
                TodoFx.Ping(centre, Hue(now), radius * (full ? 3.4f : 2.1f), full ? 0.55f : 0.34f);
                JujutsuMotes.Burst(centre, Vector3.up, Hue(now), radius, JujutsuMoteKind.Sparkle, full ? 18 : 7);
                if (!full) return;
                JujutsuFxLights.Borrow(centre, Color.Lerp(Warm, Color.white, 0.4f), 6f, radius * 5f, 0.14f);
                JujutsuMotes.Burst(centre, Vector3.up, Warm, radius, JujutsuMoteKind.Ember, 12);
            }
            catch (System.Exception exception) { Break(exception); }
        }

        // Fades the visual out rather than removing it at once.
        internal void Leave()
        {
            // Only the first call starts the timer; later calls do not restart the fade.
            if (leaving < 0f) leaving = 0f;
        }

        private void LateUpdate()
        {
            if (broken) return;
            // If the body is gone, the visual is removed at once, without a fade.
            if (!body) { Destroy(gameObject); return; }
            try { Draw(); }
            catch (System.Exception exception) { Break(exception); }
        }

        private void Draw()
        {
            float visible = 1f;
            if (leaving >= 0f)
            {
                leaving += Time.deltaTime;
                visible = 1f - JujutsuEase.OutCubic(Mathf.Clamp01(leaving / LeaveSeconds));
                // Once the fade reaches 0.4 seconds, visibility is 0 and the object destroys
                // itself.
                if (visible <= 0.001f) { Destroy(gameObject); return; }
            }
            else shown = rhythm ? rhythm.Stacks : 0;

            float radius = JujutsuFxScale.BodyRadius(body);
            Vector3 centre = Hip(radius);
            transform.position = centre;
            roll += SpinDegrees * Time.deltaTime;
            // The beat dims as it nears its next decay.
            float charge = rhythm ? rhythm.Charge : 1f;
            // A charge of 0 gives full strength and a charge of 1 gives 0.28. That is then
            // flickered and multiplied by the leave fade.
            float strength = Mathf.Lerp(1f, 0.28f, JujutsuEase.OutCubic(charge))
                * JujutsuEase.FlickerScaled(Time.time, 0.82f, 6.5f) * visible;

            // From the healing stack on, the colours turn warm.
            bool healsNow = shown >= TodoRhythm.HealFromStack;
            if (healsNow != healing) { healing = healsNow; Recolour(); }
            // The orbit widens with the count: 1.2 radii at one stack and 1.45 at six.
            float orbit = radius * (1.15f + 0.05f * shown);
            for (int i = 0; i < motes.Length; i++)
            {
                var mote = motes[i];
                if (mote == null || !mote.Alive) continue;
                bool earned = i < shown;
                if (mote.Item.activeSelf != earned) mote.Item.SetActive(earned);
                if (!earned) continue;
                // Each mote is offset by 60 degrees, so six motes sit evenly around the circle.
                float angle = (roll + i * 60f) * Mathf.Deg2Rad;
                float rise = Mathf.Sin(angle * 2f + i) * radius * 0.12f;
                mote.Place(centre + new Vector3(Mathf.Cos(angle) * orbit, rise, Mathf.Sin(angle) * orbit));
                // The base size of 0.28 radii is scaled between 0.72 and 1.1 by strength.
                mote.Scale(Vector3.one * (radius * 0.28f * Mathf.Lerp(0.72f, 1.1f, strength)));
                mote.Envelope(strength);
            }

            Band(band, orbit, radius * 0.1f, strength * 0.85f, seed);
            // The skirt is wider, a little further out and fainter than the band.
            Band(skirt, orbit * 1.06f, radius * 0.3f, strength * 0.55f, seed + 19);
        }

        private void Band(TodoFxPart part, float orbit, float width, float alpha, int ringSeed)
        {
            if (part == null || !part.Alive || !part.Mesh) return;
            // Both rings hide while no stack is shown.
            bool any = shown > 0;
            if (part.Item.activeSelf != any) part.Item.SetActive(any);
            if (!any) return;
            part.Place(transform.position);
            // The inner edge is kept at least 0.02. For example, an orbit of 1 and a width of 0.3
            // give an inner edge of 0.7 and an outer edge of 1.12.
            JujutsuFxMesh.Ring(part.Mesh, Mathf.Max(0.02f, orbit - width), orbit + width * 0.4f,
                new Color(1f, 1f, 1f, 0.08f), Color.white, new Color(1f, 1f, 1f, 0f), 36, 0.5f,
                ringSeed, null);
            part.Envelope(alpha);
        }

        private void Recolour()
        {
            var hue = Hue(shown);
            for (int i = 0; i < motes.Length; i++) motes[i]?.Retint(hue, TodoFx.TodoGlow);
            band?.Retint(TodoFx.Tinted(hue, JujutsuFxLayer.Secondary), 1.6f);
            skirt?.Retint(TodoFx.Tinted(hue, JujutsuFxLayer.Accent), 0.55f);
        }

        // Below the healing stack the beat keeps Todo's colour; from it on, it warms.
        private Color Hue(int count) =>
            count < TodoRhythm.HealFromStack ? TodoFx.Colour : Color.Lerp(TodoFx.Colour, Warm, 0.62f);

        /// <summary>
        /// The hip sits 1.05 body radii above the feet.
        /// </summary>
        private Vector3 Hip(float radius) => body.footPosition + Vector3.up * (radius * 1.05f);

        private void Break(System.Exception exception)
        {
            broken = true;
            // The warning is logged once for all instances, because the static flag is set here.
            if (!disabled)
            {
                disabled = true;
                Plugin.Log?.LogWarning($"beat: draw failed visual=off beat=unaffected ex={exception}");
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            for (int i = 0; i < motes.Length; i++)
                if (motes[i] != null && motes[i].Alive) Destroy(motes[i].Item);
            if (band != null && band.Alive) Destroy(band.Item);
            if (skirt != null && skirt.Alive) Destroy(skirt.Item);
        }
    }
}
