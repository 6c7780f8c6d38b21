/*
 * Server-side healing of a share of a body's full health.
 */
using RoR2;
using UnityEngine.Networking;

namespace GojoSatoruMod.Shared
{
    internal static class JujutsuMend
    {
        // Heals a fraction of full health (server only).
        internal static void Heal(HealthComponent target, float fraction)
        {
            if (!NetworkServer.active || !target || !target.alive || fraction <= 0f)
            {
                return;
            }

            // For example, fraction 0.25 on 400 full health heals 100.
            target.Heal(target.fullHealth * fraction, default(ProcChainMask), true);
        }
    }
}
