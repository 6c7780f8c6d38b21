using RoR2;

namespace GojoSatoruMod.Systems
{
    internal static class JujutsuWorldRules
    {
        // Anchored bodies can't be carried by a clap. The host marks no arena, so every champion is taken
        // for an arena boss; isChampion's other uses (Crowd, Revised) are the callers' own filters.
        internal static bool Anchored(CharacterBody body) => body && body.isChampion;
    }
}
