/*
 * Draws a non-gameplay preview of a throw's flight path, with a marker where the path stops. Aim
 * creates the effect parts when any are missing, then Trace samples the solved flight, cuts it at
 * the first world hit, and passes the points to Draw and Face. The path list, ribbon width and
 * chase phase are static, so every instance shares them. Hide only deactivates the parts so they
 * can be reused; OnDestroy destroys them.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>Display-only dots on the throw's collision path.</summary>
    internal sealed class TodoThrowPreview : MonoBehaviour
    {
        /// <summary>
        /// Number of samples along the flight. The path can hold one more point than this, because
        /// the origin is stored first.
        /// </summary>
        private const int Points = 26;
        private const float BodyWidth = 0.24f;
        private const float MarkRadius = 1.1f;
        private const float ChaseRate = 0.75f;

        /// <summary>
        /// Set in Draw and read by Chase through SpineOf, so the highlight moves along the ribbons
        /// over time.
        /// </summary>
        private static float chasePhase;

        /// <summary>
        /// The three ribbons line up by index with the layers in Build and the width scales in
        /// Draw.
        /// </summary>
        private readonly TodoFxPart[] ribbons = new TodoFxPart[3];
        private TodoFxPart mark;
        private TodoFxPart glow;
        private bool built;

        internal static TodoThrowPreview Attach(RoR2.CharacterBody body)
        {
            // Returns the body's existing preview if it has one, so calling this again does not
            // stack components.
            if (!body) return null;
            TodoThrowPreview preview = body.GetComponent<TodoThrowPreview>();
            return preview ? preview : body.gameObject.AddComponent<TodoThrowPreview>();
        }

        internal void Aim(RoR2.CharacterBody body, Ray aim, float reach = TodoBoogieWoogie.ThrowRange)
        {
            if (!body) { Hide(); return; }
            // If building or tracing throws, the error is logged and the parts are hidden; the
            // throw itself is not affected.
            try
            {
                Build();
                Trace(body, aim, reach);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"preview: draw failed throw=unaffected ex={exception}");
                Hide();
            }
        }

        private void Trace(RoR2.CharacterBody body, Ray aim, float reach)
        {
            Vector3 from  = TodoBoogieWoogie.ThrowOrigin(body);
            Vector3 aimAt = TodoBoogieWoogie.ThrowDestination(aim, reach);
            // Solve returns a launch vector and, through seconds, a flight time. Sample uses both
            // to find each point.
            Vector3 launch = TodoStoneFlight.Solve(from, aimAt, out float seconds);

            path.Clear();
            path.Add(from);
            Vector3 at = from;
            Vector3 normal = Vector3.up;
            bool blocked = false;
            for (int i = 0; i < Points; i++)
            {
                // u runs from 1/26 up to 26/26, so the last sample lands at the full flight time.
                // The origin is already in the path.
                float u = (i + 1f) / Points;
                // After a hit, to equals at, so the rest of the loop adds no points.
                Vector3 to = blocked ? at : TodoStoneFlight.Sample(from, launch, seconds * u);
                // Checks only the world layer and ignores triggers. The first segment that hits
                // anything ends the path at the hit point.
                if (!blocked && Physics.Linecast(at, to, out RaycastHit hit, RoR2.LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                {
                    to = hit.point;
                    normal = hit.normal;
                    blocked = true;
                }
                // Skips points within 0.001 units of the previous one, because 1e-6 is that
                // distance squared.
                if ((to - at).sqrMagnitude > 1e-6f) path.Add(to);
                at = to;
            }
            // A path with fewer than two points cannot form a ribbon.
            if (path.Count < 2) { Hide(); return; }
            // The end point is the hit point with its surface normal, or the last sample with up
            // as the normal.
            Face(at, normal);
            Draw();
        }

        private void Draw()
        {
            Camera cam = Camera.main;
            Vector3 toward = cam ? cam.transform.forward : Vector3.up;
            chasePhase = Time.time * ChaseRate;
            // With the 0.24 base width, these give a 0.624 outer ribbon, a 0.24 core and a 0.0816
            // inner ribbon.
            float[] widthScales = { 2.6f, 1f, 0.34f };
            for (int r = 0; r < ribbons.Length; r++)
            {
                TodoFxPart part = ribbons[r];
                if (part == null || !part.Alive || !part.Mesh) continue;
                Wake(part);
                // WidthOf reads this static field while Ribbon runs, so it must be set before each
                // ribbon is drawn.
                ribbonWidth = BodyWidth * widthScales[r];
                JujutsuFxMesh.Ribbon(part.Mesh, path, toward, WidthOf, EdgeOf, SpineOf);
                part.Envelope(r == 1 ? 0.95f : 0.8f);
            }
        }

        private void Face(Vector3 at, Vector3 normal)
        {
            if (mark != null && mark.Alive)
            {
                Wake(mark);
                mark.Place(at + normal * 0.06f);
                // Turns the ring's up axis to match the surface normal, so the ring lies flat on
                // the surface that was hit.
                mark.Aim(Quaternion.FromToRotation(Vector3.up, normal));
                mark.Envelope(JujutsuEase.FlickerScaled(Time.time, 0.72f, 5f));
            }
            if (glow != null && glow.Alive)
            {
                Wake(glow);
                glow.Place(at + normal * 0.25f);
                glow.Envelope(JujutsuEase.FlickerScaled(Time.time, 0.6f, 3.7f));
            }
        }

        private static void Wake(TodoFxPart part)
        {
            if (part != null && part.Alive && !part.Item.activeSelf) part.Item.SetActive(true);
        }

        private static float Chase(float t)
        {
            // Makes three waves along t that shift with the phase. Cubing the wave sharpens the
            // peaks, so alpha stays between 0.42 and 1; for example, a wave of 0.5 gives 0.4925.
            float wave = 0.5f + 0.5f * Mathf.Sin((Mathf.Clamp01(t) * 3f - chasePhase) * Mathf.PI * 2f);
            return Mathf.Clamp01(0.42f + 0.58f * wave * wave * wave);
        }

        /// <summary>The cached pool stays hot; only the dots leave the screen.</summary>
        internal void Hide()
        {
            // Before the first Build there are no parts to hide.
            if (!built) return;
            for (int i = 0; i < ribbons.Length; i++) Sleep(ribbons[i]);
            Sleep(mark);
            Sleep(glow);
        }

        private static void Sleep(TodoFxPart part)
        {
            if (part != null && part.Alive && part.Item.activeSelf) part.Item.SetActive(false);
        }

        private void OnDisable() => Hide();

        private void Build()
        {
            // Rebuilds only when some part is missing or dead. Live parts are kept.
            if (built && Standing()) return;
            // Set before the parts are created so the Hide call at the end of this method acts on
            // them.
            built = true;
            Color tint = TodoFx.Colour;
            JujutsuFxLayer[] layers = { JujutsuFxLayer.WindingIn, JujutsuFxLayer.Core, JujutsuFxLayer.InsideIn };
            for (int i = 0; i < ribbons.Length; i++)
            {
                if (ribbons[i] == null || !ribbons[i].Alive)
                    ribbons[i] = TodoFx.Part("TodoThrowArc" + layers[i], Vector3.zero, Quaternion.identity,
                        tint, layers[i], JujutsuFxTextures.Streak, 0f);
            }
            if (mark == null || !mark.Alive)
            {
                mark = TodoFx.Part("TodoThrowMark", Vector3.zero, Quaternion.identity, tint, JujutsuFxLayer.Core, null, 0f);
                if (mark != null && mark.Mesh)
                    JujutsuFxMesh.Ring(mark.Mesh, 0.0132f * 60f, MarkRadius,
                        new Color(1f, 1f, 1f, 0.12f), Color.white, new Color(1f, 1f, 1f, 0f), 36, 0.4f, 7);
            }
            if (glow == null || !glow.Alive) glow = TodoFx.Flare("TodoThrowMarkGlow", Vector3.zero, tint, 1.43f, 22f, 0f);
            // New parts stay hidden until Trace draws them.
            Hide();
        }

        private bool Standing()
        {
            for (int i = 0; i < ribbons.Length; i++)
                if (ribbons[i] == null || !ribbons[i].Alive) return false;
            return mark != null && mark.Alive && glow != null && glow.Alive;
        }

        private void OnDestroy()
        {
            for (int i = 0; i < ribbons.Length; i++) Drop(ribbons[i]);
            Drop(mark);
            Drop(glow);
        }

        private static void Drop(TodoFxPart part)
        {
            // Unlike Hide, this destroys the parts' objects so they do not outlive the component.
            if (part != null && part.Alive) UnityEngine.Object.Destroy(part.Item);
        }

        /// <summary>
        /// Shared by all instances and cleared at the start of each Trace.
        /// </summary>
        private static readonly List<Vector3> path = new List<Vector3>(Points + 1);
        private static float ribbonWidth = BodyWidth;

        /// <summary>
        /// The width narrows from full size at t=0 to 28% at t=1, following an out-cubic curve.
        /// </summary>
        private static readonly Func<float, float> WidthOf =
            t => ribbonWidth * Mathf.Lerp(1f, 0.28f, JujutsuEase.OutCubic(Mathf.Clamp01(t)));
        /// <summary>
        /// The edges are fully transparent and the spine's alpha comes from Chase, which gives the
        /// ribbon a soft glowing centre line.
        /// </summary>
        private static readonly Func<float, Color> EdgeOf = _ => new Color(1f, 1f, 1f, 0f);
        private static readonly Func<float, Color> SpineOf = t => new Color(1f, 1f, 1f, Chase(t));
    }
}
