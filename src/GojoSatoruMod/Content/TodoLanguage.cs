using RoR2;
using UnityEngine;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;

namespace GojoSatoruMod.Content
{
    internal static class TodoLanguage
    {
        internal const string Prefix = "CODEX_TODO_";

        internal static readonly Color Colour = new(0.55f, 0.36f, 0.72f);

        internal static void Register()
        {
            R2API.LanguageAPI.Add(Prefix + "NAME", "Aoi Todo");
            R2API.LanguageAPI.Add(Prefix + "SUBTITLE", "The Best Friend");
            R2API.LanguageAPI.Add(Prefix + "DESCRIPTION",
                "A tough brawler who trades places with enemies, allies and stones. Mark a target, aim at its destination, then clap.");
            R2API.LanguageAPI.Add(Prefix + "SKIN_DEFAULT_NAME", "Jujutsu High");
            R2API.LanguageAPI.Add(Prefix + "SKIN_OFFDUTY_NAME", "Off Duty");
            R2API.LanguageAPI.Add(Prefix + "SKIN_JACKETOFF_NAME", "Jacket Off");

            R2API.LanguageAPI.Add(Prefix + "STANCE_NAME", "Pair / Crowd");
            // JujutsuInput.Describe is evaluated once while the string is built, so the
            // description names whatever key StanceKey holds when Register runs.
            R2API.LanguageAPI.Add(Prefix + "STANCE_DESCRIPTION",
                "Toggle with " + JujutsuInput.Describe(JujutsuConfig.StanceKey)
                + ": Pair swaps two targets; Crowd also carries nearby non-boss enemies when ready.");

            R2API.LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Impact");
            // The result of StatText.EnergyRule() is appended to the end of the passive text, so
            // the rule's wording lives in one shared place.
            R2API.LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION",
                "Claps damage both ends. Land blows to build attack speed and armor; higher stacks heal on hit. Stacks decay over time. " + StatText.EnergyRule());

            R2API.LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Consecutive Blows");
            R2API.LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION",
                "A free combo for " + StatText.Damage(StatText.Percent(TodoConsecutiveState.Coefficient))+ " total damage, ending in a launching hook. Hits restore energy. Land a punch just after swapping with a body to refresh the clap's damage sooner.");
            R2API.LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Overhead Smash");
            R2API.LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION",
                "Smash the ground for " + StatText.Damage(StatText.Percent(TodoOverheadState.Coefficient)) + ", launching nearby enemies. Airborne: dive forward or toward the enemy just swapped below you. Longer falls increase damage.");
            R2API.LanguageAPI.Add(Prefix + "UTILITY_NAME", "Boogie Woogie: Stone");
            R2API.LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION",
                "Hold to aim a stone; scroll to adjust range. Release for " + StatText.Damage(StatText.Percent(TodoStoneFlight.Coefficient)) + " damage and a swap destination. Passing close to another player strengthens it. Stones recharge over time.");
            R2API.LanguageAPI.Add(Prefix + "CYCLE_NAME", "Mark");
            R2API.LanguageAPI.Add(Prefix + "CYCLE_DESCRIPTION",
                "Mark an aimed ally, enemy or stone. Aim at nothing to clear the mark. Free and instant.");
            R2API.LanguageAPI.Add(Prefix + "SWAP_NAME", "Boogie Woogie");
            // No numbers are spliced into this text; the ally-zone, Gut Punch window and clap
            // energy values appear only in the log line for the passive.
            R2API.LanguageAPI.Add(Prefix + "SWAP_DESCRIPTION",
                "Swap the mark with your aim; without a mark, swap yourself. Empty aim uses yourself or your stone. A domain wall blocks the swap. Swapping allies can grant a Black Flash zone; cancelling a heavy attack halves its cooldown. Clap to a recently landed distant stone for Gut Punch.");
            R2API.LanguageAPI.Add(Prefix + "SPECIAL_NAME", "Plus Ultra");
            R2API.LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION",
                "Charge a forward dash and kick for " + StatText.Damage(StatText.Percent(TodoPlusUltraState.Coefficient)) + ": guaranteed critical Black Flash. Hold to dash farther; a full beat increases reach, area and damage.");
            R2API.LanguageAPI.Add(Prefix + "REVISED_NAME", "Boogie Woogie: Revised");
            R2API.LanguageAPI.Add(Prefix + "REVISED_DESCRIPTION",
                "Raise a ring of stones and swap nearby visible non-boss enemies onto them, damaging and stunning them. Spends energy only if a target is caught.");

            R2API.LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so he left, asking everyone he met what their type was.");
            R2API.LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so he vanished, with nobody left to call his brother.");

            // Runs after all tokens are added, so the log reflects the same constants the
            // descriptions were just built from.
            LogResolvedNumbers();
        }

        /// <summary>
        /// Writes one line per skill group. Some fields read live constants, and others
        /// ("bosses=never", "crit=always", "timing=all-at-once", "order=nearest", "paidOn=first",
        /// "cooldownFrom=end", "guaranteedFlash=no", "proc=1") are fixed text that does not change
        /// when the code changes.
        /// </summary>
        private static void LogResolvedNumbers()
        {
            Plugin.Log.LogInfo("skill text: live values");
            Plugin.Log.LogInfo("  passive: clap=" + StatText.Percent(TodoBoogieWoogie.ImpactCoefficient)
                + " radius=" + StatText.Metres(TodoBoogieWoogie.ImpactRadius)
                + " every=" + StatText.Number(TodoBoogieWoogie.ImpactInterval) + "s"
                + " floor=" + StatText.Number(TodoBoogieWoogie.LeastImpactInterval) + "s"
                + " stun=" + StatText.Number(TodoBoogieWoogie.StunSeconds) + "s"
                + " perfectWait=" + StatText.Number(TodoBoogieWoogie.PerfectImpactWait) + "s"
                + " allyZone=" + StatText.Number(TodoBoogieWoogie.AllyFlashZoneSeconds) + "s/" + StatText.Number(TodoBoogieWoogie.AllyFlashZoneCooldown) + "s"
                + " gutWindow=" + StatText.Number(TodoBoogieWoogie.GutPunchWindow) + "s"
                + " gutCost=" + StatText.Number(TodoBoogieWoogie.EnemyClapEnergy));
            // The Crowd radius is logged from ImpactRadius, the same constant as the clap radius,
            // so both always print the same value.
            Plugin.Log.LogInfo("  stance: crowdMax=" + TodoBoogieWoogie.CrowdLimit
                + " radius=" + StatText.Metres(TodoBoogieWoogie.ImpactRadius)
                + " bosses=never every=" + StatText.Number(TodoBoogieWoogie.SweepInterval) + "s");
            Plugin.Log.LogInfo("  rhythm: stacks=" + TodoRhythm.MaximumStacks
                + " atkSpeed=+" + StatText.Fraction(TodoRhythm.AttackSpeedPerStack)
                + " armour=+" + StatText.Number(TodoRhythm.ArmourPerStack)
                + " heal=" + StatText.Fraction(TodoRhythm.HealPerHit) + " healFrom=" + TodoRhythm.HealFromStack
                + " decay=" + StatText.Number(TodoRhythm.DecaySeconds) + "s");
            Plugin.Log.LogInfo("  blows: steps=" + TodoConsecutiveState.Steps
                + " total=" + StatText.Percent(TodoConsecutiveState.Coefficient)
                + " run=" + StatText.Number(TodoConsecutiveState.RunSeconds) + "s"
                + " reset=" + StatText.Number(TodoRhythm.ComboResetSeconds) + "s");
            // fullRun is the energy regained by a complete combo: every step except the last
            // restores StepRestore and the final hook restores HookRestore. For a five-step combo
            // that gives 2 × 4 + 4 = 12.
            Plugin.Log.LogInfo("  blow fee: cost=free perHit=" + StatText.Number(TodoSurvivor.Costs.StepRestore)
                + " hook=" + StatText.Number(TodoSurvivor.Costs.HookRestore)
                + " fullRun=" + StatText.Number(TodoSurvivor.Costs.StepRestore * (TodoConsecutiveState.Steps - 1) + TodoSurvivor.Costs.HookRestore));
            // Cooldown is formatted with StatText.Seconds and energy with StatText.Number. Refund
            // logs Costs.HitRefund.
            Plugin.Log.LogInfo("  overhead: dmg=" + StatText.Percent(TodoOverheadState.Coefficient)
                + " radius=" + StatText.Metres(TodoOverheadState.Radius)
                + " diveRadius=" + StatText.Metres(TodoOverheadState.DiveRadius)
                + " fallBonus=+" + StatText.Fraction(TodoOverheadState.FallBonus)
                + " fullFall=" + StatText.Metres(TodoOverheadState.FullFall)
                + " cooldown=" + StatText.Seconds(TodoSurvivor.Costs.OverheadCooldown) + "s energy=" + StatText.Number(TodoSurvivor.Costs.OverheadEnergy)
                + " refund=" + StatText.Number(TodoSurvivor.Costs.HitRefund));
            Plugin.Log.LogInfo("  stone: charges=" + StatText.Number(TodoSurvivor.Costs.StoneCharges) + " recharge=" + StatText.Seconds(TodoSurvivor.Costs.ThrowStoneCooldown)
                + "s markRange=" + StatText.Metres(TodoBoogieWoogie.Range));
            // preCrit is the product of the kick's coefficient and FlashMultiplier. The dash range
            // prints as LeastDash-MostDash.
            Plugin.Log.LogInfo("  ultra: dmg=" + StatText.Percent(TodoPlusUltraState.Coefficient)
                + " flash=x" + StatText.Number(TodoPlusUltraState.FlashMultiplier)
                + " preCrit=" + StatText.Percent(TodoPlusUltraState.Coefficient * TodoPlusUltraState.FlashMultiplier)
                + " crit=always dash=" + StatText.Metres(TodoPlusUltraState.LeastDash)
                + "-" + StatText.Metres(TodoPlusUltraState.MostDash)
                + " cooldown=" + StatText.Seconds(TodoSurvivor.Costs.PlusUltraCooldown) + "s"
                + " energy=" + StatText.Number(TodoSurvivor.Costs.PlusUltraEnergy)
                + " remoteClap=" + StatText.Number(TodoBoogieWoogie.RemoteClapEnergy));
            Plugin.Log.LogInfo("  revised: stomp=" + StatText.Number(TodoSurvivor.Costs.RevisedStomp)
                + "s stones=" + StatText.Number(TodoSurvivor.Costs.RevisedStrikes)
                + " timing=all-at-once"
                + " reach=" + StatText.Metres(TodoSurvivor.Costs.RevisedReach)
                + " order=nearest"
                + " stun=" + StatText.Number(TodoBoogieWoogie.StunSeconds) + "s"
                + " landing=" + StatText.Percent(TodoSurvivor.Costs.RevisedLandingCoefficient)
                + " proc=1 energy=" + StatText.Number(TodoSurvivor.Costs.RevisedEnergy)
                + " paidOn=first"
                + " stand=" + StatText.Number(TodoSurvivor.Costs.RevisedSeconds) + "s cooldown=" + StatText.Seconds(TodoSurvivor.Costs.RevisedCooldown) + "s"
                + " cooldownFrom=end"
                + " guaranteedFlash=no");
        }
    }
}
