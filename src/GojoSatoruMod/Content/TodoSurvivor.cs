using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.Visuals;
using GojoSatoruMod.States;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Skills;

namespace GojoSatoruMod.Content
{
    internal static class TodoSurvivor
    {
        /// <summary>Filled by Initialize below.</summary>
        internal static SurvivorDef SurvivorDef { get; private set; }

        internal static void Initialize()
        {
            TodoBuffs.Register();

            string characterName = "AoiTodoBody";
            string masterName = "AoiTodoMonsterMaster";
            string displayName = "AoiTodoDisplay";
            string assetBundleName = "AoiTodo";
            string tokenPrefix = TodoLanguage.Prefix;
            Color colour = TodoLanguage.Colour;
            float health = 93f;

            // His own rig, separate from Gojo's.
            MixamoCharacterModel rig = new(
                asset: "Todo",
                materialPrefix: "todo.model",
                skinFolder: "todo",
                scale: JujutsuConfig.TodoModelScale?.Value ?? 1.1f,
                animationFile: JujutsuConfig.TodoFightAnimation?.Value ?? true ? "todo.anim" : "todo-classic.anim");

            float baseMaxHealth = 160f;
            float baseDamage = 12f;
            float baseArmour = 20f;
            float baseMoveSpeed = 6.9f;

            // Slots are keyed by name. Primary has a zero cooldown and no EnergyCost set, matching
            // the "free combo" text. Utility uses MaxStock = Costs.StoneCharges, so two stones can
            // be held, each recharging on ThrowStoneCooldown.
            Dictionary<string, JujutsuNewcomers.SkillSlot> skills = new()
            {
                ["Primary"] = new JujutsuNewcomers.SkillSlot
                {
                    Name = "TodoConsecutive",
                    TokenSuffix = "PRIMARY",
                    State = typeof(TodoConsecutiveState),
                    Icon = TodoAssets.BlowIcon,
                    Cooldown = Costs.ConsecutiveCooldown,
                    MustKeyPress = false,
                    Priority = InterruptPriority.Any,
                },
                ["Secondary"] = new JujutsuNewcomers.SkillSlot
                {
                    Name = "TodoOverhead",
                    TokenSuffix = "SECONDARY",
                    State = typeof(TodoOverheadState),
                    Icon = TodoAssets.SlamIcon,
                    Cooldown = Costs.OverheadCooldown,
                    EnergyCost = Costs.OverheadEnergy,
                },
                ["Utility"] = new JujutsuNewcomers.SkillSlot
                {
                    Name = "TodoThrowStone",
                    TokenSuffix = "UTILITY",
                    State = typeof(TodoThrowStoneState),
                    Icon = TodoAssets.StoneIcon,
                    Cooldown = Costs.ThrowStoneCooldown,
                    MaxStock = Costs.StoneCharges,
                },
                ["Special"] = new JujutsuNewcomers.SkillSlot
                {
                    Name = "TodoPlusUltra",
                    TokenSuffix = "SPECIAL",
                    State = typeof(TodoPlusUltraState),
                    Icon = TodoAssets.UltraIcon,
                    Cooldown = Costs.PlusUltraCooldown,
                    EnergyCost = Costs.PlusUltraEnergy,
                    Priority = InterruptPriority.PrioritySkill,
                    Alternatives = new[]
                    {
                        new JujutsuNewcomers.SkillSlot
                        {
                            // EnergyCost is zero at the slot level, in line with the description
                            // that energy is only spent when a target is caught.
                            Name = "TodoRevised",
                            TokenSuffix = "REVISED",
                            State = typeof(TodoRevisedState),
                            Icon = TodoAssets.RevisedIcon,
                            Cooldown = Costs.RevisedCooldown,
                            EnergyCost = 0f,
                            MustKeyPress = true,
                            Priority = InterruptPriority.Skill,
                            MakeSkillDef = () =>
                            {
                                TodoRevisedSkillDef def = ScriptableObject.CreateInstance<TodoRevisedSkillDef>();
                                def.beginSkillCooldownOnSkillEnd = true;
                                return def;
                            },
                        },
                    },
                },
            };

            // The second dictionary holds the side slots, whose created skills reach ConfigureBody
            // through slots.Made under these same keys.
            SurvivorDef = JujutsuNewcomers.Build(
                characterName,
                masterName,
                displayName,
                assetBundleName,
                tokenPrefix,
                colour,
                health,
                rig,
                baseMaxHealth,
                baseDamage,
                baseArmour,
                baseMoveSpeed,
                skills,
                new Dictionary<string, JujutsuNewcomers.SkillSlot>
                {
                    ["SideCycleTarget"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "SideCycleTarget",
                        TokenSuffix = "CYCLE",
                        State = typeof(TodoCycleTargetState),
                        Icon = TodoAssets.CycleIcon,
                        Cooldown = Costs.CycleCooldown,
                        Priority = InterruptPriority.Any,
                    },
                    ["SideSwap"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "SideSwap",
                        TokenSuffix = "SWAP",
                        State = typeof(TodoSwapState),
                        Icon = TodoAssets.SwapIcon,
                        Cooldown = Costs.SwapCooldown,
                        Priority = InterruptPriority.PrioritySkill,
                    },
                },
                GojoAssets.LoadPersistentTexture("ui/todo-portrait.png", "texTodoPortrait"),
                TodoAssets.SwapIcon,
                ConfigureBody,
                ConfigureDisplay,
                true);

            JujutsuCharacters.Register(new JujutsuCharacter
            {
                Key = "Todo",
                BodyPrefix = "AoiTodo",
                MenuOrder = 3,
                SpawnLine = () => TodoAssets.SpawnVoice,
                FlashVoice = position => TodoAssets.TryPlayVoice(position, 1f),
                EffortVoice = (position, volume) => TodoAssets.TryPlayVoice(position, volume),
                Guide = TodoGuide.Build,
                Survivor = SurvivorDef,
                EnergyColour = new Color(0.30f, 0.40f, 0.94f),
                ThrowsBlackFlash = true,
            });
        }

        /// <summary>
        /// JujutsuSureFooting and the spawn voice are added in every case. Everything tied to
        /// marking and swapping needs both side skills, so it is added as a group or not at all.
        /// The key check also means the slots.Made indexers inside cannot throw
        /// KeyNotFoundException.
        /// </summary>
        private static void ConfigureBody(GameObject bodyPrefab, JujutsuNewcomers.SideSlots slots)
        {
            bodyPrefab.AddComponent<JujutsuSureFooting>();
            bodyPrefab.AddComponent<SpawnVoiceController>().UseVoice("Todo");

            if (slots.Made.ContainsKey("SideCycleTarget") && slots.Made.ContainsKey("SideSwap"))
            {
                bodyPrefab.AddComponent<TodoRhythm>();
                JujutsuStance.Attach(bodyPrefab, "CROWD", "PAIR", TodoLanguage.Colour, "Todo",
                    TodoAssets.StanceCrowdIcon, TodoAssets.StancePairIcon);
                JujutsuNewcomers.AddStanceStrip(bodyPrefab, "Todo", "CODEX_TODO_STANCE_NAME", "CODEX_TODO_STANCE_DESCRIPTION",
                    TodoAssets.StanceCrowdIcon);

                bodyPrefab.AddComponent<TodoBoogieWoogie>().Configure(slots.Made["SideCycleTarget"], slots.Made["SideSwap"]);

                // Extra-skill HUD: ExtraSkill1 drives the mark skill and ExtraSkill2 the swap,
                // both using the accent colour that Build supplies in slots.
                bodyPrefab.AddComponent<GojoExtraSkillHud>().Configure(
                    new GojoExtraSkillHud.Slot { Skill = slots.Made["SideCycleTarget"], Icon = TodoAssets.CycleIcon, Key = GojoExtraSkillHud.BindKey.ExtraSkill1, ShortName = "MARK", Accent = slots.Accent },
                    new GojoExtraSkillHud.Slot { Skill = slots.Made["SideSwap"], Icon = TodoAssets.SwapIcon, Key = GojoExtraSkillHud.BindKey.ExtraSkill2, ShortName = "CLAP", Accent = slots.Accent });
            }

            // The default skin icon is given even when the side skills were not created.
            JujutsuNewcomers.GiveSkinIcon(bodyPrefab, "todo-skin-default");

            // Off-duty and jacket-less skins.
            TodoExtraSkins.RegisterOnPrefab(bodyPrefab);
            // Extra skins are registered on the prefab first and then applied to its
            // CharacterModel. Passing true lets GetComponentInChildren find the model even if it
            // is inactive.
            TodoExtraSkins.Apply(bodyPrefab.GetComponentInChildren<CharacterModel>(true));
        }

        internal static class Costs
        {
            internal const float ConsecutiveCooldown = 0f;
            /// <summary>
            /// Energy restored by each combo hit before the last. The final hook restores
            /// HookRestore instead.
            /// </summary>
            internal const float StepRestore = 2f;
            internal const float HookRestore = 4f;
            internal const float HitRefund = 6f;
            internal const float OverheadCooldown = 4f;
            internal const float OverheadEnergy = 14f;
            internal const float ThrowStoneCooldown = 5f;
            /// <summary>
            /// An int because it is used directly as the Utility slot's MaxStock.
            /// </summary>
            internal const int StoneCharges = 2;
            internal const float PlusUltraCooldown = 9f;
            internal const float PlusUltraEnergy = 30f;
            /// <summary>
            /// Not used as the Revised slot's EnergyCost, which is zero; it is logged as the charge
            /// paid when a target is caught.
            /// </summary>
            internal const float RevisedEnergy = 30f;
            internal const float RevisedCooldown = 10f;
            internal const float RevisedReach = 45f;
            /// <summary>
            /// Logged as the number of stones raised by Revised.
            /// </summary>
            internal const int RevisedStrikes = 10;
            internal const float RevisedLandingCoefficient = 13f;
            /// <summary>
            /// Length of the Revised stand. Because that skill's cooldown starts at the end, this
            /// time adds to RevisedCooldown.
            /// </summary>
            internal const float RevisedSeconds = 4f;
            internal const float RevisedStomp = 0.35f;
            /// <summary>
            /// Mark and swap both have zero cooldown, matching "Free and instant" in the mark text.
            /// </summary>
            internal const float CycleCooldown = 0f;
            internal const float SwapCooldown = 0f;
        }

        /// <summary>
        /// Applies the same extra skins to the display prefab, so the display model can show the
        /// skins the body has.
        /// </summary>
        private static void ConfigureDisplay(GameObject displayPrefab)
        {
            TodoExtraSkins.RegisterOnPrefab(displayPrefab);
            TodoExtraSkins.Apply(displayPrefab.GetComponentInChildren<CharacterModel>(true));
        }
    }
}
