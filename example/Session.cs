/*
 * Drives a scripted session of the game with both plugins loaded. The first construction in a
 * process loads the plugin assembly, keeps the core plugin's config and loads content; every
 * construction starts a run and spawns the survivor whose body prefab is named "AoiTodoBody" as
 * the local player. Run turns a space-separated command into held keys, aim, placement, loadout,
 * skin or damage, and advances the world in fixed steps. Held keys live in heldUntil as release
 * times, and each Step writes them into the body's input bank and into the key states bound under
 * [Keys] before stepping the host loop. The static loaded flag and coreConfig are shared by every
 * Session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace AoiTodo.Example
{
    // The game's part: both plugins loaded as BepInEx would, a run on flat ground, Todo spawned from his survivor's
    // body prefab as the local player, and his input written every frame from the commands.
    public sealed class Session
    {
        // The side skills, the stance and the guide press the keys the core's config holds, under [Keys].
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            ["mark"] = "Side skill 1", ["clap"] = "Side skill 2", ["stance"] = "Stance", ["guide"] = "Guide",
        };

        /// <summary>
        /// The input-bank buttons. Hold accepts these and the config-bound names in Keys.
        /// </summary>
        private static readonly string[] Buttons = { "primary", "secondary", "utility", "special", "jump" };
        /// <summary>
        /// Static, so a second Session skips plugin and content loading.
        /// </summary>
        private static bool loaded;
        private static ConfigFile coreConfig;
        /// <summary>
        /// Key name mapped to the Time.time at which it counts as released. Entries are never
        /// removed; they simply expire. For example, Hold("primary", 0.5f) at time 10 keeps primary
        /// down while now &lt; 10.5 - 1e-4.
        /// </summary>
        private readonly Dictionary<string, float> heldUntil = new Dictionary<string, float>();
        /// <summary>
        /// Null leaves the aim alone. Once set, every Step re-aims from the current aim origin, so
        /// the aim stays on the point while the body moves.
        /// </summary>
        private Vector3? aimAt;

        public Session(bool client)
        {
            if (!loaded)
            {
                loaded = true;
                Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "AoiTodo.dll"));
                // The core plugin's config is kept so that Step can read the bound KeyCodes. The
                // dictionary indexer throws if that plugin did not load.
                coreConfig = Chainloader.PluginInfos["dev.draralix.satorugojo"].Instance.Config;
                // Content loads after the plugins, so what they register is collected with it.
                ContentManager.Load();
                // The start-up coroutines (the sounds) finish before the run.
                HostLoop.Run(1f);
            }

            // Each Session starts its own run. The client flag is passed on unchanged.
            HostWorld.StartRun(client);
            // The survivor is found by its body prefab's name. If registration failed, this throws
            // with a pointer to the log.
            SurvivorDef todo = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(def => def.bodyPrefab && def.bodyPrefab.name == "AoiTodoBody")
                ?? throw new InvalidOperationException("Todo's survivor was not registered; see the log above.");
            Todo = HostWorld.SpawnPlayer(todo.bodyPrefab, new Vector3(0f, 1f, 0f));
            // Half a second of steps before the first command. With a 0.02 s fixed step, that is
            // 25 steps.
            Wait(0.5f);
        }

        public CharacterBody Todo { get; }

        /// <summary>
        /// Looked up through the model locator on each use, so it follows the current model.
        /// </summary>
        private ModelSkinController SkinController => Todo.modelLocator.modelTransform.GetComponent<ModelSkinController>();

        public string Run(string command)
        {
            // Repeated spaces are ignored. An empty command, or one missing arguments, throws
            // IndexOutOfRangeException. A malformed number throws FormatException from Number.
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "spawn": Spawn(words[1], words[2], Point(words, 3)); return null;
                case "place": Place(Point(words, 1)); return null;
                case "aim": aimAt = Point(words, 1); return null;
                // Holds for half a fixed step, then runs two steps. Assuming each step advances
                // Time.time by one fixed step, the first step sees the key down and the second
                // sees it up, so the game gets a down edge and then a release.
                case "press": Hold(words[1], Time.fixedDeltaTime * 0.5f); Step(); Step(); return null;
                // Non-blocking: only "wait", "press" and the other stepping commands let the hold
                // take effect.
                case "hold": Hold(words[1], Number(words[2])); return null;
                case "scroll": Input.SetScroll(Number(words[1])); Step(); return null;
                case "wait": Wait(Number(words[1])); return null;
                // The variant is truncated to an int; 1.9 selects variant 1.
                case "loadout": Loadout(words[1], (int)Number(words[2])); return null;
                case "hurt": Hurt(Number(words[1])); return null;
                case "skin": SkinController.ApplySkin((int)Number(words[1])); return null;
                // The only command that returns text; every other command returns null.
                case "status": return Status();
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }

        public CharacterBody Spawn(string kind, string name, Vector3 foot)
        {
            if (kind != "enemy" && kind != "ally" && kind != "champion") throw new ArgumentException("spawn enemy|ally|champion");
            // "ally" joins the player team; "enemy" and "champion" join the monster team, and only
            // "champion" sets the last flag. The body is asked for one metre above the given foot
            // point.
            return HostWorld.SpawnBody(name, kind == "ally" ? TeamIndex.Player : TeamIndex.Monster, foot + Vector3.up, kind == "champion");
        }

        public void Place(Vector3 foot)
        {
            // Adds the body's core-to-foot offset, so the feet land on foot. Velocity is then
            // zeroed so a fall from before does not carry on. One step lets the move take effect.
            Todo.characterMotor.Motor.SetPosition(foot + (Todo.corePosition - Todo.footPosition));
            Todo.characterMotor.velocity = Vector3.zero;
            Step();
        }

        // Non-blocking: the key stays down while the world runs on, for that many seconds.
        public void Hold(string key, float seconds)
        {
            if (!Keys.ContainsKey(key) && Array.IndexOf(Buttons, key) < 0) throw new ArgumentException("unknown key " + key);
            // Overwrites any earlier hold, so a shorter later hold cuts a longer one short, and a
            // hold of 0 releases the key.
            heldUntil[key] = Time.time + seconds;
        }

        public void Wait(float seconds)
        {
            // Seconds are rounded to whole steps, and a negative count runs none. With a 0.02 s
            // step, Wait(0.01f) rounds 0.5 to 0 (banker's rounding) and runs no steps.
            for (int i = (int)Math.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Step();
        }

        private void Step()
        {
            // Read before the host loop steps, so every key in this step is judged at the same
            // instant.
            float now = Time.time;
            // The 1e-4 margin makes a hold that ends exactly on a step time count as released
            // there. A 0.04 s hold at t=1 with a 0.02 s step is down at 1.00 and 1.02 and up at
            // 1.04.
            bool Down(string key) => heldUntil.TryGetValue(key, out float until) && now < until - 1e-4f;
            // Unity's null check covers a destroyed body. Without a body, the buttons are skipped,
            // but the keyboard keys below are still set and the world still steps.
            InputBankTest bank = Todo ? Todo.inputBank : null;
            if (bank)
            {
                // State is pushed every step, false included, so the buttons see their release
                // edges.
                bank.skill1.PushState(Down("primary"));
                bank.skill2.PushState(Down("secondary"));
                bank.skill3.PushState(Down("utility"));
                bank.skill4.PushState(Down("special"));
                bank.jump.PushState(Down("jump"));
                // Direction from the current aim origin, not normalised.
                if (aimAt is Vector3 at) bank.aimDirection = at - bank.aimOrigin;
            }

            // For each config-bound key, the bound KeyCode is read from the [Keys] section and its
            // state is set. A name missing from the config is skipped without error.
            foreach (KeyValuePair<string, string> key in Keys)
                if (coreConfig.TryGetEntry("Keys", key.Value, out ConfigEntry<KeyCode> entry)) Input.SetKey(entry.Value, Down(key.Key));
            HostLoop.Step();
        }

        // As an enemy's blow: the game's damage path on the server, so armour counts.
        private void Hurt(float damage)
        {
            NetworkSides.OnServer(() => Todo.healthComponent.TakeDamage(new DamageInfo
                { damage = damage, position = Todo.corePosition, procCoefficient = 1f }));
            Step();
        }

        private void Loadout(string slotName, int variant)
        {
            // Slot names are lower case. An unknown name throws, and so does a variant index past
            // the family's variants.
            GenericSkill slot = slotName switch
            {
                "primary" => Todo.skillLocator.primary,
                "secondary" => Todo.skillLocator.secondary,
                "utility" => Todo.skillLocator.utility,
                "special" => Todo.skillLocator.special,
                _ => throw new ArgumentException("loadout primary|secondary|utility|special N"),
            };
            // As the game's loadout: the slot's family is looked up by its place in the skill catalog.
            slot.SetBaseSkill(SkillCatalog.GetSkillFamily(slot.skillFamily.catalogIndex).variants[variant].skillDef);
        }

        public string Status()
        {
            var text = new StringBuilder();
            var buffs = new List<string>();
            // Stays 0 when the rhythm buff has no stacks.
            int beat = 0;
            // Walks the whole buff catalog and lists "name:count" for each buff with stacks.
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                int count = Todo.GetBuffCount(def.buffIndex);
                if (count > 0) buffs.Add(def.name + ":" + count);
                if (def.name == "bdTodoRhythm") beat = count;
            }

            // Found by object name across the scene; "none" is printed when no such object exists.
            GameObject stone = UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(go => go.name == "TodoBoogieWoogieStone");
            // The skin index is clamped to 0 so an unset index of -1 still names the first skin.
            text.AppendLine($"todo at={Todo.footPosition:F1} health={Health(Todo)} attackSpeed={Todo.attackSpeed:F2} "
                + $"armour={Todo.armor:F0} (base {Todo.baseArmor:F0}) skin={Language.GetString(SkinController.skins[Math.Max(0, SkinController.currentSkinIndex)].nameToken)} "
                + $"beat={beat} buffs={string.Join(",", buffs)} stone={(stone ? stone.transform.position.ToString("F1") : "none")}");
            // Every GenericSkill on the body, the side skills included.
            foreach (GenericSkill skill in Todo.GetComponents<GenericSkill>())
                text.AppendLine($"todo skill {skill.skillName}: {Language.GetString(skill.skillDef.skillNameToken)} "
                    + $"stock={skill.stock}/{skill.maxStock} cooldown={skill.cooldownRemaining:F1}s");
            // Lists enabled HUD texts with text in them, such as the lines ShowLine makes.
            foreach (HGTextMeshProUGUI hud in UnityEngine.Object.FindObjectsOfType<HGTextMeshProUGUI>())
                if (hud.enabled && !string.IsNullOrEmpty(hud.text)) text.AppendLine($"hud {hud.gameObject.name}: {hud.text}");
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == Todo) continue;
                // False when the body has no "Body" state machine.
                bool stunned = EntityStateMachine.FindByCustomName(body.gameObject, "Body")?.state is StunState;
                text.AppendLine($"body {body.GetDisplayName()} team={body.teamComponent.teamIndex} at={body.footPosition:F1} "
                    + $"health={Health(body)} stunned={(stunned ? "yes" : "no")}");
            }

            return text.ToString();
        }

        /// <summary>
        /// "none" for a body without a health component.
        /// </summary>
        private static string Health(CharacterBody body)
            => body.healthComponent ? $"{body.healthComponent.health:F0}/{body.healthComponent.fullHealth:F0}" : "none";

        /// <summary>
        /// Reads three consecutive words from first as x, y and z.
        /// </summary>
        private static Vector3 Point(string[] words, int first)
            => new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));

        /// <summary>
        /// Invariant culture, so "1.5" parses the same under any locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
