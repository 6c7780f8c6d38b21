using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Systems
{
    // Who moved a body last, kept for a short time so a death soon after can be credited to them.
    internal static class JujutsuKillCredit
    {
        internal const float Seconds = 5f;
        private static readonly Dictionary<CharacterBody, (CharacterBody attacker, float at)> tags =
            new Dictionary<CharacterBody, (CharacterBody, float)>();
        private static readonly List<CharacterBody> stale = new List<CharacterBody>();

        internal static void Tag(CharacterBody victim, CharacterBody attacker)
        {
            if (!NetworkServer.active || !victim || !attacker)
            {
                return;
            }

            stale.Clear();
            foreach (var entry in tags)
            {
                if (!entry.Key || Time.time - entry.Value.at > Seconds)
                {
                    stale.Add(entry.Key);
                }
            }

            foreach (CharacterBody body in stale)
            {
                tags.Remove(body);
            }

            tags[victim] = (attacker, Time.time);
        }

        // The attacker tagged on this victim within the last few seconds, or null.
        internal static CharacterBody Attacker(CharacterBody victim)
        {
            return victim && tags.TryGetValue(victim, out var tag) && tag.attacker
                && Time.time - tag.at <= Seconds ? tag.attacker : null;
        }
    }
}
