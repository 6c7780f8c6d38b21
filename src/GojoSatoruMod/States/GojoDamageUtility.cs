using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    internal static class GojoDamageUtility
    {
        // One hit on one body (server). The tint and impact arguments are not used: the caller draws its own impact.
        internal static void ApplyDamage(GameObject attacker, HealthComponent victim, float damage, Vector3 force, bool crit,
            float procCoefficient, DamageTypeCombo type, DamageColorIndex colour, Color? tint, float? impactRadius,
            float? impactWeight, bool impact)
        {
            if (!NetworkServer.active || !victim || !victim.alive)
            {
                return;
            }

            victim.TakeDamage(new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = damage,
                crit = crit,
                force = force,
                position = victim.body ? victim.body.corePosition : victim.transform.position,
                procCoefficient = procCoefficient,
                damageType = type,
                damageColorIndex = colour
            });
        }

        // Knockback passes unchanged: no setting scales it.
        internal static float Knockback(float force) => force;

        internal static Vector3 Knockback(Vector3 force) => force;
    }
}
