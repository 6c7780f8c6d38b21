/*
 * Builds short-lived glowing effects for one technique: portal circles, gather rings, seals, catch
 * strikes, ground waves, floor rings and pings. Each entry point checks Resting(), creates mesh or
 * flare parts through Part and Flare, draws the starting state with apply(0), then hands the same
 * callback to JujutsuFxSequence.Run so it redraws every frame. Part and Flare return null when the
 * world-effect budget is spent, which is why later uses are null-guarded. Ground-hugging rings
 * share the static lift fields with the LiftOf callback, so those fields are set just before a
 * mesh rebuild and cleared after it. Any exception starts a rest period during which every entry
 * point does nothing.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Presentation for one technique's magic: every glowing shape is a mesh or a flare
    /// with a timed lifetime, animated by a sequence. Gameplay happens elsewhere; a failure here only
    /// rests the effects for a while and leaves gameplay alone.
    /// </summary>
    internal static class TodoFx
    {
        /// <summary>
        /// Seconds each portal's parts live and its sequence runs; the timed snap and wake events
        /// are fractions of it.
        /// </summary>
        private const float PortalLife = 0.62f;
        /// <summary>
        /// Portal time share at which a departing portal's plates meet and the snap fires. It is
        /// also reused as the alpha factor for MeetFlash tints and the core ring's height factor.
        /// </summary>
        private const float MeetShare = 0.45f;
        /// <summary>
        /// Plate travel span as a fraction of the clamped portal radius.
        /// </summary>
        private const float PlateSpread = 0.95f;
        /// <summary>
        /// Height above the foot at which portal and seal centres sit.
        /// </summary>
        private const float FootLift = 1f;
        /// <summary>
        /// Seconds every entry point stays idle after an exception is caught.
        /// </summary>
        private const float FailureRest = 20f;
        /// <summary>
        /// Claim rejects a new portal that starts within 0.2 s and 0.5 m of one recorded in the
        /// buffer.
        /// </summary>
        private const float RepeatSeconds = 0.2f;
        private const float RepeatDistance = 0.5f;
        /// <summary>
        /// Eight-slot ring buffer of recent portal positions and times; a time of zero marks an
        /// unused slot.
        /// </summary>
        private static readonly Vector3[] recentAt = new Vector3[8];
        private static readonly float[] recentWhen = new float[8];
        /// <summary>
        /// Index of the slot the next claim overwrites, which is the oldest once the buffer has
        /// wrapped.
        /// </summary>
        private static int recentNext;
        /// <summary>
        /// Starts at zero, so nothing rests until Fail moves it forward.
        /// </summary>
        private static float restingUntil;
        /// <summary>
        /// Once set, later failures still start a rest but are not logged again.
        /// </summary>
        private static bool failureLogged;
        /// <summary>
        /// Shared inputs for LiftOf. A null liftField means the ring stays flat.
        /// </summary>
        private static JujutsuGroundField liftField;
        private static float liftReach;
        private static float liftBase;

        /// <summary>White gradient stops for the rings and plates; each part's material supplies the colour.</summary>
        private static readonly Color RingInner = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color RingMiddle = Color.white;
        private static readonly Color RingOuter = new Color(1f, 1f, 1f, 0f);
        private static readonly Color PlateCore = new Color(1f, 1f, 1f, 0.85f);
        private static readonly Color PlateRim = new Color(1f, 1f, 1f, 0f);

        internal static Color Colour => TodoLanguage.Colour;

        /// <summary>Ground distances in this technique are metres at the mod's 1.1 model scale, so they
        /// stand at one enemy's ankle and one shrine's foot alike.</summary>
        internal static float Reach(CharacterBody body, float metres) => JujutsuFxScale.Of(body, metres / 1.1f);

        /// <summary>
        /// CoreFlare moves 78% toward white, and MeetFlash moves 15% toward black with its alpha
        /// scaled by 0.45; other layers pass through unchanged. For example, white at alpha 1 on
        /// MeetFlash becomes (0.85, 0.85, 0.85, 0.45).
        /// </summary>
        internal static Color Tinted(Color colour, JujutsuFxLayer layer)
        {
            var tinted = colour;
            if (layer == JujutsuFxLayer.CoreFlare) tinted = Color.Lerp(colour, Color.white, 0.78f);
            else if (layer == JujutsuFxLayer.MeetFlash) tinted = Color.Lerp(colour, Color.black, 0.15f);
            tinted.a = layer == JujutsuFxLayer.MeetFlash ? colour.a * MeetShare : colour.a;
            return tinted;
        }

        /// <summary>
        /// Returns false for a missing body or a null user list; otherwise it checks whether any
        /// local user's cached body is this one.
        /// </summary>
        internal static bool IsLocalPlayer(CharacterBody who)
        {
            if (!who || LocalUserManager.readOnlyLocalUsersList == null) return false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user != null && user.cachedBody == who) return true;
            return false;
        }

        /// <summary>
        /// The two finger-gun circles: a plate opens from this foot facing its partner and
        /// the rings swell from the meet. The snap brings the burst, shake, light and sparks, plus a
        /// screen flash for the local player; the wake lifts motes and throws debris after it.
        /// </summary>
        internal static void Portal(Vector3 foot, Vector3 partner, bool arriving, float radius, bool forLocalPlayer)
        {
            // Resting is checked before Claim, so a portal suppressed by the rest is never
            // recorded in the repeat buffer.
            if (Resting() || !Claim(foot)) return;
            try { BuildPortal(foot, partner, arriving, radius, forLocalPlayer); }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Creates the flare, three rings and two plates, then drives them all from one per-frame
        /// callback with two timed events.
        /// </summary>
        private static void BuildPortal(Vector3 foot, Vector3 partner, bool arriving, float radius, bool forLocalPlayer)
        {
            // Keeps the radius between 0.6 and 24 so the segment counts and sizes below stay
            // bounded.
            radius = Mathf.Clamp(radius, 0.6f, 24f);
            var centre = foot + Vector3.up * FootLift;
            // The axis points from foot to partner. It falls back to world forward when the two
            // coincide or the distance is absurd.
            var axis = Axis(partner - foot, Vector3.forward);
            // The rings lie across the axis; the near plate faces the partner and the far plate
            // faces away. Steady supplies an up hint that is not parallel to the axis.
            var ringSpin = Quaternion.FromToRotation(Vector3.up, axis);
            var nearSpin = Quaternion.LookRotation(axis, Steady(axis));
            var farSpin = Quaternion.LookRotation(-axis, Steady(axis));
            var colour = Colour;
            // An arriving portal meets at t = 0, so its snap fires at once and its rings swell
            // from the start; a departing one meets at 0.45.
            var meet = arriving ? 0f : MeetShare;
            var life = PortalLife;
            // The seed comes from the centre, so the three rings' jitter differs only by the
            // offsets added to it.
            var seed = Seed(centre);
            // For example, radius 6 gives 18 + 24 = 42 segments, while radius 24 gives 96, which
            // is clamped to 72.
            var segments = Mathf.Clamp(Mathf.RoundToInt(radius * 3f) + 24, 24, 72);

            // The flare spins one way when arriving and the other way when departing.
            var flare = Flare("TodoClapFlare", centre, colour, radius * 0.8f, arriving ? 130f : -95f, life);
            var core = Part("TodoClapRingCore", centre, ringSpin, colour, JujutsuFxLayer.CoreFlare, null, life);
            var ring = Part("TodoClapRingBody", centre, ringSpin, colour, JujutsuFxLayer.EnergyArc, null, life);
            var halo = Part("TodoClapRingHaze", centre, ringSpin, colour, JujutsuFxLayer.MeetFlash, null, life);
            var nearPlate = Part("TodoClapPlateNear", centre, nearSpin, colour, JujutsuFxLayer.EnergyArc, null, life);
            var farPlate = Part("TodoClapPlateFar", centre, farSpin, colour, JujutsuFxLayer.EnergyArc, null, life);
            // The plate cones are built once at unit size; each frame only rescales them and sets
            // their envelope.
            Plate(nearPlate, segments, seed + 5);
            Plate(farPlate, segments, seed + 11);

            var spread = radius * PlateSpread;
            System.Action<float> apply = t =>
            {
                // Two motions per plate: a span that travels and stops, and a reach that tucks in
                // evenly toward nothing.
                var travel = arriving ? JujutsuEase.Window(t, 0f, 0.55f) : JujutsuEase.Window(t, 0f, meet);
                // Arriving plates open out over the first 55% with OutExpo. Departing plates start
                // at full spread and close to nothing by the meet.
                var span = arriving ? spread * JujutsuEase.OutExpo(travel) : spread * (1f - JujutsuEase.InCubic(travel));
                // Arriving plates fade as they travel. Departing plates start at 0.2, brighten
                // toward the meet, then fade out between meet and meet + 0.18.
                var plateAlpha = arriving ? 1f - JujutsuEase.OutCubic(travel)
                    : Mathf.Min(1f, 0.2f + JujutsuEase.InQuad(travel)) * (1f - JujutsuEase.OutCubic(JujutsuEase.Window(t, meet, meet + 0.18f)));
                // The plate radius narrows from 0.62 to 0.18 of the portal radius as travel
                // completes.
                var reach = radius * Mathf.Lerp(0.62f, 0.18f, travel);
                // Every axis is floored at 0.001 so a scale never reaches zero.
                var stretch = new Vector3(Mathf.Max(0.001f, reach), Mathf.Max(0.001f, reach), Mathf.Max(0.001f, span));
                nearPlate?.Scale(stretch);
                farPlate?.Scale(stretch);
                nearPlate?.Envelope(plateAlpha);
                farPlate?.Envelope(plateAlpha);

                var afterMeet = JujutsuEase.Window(t, meet, 1f);
                // The step gate keeps the rings' surge at zero before the meet. With an arriving
                // portal, meet is 0, so the gate is open from the first frame.
                var up = t < meet ? 0f : 1f;
                var swell = radius * JujutsuEase.OutExpo(afterMeet);
                // The ring band thins from 0.34 to 0.06 of the radius as it swells, so it ends as
                // a thin wide line.
                var height = radius * Mathf.Lerp(0.34f, 0.06f, JujutsuEase.OutCubic(afterMeet));
                var surge = up * JujutsuEase.Snap(afterMeet, 0.11f);
                // The three rings share one swell but use different bands, seeds and brightness,
                // giving a core, a body and a wider haze.
                Ring(core, swell, height * MeetShare, segments, seed, surge);
                Ring(ring, swell, height, segments, seed + 3, surge * 0.9f);
                Ring(halo, swell, height * 2.1f, segments, seed + 7, surge * 0.75f);

                // A departing flare builds to 0.4 before the meet; the surge after the meet takes
                // over whenever it is larger.
                var hold = arriving ? 0f : 0.4f * JujutsuEase.InCubic(JujutsuEase.Window(t, 0f, meet));
                var surging = up * JujutsuEase.Snap(afterMeet, 0.16f);
                flare?.Envelope(Mathf.Max(hold, surging));
                flare?.Scale(Vector3.one * Mathf.Max(0.001f, radius * 0.8f * Mathf.Lerp(0.35f, 1f, Mathf.Max(hold, surging))));
            };
            // Drawing the state at t = 0 first means the first rendered frame already shows the
            // correct shapes.
            apply(0f);
            // Arriving: the snap fires at 0 s and the wake at 0.3 × 0.62 ≈ 0.19 s. Departing: the
            // snap fires at about 0.28 s and the wake at about 0.47 s.
            JujutsuFxSequence.Run(life).While(apply)
                .AtSeconds(meet * life, () => Snap(centre, axis, radius, forLocalPlayer))
                .AtSeconds((meet + 0.3f) * life, () => Wake(centre, axis, radius));
        }

        /// <summary>
        /// One-off impact at the meet; it is called once per portal from the sequence.
        /// </summary>
        private static void Snap(Vector3 centre, Vector3 axis, float radius, bool forLocalPlayer)
        {
            GojoTechniqueVisuals.CreateBurst(centre, Colour, radius * 0.7f, 0.3f,
                GojoTechniqueStyle.AmbientWave, axis);
            JujutsuFxShake.Tier(centre, 0.42f);
            // The borrowed light is 40% whiter than the colour, with a range of three times the
            // radius clamped to 4–30.
            JujutsuFxLights.Borrow(centre, Color.Lerp(Colour, Color.white, 0.4f), 8f,
                Mathf.Clamp(radius * 3f, 4f, 30f), 0.13f);
            // Twenty sparks go each way along the axis, toward both circles.
            JujutsuMotes.Burst(centre, axis, Colour, radius, JujutsuMoteKind.Spark, 20);
            JujutsuMotes.Burst(centre, -axis, Colour, radius, JujutsuMoteKind.Spark, 20);
            // Only the local player gets a screen flash, so other players' portals do not flash
            // this screen.
            if (forLocalPlayer) JujutsuFxScreen.Flash(new Color(1f, 0.94f, 1f, 0.3f), 0.11f);
        }

        /// <summary>
        /// After the snap, lifted and rising motes drift upward from the centre and just below it,
        /// and six debris pieces are thrown along the axis.
        /// </summary>
        private static void Wake(Vector3 centre, Vector3 axis, float radius)
        {
            JujutsuMotes.Burst(centre, Vector3.up, Colour, radius * 0.8f, JujutsuMoteKind.Lift, 0);
            JujutsuMotes.Burst(centre - Vector3.up * 0.75f, Vector3.up, Colour, radius * 0.7f, JujutsuMoteKind.Rise, 0);
            JujutsuFxDebris.Throw(centre, axis, Colour, radius * 0.7f, 6, 0f, 0.85f);
        }

        /// <summary>
        /// A ring, its haze and a flare that follow the body's gather point and close in over the
        /// given seconds; each ring is rebuilt from the same seed every frame.
        /// </summary>
        internal static void Gather(CharacterBody body, float forward, float rise, float seconds, float radius)
        {
            // Skips the effect when resting, when the body is gone, or when the duration is too
            // short to animate.
            if (Resting() || !body || seconds <= 0.01f) return;
            try
            {
                radius = Mathf.Clamp(radius, 0.3f, 12f);
                var colour = Colour;
                var origin = GatherPoint(body, forward, rise);
                var seed = Seed(origin);
                // Gather uses a fixed segment count because its radius is clamped small.
                var segments = 32;
                var flare = Flare("TodoGatherFlare", origin, colour, radius * 0.5f, 70f, seconds);
                var ring = Part("TodoGatherRing", origin, Quaternion.identity, colour, JujutsuFxLayer.EnergyArc, null, seconds);
                var haze = Part("TodoGatherHaze", origin, Quaternion.identity, colour, JujutsuFxLayer.MeetFlash, null, seconds);
                System.Action<float> apply = t =>
                {
                    // The body can be destroyed while the sequence is still running; those frames
                    // are skipped and the parts expire on their own timers.
                    if (!body) return;
                    // The point and aim are recomputed every frame so the ring follows the body's
                    // position and facing.
                    var point = GatherPoint(body, forward, rise);
                    var aimed = Quaternion.FromToRotation(Vector3.up, Axis(body.transform.forward, Vector3.forward));
                    var ease = JujutsuEase.InCubic(t);
                    // The ring closes while its band thickens. With radius 2, it runs from reach
                    // 4.2 and band 0.2 at t = 0 to reach 0.6 and band 0.68 at t = 1.
                    var diameter = radius * Mathf.Lerp(2.1f, 0.3f, ease);
                    var band = radius * Mathf.Lerp(0.1f, 0.34f, ease);
                    // Brightness rises with InQuad and the flare with InCubic, so both stay dim
                    // early and peak at the close.
                    var active = JujutsuEase.InQuad(t);
                    ring?.Place(point); ring?.Aim(aimed);
                    haze?.Place(point); haze?.Aim(aimed);
                    Ring(ring, diameter, band, segments, seed, active);
                    Ring(haze, diameter, band * 2.4f, segments, seed + 13, active * 0.7f);
                    flare?.Place(point);
                    flare?.Envelope(0.15f + 0.85f * ease);
                    flare?.Scale(Vector3.one * Mathf.Max(0.001f, radius * Mathf.Lerp(0.2f, 0.62f, ease)));
                };
                apply(0f);
                JujutsuFxSequence.Run(seconds).While(apply);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Body core, plus `forward` along the facing (world forward if the facing is degenerate),
        /// plus `rise` straight up.
        /// </summary>
        private static Vector3 GatherPoint(CharacterBody body, float forward, float rise)
            => JujutsuFxScale.Core(body) + Axis(body.transform.forward, Vector3.forward) * forward + Vector3.up * rise;

        /// <summary>Perfect Clap's acknowledgement -- wider and whiter than the starting
        /// flare, nothing after it: the clean clap is the reward, not a stage of the art.</summary>
        internal static void PerfectFlare(CharacterBody who)
        {
            if (Resting() || !who) return;
            try
            {
                // A fixed blue colour, independent of Colour.
                var colour = new Color(0.35f, 0.62f, 1f, 1f);
                var centre = who.corePosition;
                // 1.6 metres at the mod's scale, scaled through Reach for this body.
                var reach = Reach(who, 1.6f);
                GojoTechniqueVisuals.CreateBurst(centre, colour, reach, 0.28f, GojoTechniqueStyle.AmbientWave, Vector3.up);
                // The light's range is three times the reach, clamped to 4–12.
                JujutsuFxLights.Borrow(centre, Color.Lerp(colour, Color.white, 0.35f), 6f, Mathf.Clamp(reach * 3f, 4f, 12f), 0.18f);
                JujutsuMotes.Burst(centre, Vector3.up, colour, reach, JujutsuMoteKind.Spark, 14);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// A finished mark closes a bright sigil onto the point with a small flare and a few sparks;
        /// clearing one widens a darker ring as it fades.
        /// </summary>
        internal static void Seal(Vector3 foot, bool set)
        {
            // Lifts the foot by FootLift so seals sit at the same height as portal centres.
            SealAt(foot + Vector3.up * FootLift, set);
        }

        internal static void SealAt(Vector3 centre, bool set)
        {
            if (Resting()) return;
            try
            {
                // A cleared mark uses the colour darkened by 35%.
                var colour = set ? Colour : Color.Lerp(Colour, Color.black, 0.35f);
                var radius = 1.9f;
                // Set seals live 0.42 s; cleared ones live 0.3 s.
                var life = set ? 0.42f : 0.3f;
                var seed = Seed(centre);
                var sigil = Part("TodoMarkSeal", centre, Quaternion.identity, colour,
                    set ? JujutsuFxLayer.CoreFlare : JujutsuFxLayer.MeetFlash, null, life);
                var skirt = Part("TodoMarkSealHaze", centre, Quaternion.identity, colour, JujutsuFxLayer.MeetFlash, null, life);
                // Only a set seal gets the flare; the cleared path passes null and the
                // null-guarded calls skip it.
                var light = set ? Flare("TodoMarkSealFlare", centre, colour, 0.9f, 90f, life) : null;
                System.Action<float> apply = t =>
                {
                    // A set seal closes from 1.6 to 0.42 of the radius (3.04 to about 0.80 with
                    // radius 1.9). A cleared seal widens from 0.5 to 1.5 of it.
                    var reach = set ? radius * Mathf.Lerp(1.6f, 0.42f, JujutsuEase.OutExpo(t))
                        : radius * Mathf.Lerp(0.5f, 1.5f, JujutsuEase.OutQuint(t));
                    // A set seal snaps up and then fades; a cleared one starts fully visible and
                    // fades with OutQuint.
                    var alpha = set ? JujutsuEase.Snap(t, 0.42f) : 1f - JujutsuEase.OutQuint(t);
                    Ring(sigil, reach, radius * 0.12f, 30, seed, alpha);
                    Ring(skirt, reach * 1.05f, radius * 0.34f, 30, seed + 5, alpha * 0.6f);
                    light?.Envelope(alpha);
                    // The flare overshoots slightly with OutBack while growing from 35% to full
                    // size, floored at 0.02.
                    light?.Scale(Vector3.one * Mathf.Max(0.02f, 0.9f * Mathf.Lerp(0.35f, 1f, JujutsuEase.OutBack(t, 0.4f))));
                };
                apply(0f);
                JujutsuFxSequence.Run(life).While(apply);
                // Nine sparks rise only when a mark is set.
                if (set) JujutsuMotes.Burst(centre, Vector3.up, colour, radius, JujutsuMoteKind.Spark, 9);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Picking a mark up or setting it down: no seal, no nova (Aoi's placed rule, inherited for
        /// one extra trace).
        /// </summary>
        internal static void Catch(Vector3 at, Vector3 heading, CharacterBody catcher)
        {
            if (Resting()) return;
            try
            {
                var reach = Reach(catcher, 2.2f);
                // One strike along the heading at the catcher's scaled 2.2-metre reach, followed
                // by lifted motes in the same direction.
                JujutsuImpact.Strike(at, heading, Colour, reach, 0.4f, true, true);
                JujutsuMotes.Burst(at, heading, Colour, reach, JujutsuMoteKind.Lift, 14);
                // A 0.05 s hit stop on the catcher.
                JujutsuFxHitStop.Hold(catcher, 0.05f, false);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>The quiet, longer ring every stone shows where the ground gives it size.</summary>
        internal static void GroundWave(Vector3 at, Color colour, float radius, float life)
        {
            if (Resting()) return;
            try
            {
                // The clamps bound the radius to 0.6–40 and the life to 0.1–3 s.
                radius = Mathf.Clamp(radius, 0.6f, 40f); life = Mathf.Clamp(life, 0.1f, 3f);
                // The sample count grows with the radius. Radius 10 gives 23 samples; radius 0.6
                // gives 9, raised to 12; radius 40 gives 68, cut to 28.
                var field = JujutsuGroundField.Sample(at, radius, Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f) + 8, 12, 28), 3);
                // Without a floor, all three rings are drawn flat at the centre height.
                var floor = field.HasFloor;
                var seed = Seed(at);
                var segments = Mathf.Clamp(Mathf.RoundToInt(radius * 3f) + 26, 26, 84);
                // The centre is raised 0.05 above the point; its y becomes the base that LiftOf
                // offsets are measured from.
                var centre = at + Vector3.up * 0.05f;
                var core = Part("TodoWaveCore", centre, Quaternion.identity, colour, JujutsuFxLayer.CoreFlare, null, life);
                var band = Part("TodoWaveBody", centre, Quaternion.identity, colour, JujutsuFxLayer.EnergyArc, null, life);
                var skirt = Part("TodoWaveHaze", centre, Quaternion.identity, colour, JujutsuFxLayer.MeetFlash, null, life);
                System.Action<float> apply = t =>
                {
                    var grown = JujutsuEase.OutExpo(t);
                    // The swell is floored at 0.12 so the first frames are not a degenerate
                    // zero-radius ring.
                    var swell = Mathf.Max(0.12f, radius * grown);
                    var height = radius * Mathf.Lerp(0.3f, 0.05f, JujutsuEase.OutCubic(t));
                    var fade = JujutsuEase.Snap(t, 0.1f);
                    GroundRing(core, field, floor, centre.y, swell, height * 0.35f, segments, seed, fade);
                    GroundRing(band, field, floor, centre.y, swell, height, segments, seed + 3, fade * 0.95f);
                    GroundRing(skirt, field, floor, centre.y, swell * 1.04f, height * 2.3f, segments, seed + 9, fade * 0.7f);
                };
                apply(0f);
                JujutsuFxSequence.Run(life).While(apply);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// The level ground-hugging band in its own right, for the standing seal's circle and the
        /// sealed head's mark where the shape is a ring rather than a wheel. Returned so
        /// the seal can keep it and let it breathe under the locked sigil.
        /// </summary>
        internal static TodoFxPart FloorRing(Vector3 at, Color colour, float radius, float life)
        {
            // Returns null when resting or when the life is too short; callers must handle null.
            if (Resting() || life <= 0.05f) return null;
            try
            {
                radius = Mathf.Clamp(radius, 0.4f, 12f);
                var field = JujutsuGroundField.Sample(at, radius * 1.2f, 12, 2);
                // No ring is drawn without sampled floor, unlike GroundWave, which falls back to
                // flat.
                if (!field.HasFloor) return null;
                var seed = Seed(at);
                var ring = Part("TodoStoneFloorRing", at, Quaternion.identity, colour, JujutsuFxLayer.EnergyArc, null, life);
                // A null ring means the budget was spent; the haze is not built in that case.
                if (ring == null) return null;
                var glow = Part("TodoStoneFloorHaze", at, Quaternion.identity, colour, JujutsuFxLayer.MeetFlash, null, life);
                // Parenting the haze to the ring makes it follow whatever the caller does with the
                // returned ring. World position is kept.
                if (glow != null && glow.Alive && ring.Alive) glow.Item.transform.SetParent(ring.Item.transform, true);
                // The mesh is built once here. The lift state is set before each build and cleared
                // after, so later rebuilds elsewhere do not pick up this field.
                liftField = field; liftBase = at.y; liftClearance = 0.07f;
                // liftReach is set per ring so LiftOf samples the floor at that ring's own radius.
                liftReach = radius; BuildFloorRing(ring, radius, 0.16f, seed);
                liftReach = radius * 1.12f; BuildFloorRing(glow, radius * 1.12f, 0.4f, seed + 17);
                liftField = null;
                System.Action<float> apply = t =>
                {
                    // Flickering brightness, faded to zero over the final 18% of the life.
                    var breath = JujutsuEase.FlickerScaled(Time.time, 0.7f, 2.6f)
                        * (1f - JujutsuEase.InQuad(JujutsuEase.Window(t, 0.82f, 1f)));
                    ring.Envelope(breath); glow?.Envelope(breath * 0.8f);
                };
                apply(0f);
                JujutsuFxSequence.Run(life).While(apply);
                // The ring is returned so its caller can keep it; its timed destroy still applies.
                return ring;
            }
            catch (System.Exception exception) { Fail(exception); return null; }
        }

        /// <summary>
        /// One breathing ring of floor: the inner and outer rims are set to the field at both of their
        /// own reaches (this tessellation is held across the breath, so the rims ride their two heights
        /// for its life), which is the seam-free one-way flow every mesh ring here uses.
        /// </summary>
        private static void BuildFloorRing(TodoFxPart part, float radius, float band, int seed)
        {
            // FloorRing may pass a null haze part here.
            if (part == null || !part.Mesh) return;
            // The inner edge is floored at 0.02. The ring has 40 segments, and LiftOf supplies the
            // height for each angle from the lift state set by the caller.
            JujutsuFxMesh.Ring(part.Mesh, Mathf.Max(0.02f, radius - band),
                radius + band * 0.35f, RingInner, RingMiddle, RingOuter, 40, 0.45f, seed, LiftOf);
        }

        /// <summary>A quick Place ping -- mark calls and the loss burst. One breath, down.</summary>
        internal static void Ping(Vector3 at, Color colour, float radius, float life)
        {
            // A zero or negative life means Part sets no destroy timer on the ring.
            if (Resting()) return;
            try
            {
                var seed = Seed(at);
                var ring = Part("TodoStonePing", at, Quaternion.identity, colour, JujutsuFxLayer.EnergyArc, null, life);
                if (ring == null) return;
                System.Action<float> apply = t =>
                {
                    var swell = JujutsuEase.OutQuint(t);
                    // The reach grows with OutQuint, floored at 0.15. The band thins to 30% of 0.1
                    // × radius, floored at 0.04.
                    var reach = Mathf.Max(0.15f, radius * swell);
                    // Alpha fades in over the first sixth of the life and fades out across all of
                    // it, so it is 0 at t = 0.
                    Ring(ring, reach, Mathf.Max(0.04f, radius * 0.1f * (1f - swell * 0.7f)), 28, seed,
                        (1f - JujutsuEase.OutCubic(t)) * JujutsuEase.OutQuint(Mathf.Clamp01(t * 6f)));
                };
                apply(0f);
                JujutsuFxSequence.Run(life).While(apply);
            }
            catch (System.Exception exception) { Fail(exception); }
        }

        // -------------------------------------------------------------- building shapes

        internal static TodoFxPart Part(string name, Vector3 position, Quaternion rotation, Color colour,
            JujutsuFxLayer layer, Texture2D texture = null, float life = 0f)
        {
            // Returns null without creating anything when no world-effect slot is free.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.WorldEffect, 1) < 1) return null;
            var part = JujutsuFxMesh.Object(name, out var mesh, out var renderer);
            part.transform.SetPositionAndRotation(position, rotation);
            var material = JujutsuFxMaterials.CreateLayerMaterial(
                "mat" + name, colour, layer, texture);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(part, material);
            part.AddComponent<TodoMeshKeeper>().Own(mesh);
            // A positive life schedules destruction; otherwise the object's lifetime is left to
            // the caller.
            if (life > 0f) Object.Destroy(part, life);
            JujutsuFxBudget.Register(part, JujutsuFxBudget.Kind.WorldEffect);
            // The part carries the layer-tinted colour and that layer's glow ceiling.
            return new TodoFxPart(part, mesh, material, Tinted(colour, layer), JujutsuFxMaterials.GlowFor(layer));
        }

        /// <summary>The one-quad point flare, collecting light into a place and letting it go.</summary>
        internal static TodoFxPart Flare(string name, Vector3 position, Color colour, float size, float spin, float life = 0f)
        {
            // Like Part, but the quad comes from JujutsuPrimitives; size is floored at 0.02.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.WorldEffect, 1) < 1) return null;
            var part = JujutsuPrimitives.Flare(name, position, colour, Mathf.Max(0.02f, size), spin);
            if (!part) return null;
            var renderer = part.GetComponent<MeshRenderer>();
            // A flare without a renderer keeps a null material.
            var material = renderer ? renderer.sharedMaterial : null;
            if (life > 0f) Object.Destroy(part, life);
            JujutsuFxBudget.Register(part, JujutsuFxBudget.Kind.WorldEffect);
            return new TodoFxPart(part, null, material, colour, TodoGlow);
        }

        /// <summary>The brightness ceiling a flare part carries.</summary>
        internal const float TodoGlow = 4.4f;

        /// <summary>
        /// Rebuilds the ring mesh flat, with no lift. Inner and outer radii are floored so the
        /// inner edge stays below the outer edge.
        /// </summary>
        private static void Ring(TodoFxPart part, float reach, float band, int segments, int seed, float alpha)
        {
            if (part == null || !part.Alive || !part.Mesh) return;
            JujutsuFxMesh.Ring(part.Mesh, Mathf.Max(0.01f, reach - band),
                Mathf.Max(0.02f, reach + band * 0.35f), RingInner, RingMiddle, RingOuter, segments, 0.42f, seed, null);
            part.Envelope(alpha);
        }

        /// <summary>
        /// A unit cone whose size comes from per-frame scaling. Its segments are halved and clamped
        /// to 10–32, so 72 gives 32.
        /// </summary>
        private static void Plate(TodoFxPart part, int segments, int seed)
        {
            if (part == null || !part.Mesh) return;
            // Halving with integer division rounds down, so 43 segments gives 21.
            JujutsuFxMesh.Cone(part.Mesh, 1f, 1f, PlateCore, PlateRim, Mathf.Clamp(segments / 2, 10, 32), 0.3f, seed);
        }

        /// <summary>
        /// A wheel routed over the floor: where the field has a floor, every segment's inner and outer
        /// vertex stands at the field height with a small clearance above the ground it crosses.
        /// </summary>
        private static void GroundRing(TodoFxPart part, JujutsuGroundField field, bool floor, float baseHeight,
            float reach, float width, int segments, int ringSeed, float alpha)
        {
            if (part == null || !part.Alive || !part.Mesh) return;
            // Passing the field only when a floor exists, and LiftOf only then, keeps the ring
            // flat otherwise.
            liftField = floor ? field : null;
            liftBase = baseHeight;
            liftClearance = 0.09f;
            liftReach = reach;
            JujutsuFxMesh.Ring(part.Mesh, Mathf.Max(0.01f, reach - width), Mathf.Max(0.02f, reach + width * 0.35f),
                RingInner, RingMiddle, RingOuter, segments, 0.42f, ringSeed, floor ? LiftOf : null);
            // Cleared right after the rebuild so no later mesh build reads a stale field.
            liftField = null;
            part.Envelope(alpha);
        }

        /// <summary>
        /// Height kept above the floor by LiftOf. FloorRing uses 0.07 and GroundRing 0.09, each
        /// setting it before building.
        /// </summary>
        private static float liftClearance = 0.07f;
        /// <summary>
        /// For a ring angle, returns the floor point's height at liftReach plus clearance, relative
        /// to liftBase; it returns 0 when no field is set.
        /// </summary>
        private static readonly System.Func<float, float> LiftOf =
            angle => liftField == null ? 0f : liftField.PointAt(angle, liftReach, liftClearance).y - liftBase;

        /// <summary>
        /// A scan of the eight slots rejects a position close in both time and distance. Otherwise
        /// it writes over the next slot and advances the index modulo 8.
        /// </summary>
        private static bool Claim(Vector3 at)
        {
            var now = Time.time;
            for (var i = 0; i < recentAt.Length; i++)
                if (recentWhen[i] > 0f && now - recentWhen[i] < RepeatSeconds && (recentAt[i] - at).sqrMagnitude < RepeatDistance * RepeatDistance)
                    return false;
            recentAt[recentNext] = at; recentWhen[recentNext] = now;
            recentNext = (recentNext + 1) % recentAt.Length;
            return true;
        }

        /// <summary>
        /// The direction is normalized only when its squared length lies between 1e-6 and 1e12;
        /// otherwise the fallback is used.
        /// </summary>
        private static Vector3 Axis(Vector3 direction, Vector3 fallback)
            => direction.sqrMagnitude > 1e-6f && direction.sqrMagnitude < 1e12f ? direction.normalized : fallback;

        /// <summary>
        /// When the aim is nearly vertical, world forward serves as the up hint instead of world
        /// up, which would be almost parallel.
        /// </summary>
        private static Vector3 Steady(Vector3 aim) => Mathf.Abs(aim.y) > 0.985f ? Vector3.forward : Vector3.up;

        /// <summary>
        /// Rounds each coordinate to centimetres and XOR-combines them with large multipliers, so
        /// positions in the same centimetre cell give the same seed.
        /// </summary>
        private static int Seed(Vector3 position)
            => Mathf.RoundToInt(position.x * 100f) * 73856093 ^ Mathf.RoundToInt(position.y * 100f) * 19349663
               ^ Mathf.RoundToInt(position.z * 100f) * 83492791;

        /// <summary>
        /// Every public entry point checks this first.
        /// </summary>
        private static bool Resting() => Time.time < restingUntil;

        private static void Fail(System.Exception exception)
        {
            // Every failure restarts the full rest, even after the first one.
            restingUntil = Time.time + FailureRest;
            if (failureLogged) return;
            failureLogged = true;
            Plugin.Log?.LogWarning("fx: failed rest=" + FailureRest + "s gameplay=unaffected ex=" + exception);
        }
    }
}
