/*
 * Holds the static lists that the builders fill, such as JujutsuNewcomers adding bodies, masters,
 * survivors, skill defs and families. Collect hands the game a provider. When the game asks, that
 * provider copies each list into a fresh ContentPack. Only what is in the lists at that moment
 * goes in.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // What the core and its add-ons register; handed to the game when it collects content packs.
    internal static class JujutsuContentPack
    {
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        internal static readonly List<GameObject> Masters = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();

        internal static void Collect(Action<IContentPackProvider> add) => add(new Provider());

        private sealed class Provider : IContentPackProvider
        {
            /// <summary>
            /// The plugin's GUID identifies the pack.
            /// </summary>
            public string identifier => Plugin.PluginGuid;

            public ContentPack GetContentPack()
            {
                var pack = new ContentPack();
                // ToArray takes a snapshot; later additions to a list do not reach this pack.
                pack.buffDefs.Add(Buffs.ToArray());
                pack.bodyPrefabs.Add(Bodies.ToArray());
                pack.masterPrefabs.Add(Masters.ToArray());
                pack.survivorDefs.Add(Survivors.ToArray());
                pack.skillDefs.Add(SkillDefs.ToArray());
                pack.skillFamilies.Add(SkillFamilies.ToArray());
                // Logs the counts so a missing registration shows in the log.
                Plugin.Log.LogInfo($"content: pack buffs={Buffs.Count} bodies={Bodies.Count} masters={Masters.Count} survivors={Survivors.Count}");
                return pack;
            }
        }
    }
}
