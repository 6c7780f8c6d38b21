using RoR2;
using UnityEngine.Networking;

namespace GojoSatoruMod.Systems
{
    // A body moved by someone counts as last hit by them, so the game credits them with a death soon after.
    internal static class JujutsuKillCredit
    {
        internal static void Tag(CharacterBody victim, CharacterBody attacker)
        {
            if (NetworkServer.active && victim && victim.healthComponent && attacker)
            {
                victim.healthComponent.lastHitAttacker = attacker.gameObject;
            }
        }
    }
}
