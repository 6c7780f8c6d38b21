/*
 * Tracks a body's cursed energy between zero and 100. Awake fills it, TrySpendPriced deducts a
 * price only when Current covers it, and Refund and RestoreFromMelee add energy back, capped at
 * Maximum. MarkRefused stores how far short a spend fell, and Update shows that shortfall for 1.5
 * seconds after the readout on the local player's HUD line. The line is tinted with the
 * character's energy colour, or white for a body with no registered character.
 */
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // The body's cursed energy: starts full, refills only through hits (no passive regeneration).
    internal sealed class CursedEnergyController : MonoBehaviour
    {
        private const float RefusalShownSeconds = 1.5f;
        /// <summary>
        /// Static, so the cap of 12 log lines counts refusals from every body together.
        /// </summary>
        private static int refusalsLogged;
        private CharacterBody body;
        private HGTextMeshProUGUI text;
        private float refusedUntil;
        private float shortBy;

        internal float Maximum => 100f;

        internal float Current { get; private set; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            Current = Maximum;
        }

        // No modifiers exist, so the price is the cost.
        internal float Price(float cost) => cost;

        internal bool CanAfford(float cost) => Current >= Price(cost);

        internal bool TrySpendPriced(float cost)
        {
            float price = Price(cost);
            if (Current < price)
            {
                return false;
            }
            Current -= price;
            return true;
        }

        internal void MarkRefused(float price)
        {
            // Price 30 with Current 12 gives shortBy 18; the Max keeps it at zero when energy
            // already covers the price.
            shortBy = Mathf.Max(0f, price - Current);
            refusedUntil = Time.time + RefusalShownSeconds;
            if (refusalsLogged < 12)
            {
                refusalsLogged++;
                Plugin.Log.LogInfo($"energy: refused price={price:F0} current={Current:F0} short={shortBy:F0}");
            }
        }

        internal void RestoreFromMelee(float amount) => Refund(amount);

        /// <summary>
        /// Negative amounts count as zero, so a refund never drains energy; 95 plus 20 stops at
        /// 100.
        /// </summary>
        internal void Refund(float amount) => Current = Mathf.Min(Maximum, Current + Mathf.Max(0f, amount));

        private void Update()
        {
            string value = null;
            if (GojoExtraSkillHud.IsLocal(gameObject))
            {
                // FloorToInt shows 99.6 as 99, while CeilToInt rounds the shortfall up, so a
                // shortfall of 0.4 reads as 1.
                value = $"ENERGY {Mathf.FloorToInt(Current)}/{Maximum:F0}"
                        + (Time.time < refusedUntil ? $" short by {Mathf.CeilToInt(shortBy)}" : "");
            }
            Color colour = JujutsuCharacters.ForBody(body)?.EnergyColour ?? Color.white;
            GojoExtraSkillHud.ShowLine(this, ref text, "HUD Energy bar", value, colour, null);
        }
    }
}
