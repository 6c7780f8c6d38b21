using BepInEx.Configuration;
using UnityEngine;

namespace GojoSatoruMod
{
    // The core's settings, bound in Plugin.Awake before any add-on starts.
    internal static class JujutsuConfig
    {
        internal static ConfigEntry<float> TodoModelScale;
        internal static ConfigEntry<bool> TodoFightAnimation;
        internal static ConfigEntry<KeyCode> StanceKey;
        internal static ConfigEntry<KeyCode> SideSkill1Key;
        internal static ConfigEntry<KeyCode> SideSkill2Key;
        internal static ConfigEntry<KeyCode> GuideKey;
        internal static ConfigEntry<KeyCode> DomainKey;
        internal static ConfigEntry<KeyCode> RctKey;

        /// <summary>
        /// Each Bind pairs a section and a name with a default; a value already saved in the config
        /// file takes the place of that default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            TodoModelScale = config.Bind("Todo", "Model scale", 1.1f, "Size of Todo's model.");
            TodoFightAnimation = config.Bind("Todo", "Fight animation", true,
                "Use the fight animation set (false: the classic one).");
            StanceKey = config.Bind("Keys", "Stance", KeyCode.V, "Toggles the stance.");
            SideSkill1Key = config.Bind("Keys", "Side skill 1", KeyCode.F, "First side skill (Todo: mark).");
            SideSkill2Key = config.Bind("Keys", "Side skill 2", KeyCode.C, "Second side skill (Todo: clap).");
            GuideKey = config.Bind("Keys", "Guide", KeyCode.F1, "Opens the guide.");
            DomainKey = config.Bind("Keys", "Domain", KeyCode.G, "Gojo's domain expansion.");
            RctKey = config.Bind("Keys", "Reverse cursed technique", KeyCode.H, "Gojo's reverse cursed technique.");
        }
    }
}
