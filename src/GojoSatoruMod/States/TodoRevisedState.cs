using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    public sealed class TodoRevisedSkillDef : SkillDef
    {
        /// <summary>
        /// Refuses at the press when the bar cannot pay for a strike, and never starts a cast over
        /// one that is still running.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot)
        {
            // Checking the running state and any pending state keeps a second press from
            // restarting the cast while its strikes are still out.
            if (!skillSlot
                || !HasRequiredStockAndDelay(skillSlot)
                || !skillSlot.stateMachine
                || skillSlot.stateMachine.state is TodoRevisedState
                || skillSlot.stateMachine.HasPendingState()
                || !skillSlot.stateMachine.CanInterruptState(interruptPriority))
            {
                return false;
            }

            CursedEnergyController energy = Energy(skillSlot);
            const float StrikeCost = TodoSurvivor.Costs.RevisedEnergy;
            // A body without an energy controller is never refused here. A short bar records the
            // refusal with the current price, so the bar can show what was missing.
            if (energy && !energy.CanAfford(StrikeCost))
            {
                energy.MarkRefused(energy.Price(StrikeCost));
                return false;
            }

            return base.CanExecute(skillSlot);
        }

        /// <summary>
        /// Reads not ready while the bar cannot pay the 30 one strike costs.
        /// </summary>
        public override bool IsReady(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Energy(skillSlot);
            // When no energy controller is present, only the base readiness decides.
            return base.IsReady(skillSlot) && (!energy || energy.CanAfford(TodoSurvivor.Costs.RevisedEnergy));
        }

        private static CursedEnergyController Energy(GenericSkill skillSlot)
        {
            return skillSlot && skillSlot.characterBody
                ? skillSlot.characterBody.GetComponent<CursedEnergyController>()
                : null;
        }
    }

    public sealed class TodoRevisedState : BaseSkillState
    {
        private const float StompContact = 0.7f;
        private const float StompDrawnAs = 6.5f;
        private const float StompReach = 5f;

        private const float StrikePose = 0.22f;

        private const float StoneRise = 0.45f;
        private const float StoneFade = 0.3f;
        private const float SpentStone = 0.3f;

        /// <summary>
        /// Static and shared by every instance, so at most twelve refusals are logged in total,
        /// however many casts are refused.
        /// </summary>
        private static int refusalsLogged;

        /// <summary>
        /// Serialized together with the stomp point and forward, and checked first in FixedUpdate,
        /// so a refused cast does nothing more.
        /// </summary>
        private bool refused;
        private Vector3 stompPoint;
        private Vector3 forward;
        /// <summary>
        /// Set only by OnDeserialize; it stops OnEnter from overwriting the stomp point and forward
        /// received from the owner with this machine's own aim.
        /// </summary>
        private bool fromWire;
        private bool stomped;
        private float stompedAt;
        private bool ended;
        /// <summary>
        /// Counts strikes sent, whether or not the server moved anyone. It is the stone index
        /// passed to the server, and at zero on exit the cooldown is refunded.
        /// </summary>
        private int strikes;
        private bool primaryWasDown;
        /// <summary>
        /// The button states from the previous frame. Only a press that begins during the cast ends
        /// it; a button already held at entry does not.
        /// </summary>
        private bool secondaryWasDown;
        private bool utilityWasDown;

        /// <summary>
        /// One flare and one floor ring per stone of the row ahead, and the level each still
        /// glows at: a strike dims its stone to 0.3 instead of rebuilding it.
        /// </summary>
        private TodoFxPart[] stones;

        private TodoFxPart[] rings;

        private float[] stoneLevels;

        private Vector3[] stoneFeet;

        /// <summary>
        /// The horizontal aim the cast began from, so the ten strikes are ten steps ahead of
        /// one standing point rather than ten snapshots of a camera sweep.
        /// </summary>
        internal Vector3 Forward => forward;

        /// <summary>
        /// Bodies this cast has already aimed at locally. They are passed to PickTarget as taken,
        /// so each beat looks for a different body.
        /// </summary>
        private readonly HashSet<CharacterBody> sent = new HashSet<CharacterBody>();

        public override void OnEnter()
        {
            base.OnEnter();
            if (!fromWire)
            {
                stompPoint = JujutsuTeleport.FootOf(characterBody);
                Vector3 flat = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
                // If the aim points nearly straight up or down, the flattened vector has almost no
                // length, so the body's facing is used instead.
                forward = flat.sqrMagnitude > 0.0001f ? flat.normalized : characterBody.transform.forward;
            }

            if (isAuthority)
            {
                string why = Excuse();
                if (why != null)
                {
                    Refuse(why);
                    return;
                }

                // Clears the paid flag left by any earlier cast, so the first strike of this cast
                // that lands charges the cost again.
                TodoRevised.OwnerOpened(characterBody);
            }

            if (refused)
            {
                return;
            }

            if (inputBank)
            {
                primaryWasDown = inputBank.skill1.down;
                secondaryWasDown = inputBank.skill2.down;
                utilityWasDown = inputBank.skill3.down;
            }

            const float PoseTimer = 4.35f;
            characterBody.SetAimTimer(PoseTimer);
            if (characterDirection)
            {
                characterDirection.forward = forward;
            }

            // Triggers the stomp punch animation on the left hand; the same StompContact value is
            // passed to the animator.
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(leftHand: true, 0.5f, 3, StompContact, true);
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
        }

        private string Excuse()
        {
            CursedEnergyController energy = characterBody.GetComponent<CursedEnergyController>();
            const float StrikeCost = TodoSurvivor.Costs.RevisedEnergy;
            if (energy && !energy.CanAfford(StrikeCost))
            {
                energy.MarkRefused(energy.Price(StrikeCost));
                return "energy=short spent=0";
            }

            Ray ray = GetAimRay();
            // Passes no taken set, so any eligible body in reach counts. Finding nobody here
            // refuses the cast before it stomps, and OnExit then refunds it because no strike was
            // sent.
            return TodoRevised.PickTarget(characterBody, ray.origin, ray.direction, null)
                ? null
                : "nobody to pull reach=" + StatText.Number(TodoSurvivor.Costs.RevisedReach)
                  + "m filter=non-boss,in-sight,beyond-stones spent=0 cooldown=refunded";
        }

        private void Refuse(string excuse)
        {
            refused = true;
            // Setting ended as well makes any later End call a no-op, so the state machine is told
            // to return to main only once.
            ended = true;
            TodoFx.SealAt(characterBody.corePosition + characterBody.transform.forward * 0.55f, set: false);
            JujutsuCharacters.ForBody(characterBody)?.EffortVoice?.Invoke(characterBody.corePosition, 0.9f);
            if (refusalsLogged < 12)
            {
                refusalsLogged++;
                Plugin.Log.LogInfo("revised: refused why=" + excuse);
            }

            outer.SetNextStateToMain();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (refused)
            {
                return;
            }

            if (!stomped)
            {
                GojoStateUtils.SlowMovementDuringAttack(
                    characterMotor,
                    isAuthority,
                    0.2f);
                if (fixedAge >= TodoSurvivor.Costs.RevisedStomp)
                {
                    // Stomp runs on every machine for its visuals. Only the authority sends
                    // strikes, and only if the cast was not ended before the stomp.
                    Stomp();
                    if (isAuthority && !ended)
                    {
                        Batch();
                    }
                }

                return;
            }

            const float CastWindow = TodoSurvivor.Costs.RevisedSeconds;
            // A fallback end on the authority. It applies only if the cast is still running this
            // long after the stomp, since Batch already calls End.
            if (isAuthority && !ended && fixedAge >= stompedAt + CastWindow)
            {
                End();
            }
        }

        public override void Update()
        {
            base.Update();
            if (!isAuthority || refused || ended || !inputBank)
            {
                return;
            }

            // Claims a held special press, so holding that button through the cast does not count
            // as a new activation of it.
            if (inputBank.skill4.down)
            {
                inputBank.skill4.hasPressBeenClaimed = true;
            }

            // Non-short-circuit | so all three was-down flags are updated every frame. With || a
            // fresh primary press would skip updating the other two, and a stale edge could end a
            // later frame's check.
            if (Fresh(inputBank.skill1.down, ref primaryWasDown)
                | Fresh(inputBank.skill2.down, ref secondaryWasDown)
                | Fresh(inputBank.skill3.down, ref utilityWasDown))
            {
                End();
            }
        }

        /// <summary>
        /// Sends up to ten strikes at once, stopping at the first that finds nobody, then ends
        /// the cast.
        /// </summary>
        private void Batch()
        {
            int strike = 0;
            // Example with three eligible bodies: beats 0 to 2 return true (beat 0 loud), beat 3
            // finds nobody and breaks, and strikes ends at 3, so there is no refund. A strike the
            // server declines still returns true, so the batch goes on.
            for (int beat = 0; beat < TodoSurvivor.Costs.RevisedStrikes && !ended; beat++)
            {
                if (!Strike(strike == 0))
                {
                    break;
                }

                strike++;
            }

            End();
        }

        private static bool Fresh(bool down, ref bool wasDown)
        {
            bool edge = down && !wasDown;
            wasDown = down;
            return edge;
        }

        private void Stomp()
        {
            stomped = true;
            stompedAt = fixedAge;
            Color color = TodoLanguage.Colour;
            float reach = TodoFx.Reach(characterBody, StompReach);
            JujutsuImpact.Detonate(
                stompPoint, color, reach, JujutsuFxScale.Weight(StompDrawnAs), false, true);
            TodoFx.GroundWave(stompPoint, color, reach, StoneFade + 0.2f);
            JujutsuSfxAssets.PlayMeleeHeavy(stompPoint);
            JujutsuMotes.Burst(stompPoint, Vector3.up, color, reach * 0.5f, JujutsuMoteKind.Stone, 10);
            // The surface reservation is made only on the server; every other step here is local
            // effects.
            if (NetworkServer.active)
            {
                JujutsuImpact.Surface(stompPoint, Vector3.up, reach, reservation: true);
            }

            RaiseStones();
        }

        /// <summary>
        /// Every stone comes up at once at its own seat on the arc, glowing until its strike
        /// lands.
        /// </summary>
        private void RaiseStones()
        {
            const int Count = TodoSurvivor.Costs.RevisedStrikes;
            stones = new TodoFxPart[Count];
            rings = new TodoFxPart[Count];
            stoneLevels = new float[Count];
            stoneFeet = new Vector3[Count];
            const float HoldSeconds = 4.5f;
            Color color = TodoLanguage.Colour;
            for (int stone = 0; stone < Count; stone++)
            {
                // Stones use the same StonePoint seats the server uses for landings, snapped to
                // the floor.
                Vector3 foot = Floor(TodoRevised.StonePoint(stompPoint, forward, stone));
                stoneFeet[stone] = foot;
                stoneLevels[stone] = 1f;
                stones[stone] = TodoFx.Flare(
                    "TodoRevisedStone",
                    foot + Vector3.up * StoneRise,
                    color,
                    0.7f,
                    stone % 2 == 0 ? 24f : -24f,
                    HoldSeconds);
                rings[stone] = TodoFx.FloorRing(foot, color, 0.55f, HoldSeconds);
            }
        }

        private static Vector3 Floor(Vector3 point)
        {
            // Casts from 2.5 m above down 6 m. Example: for a point at y=10 the ray spans 12.5 to
            // 6.5, so ground at y=8 returns 8, while ground at y=6 is missed and the point comes
            // back unchanged.
            if (!Physics.Raycast(
                point + Vector3.up * 2.5f,
                Vector3.down,
                out RaycastHit hit,
                6f,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                return point;
            }

            return hit.point;
        }

        /// <summary>
        /// One beat, started from the pose this cast chose at its stomp. The cost is checked
        /// until the first landed strike has paid it; the pull itself is the server's to say.
        /// A strike the server turns down seals and dims its stone instead of answering.
        /// </summary>
        private bool Strike(bool loud)
        {
            if (strikes >= TodoSurvivor.Costs.RevisedStrikes)
            {
                return false;
            }

            Ray ray = GetAimRay();
            // This local pick chooses nothing by itself; it only decides whether a strike is worth
            // sending and which body to mark as sent. The server picks again.
            CharacterBody target = TodoRevised.PickTarget(characterBody, ray.origin, ray.direction, sent);
            if (!target)
            {
                if (loud)
                {
                    TodoFx.SealAt(characterBody.corePosition + characterBody.transform.forward * 0.55f, false);
                }

                return false;
            }

            // The cost is rechecked before each strike only until this machine's first landing has
            // paid. After that, later strikes go out without a check.
            if (!TodoRevised.OwnerSettled(characterBody))
            {
                CursedEnergyController energy = characterBody.GetComponent<CursedEnergyController>();
                const float StrikeCost = TodoSurvivor.Costs.RevisedEnergy;
                if (energy && !energy.CanAfford(StrikeCost))
                {
                    energy.MarkRefused(energy.Price(StrikeCost));
                    JujutsuCharacters.ForBody(characterBody)?.EffortVoice?.Invoke(characterBody.corePosition, 0.9f);
                    End();
                    return false;
                }
            }

            bool answered = true;
            if (NetworkServer.active)
            {
                // On the server the real answer comes back at once. A client cannot know it yet,
                // so answered stays true and the stone is answered optimistically.
                answered = TodoRevised.ServerStrike(characterBody, ray.origin, ray.direction, stompPoint, strikes);
            }
            else
            {
                TodoStoneSync.RequestRevisedStrike(
                    characterBody, ray.origin, ray.direction, stompPoint, strikes);
            }

            if (answered)
            {
                sent.Add(target);
                Answer(strikes, loud);
            }
            else
            {
                if (loud)
                {
                    TodoFx.SealAt(characterBody.corePosition + characterBody.transform.forward * 0.55f, false);
                }

                Dim(strikes);
            }

            // Incremented even for a declined strike, so the next strike uses the next stone index
            // instead of retrying this one.
            strikes++;
            return true;
        }

        /// <summary>
        /// The seal, clap and punch for a loud strike, then the ping at the struck stone and its
        /// dimming.
        /// </summary>
        private void Answer(int index, bool loud)
        {
            if (loud)
            {
                TodoFx.SealAt(
                    characterBody.corePosition + characterBody.transform.forward * 0.55f, set: true);
                TodoAssets.PlayClap(characterBody.corePosition);
                GojoModelAnimator.Find(characterBody)
                    ?.TriggerPunch(leftHand: false, StrikePose, 0, 0.5f, true);
            }

            // Guards against strikes that run before RaiseStones has built the arrays.
            if (stoneFeet == null || index < 0 || index >= stoneFeet.Length)
            {
                return;
            }

            TodoFx.Ping(stoneFeet[index], TodoLanguage.Colour, 1.6f, 0.45f);
            Dim(index);
        }

        private void Dim(int index)
        {
            if (stoneLevels == null || index < 0 || index >= stoneLevels.Length)
            {
                return;
            }

            // The level is stored as well as applied, so FadeStones later fades this stone down
            // from 0.3 rather than from full glow.
            stoneLevels[index] = SpentStone;
            TodoFxPart stone = stones?[index];
            if (stone != null && stone.Alive)
            {
                stone.Envelope(SpentStone);
            }
        }

        private void End()
        {
            // End can be reached from Batch, input, the cast window, an energy shortfall and
            // Refuse; the guard keeps SetNextStateToMain to a single call.
            if (ended)
            {
                return;
            }

            ended = true;
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Only the authority refunds. This covers a refused cast and a batch whose first beat
            // found nobody or could not pay.
            if (isAuthority && strikes == 0)
            {
                CursedEnergySkillDef.Refund(activatorSkillSlot);
            }

            FadeStones();
            base.OnExit();
        }

        /// <summary>
        /// Fades the stones out from the level each still glows at over a short moment, then
        /// removes them and their rings.
        /// </summary>
        private void FadeStones()
        {
            if (stones == null)
            {
                return;
            }

            // Locals hold the arrays for the closure, and stones is nulled so a second call
            // returns early.
            TodoFxPart[] fading = stones;
            TodoFxPart[] rings = this.rings;
            float[] levels = stoneLevels;
            stones = null;
            JujutsuFxSequence.Run(StoneFade).While(amount =>
            {
                for (int i = 0; i < fading.Length; i++)
                {
                    if (fading[i] != null && fading[i].Alive)
                    {
                        // Example: a stone dimmed to 0.3 reads 0.15 halfway through the fade,
                        // while an unstruck stone at 1 reads 0.5. Rings are not faded, only
                        // destroyed.
                        fading[i].Envelope(levels[i] * (1f - amount));
                    }
                }
            });
            for (int i = 0; i < fading.Length; i++)
            {
                if (fading[i] != null && fading[i].Alive)
                {
                    // The delay of StoneFade + 0.05 lets the fade finish before the object is
                    // destroyed.
                    UnityEngine.Object.Destroy(fading[i].Item, StoneFade + 0.05f);
                }

                if (rings != null && rings[i] != null && rings[i].Alive)
                {
                    UnityEngine.Object.Destroy(rings[i].Item, StoneFade + 0.05f);
                }
            }
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return EntityStates.InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order here must match the read order in OnDeserialize.
            writer.Write(refused);
            writer.Write(stompPoint);
            writer.Write(forward);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            refused = reader.ReadBoolean();
            stompPoint = reader.ReadVector3();
            forward = reader.ReadVector3();
            fromWire = true;
        }
    }
}
