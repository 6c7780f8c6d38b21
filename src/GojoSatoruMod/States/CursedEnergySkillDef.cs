using System;
using GojoSatoruMod.Components;
using RoR2;
using RoR2.Skills;

namespace GojoSatoruMod.States
{
    // A skill paid from the body's cursed energy: refused at the press, and not ready, while the bar can't pay.
    internal class CursedEnergySkillDef : SkillDef
    {
        internal float EnergyCost;

        public override bool CanExecute(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Energy(skillSlot);
            if (energy && HasRequiredStockAndDelay(skillSlot) && !energy.CanAfford(EnergyCost))
            {
                energy.MarkRefused(energy.Price(EnergyCost));
                return false;
            }
            return base.CanExecute(skillSlot);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Energy(skillSlot);
            return base.IsReady(skillSlot) && (!energy || energy.CanAfford(EnergyCost));
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            CursedEnergyController energy = Energy(skillSlot);
            if (energy)
            {
                energy.TrySpendPriced(EnergyCost);
            }
        }

        // Gives back what a press took: the stock (so no cooldown runs for it) and, for a paid skill, its energy.
        internal static void Refund(GenericSkill slot)
        {
            if (!slot || !slot.skillDef)
            {
                return;
            }
            slot.stock = Math.Min(slot.maxStock, slot.stock + slot.skillDef.stockToConsume);
            if (slot.stock >= slot.maxStock)
            {
                slot.rechargeStopwatch = 0f;
            }
            CursedEnergyController energy = Energy(slot);
            if (slot.skillDef is CursedEnergySkillDef paid && paid.EnergyCost > 0f && energy)
            {
                energy.Refund(energy.Price(paid.EnergyCost));
            }
        }

        private static CursedEnergyController Energy(GenericSkill skillSlot) =>
            skillSlot && skillSlot.characterBody ? skillSlot.characterBody.GetComponent<CursedEnergyController>() : null;
    }
}
