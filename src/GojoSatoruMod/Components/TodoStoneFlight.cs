using System.Collections.Generic;
using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // A thrown stone on a ballistic arc: it grazes enemies on the way and bursts where it lands.
    internal sealed class TodoStoneFlight : MonoBehaviour
    {
        /// <summary>
        /// Downward acceleration in metres per second squared, shared by Solve, Sample and
        /// FixedUpdate so the predicted arc and the stepped one use the same pull.
        /// </summary>
        internal const float Gravity = 30f;
        /// <summary>
        /// Flight time is 1/45 s per metre of straight distance, clamped to 0.28–1.15 s: a 9 m
        /// throw would take 0.2 s but is raised to 0.28 s, and a 90 m throw would take 2 s but is
        /// cut to 1.15 s.
        /// </summary>
        private const float MinimumFlight = 0.28f;
        private const float MaximumFlight = 1.15f;
        private const float SecondsPerMetre = 1f / 45f;
        /// <summary>
        /// Catch multiplies velocity by this and the landing effect weight uses it too; damage uses
        /// the separate BoostDamageScale.
        /// </summary>
        internal const float BoostScale = 3.1f;
        internal const float BoostDamageScale = 3.26f;
        /// <summary>
        /// Distance from the stone within which an allied player catches it, compared squared in
        /// TryCatch.
        /// </summary>
        internal const float CatchRadius = 2.6f;
        internal const float Coefficient = 7.5f;
        /// <summary>
        /// Radius of the sphere fired at each grazed enemy; HitAlong's Capsule constant equals its
        /// square, 1.6 × 1.6 = 2.56.
        /// </summary>
        private const float HitRadius = 1.6f;
        internal const float LandingRadius = 3.4f;
        // How far ahead of the stone a domain wall is looked for.
        private static bool wallLogged;
        /// <summary>
        /// Extra length added to the wall search, to the ground raycast past each step's end, and
        /// to the wall's distance when ground and wall are compared.
        /// </summary>
        private const float WallMargin = 0.3f;
        private const float WallRestBack = 0.3f;
        private Vector3 velocity;
        private bool landed;
        /// <summary>
        /// Health components already grazed this flight; each enemy takes at most one graze hit per
        /// stone, though the landing burst can still hit it.
        /// </summary>
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
        /// <summary>
        /// One trail per layer built in BuildTrail: index 0 is the wider inner layer, index 1 the
        /// core.
        /// </summary>
        private readonly TrailRenderer[] trails = new TrailRenderer[2];
        // Where this stone was thrown from; hits too close to it are not recorded.
        private Vector3 thrownFrom;

        internal bool InFlight => !landed;

        internal Vector3 Velocity => velocity;

        private CharacterBody owner;
        private float damage;
        private static bool critLogged;

        /// <summary>
        /// Copied damage times Coefficient, times BoostDamageScale after a catch: a thrower damage
        /// of 12 gives 90, or 293.4 boosted.
        /// </summary>
        private float Payload => damage * Coefficient * (Boosted ? BoostDamageScale : 1f);

        /// <summary>
        /// Rolls separately for every hit that calls it, using the owner's crit chance and master;
        /// with no owner nothing crits. The static flag limits the log line to the first roll in
        /// the process.
        /// </summary>
        private bool RollCrit()
        {
            if (owner == null)
            {
                return false;
            }

            bool crit = Util.CheckRoll(owner.crit, owner.master);

            if (!critLogged)
            {
                critLogged = true;
                Plugin.Log.LogInfo("stone: per-hit crit roll owner=" + owner.GetDisplayName()
                    + " chance=" + owner.crit.ToString("F0") + "% crit=" + crit.ToString());
            }

            return crit;
        }

        /// <summary>
        /// Must run before Launch, since Launch's wall check reads the owner; damage is copied
        /// here, so later changes to the thrower's damage stat don't alter this stone.
        /// </summary>
        internal void Configure(CharacterBody thrower)
        {
            owner = thrower;
            damage = thrower != null ? thrower.damage : 0f;
        }

        /// <summary>
        /// Set only by Catch and never cleared, so a stone is boosted at most once.
        /// </summary>
        internal bool Boosted { get; private set; }

        /// <summary>
        /// Picks the flight time from the straight distance and returns a velocity that covers the
        /// displacement in that time plus an upward term cancelling gravity's drop. Example: an 18
        /// m level throw gives 0.4 s, 45 m/s forward and 0.5 × 30 × 0.4 = 6 m/s up; Sample at 0.4 s
        /// then rises 6 × 0.4 − 15 × 0.16 = 0 m, landing on the destination.
        /// </summary>
        internal static Vector3 Solve(Vector3 origin, Vector3 destination, out float seconds)
        {
            Vector3 straight = destination - origin;
            seconds = Mathf.Clamp(straight.magnitude * SecondsPerMetre, MinimumFlight, MaximumFlight);

            Vector3 launch = straight / seconds;
            launch.y += 0.5f * Gravity * seconds;
            return launch;
        }

        /// <summary>
        /// Closed-form position along the arc at a given time, matching what Solve aims for.
        /// </summary>
        internal static Vector3 Sample(Vector3 origin, Vector3 launch, float seconds)
        {
            return origin + launch * seconds - Vector3.up * (0.5f * Gravity * seconds * seconds);
        }

        internal void Launch(Vector3 origin, Vector3 destination)
        {
            // A stone thrown through a domain wall starts on the thrower's side of it.
            Vector3 home = default;
            DomainRegistry.Room wallRoom = default;
            if (owner != null
                && DomainBarrier.FirstWall(DomainBarrier.Point(owner), origin, WallMargin,
                    ref home, ref wallRoom))
            {
                // home is the point FirstWall wrote back; the destination is kept, so Solve aims
                // from the new origin.
                origin = home;
            }

            transform.position = origin;
            // Recorded after any wall adjustment, so Struck measures reach from where the stone
            // actually started.
            thrownFrom = origin;
            velocity = Solve(origin, destination, out float seconds);
            BuildTrail();
        }

        private void BuildTrail()
        {
            JujutsuFxLayer[] layers = { JujutsuFxLayer.Inner, JujutsuFxLayer.Core };
            float[] baseWidth = { 0.5f, 0.16f };
            float[] life = { 0.34f, 0.2f };

            for (int index = 0; index < layers.Length; index++)
            {
                GameObject holder = new GameObject("TodoStoneTrail" + layers[index]);
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = Vector3.zero;

                TrailRenderer trail = holder.AddComponent<TrailRenderer>();
                trail.time = life[index];
                trail.minVertexDistance = 0.12f;
                trail.autodestruct = false;
                trail.alignment = LineAlignment.View;
                trail.textureMode = LineTextureMode.Stretch;
                trail.numCapVertices = 2;
                trail.widthCurve = JujutsuEase.Curve(t => Mathf.Lerp(1f, 0.05f, JujutsuEase.OutCubic(t)));
                trail.widthMultiplier = baseWidth[index];

                Material material = JujutsuFxMaterials.CreateLayerMaterial(
                    "matTodoStoneTrail" + layers[index], TodoFx.Colour, layers[index],
                    JujutsuFxTextures.Streak);
                trail.sharedMaterial = material;
                JujutsuFxMaterials.Claim(holder, material);
                JujutsuFxMaterials.PrepareRenderer(trail);
                trails[index] = trail;
            }
        }

        private void Settled()
        {
            // The trails run out their own time from now, whatever is left of them.
            for (int index = 0; index < trails.Length; index++)
            {
                if (trails[index]) trails[index].emitting = false;
            }
        }

        internal void Cancel()
        {
            landed = true;
            Settled();
            Destroy(this);
        }

        private void FixedUpdate()
        {
            if (landed)
            {
                return;
            }

            // Catching is tested at the start-of-step position before gravity, so a caught stone's
            // boosted velocity gets this step's gravity and moves in the same step.
            TryCatch();

            // Gravity is applied before the move, so the stepped path runs slightly below the
            // Sample arc, by about half of Gravity × elapsed time × fixedDeltaTime, 0.12 m at 0.4
            // s with a 0.02 s step.
            velocity += Vector3.down * (Gravity * Time.fixedDeltaTime);

            Vector3 position = transform.position;
            Vector3 step = velocity * Time.fixedDeltaTime;

            // The ground only gets to stop the stone if it is reached before any wall does.
            Vector3 wallAt = default;
            DomainRegistry.Room wallRoom = default;
            bool wallStruck = DomainBarrier.FirstWall(position, position + step,
                WallMargin, ref wallAt, ref wallRoom);
            // With no wall, any ground hit within the ray counts; with a wall, ground counts only
            // up to the wall's distance plus the margin.
            float wallBound = wallStruck ? (wallAt - position).magnitude + WallMargin : float.MaxValue;

            // The ray reaches the margin past the step's end, so ground up to 0.3 m ahead already
            // lands the stone; a near-zero step skips the ray rather than normalize a zero vector.
            if (step.sqrMagnitude > 1e-6f
                && Physics.Raycast(position, step.normalized, out RaycastHit hit,
                    step.magnitude + WallMargin, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)
                && hit.distance <= wallBound)
            {
                // The burst is centred 0.6 m off the surface along its normal; landed is set
                // before effects and damage so later FixedUpdates return at once.
                transform.position = hit.point + hit.normal * 0.6f;
                landed = true;
                Settled();
                Arrive(hit.point, hit.normal);

                if (NetworkServer.active && owner != null)
                {
                    JujutsuDamageUtility.FireSphere(
                        owner.gameObject,
                        owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.Player,
                        transform.position,
                        LandingRadius,
                        Payload,
                        900f,
                        300f,
                        RollCrit(), 1f,
                        DamageTypeCombo.GenericSecondary);

                    // Runs after the burst, so only enemies still alive afterwards can be
                    // recorded.
                    StruckOnLanding(transform.position);
                }
                return;
            }

            // A wall in front of the ground stops the stone on its surface.
            if (wallStruck)
            {
                LandOnWall(position, step, wallAt, wallRoom);
                return;
            }

            // Graze hits are checked along the segment just moved, from the old position to the
            // new one.
            transform.position = position + step;
            HitAlong(position);
        }

        private void LandOnWall(Vector3 position, Vector3 step, Vector3 wallAt,
            DomainRegistry.Room wallRoom)
        {
            // Order matters: the stone is put on the wall first so HitAlong sweeps the whole
            // segment up to it, then moved back before the effects and burst.
            transform.position = wallAt;
            HitAlong(position);
            // The effect normal points back along the approach, or straight up when the step is
            // too short to give a direction.
            Vector3 normal = step.sqrMagnitude > 1e-6f ? -step.normalized : Vector3.up;

            // Rest a little back off the surface, toward where the stone came from.
            transform.position = Vector3.MoveTowards(wallAt, position, WallRestBack);
            // MoveTowards never passes position, so a step shorter than 0.3 m leaves the stone at
            // the start of that step.
            landed = true;
            Settled();
            Arrive(wallAt, normal);

            DomainBarrier.Touch(wallRoom, wallAt);
            if (!wallLogged)
            {
                wallLogged = true;
                Plugin.Log.LogInfo("stone: first landing on a domain wall room="
                    + (wallRoom != null && wallRoom.Caster ? wallRoom.Caster.GetDisplayName() : "none")
                    + " boosted=" + Boosted.ToString());
            }

            if (NetworkServer.active && owner != null)
            {
                JujutsuDamageUtility.FireSphere(
                    owner.gameObject,
                    owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.Player,
                    transform.position,
                    LandingRadius,
                    Payload,
                    900f,
                    300f,
                    RollCrit(), 1f,
                    DamageTypeCombo.GenericSecondary);
                StruckOnLanding(transform.position);
            }
        }

        // Landing effects, scaled by the stone's weight and the thrower's reach.
        private void Arrive(Vector3 point, Vector3 normal)
        {
            // Weight comes from 7.5, or 7.5 × 3.1 = 23.25 after a catch; reach from the owner and
            // LandingRadius.
            float weight = JujutsuFxScale.Weight(Coefficient * (Boosted ? BoostScale : 1f));
            float reach = TodoFx.Reach(owner, LandingRadius);
            JujutsuImpact.Detonate(point, TodoFx.Colour, reach, weight, true);
            // Detonate runs on every instance, Surface only on the server.
            if (NetworkServer.active)
            {
                JujutsuImpact.Surface(point, normal, reach);
            }

            // A marker on the same object, if any, settles (floor ring and pings) and then gets
            // its embers.
            TodoStoneMarker marker = GetComponent<TodoStoneMarker>();
            if (marker)
            {
                marker.Settle();
                marker.Rest();
            }
        }

        // The stone grazes every enemy close to its path this step, once each; server only.
        private void HitAlong(Vector3 from)
        {
            if (!NetworkServer.active || owner == null || owner.teamComponent == null)
            {
                return;
            }

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return;

            TeamIndex team = owner.teamComponent.teamIndex;
            // Squared graze radius, 2.56 = 1.6², compared with OffStep's squared distance.
            const float Capsule = 0.8f * 0.8f * 4f;
            Vector3 position = transform.position;

            for (int index = 0; index < bodies.Count; index++)
            {
                CharacterBody body = bodies[index];
                // Skips allies, the dead, anyone already grazed, anyone farther than 1.6 m from
                // the segment and anyone cut off by a domain wall.
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team
                    || !body.healthComponent || !body.healthComponent.alive
                    || struck.Contains(body.healthComponent)
                    || OffStep(body.corePosition, from, position) > Capsule
                    || WalledFromStone(body, position))
                {
                    continue;
                }
                // Recorded before damage, so the same health component can't be hit twice even if
                // the stone passes it again.
                struck.Add(body.healthComponent);

                JujutsuDamageUtility.FireSphere(
                    owner.gameObject, team, body.corePosition,
                    HitRadius, Payload,
                    700f,
                    200f,
                    RollCrit(), 1f, DamageTypeCombo.GenericSecondary);
                // Only enemies that survive the graze are reported.
                if (body.healthComponent.alive) Struck(body, position);
            }
        }

        private void Struck(CharacterBody enemy, Vector3 at)
        {
            const float MinimumReach = TodoBoogieWoogie.GutPunchArming;
            // Distance is from the throw origin to the stone's position, not the enemy's; with no
            // owner nothing is recorded.
            if (!owner || (at - thrownFrom).sqrMagnitude < MinimumReach * MinimumReach)
            {
                return;
            }

            owner.GetComponent<TodoBoogieWoogie>()?.RecordStoneHit(enemy);
        }

        private void StruckOnLanding(Vector3 at)
        {
            if (!NetworkServer.active || owner == null || owner.teamComponent == null)
            {
                return;
            }
            TeamIndex team = owner.teamComponent.teamIndex;

            // The closest living enemy inside the landing burst is the one recorded.
            Collider[] overlaps = Physics.OverlapSphere(
                at, LandingRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);

            CharacterBody best = null;
            float bestSqrDistance = float.PositiveInfinity;

            // Several hurtboxes of one body may overlap; they resolve to the same body, and only
            // distance decides.
            for (int index = 0; index < overlaps.Length; index++)
            {
                HurtBox box = overlaps[index] ? overlaps[index].GetComponent<HurtBox>() : null;
                HealthComponent health = box ? box.healthComponent : null;
                CharacterBody body = health ? health.body : null;

                // Excludes the owner, the dead, allies, bodies with no team component and anyone
                // behind a domain wall.
                if (!body || body == owner || !health.alive
                    || body.teamComponent == null || body.teamComponent.teamIndex == team
                    || WalledFromStone(body, at))
                {
                    continue;
                }

                // Measured from the body's core position, so the nearest body wins regardless of
                // which hurtbox overlapped.
                float sqrDistance = (body.corePosition - at).sqrMagnitude;
                if (sqrDistance < bestSqrDistance)
                {
                    bestSqrDistance = sqrDistance;
                    best = body;
                }
            }

            // If nothing qualifies, no hit is recorded.
            if (best)
            {
                Struck(best, at);
            }
        }

        // A domain wall between the thrower or the stone and the victim means this stone never reached them.
        private bool WalledFromStone(CharacterBody other, Vector3 at)
            => DomainBarrier.WalledCount > 0
               && (DomainBarrier.Divides(owner, other) != null
                   || DomainBarrier.Divides(other, at) != null);

        // Squared distance from a point to the stone's straight path this frame.
        private static float OffStep(Vector3 point, Vector3 from, Vector3 to)
        {
            // Projects the point onto the segment, clamps to its ends and returns the squared gap.
            // Example: from (0,0,0) to (10,0,0), point (4,1,0) gives t = 0.4 and 1; point (12,1,0)
            // clamps t to 1 and gives 4 + 1 = 5.
            Vector3 along = to - from;
            float sqrLength = along.sqrMagnitude;

            // A near-zero step falls back to the distance from the end point, avoiding a division
            // by zero.
            if (sqrLength < 1e-6f)
            {
                return (point - to).sqrMagnitude;
            }

            float t = Mathf.Clamp01(Vector3.Dot(point - from, along) / sqrLength);
            return (point - (from + along * t)).sqrMagnitude;
        }

        private void TryCatch()
        {
            // Server only, and skipped once boosted, so a stone is caught at most once.
            if (!NetworkServer.active || Boosted || owner == null || owner.teamComponent == null)
            {
                return;
            }

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return;

            TeamIndex team = owner.teamComponent.teamIndex;
            float reachSqr = CatchRadius * CatchRadius;
            Vector3 position = transform.position;

            for (int index = 0; index < bodies.Count; index++)
            {
                CharacterBody body = bodies[index];
                // The catcher must be a living, player-controlled teammate other than the thrower
                // within 2.6 m; the first in the body list wins, not the closest.
                if (!body || body == owner || !body.isPlayerControlled || body.teamComponent == null
                    || body.teamComponent.teamIndex != team || !body.healthComponent
                    || !body.healthComponent.alive
                    || (body.corePosition - position).sqrMagnitude > reachSqr)
                {
                    continue;
                }

                // A stone moving at 45 m/s leaves the catch at 139.5 m/s in the same direction.
                Vector3 launch = velocity * BoostScale;
                Catch(position, launch, body);
                TodoStoneSync.OrderCatch(owner, body, position, launch);
                return;
            }
        }

        internal void Catch(Vector3 at, Vector3 launch, CharacterBody catcher)
        {
            // This guard makes repeated or late catch calls do nothing.
            if (Boosted || landed)
            {
                return;
            }

            Boosted = true;
            // Position and velocity are overwritten from the caller's values, snapping the stone
            // to the catch point.
            transform.position = at;
            velocity = launch;

            JujutsuSfxAssets.PlayMeleeHeavy(at);
            TodoFx.Catch(at, launch.normalized, catcher);
        }
    }
}
