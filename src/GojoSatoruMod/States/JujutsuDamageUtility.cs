/*
 * Builds and deals area blasts. Sphere fills a BlastAttack with no falloff and no line-of-sight
 * check. Blast fires it without damage to collect hit points, drops those that a domain wall
 * divides from a given point whenever any wall stands, then hands the rest to HandleHits and
 * returns their count. FireSphere is the server-only shortcut: it uses the blast's own centre as
 * that point and an empty proc chain.
 */
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    internal static class JujutsuDamageUtility
    {
        /// <summary>
        /// Shared by every caller, so only the first twelve blasts that hit anything write a log
        /// line for the rest of the process.
        /// </summary>
        private static int hitsLogged;

        // A burst of flat damage around a point, pushing out and up (server).
        internal static void FireSphere(GameObject attacker, TeamIndex team, Vector3 position, float radius, float damage,
            float force, float upwardForce, bool crit, float procCoefficient, DamageTypeCombo type)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            Blast(Sphere(attacker, team, position, radius, damage, force, Vector3.up * upwardForce, crit, procCoefficient, type, default),
                position);
        }

        internal static BlastAttack Sphere(GameObject attacker, TeamIndex team, Vector3 position, float radius, float damage,
            float outward, Vector3 bonus, bool crit, float procCoefficient, DamageTypeCombo type, ProcChainMask procMask)
        {
            return new BlastAttack
            {
                attacker = attacker,
                inflictor = attacker,
                teamIndex = team,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = position,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = outward,
                bonusForce = bonus,
                crit = crit,
                procCoefficient = procCoefficient,
                damageColorIndex = DamageColorIndex.Default,
                damageType = type,
                procChainMask = procMask,
                losType = BlastAttack.LoSType.None
            };
        }

        // Deals the blast to every body it reaches that no domain wall keeps from `side`; a client's hits go
        // to the server through the blast. Returns how many bodies were hit.
        internal static int Blast(BlastAttack blast, Vector3 side)
        {
            // FireNoDamage only gathers hurtboxes. A null list becomes empty, so the filter and
            // the count still work and 0 is returned.
            BlastAttack.HitPoint[] hits = blast.FireNoDamage().hitPoints ?? System.Array.Empty<BlastAttack.HitPoint>();
            if (DomainBarrier.WalledCount > 0)
            {
                hits = System.Array.FindAll(hits, hit =>
                {
                    HealthComponent health = hit.hurtBox ? hit.hurtBox.healthComponent : null;
                    // A hit with no health component or body is kept; a hit is dropped only when
                    // Divides returns a wall for its body and side.
                    return !health || !health.body || DomainBarrier.Divides(health.body, side) == null;
                });
            }

            // Damage is dealt from the filtered hits alone, so a body behind a wall takes nothing
            // even though the blast reached it.
            blast.HandleHits(hits);
            if (hits.Length > 0 && hitsLogged < 12)
            {
                hitsLogged++;
                HealthComponent first = hits[0].hurtBox ? hits[0].hurtBox.healthComponent : null;
                Plugin.Log.LogInfo($"hit: bodies={hits.Length} first={(first && first.body ? first.body.GetDisplayName() : "none")} "
                    + $"dmg={blast.baseDamage:F1} crit={blast.crit}");
            }

            // The count is taken after filtering: five bodies in range with two behind a wall
            // returns 3.
            return hits.Length;
        }
    }
}
