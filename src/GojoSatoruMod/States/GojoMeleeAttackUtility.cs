using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    // Melee blows fired by the machine with authority over the attacker; they return how many bodies were hit.
    internal static class GojoMeleeAttackUtility
    {
        internal static int Fire(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius,
            float damage, Vector3 force, bool crit, DamageTypeCombo type, ProcChainMask procMask)
        {
            return JujutsuDamageUtility.Blast(
                JujutsuDamageUtility.Sphere(attacker, team, centre, radius, damage, 0f, force, crit, 1f, type, procMask),
                DomainBarrier.Point(body));
        }

        // Pushes each body out from the centre and up.
        internal static int FireRadial(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius,
            float damage, float outwardForce, float upwardForce, bool crit, DamageTypeCombo type, ProcChainMask procMask)
        {
            return JujutsuDamageUtility.Blast(
                JujutsuDamageUtility.Sphere(attacker, team, centre, radius, damage, outwardForce, Vector3.up * upwardForce,
                    crit, 1f, type, procMask),
                DomainBarrier.Point(body));
        }
    }
}
