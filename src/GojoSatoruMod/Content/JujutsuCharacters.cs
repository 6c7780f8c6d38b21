/*
 * Holds the registered playable characters and their settings, found either by a body's object
 * name or by key. Register appends without checking for duplicates, so when two entries match, the
 * lookups return whichever was registered first.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Guide;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // A playable character the core knows: its body, voices, guide and energy colour.
    internal sealed class JujutsuCharacter
    {
        internal string Key { get; set; }
        internal string BodyPrefix { get; set; }
        internal int MenuOrder { get; set; }
        internal Func<GojoAssets.DecodedAttackSound> SpawnLine { get; set; }
        internal Action<Vector3> FlashVoice { get; set; }
        internal Action<Vector3, float> EffortVoice { get; set; }
        internal Func<GuideBook> Guide { get; set; }
        internal SurvivorDef Survivor { get; set; }
        internal Color EnergyColour { get; set; }
        internal bool ThrowsBlackFlash { get; set; }
    }

    internal static class JujutsuCharacters
    {
        private static readonly List<JujutsuCharacter> registered = new List<JujutsuCharacter>();

        internal static void Register(JujutsuCharacter character)
        {
            registered.Add(character);
            Plugin.Log.LogInfo($"characters: registered key={character.Key} body={character.BodyPrefix} order={character.MenuOrder}");
        }

        // By body name ("AoiTodoBody(Clone)" starts with "AoiTodo"); null for every other body.
        internal static JujutsuCharacter ForBody(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }
            string name = body.name;
            foreach (JujutsuCharacter character in registered)
            {
                // Ordinal prefix match; a null or empty prefix never matches, so such a character
                // is reachable only by key. Between overlapping prefixes the earlier registration
                // wins: "Aoi" registered before "AoiTodo" claims both bodies.
                if (!string.IsNullOrEmpty(character.BodyPrefix) && name.StartsWith(character.BodyPrefix, StringComparison.Ordinal))
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses ==, so a null key finds a character whose Key is null; returns null when nothing
        /// matches.
        /// </summary>
        internal static JujutsuCharacter ForKey(string key) => registered.Find(character => character.Key == key);
    }
}
