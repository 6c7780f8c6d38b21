using GojoSatoruMod.Shared;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Todo's beat: landed hits count it up, a clap fills it.
    internal sealed class TodoRhythm : MonoBehaviour
    {
        internal const int MaximumStacks = 6;
        internal const float AttackSpeedPerStack = 0.12f;
        internal const float ArmourPerStack = 8f;
        internal const float DecaySeconds = 1.4f;
        // A hit landed while the beat already holds this many stacks also heals (server only).
        internal const int HealFromStack = 3;
        internal const float HealPerHit = 0.015f;
        private static int activeCount;
        private static bool hooked;
        private CharacterBody body;
        private int stacks;
        private int lastReported = -1;
        private float decayStopwatch;
        private TodoBeatVisual beat;

        // The combo step index, kept across states and reset after a pause.
        private int nextComboStep;
        private float lastComboStepAt;
        internal const float ComboResetSeconds = 1.2f;
        internal static int ComboSteps => TodoConsecutiveState.Steps;

        // The next step to perform. A gap wider than the reset interval restarts at step zero.
        internal int ConsumeComboStep()
        {
            if (Time.time - lastComboStepAt > ComboResetSeconds) nextComboStep = 0;
            int step = nextComboStep;
            // This wraps to 0 after the last step. ComboSteps must be above zero, or the integer
            // modulo throws.
            nextComboStep = (nextComboStep + 1) % ComboSteps;
            lastComboStepAt = Time.time;
            return step;
        }

        // An enemy and a point remembered for a follow-up within a time window.
        private float followAt = float.NegativeInfinity;
        private CharacterBody followEnemy;
        private Vector3 followPoint;

        // How long a primed hook stays usable.
        internal const float HookPrimeSeconds = 2f;

        // A run whose last step came before the clap starts over.
        internal void RestartRunAfter(float clapAt)
        {
            if (lastComboStepAt < clapAt) nextComboStep = 0;
        }

        // One perfect hit per clap time.
        private float perfectClaimedFor = float.NaN;
        internal bool ClaimPerfect(float clapAt)
        {
            // perfectClaimedFor starts as NaN, and NaN equals nothing, so the first clap is always
            // claimable. Every later call with the same clap time returns false.
            if (clapAt == perfectClaimedFor) return false;
            perfectClaimedFor = clapAt;
            return true;
        }

        private float hookPrimedAt = float.NegativeInfinity;
        internal void PrimeHook() => hookPrimedAt = Time.time;

        // Answers whether the hook is still primed; a yes also restarts the combo run.
        internal bool ConsumeHookPrime()
        {
            // The window is inclusive. The prime is cleared whether it hit or missed, so one
            // PrimeHook serves at most one consume.
            bool prime = Time.time - hookPrimedAt <= HookPrimeSeconds;
            hookPrimedAt = float.NegativeInfinity;
            if (!prime) return false;
            nextComboStep = 0;
            lastComboStepAt = Time.time;
            return true;
        }
        internal void RememberFollow(CharacterBody enemy, Vector3 point)
        {
            followEnemy = enemy; followPoint = point; followAt = Time.time;
        }
        internal void ForgetFollow() { followEnemy = null; followAt = float.NegativeInfinity; }
        internal bool Follow(float window, out CharacterBody enemy, out Vector3 point)
        {
            enemy = followEnemy; point = followPoint;
            // Both out values are filled even when the answer is false. A destroyed enemy counts
            // as missing.
            return enemy && Time.time - followAt <= window;
        }

        internal int Stacks => stacks;
        // How close the beat is to losing a stack on its own: 0 fresh, 1 at the edge.
        internal float Charge => Mathf.Clamp01(decayStopwatch / DecaySeconds);

        // Hooks the stat recalculation once.
        internal static void Initialize()
        {
            // The hook is added once per process and never removed; AddRhythm filters bodies
            // itself.
            if (hooked) return;
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += AddRhythm;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void OnEnable() => activeCount++;
        private void OnDisable()
        {
            activeCount--;
            // Dropping to zero on disable takes the stat bonus, buff and visual away with the
            // component.
            Set(0);
        }

        private bool Simulates => Util.HasEffectiveAuthority(gameObject) || NetworkServer.active;

        private void FixedUpdate()
        {
            if (stacks <= 0 || !Simulates) return;
            decayStopwatch += Time.fixedDeltaTime;
            // Subtracting instead of zeroing carries any overshoot into the next period. At most
            // one stack goes per tick, so a full beat of 6 empties in 6 × 1.4 = 8.4 s without
            // hits.
            if (decayStopwatch < DecaySeconds) return;
            decayStopwatch -= DecaySeconds;
            Set(stacks - 1);
        }

        internal void LandedHit()
        {
            if (!Simulates) return;
            if (!NetworkServer.active) TodoStoneSync.ReportRhythm(body, clapped: false);
            decayStopwatch = 0f;
            // The heal test uses the count before this hit adds to it. With HealFromStack 3, the
            // hit that makes the fourth stack heals, but the hit that makes the third does not.
            bool heals = stacks >= HealFromStack;
            Set(stacks + 1);
            if (heals && NetworkServer.active && body && body.healthComponent)
                JujutsuMend.Heal(body.healthComponent, HealPerHit);
        }

        // A clap fills the beat at once.
        internal void Clapped()
        {
            if (!Simulates) return;
            if (!NetworkServer.active) TodoStoneSync.ReportRhythm(body, clapped: true);
            decayStopwatch = 0f;
            Set(MaximumStacks);
        }

        private void Set(int value)
        {
            int clamped = Mathf.Clamp(value, 0, MaximumStacks);
            // An unchanged value returns early, so a hit at the maximum only resets the decay
            // timer.
            if (clamped == stacks) return;
            int before = stacks;
            stacks = clamped;
            Show(before);
            if (body)
            {
                body.MarkAllStatsDirty();
                MirrorBuff();
            }
            // A log line is written only on reaching full or empty, and only once per arrival.
            // lastReported starts at -1 so the first arrival at either end is logged.
            if (stacks != lastReported)
            {
                if (stacks == MaximumStacks || stacks == 0)
                {
                    lastReported = stacks;
                    Plugin.Log.LogInfo(stacks == MaximumStacks
                        ? $"rhythm: full beat attackSpeed=+{MaximumStacks * AttackSpeedPerStack:P0} " +
                          $"armour=+{MaximumStacks * ArmourPerStack:0}"
                        : "rhythm: beat lost");
                }
            }
        }

        // Mirrors the stacks as a buff on the server.
        private static bool loggedMirror;
        private void MirrorBuff()
        {
            var rhythm = Content.TodoBuffs.Rhythm;
            if (!NetworkServer.active || !rhythm || !body) return;
            // The buff count is set on the server only; this is how the stacks become visible
            // beyond the simulating machine.
            body.SetBuffCount(rhythm.buffIndex, stacks);
            if (!loggedMirror && stacks > 0)
            {
                loggedMirror = true;
                Plugin.Log.LogInfo(
                    $"rhythm: beat mirrored as buff body={body.GetDisplayName()} stacks={stacks} report=once");
            }
        }

        private static void AddRhythm(On.RoR2.CharacterBody.orig_RecalculateStats original, CharacterBody self)
        {
            // The original runs first because it rebuilds attackSpeed and armor from scratch;
            // anything added before it would be overwritten.
            original(self);
            // activeCount lets every body skip the GetComponent lookup while no rhythm component
            // is enabled anywhere.
            if (activeCount <= 0 || !self) return;
            var rhythm = self.GetComponent<TodoRhythm>();
            if (!rhythm || rhythm.stacks <= 0) return;
            // At a full beat: attack speed +6 × 0.12 = +0.72, armour +6 × 8 = +48.
            self.attackSpeed += rhythm.stacks * AttackSpeedPerStack;
            self.armor += rhythm.stacks * ArmourPerStack;
        }

        internal static void ReportHit(CharacterBody owner)
        {
            var rhythm = owner ? owner.GetComponent<TodoRhythm>() : null;
            if (rhythm) rhythm.LandedHit();
        }

        private void Show(int before)
        {
            if (stacks <= 0)
            {
                Dismiss();
                return;
            }
            // Attach may fail; the beat is then retried on the next change.
            if (!beat) beat = TodoBeatVisual.Attach(this, body);
            if (beat) beat.Step(before, stacks);
        }

        private void Dismiss()
        {
            if (!beat) return;
            beat.Leave();
            // This is cleared after Leave so the next stack attaches a fresh visual.
            beat = null;
        }
    }
}
