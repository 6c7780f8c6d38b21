/*
 * Creates the stacking, visible Rhythm buff once and adds it to the content pack's buff list.
 */
using UnityEngine;
using GojoSatoruMod;
using RoR2;

namespace GojoSatoruMod.Content
{
    // Beat counter on the body: a stacking, visible buff using the procedurally drawn cycle icon.
    internal static class TodoBuffs
    {
        internal static BuffDef Rhythm { get; private set; }

        public static void Register()
        {
            // Rhythm is set only after the Add below, so repeat calls return here and never add a
            // second BuffDef.
            if (Rhythm) return;

            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name           = "bdTodoRhythm";
            def.buffColor      = TodoLanguage.Colour;
            def.iconSprite     = GojoAssets.LoadIcon("todo-rhythm", () => TodoAssets.CycleIcon);
            def.canStack       = true;
            def.isDebuff       = false;
            def.isCooldown     = false;
            def.isHidden       = false;
            def.ignoreGrowthNectar = false;
            JujutsuContentPack.Buffs.Add(def);

            Rhythm = def;
            GojoSatoruMod.Plugin.Log.LogInfo(
                "buffs: registered rhythm=bdTodoRhythm stacks=beat writer=host nectar=counted");
        }
    }
}
