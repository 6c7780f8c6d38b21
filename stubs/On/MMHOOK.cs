// Stand-in for MMHOOK (MonoMod's generated hooks for RoR2): the one hook the mod uses; written for this project, not generated code.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);

        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        static readonly List<hook_RecalculateStats> recalculateStatsHooks = new List<hook_RecalculateStats>();

        public static event hook_RecalculateStats RecalculateStats
        {
            add { if (value != null) recalculateStatsHooks.Add(value); }
            remove
            {
                int at = recalculateStatsHooks.LastIndexOf(value);
                if (at >= 0) recalculateStatsHooks.RemoveAt(at);
            }
        }

        // As MonoMod chains detours: the last hook added runs first, each orig calls the hook added before it.
        public static void Invoke_RecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats original)
        {
            orig_RecalculateStats chain = original;
            foreach (hook_RecalculateStats hook in recalculateStatsHooks.ToArray())
            {
                orig_RecalculateStats inner = chain;
                chain = body => hook(inner, body);
            }
            chain(self);
        }
    }
}
