// Stand-in for Risk of Rain 2 (RoR2): content packs and the buff, body, survivor and skill catalogs, written for this project. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();

        public void Add(params T[] newAssets) => assets.AddRange(newAssets);

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
    }

    public interface IContentPackProvider
    {
        ContentPack GetContentPack();
    }

    public static class ContentManager
    {
        public static event Action<Action<IContentPackProvider>> collectContentPackProviders;

        public static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(provider => { if (provider != null) providers.Add(provider); });
            var buffs = new List<BuffDef>();
            var bodies = new List<GameObject>();
            var survivors = new List<SurvivorDef>();
            var skillDefs = new List<SkillDef>();
            var skillFamilies = new List<SkillFamily>();
            foreach (var provider in providers)
            {
                ContentPack pack = provider.GetContentPack();
                if (pack == null) continue;
                buffs.AddRange(pack.buffDefs);
                bodies.AddRange(pack.bodyPrefabs);
                survivors.AddRange(pack.survivorDefs);
                skillDefs.AddRange(pack.skillDefs);
                skillFamilies.AddRange(pack.skillFamilies);
            }
            // Master prefabs are gathered into packs but never catalogued in this stub, whereas
            // RoR2 registers them in its MasterCatalog.
            BuffCatalog.Set(buffs);
            BodyCatalog.Set(bodies);
            SurvivorCatalog.Set(survivors);
            SkillCatalog.Set(skillDefs, skillFamilies);
        }
    }
}

namespace RoR2
{
    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = Array.Empty<BuffDef>();

        public static int buffCount => buffDefs.Length;

        public static BuffDef GetBuffDef(BuffIndex buffIndex) =>
            buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;

        internal static void Set(List<BuffDef> defs)
        {
            defs.RemoveAll(def => !def);
            buffDefs = defs.ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        internal static void Set(List<GameObject> prefabs)
        {
            prefabs.RemoveAll(prefab => !prefab || !prefab.GetComponent<CharacterBody>());
            bodyPrefabs = prefabs.ToArray();
            for (int i = 0; i < bodyPrefabs.Length; i++) bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

        internal static void Set(List<SurvivorDef> defs)
        {
            defs.RemoveAll(def => !def);
            survivorDefs = defs.ToArray();
        }
    }
}

namespace RoR2.Skills
{
    // What a loadout names a skill by: a family's and a skill def's place in the catalog (-1 when not registered).
    public static class SkillCatalog
    {
        private static SkillDef[] skillDefs = Array.Empty<SkillDef>();
        private static SkillFamily[] skillFamilies = Array.Empty<SkillFamily>();

        public static SkillDef GetSkillDef(int skillDefIndex) =>
            skillDefIndex >= 0 && skillDefIndex < skillDefs.Length ? skillDefs[skillDefIndex] : null;

        public static SkillFamily GetSkillFamily(int skillFamilyIndex) =>
            skillFamilyIndex >= 0 && skillFamilyIndex < skillFamilies.Length ? skillFamilies[skillFamilyIndex] : null;

        internal static void Set(List<SkillDef> defs, List<SkillFamily> families)
        {
            defs.RemoveAll(def => !def);
            families.RemoveAll(family => !family);
            skillDefs = defs.ToArray();
            skillFamilies = families.ToArray();
            for (int i = 0; i < skillDefs.Length; i++) skillDefs[i].skillIndex = i;
            for (int i = 0; i < skillFamilies.Length; i++) skillFamilies[i].catalogIndex = i;
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
    }
}
