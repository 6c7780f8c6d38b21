using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Three-step melee chain: two palm openers and a heavier, slower finisher.
    /// </summary>
    public sealed class TodoConsecutiveState : BaseSkillState
    {
        private const int FinisherStep = 2;
        private static readonly float[] StepDurations = { 0.40f, 0.38f, 0.58f }; // palm, palm, finisher
        private static readonly float[] StepDamage = { 1.4f, 1.5f, 2.2f };
        private static readonly float[] StepImpact = { 2.5f, 2.6f, 4f };
        private static readonly float[] StepRadius = { 2.9f, 2.9f, 3.6f };
        private static readonly float[] StepContact = { 0.50f, 0.42f, 0.52f };
        private static readonly float[] StepTravel = { 1.4f, 1.4f, 2.6f };

        /// <summary>Sum of the damage coefficients of every step in the chain.</summary>
        internal static float Coefficient
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < StepDamage.Length; i++)
                {
                    total += StepDamage[i];
                }

                return total;
            }
        }

        internal static int Steps => StepDurations.Length;

        /// <summary>Start of the perfect window, in seconds after the clap.</summary>
        internal const float PerfectFrom = 0f;

        /// <summary>A palm landing within this many seconds after the clap counts as perfect.</summary>
        internal const float PerfectUntil = 0.8f;

        internal static float RunSeconds
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < StepDurations.Length; i++)
                {
                    total += StepDurations[i];
                }

                return total;
            }
        }

        private float duration;
        private Vector3 aimDirection;
        private bool struck;
        private bool rightHand;

        private int step;
        private float pressedAt;

        // Set when the step arrived over the network, so OnEnter does not pick its own.
        private bool stepFromWire;
        private bool entered;

        public override void OnEnter()
        {
            base.OnEnter();

            TodoRhythm rhythm = characterBody.GetComponent<TodoRhythm>();

            if (!stepFromWire)
            {
                // Readies the finisher when the pair before it was landed.
                bool prime = rhythm && rhythm.ConsumeHookPrime();

                // Measured off the most recent clap, so a run restarts after it.
                TodoBoogieWoogie woogie = characterBody.GetComponent<TodoBoogieWoogie>();

                if (!prime && rhythm && woogie)
                {
                    rhythm.RestartRunAfter(woogie.LastBodyClapAt);
                }

                // The finisher has no rhythm step of its own: it is queued by landing the pair.
                step = prime ? FinisherStep : Mathf.Clamp(rhythm ? rhythm.ConsumeComboStep() : 0, 0, StepDurations.Length - 1);
            }

            entered = true;
            pressedAt = Time.time;
            duration = StepDurations[step] / Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            rightHand = step != 0;
            characterBody.SetAimTimer(duration + 0.2f);

            // The animation gets the same scaled duration and contact point as the blow itself.
            GojoModelAnimator animator = GojoModelAnimator.Find(characterBody);

            if (animator)
            {
                animator.TriggerPunch(rightHand, duration, step, StepContact[step], skill: true);
            }

            // Palms get a light whoosh; the finisher a heavy one.
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            if (step == FinisherStep)
            {
                JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
            }
            else
            {
                JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.55f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.7f);
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority, aimDirection, StepTravel[step], fixedAge, duration, StepContact[step]);

            if (!struck && fixedAge >= duration * StepContact[step])
            {
                struck = true;

                // Flattened so a pitched aim does not knock enemies up or down.
                Vector3 dir = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;

                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = characterBody.transform.forward;
                }

                Vector3 centre = characterBody.corePosition + dir * 2.3f;

                if (isAuthority)
                {
                    BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);

                    int hit = GojoMeleeAttackUtility.Fire(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        centre,
                        StepRadius[step],
                        damageStat * StepDamage[step] * flash.Multiplier,
                        dir * (step == FinisherStep ? 4600f : 900f) + Vector3.up * (step == FinisherStep ? 1100f : 120f),
                        RollCrit() || flash.Landed,
                        DamageTypeCombo.GenericPrimary,
                        flash.ProcMask);

                    if (hit > 0)
                    {
                        if (flash.Landed)
                        {
                            BlackFlash.Land(centre, "Todo");
                            BlackFlash.Landed(characterBody, centre);
                        }

                        TodoRhythm.ReportHit(characterBody);

                        JujutsuSfxAssets.PlayMeleeHeavy(centre);

                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(step == FinisherStep ? TodoSurvivor.Costs.HookRestore : TodoSurvivor.Costs.StepRestore);

                        if (step == 0)
                        {
                            PerfectSwap();
                        }
                    }
                }

                float reach = TodoFx.Reach(characterBody, StepRadius[step]);

                JujutsuImpact.Strike(centre, dir, TodoLanguage.Colour, reach, JujutsuFxScale.Weight(StepImpact[step]), black:false);

                if (step == FinisherStep)
                {
                    JujutsuFxHitStop.Hold(characterBody, 0.06f, false);
                    JujutsuMotes.Burst(centre, dir, TodoLanguage.Colour, reach * 0.7f, JujutsuMoteKind.Drift, 12);
                }
            }

            if (fixedAge >= duration)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        /// <summary>
        /// The opening palm landed shortly after a clap: triggers the swap's perfect bonus,
        /// at most once per clap.
        /// </summary>
        private void PerfectSwap()
        {
            TodoBoogieWoogie woogie = characterBody.GetComponent<TodoBoogieWoogie>();
            if (!woogie)
            {
                return;
            }

            float clapAt = woogie.LastBodyClapAt;
            float after = Time.time - clapAt;

            // Pressed after the clap, and still inside the window that follows it.
            if (pressedAt < clapAt || after < PerfectFrom || after > PerfectUntil)
            {
                return;
            }

            TodoRhythm rhythm = characterBody.GetComponent<TodoRhythm>();
            if (rhythm && !rhythm.ClaimPerfect(clapAt))
            {
                return;
            }

            woogie.PerfectSwap();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);

            int wire = reader.ReadByte();

            // Ignored once running: the step already chosen stays for the whole blow.
            if (entered)
            {
                return;
            }

            step = Mathf.Clamp(wire, 0, StepDurations.Length - 1);
            stepFromWire = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// Overhead blow. Whether the body is airborne when it starts decides the blow: on the
    /// ground it is a planted slam; in the air it is a dive that hits where it ends and gains
    /// damage with the height it fell.
    /// </summary>
    public sealed class TodoOverheadState : BaseSkillState
    {
        internal const float Coefficient = 13f;
        internal const float Radius = 8.5f;

        /// <summary>Radius of the blow at the end of a dive.</summary>
        internal const float DiveRadius = 9.5f;

        /// <summary>Fall height at which the dive earns its full bonus.</summary>
        internal const float FullFall = 18f;

        /// <summary>Extra damage fraction at full fall.</summary>
        internal const float FallBonus = 0.25f;

        private const float GroundDuration = 0.72f;
        private const float GroundContact = 0.42f;
        private const float GroundTravel = 1.2f;

        /// <summary>
        /// Brief standstill at the start of a dive before it begins to fall.
        /// </summary>
        private const float Hang = 0.16f;

        private const float DiveSpeed = 42f;

        internal const float MaximumDive = 1.5f;

        /// <summary>
        /// How far forward along the heading the dive leans while falling.
        /// </summary>
        private const float DiveLean = 0.55f;

        /// <summary>
        /// How far from the dive's own path something to hit still ends the dive.
        /// </summary>
        private const float DiveCatch = 2.6f;

        /// <summary>Time after the dive's blow before the state ends.</summary>
        private const float LandingRecovery = 0.34f;

        private const int StallTicks = 3;
        private const float StallFraction = 0.25f;

        /// <summary>How long a fresh clap keeps guiding an overhead that started in the air.</summary>
        internal const float FollowWindow = 2f;

        /// <summary>
        /// Farthest clapped target the dive will follow.
        /// </summary>
        internal const float FollowReach = 45f;

        /// <summary>Shallowest angle below the horizon, in degrees, that the dive may follow.</summary>
        internal const float FollowShallowest = 20f;

        private static int followsLogged;

        private bool airborne;
        private float plantedDuration;
        private bool smashed;
        private float smashedAt;
        private Vector3 heading;
        private Vector3 dive;

        private float fallStartHeight;
        private Vector3 lastPoint;
        private bool gravityHeld;

        private bool fallsIgnored;
        private int stalled;
        private int trailTick;

        private bool fromWire;
        private bool entered;

        public override void OnEnter()
        {
            base.OnEnter();

            // Decided here only when the network has not already supplied the shape of the blow.
            if (!fromWire)
            {
                heading = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;

                if (heading.sqrMagnitude < 0.01f)
                {
                    heading = characterBody.transform.forward;
                }

                // Read before anything moves the body: this decides whether it is a dive.
                airborne = characterMotor && !characterMotor.isGrounded;

                // Down and forward along the heading, not straight down.
                dive = (Vector3.down + heading * DiveLean).normalized;

                if (airborne && isAuthority)
                {
                    FollowClapped();
                }
            }

            entered = true;
            plantedDuration = GroundDuration / Mathf.Max(0.1f, attackSpeedStat);

            characterBody.SetAimTimer(1.86f);

            if (characterDirection)
            {
                characterDirection.forward = heading;
            }

            JujutsuCloseDash.IgnoreFalls(characterBody, true);
            fallsIgnored = true;

            fallStartHeight = characterBody.footPosition.y;
            lastPoint = characterBody.corePosition;

            Announce();
        }

        /// <summary>
        /// Aims the dive at a recently clapped target, when that target is close enough and
        /// far enough below.
        /// </summary>
        private void FollowClapped()
        {
            TodoRhythm rhythm = characterBody.GetComponent<TodoRhythm>();

            if (!rhythm || !rhythm.Follow(FollowWindow, out CharacterBody target, out Vector3 point)
                || !target.healthComponent || !target.healthComponent.alive)
            {
                return;
            }

            if (Util.HasEffectiveAuthority(target.gameObject))
            {
                point = JujutsuTeleport.FootOf(target);
            }

            Vector3 to = point - JujutsuTeleport.FootOf(characterBody);
            float reach = to.magnitude;

            // Too close, too far, or too shallow below the horizon to be worth following.
            if (reach < 0.5f || reach > FollowReach || -to.y < reach * Mathf.Sin(FollowShallowest * Mathf.Deg2Rad))
            {
                return;
            }

            dive = to / reach;

            Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);

            if (flat.sqrMagnitude > 0.01f)
            {
                heading = flat.normalized;
            }

            if (followsLogged < 12)
            {
                followsLogged++;

                Plugin.Log.LogInfo(
                    $"overhead: dive at clapped target={target.name} dist={reach:F1}m " +
                    $"underHorizon={Mathf.Asin(-to.y / reach) * Mathf.Rad2Deg:F0}deg");
            }
        }

        /// <summary>
        /// Starts the visible shape of the blow: the dive's hang and long tell, or the planted slam.
        /// </summary>
        private void Announce()
        {
            if (airborne)
            {
                if (isAuthority && characterMotor)
                {
                    characterMotor.useGravity = false;
                    gravityHeld = true;
                    characterMotor.velocity = Vector3.zero;
                }

                GojoModelAnimator animator = GojoModelAnimator.Find(characterBody);

                if (animator)
                {
                    // The diving tell is the longest: the hands come up and stay.
                    animator.TriggerPunch(true, 1.66f, 3, 0.92f, skill: true);
                }

                JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.6f);
            }
            else
            {
                GojoModelAnimator animator = GojoModelAnimator.Find(characterBody);

                if (animator)
                {
                    animator.TriggerPunch(true, plantedDuration, 3, GroundContact, skill: true);
                }

                JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.8f);
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(airborne);
            writer.Write(heading);
            writer.Write(dive);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);

            bool wasAirborne = airborne;

            airborne = reader.ReadBoolean();
            heading = reader.ReadVector3();
            dive = reader.ReadVector3();
            fromWire = true;

            // Already running here: replay the tell if the kind of blow changed.
            if (entered && airborne != wasAirborne)
            {
                Announce();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (airborne)
            {
                Dive();
                return;
            }

            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.2f);
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority, heading, GroundTravel, fixedAge, plantedDuration, GroundContact);

            if (!smashed && fixedAge >= plantedDuration * GroundContact)
            {
                Smash(characterBody.footPosition, Radius, 1f);
            }

            if (fixedAge >= plantedDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// The diving half: hang, fall along the dive, and strike where the fall ends.
        /// </summary>
        private void Dive()
        {
            if (smashed)
            {
                if (fixedAge >= smashedAt + LandingRecovery && isAuthority)
                {
                    outer.SetNextStateToMain();
                }

                return;
            }

            // Held still through the hang.
            if (fixedAge < Hang)
            {
                if (isAuthority && characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.moveDirection = Vector3.zero;
                }

                return;
            }

            if (++trailTick % 5 == 0)
            {
                JujutsuMotes.Burst(characterBody.corePosition, -dive, TodoLanguage.Colour, TodoFx.Reach(characterBody, 0.9f), JujutsuMoteKind.Drift, 4);
            }

            if (isAuthority && !characterMotor)
            {
                outer.SetNextStateToMain();
                return;
            }

            Vector3 point = characterBody.corePosition;

            // Only the owner drives the fall; every machine watches where it ends and strikes there.
            if (isAuthority)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = dive * DiveSpeed;
            }

            float moved = (point - lastPoint).magnitude;

            stalled = moved < DiveSpeed * Time.fixedDeltaTime * StallFraction ? stalled + 1 : 0;

            float dropped = Mathf.Max(0f, fallStartHeight - characterBody.footPosition.y);

            bool caught = BlackFlash.AnythingToHit(GetTeam(), lastPoint, point, DiveCatch);

            lastPoint = point;

            // The dive ends on something to hit, the ground, a stall, or running out of time.
            if (!caught && !(characterMotor && characterMotor.isGrounded) && stalled < StallTicks && fixedAge < 1.66f)
            {
                return;
            }

            Vector3 centre = caught ? point - Vector3.up * 0.4f : characterBody.footPosition;
            float fallShare = Mathf.Clamp01(dropped / FullFall);

            Smash(centre, DiveRadius * (1f + fallShare * FallBonus * 0.8f), 1f + fallShare * FallBonus);

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.useGravity = true;
                gravityHeld = false;
            }
        }

        private void Smash(Vector3 centre, float radius, float scale)
        {
            smashed = true;
            smashedAt = fixedAge;

            if (isAuthority)
            {
                BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);

                if (GojoMeleeAttackUtility.FireRadial(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        centre,
                        radius,
                        damageStat * Coefficient * scale * flash.Multiplier,
                        2800f,
                        1400f,
                        RollCrit() || flash.Landed,
                        DamageTypeCombo.GenericSecondary,
                        flash.ProcMask) > 0)
                {
                    if (flash.Landed)
                    {
                        BlackFlash.Land(centre, "Todo");
                        BlackFlash.Landed(characterBody, centre);
                    }

                    TodoRhythm.ReportHit(characterBody);
                    characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(TodoSurvivor.Costs.HitRefund);
                }
            }

            if (airborne)
            {
                GojoModelAnimator animator = GojoModelAnimator.Find(characterBody);

                if (animator)
                {
                    animator.TriggerPunch(true, LandingRecovery, 3, 0.18f, skill: true);
                }
            }

            float reach = TodoFx.Reach(characterBody, radius);

            JujutsuImpact.Detonate(centre, TodoLanguage.Colour, reach, JujutsuFxScale.Weight(Coefficient), black:false, visualOnly:true);
            TodoFx.GroundWave(characterBody.footPosition, TodoLanguage.Colour, reach, 0.6f);
            JujutsuFxHitStop.Hold(characterBody, airborne ? 0.09f : 0.08f, false);
            JujutsuSfxAssets.PlayMeleeHeavy(centre);

            JujutsuFxScorch.Mark(characterBody.footPosition, TodoLanguage.Colour, reach * 0.78f, 9f, true);
            JujutsuMotes.Burst(characterBody.footPosition, Vector3.up, TodoLanguage.Colour, reach * 0.5f, JujutsuMoteKind.Blast, airborne ? 22 : 14);

            if (NetworkServer.active)
            {
                JujutsuImpact.Surface(characterBody.footPosition, Vector3.up, reach, true);
            }
        }

        public override void OnExit()
        {
            if (gravityHeld && characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.useGravity = true;
            }

            gravityHeld = false;

            if (fallsIgnored)
            {
                JujutsuCloseDash.IgnoreFalls(characterBody, false);
                fallsIgnored = false;
            }

            if (isAuthority)
            {
                TodoStates.RecordExit(characterBody, activatorSkillSlot, smashed);
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// How Todo's heavy attacks ended. One cut off before its blow and replaced by a clap in the same moment
    /// was cancelled by that clap, which halves the rest of its cooldown.
    /// </summary>
    internal static class TodoStates
    {
        private static readonly Dictionary<CharacterBody, (GenericSkill Slot, float At)> cutOff =
            new Dictionary<CharacterBody, (GenericSkill, float)>();

        private static int halvedLogged;

        internal static void RecordExit(CharacterBody body, GenericSkill slot, bool landed)
        {
            if (!body)
            {
                return;
            }

            if (landed || !slot)
            {
                cutOff.Remove(body);
                return;
            }

            cutOff[body] = (slot, Time.time);
        }

        /// <summary>
        /// Called as a clap starts: the state it replaced has already exited, in this same step.
        /// </summary>
        internal static void ClapCancels(CharacterBody body)
        {
            if (!body || !cutOff.TryGetValue(body, out var exit))
            {
                return;
            }

            cutOff.Remove(body);

            if (exit.At != Time.time || !exit.Slot || exit.Slot.cooldownRemaining <= 0f)
            {
                return;
            }

            float left = exit.Slot.cooldownRemaining;
            exit.Slot.RunRecharge(left * 0.5f);

            if (halvedLogged < 12)
            {
                halvedLogged++;
                Plugin.Log.LogInfo($"clap: cancelled a heavy attack skill={exit.Slot.skillName} cooldown={left:F2}s->{exit.Slot.cooldownRemaining:F2}s");
            }
        }
    }
}
