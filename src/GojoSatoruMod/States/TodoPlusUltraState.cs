/*
 * Plus Ultra runs as hold, dash, then kick, all driven from FixedUpdate on the machine with
 * authority. OnEnter fixes the flat heading, the full-beat and airborne flags, calls
 * JujutsuCloseDash.IgnoreFalls and, in the air, turns gravity off. FixedUpdate keeps him still
 * while skill4 is held, sets the dash length once on release, then calls Dash each step until Kick
 * runs. After Recovery seconds it returns to main, and OnExit undoes only what the flags say
 * OnEnter changed.
 */
using UnityEngine;
using RoR2;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Plus Ultra. Held, it charges a dash the way Todo faces; let go (or fully charged), he dashes until the dash
    /// is spent or an enemy is in reach, then kicks: always a critical Black Flash. In the air the dash runs level
    /// with gravity off. A full beat when it starts makes the dash farther and the kick wider and harder.
    /// </summary>
    public sealed class TodoPlusUltraState : BaseSkillState
    {
        /// <summary>
        /// The damage is damageStat × 13 × FlashMultiplier × bonus, and the same 13 ×
        /// FlashMultiplier product sets the impact effect's weight.
        /// </summary>
        internal const float Coefficient = 13f;
        internal const float FlashMultiplier = BlackFlash.LandedMultiplier;

        /// <summary>Metres of dash per second held: the guide's 7 m and 32 m marks stand at 7/52 s and 32/52 s.</summary>
        internal const float MetresPerSecond = 52f;
        internal const float LeastDash = 7f;
        internal const float MostDash = 32f;
        /// <summary>
        /// This is 32 / 52 ≈ 0.615 s; holding longer starts the dash anyway, at the longest length.
        /// </summary>
        internal const float HoldEnd = MostDash / MetresPerSecond;

        /// <summary>Reach, kick area and damage at a full beat.</summary>
        internal const float FullBeatBonus = 1.25f;

        /// <summary>
        /// This also sets the stall test: a step covering under a quarter of DashSpeed ×
        /// fixedDeltaTime counts as stalled.
        /// </summary>
        private const float DashSpeed = 64f;
        private const float KickRadius = 3.4f;

        /// <summary>How far ahead of the core the kick lands, and how near that an enemy ends the dash.</summary>
        private const float KickReach = 1.6f;
        private const float EnemyCatch = 2.2f;

        private const float Recovery = 0.32f;
        /// <summary>
        /// Three stalled steps in a row end the dash in a kick, so pushing into a wall still kicks.
        /// </summary>
        private const int StallTicks = 3;

        /// <summary>
        /// Static and shared by every instance, so only the first 12 kicks are ever logged.
        /// </summary>
        private static int kicksLogged;

        private bool fullBeat;
        private bool airborne;
        /// <summary>
        /// These two flags record what OnEnter changed, so OnExit reverts only that.
        /// </summary>
        private bool gravityHeld;
        private bool fallsIgnored;
        private Vector3 heading;
        private Vector3 start;
        private Vector3 lastPoint;
        private float dash;
        private bool dashing;
        private bool kicked;
        private float kickedAt;
        private int stalled;

        public override void OnEnter()
        {
            base.OnEnter();

            TodoRhythm rhythm = characterBody.GetComponent<TodoRhythm>();
            // This is read once, at entry; rhythm changes during the hold don't alter this dash.
            fullBeat = rhythm && rhythm.Stacks >= TodoRhythm.MaximumStacks;

            heading = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;

            // Aiming straight up or down leaves almost no flat direction, so the body's forward is
            // used instead.
            if (heading.sqrMagnitude < 0.01f)
            {
                heading = characterBody.transform.forward;
            }

            airborne = characterMotor && !characterMotor.isGrounded;
            characterBody.SetAimTimer(HoldEnd + 1f);

            if (characterDirection)
            {
                characterDirection.forward = heading;
            }

            JujutsuCloseDash.IgnoreFalls(characterBody, true);
            fallsIgnored = true;

            if (airborne && isAuthority && characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                gravityHeld = true;
            }

            TodoFx.Gather(characterBody, 0.7f, 0.1f, HoldEnd, fullBeat ? 1.5f : 1.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority)
            {
                return;
            }

            if (kicked)
            {
                if (fixedAge >= kickedAt + Recovery)
                {
                    outer.SetNextStateToMain();
                }

                return;
            }

            if (!dashing)
            {
                // During the hold, walking input is zeroed and, in the air, velocity as well, so
                // he hangs in place.
                if (characterMotor)
                {
                    characterMotor.moveDirection = Vector3.zero;

                    if (airborne)
                    {
                        characterMotor.velocity = Vector3.zero;
                    }
                }

                // While held and before HoldEnd, he keeps charging; a release or reaching HoldEnd
                // falls through to start the dash.
                if (inputBank && inputBank.skill4.down && fixedAge < HoldEnd)
                {
                    return;
                }

                // Tapped, the shortest dash; held, 52 m a second of it, up to the longest.
                dash = Mathf.Clamp(fixedAge * MetresPerSecond, LeastDash, MostDash) * (fullBeat ? FullBeatBonus : 1f);
                // For example, a release at 0.3 s gives 0.3 × 52 = 15.6 m, or 19.5 m at a full
                // beat; a 0.05 s tap gives 2.6 m, clamped to 7 m. Once dashing is set, this block
                // never runs again.
                dashing = true;
                start = characterBody.corePosition;
                lastPoint = start;
                JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.8f);
            }

            Dash();
        }

        private void Dash()
        {
            Vector3 point = characterBody.corePosition;
            // Only flat distance counts toward the dash, so height changes on slopes don't shorten
            // it.
            float travelled = Vector3.ProjectOnPlane(point - start, Vector3.up).magnitude;
            // A short step on the first frame at start isn't counted, and any normal step resets
            // the count to zero.
            stalled = (point - lastPoint).magnitude < DashSpeed * Time.fixedDeltaTime * 0.25f && point != start ? stalled + 1 : 0;
            lastPoint = point;

            // The dash ends within 5 cm of its length, after a stall, with no motor, or when
            // something to hit lies along KickReach ahead within EnemyCatch.
            if (travelled >= dash - 0.05f || stalled >= StallTicks || !characterMotor
                || BlackFlash.AnythingToHit(GetTeam(), point, point + heading * KickReach, EnemyCatch))
            {
                Kick(travelled);
                return;
            }

            // The speed is cut so the last step lands on the length: 0.5 m left at a 0.02 s step
            // gives 25 m/s, not 64.
            Vector3 velocity = heading * Mathf.Min(DashSpeed, (dash - travelled) / Time.fixedDeltaTime);

            // On the ground gravity keeps him on it; in the air the dash stays level.
            velocity.y = airborne ? 0f : characterMotor.velocity.y;
            characterMotor.velocity = velocity;
            // Zeroing moveDirection keeps walking input from adding to the dash.
            characterMotor.moveDirection = Vector3.zero;
        }

        private void Kick(float travelled)
        {
            kicked = true;
            // The Recovery wait in FixedUpdate counts from this moment.
            kickedAt = fixedAge;

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }

            float bonus = fullBeat ? FullBeatBonus : 1f;
            // The kick centres KickReach ahead of the core, with radius 3.4 m, or 4.25 m at a full
            // beat.
            Vector3 centre = characterBody.corePosition + heading * KickReach;
            float radius = KickRadius * bonus;

            int hit = GojoMeleeAttackUtility.Fire(
                gameObject,
                characterBody,
                GetTeam(),
                centre,
                radius,
                damageStat * Coefficient * FlashMultiplier * bonus,
                heading * 6000f + Vector3.up * 1200f,
                true,
                DamageTypeCombo.GenericSpecial,
                default(ProcChainMask));

            // The Black Flash, rhythm hit and energy refund come only when a body was struck; the
            // impact effect below plays either way.
            if (hit > 0)
            {
                BlackFlash.Land(centre, "Todo");
                BlackFlash.Landed(characterBody, centre);
                TodoRhythm.ReportHit(characterBody);
                characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(TodoSurvivor.Costs.HitRefund);
                JujutsuSfxAssets.PlayMeleeHeavy(centre);
            }

            float reach = TodoFx.Reach(characterBody, radius);
            JujutsuImpact.Strike(centre, heading, TodoLanguage.Colour, reach, JujutsuFxScale.Weight(Coefficient * FlashMultiplier), black: true);
            JujutsuFxHitStop.Hold(characterBody, 0.09f, false);
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(false, Recovery, 3, 0.2f, skill: true);

            if (kicksLogged < 12)
            {
                kicksLogged++;
                Plugin.Log.LogInfo($"ultra: kick dash={travelled:F1}m of={dash:F1}m fullBeat={fullBeat} air={airborne} hit={hit}");
            }
        }

        public override void OnExit()
        {
            // Gravity is restored only if OnEnter turned it off.
            if (gravityHeld && characterMotor)
            {
                characterMotor.useGravity = true;
            }

            if (fallsIgnored)
            {
                JujutsuCloseDash.IgnoreFalls(characterBody, false);
            }

            if (isAuthority)
            {
                // kicked tells whether Kick ran, not whether it struck anything.
                TodoStates.RecordExit(characterBody, activatorSkillSlot, kicked);
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
