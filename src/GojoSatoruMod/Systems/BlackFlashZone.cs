/*
 * Maps each ally to the time its window ends. Enter sets that time on the server, and Holds reads
 * it and removes the entry once it has passed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Systems
{
    // A short window in which an ally's every Black Flash roll lands (BlackFlash.Roll reads it).
    internal static class BlackFlashZone
    {
        private static readonly Dictionary<CharacterBody, float> until = new Dictionary<CharacterBody, float>();

        internal static void Enter(CharacterBody ally, float seconds)
        {
            if (!NetworkServer.active || !ally)
            {
                return;
            }

            // Calling again overwrites the end, so a shorter call can cut a window short: Enter
            // for 5 s at time 10, then for 1 s, ends it at 11.
            until[ally] = Time.time + seconds;
        }

        internal static bool Holds(CharacterBody body)
        {
            if (!body || !until.TryGetValue(body, out float end))
            {
                return false;
            }

            if (Time.time < end)
            {
                return true;
            }

            // An expired entry is only removed when it is asked about. A body that is never asked
            // about stays in the map.
            until.Remove(body);
            return false;
        }
    }
}
