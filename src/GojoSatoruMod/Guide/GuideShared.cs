/*
 * GuideEnergy is a chaining builder: Of starts an empty one, and Pay, Spend and NoDomain each add
 * to it and return the same instance. GuideShared.Energy turns a finished GuideEnergy into the
 * "energy" page: a fixed card about the bar, a gains card only if there are gains, and a costs
 * card only if there are costs or no domain. Welcome builds a one-card page and reads the guide
 * key's name when it is called.
 */
using System.Collections.Generic;

namespace GojoSatoruMod.Guide
{
    // What a character gains cursed energy from and spends it on, for the shared energy page.
    internal sealed class GuideEnergy
    {
        internal readonly List<string> Gains = new List<string>();

        internal readonly List<string> Costs = new List<string>();

        internal bool WithoutDomain { get; private set; }

        internal static GuideEnergy Of() => new GuideEnergy();

        // The amount a hit of that skill gives back.
        internal GuideEnergy Pay(string skillRef, float amount)
        {
            // For example, Pay("{Primary}", 3f) adds "{Primary} +3 a hit", because Number drops
            // trailing zeros.
            Gains.Add(skillRef + " +" + GuideText.Number(amount) + " a hit");
            return this;
        }

        /// <summary>
        /// The amount text goes in as written, for costs that are not a single number.
        /// </summary>
        internal GuideEnergy Spend(string what, string amountText) { Costs.Add(what + ": " + amountText); return this; }

        internal GuideEnergy Spend(string what, float amount) => Spend(what, GuideText.Number(amount));

        internal GuideEnergy NoDomain() { WithoutDomain = true; return this; }
    }

    // Pages every Jujutsu character's book starts from.
    internal static class GuideShared
    {
        internal static GuidePage Welcome()
        {
            return GuidePage.Of("welcome", "How to play",
                GuideCard.Of("This guide")
                    .Say(JujutsuInput.Describe(JujutsuConfig.GuideKey) + " turns the pages and closes after the last. "
                         + "Pages follow what you have equipped; a goal ticks once you have done it."));
        }

        internal static GuidePage Energy(GuideEnergy energy)
        {
            // A null energy gives no page at all, so callers get null rather than an empty page.
            if (energy == null) return null;
            var cards = new List<GuideCard>
            {
                GuideCard.Of("The bar")
                    .Say("The bar starts full and never refills by itself. Short of energy, a skill is refused "
                         + "and nothing is spent.")
                    .At(GuideTarget.Energy(GuideBarPart.Bar)),
            };
            if (energy.Gains.Count > 0)
            {
                cards.Add(GuideCard.Of("Hits fill it").Say(string.Join(", ", energy.Gains) + "."));
            }

            // With no costs and no domain flag there is nothing to say, so the card is left out.
            if (energy.Costs.Count > 0 || energy.WithoutDomain)
            {
                string costs = string.Join(", ", energy.Costs);
                // With no costs this gives "No domain to pay for."; with the cost "Blue: 10" it
                // gives "Blue: 10. No domain to pay for."
                if (energy.WithoutDomain) costs += (costs.Length > 0 ? ". " : "") + "No domain to pay for";
                cards.Add(GuideCard.Of("What spends it").Say(costs + "."));
            }

            return GuidePage.Of("energy", "Cursed energy", cards.ToArray());
        }
    }
}
