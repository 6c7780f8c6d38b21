using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.Systems
{
    internal static class JujutsuWorldRules
    {
        // The game's arena bosses (Mithrix, Voidling, False Son), by body name: a clap can't carry them out of their
        // arena. Other bosses are only kept out of Crowd and Revised, by those callers' own isChampion checks.
        private static readonly HashSet<string> ArenaBosses = new HashSet<string>
        {
            "BrotherBody", "BrotherHurtBody",
            "MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyPhase2", "MiniVoidRaidCrabBodyPhase3",
            "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard",
        };

        internal static bool Anchored(CharacterBody body) => body && ArenaBosses.Contains(body.name.Replace("(Clone)", ""));
    }
}
