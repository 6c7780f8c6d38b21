/*
 * Assembles a survivor into prefabs kept under one inactive holder. Build adds the body's physics,
 * health, team, input, state machines, hurt box, model and default skin, then the display and the
 * master. It then adds one GenericSkill with its own family per slot, runs the caller's callbacks
 * and creates the SurvivorDef. The body, master and survivor go into JujutsuContentPack; AddSkill
 * and MakeDef register families and defs as they make them. AddStanceStrip and GiveSkinIcon adjust
 * a body prefab after it is built.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using KinematicCharacterController;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    // Builds a survivor that isn't Gojo: body, model, skills, display, master and survivor def.
    internal static class JujutsuNewcomers
    {
        /// <summary>
        /// Shared by the motor capsule, the hurt box and the model offset, which puts the feet 1 m
        /// below the body's origin.
        /// </summary>
        private const float CapsuleHeight = 2f;
        private const float CapsuleRadius = 0.5f;

        private static Transform prefabHolder;

        /// <summary>
        /// One skill's settings, plus alternatives that become further variants of the same family.
        /// </summary>
        internal sealed class SkillSlot
        {
            internal string Name { get; set; }
            internal string TokenSuffix { get; set; }
            internal Type State { get; set; }
            internal Sprite Icon { get; set; }
            internal float Cooldown { get; set; }
            internal bool MustKeyPress { get; set; }
            // As RoR2's SkillDef: a held button doesn't restart a running state.
            internal InterruptPriority Priority { get; set; } = InterruptPriority.Any;
            /// <summary>
            /// Above zero, and with no MakeSkillDef, the def is a CursedEnergySkillDef carrying
            /// this cost.
            /// </summary>
            internal float EnergyCost { get; set; }
            internal int MaxStock { get; set; } = 1;
            /// <summary>
            /// Variant 0 is this slot itself; alternatives follow in order, so a loadout index of 1
            /// picks the first alternative.
            /// </summary>
            internal SkillSlot[] Alternatives { get; set; }
            /// <summary>
            /// Supplies the def object. MakeDef still overwrites its names, state, priority,
            /// cooldown and stock, and sets the energy cost only when the result is a
            /// CursedEnergySkillDef.
            /// </summary>
            internal Func<SkillDef> MakeSkillDef { get; set; }
        }

        // What configureBody gets: the side slots that were made, by key, and the survivor's colour.
        internal sealed class SideSlots
        {
            /// <summary>
            /// Keyed by the side-skill keys given to Build.
            /// </summary>
            internal SideSlots(IReadOnlyDictionary<string, GenericSkill> made, Color accent)
            {
                Made = made;
                Accent = accent;
            }

            internal IReadOnlyDictionary<string, GenericSkill> Made { get; }
            internal Color Accent { get; }
        }

        // assetBundleName and health are only logged: the rig comes from its own file and the stats from
        // baseMaxHealth. networked adds the NetworkIdentity to body and master, as PrefabAPI's registerNetwork would.
        internal static SurvivorDef Build(string bodyName, string masterName, string displayName, string assetBundleName,
            string tokenPrefix, Color colour, float health, MixamoCharacterModel rig, float baseMaxHealth, float baseDamage,
            float baseArmour, float baseMoveSpeed, Dictionary<string, SkillSlot> skills,
            Dictionary<string, SkillSlot> sideSkills, Texture2D portrait, Sprite passiveIcon,
            Action<GameObject, SideSlots> configureBody, Action<GameObject> configureDisplay, bool networked)
        {
            // Parented under the inactive prefab holder before anything is added, so nothing on it wakes.
            var bodyPrefab = new GameObject(bodyName) { layer = LayerIndex.body.intVal };
            bodyPrefab.transform.SetParent(PrefabHolder(), false);
            // Only networked prefabs get a NetworkIdentity, which network messages need to find
            // the body by net id.
            if (networked)
            {
                bodyPrefab.AddComponent<NetworkIdentity>();
            }
            var capsule = bodyPrefab.AddComponent<CapsuleCollider>();
            capsule.radius = CapsuleRadius;
            capsule.height = CapsuleHeight;
            // The motor moves with the same collider that defines the body's solid size.
            bodyPrefab.AddComponent<KinematicCharacterMotor>().Capsule = capsule;

            CharacterBody body = bodyPrefab.AddComponent<CharacterBody>();
            body.baseNameToken = tokenPrefix + "NAME";
            body.subtitleNameToken = tokenPrefix + "SUBTITLE";
            body.baseMaxHealth = baseMaxHealth;
            body.baseDamage = baseDamage;
            body.baseArmor = baseArmour;
            body.baseMoveSpeed = baseMoveSpeed;
            body.bodyColor = colour;
            body.portraitIcon = portrait;
            // Kept so the hurt box below can point at it.
            HealthComponent healthComponent = bodyPrefab.AddComponent<HealthComponent>();
            bodyPrefab.AddComponent<TeamComponent>();
            bodyPrefab.AddComponent<InputBankTest>();
            bodyPrefab.AddComponent<CharacterMotor>();
            bodyPrefab.AddComponent<CharacterDirection>();
            SkillLocator locator = bodyPrefab.AddComponent<SkillLocator>();
            // "Body" starts in GenericCharacterMain and "Weapon" idles. Every skill made here
            // activates on "Weapon".
            EntityStateMachine bodyMachine = AddMachine(bodyPrefab, "Body", typeof(GenericCharacterMain));
            AddMachine(bodyPrefab, "Weapon", typeof(Idle));
            // Hurt stuns go to the Body machine, with no machines forced idle.
            SetStateOnHurt hurt = bodyPrefab.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = Array.Empty<EntityStateMachine>();
            bodyPrefab.AddComponent<CursedEnergyController>();

            // A trigger child on the precise entity layer, with the body's capsule size, marked as
            // the bullseye hit target.
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(bodyPrefab.transform, false);
            var trigger = box.AddComponent<CapsuleCollider>();
            trigger.radius = CapsuleRadius;
            trigger.height = CapsuleHeight;
            trigger.isTrigger = true;
            HurtBox hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.isBullseye = true;

            GameObject model = AddModel(bodyPrefab.transform, rig, body);
            ModelLocator modelLocator = bodyPrefab.AddComponent<ModelLocator>();
            // The same transform serves as both the model and its base.
            modelLocator.modelTransform = modelLocator.modelBaseTransform = model.transform;
            // One baked SkinDef is shared by the body's and the display's skin controllers.
            SkinDef defaultSkin = DefaultSkin(model, tokenPrefix + "SKIN_DEFAULT_NAME");
            model.GetComponent<ModelSkinController>().skins = new[] { defaultSkin };

            var displayPrefab = new GameObject(displayName);
            displayPrefab.transform.SetParent(PrefabHolder(), false);
            // The display gets its own rig with no body attached.
            AddModel(displayPrefab.transform, rig, null).GetComponent<ModelSkinController>().skins = new[] { defaultSkin };

            var masterPrefab = new GameObject(masterName);
            masterPrefab.transform.SetParent(PrefabHolder(), false);
            if (networked)
            {
                masterPrefab.AddComponent<NetworkIdentity>();
            }
            masterPrefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            // Only the keys "Primary", "Secondary", "Utility" and "Special", matched
            // case-sensitively, fill locator slots. Any other key still gets a GenericSkill with a
            // family, but no slot.
            foreach (KeyValuePair<string, SkillSlot> entry in skills)
            {
                GenericSkill skill = AddSkill(bodyPrefab, entry.Key, entry.Value, tokenPrefix);
                switch (entry.Key)
                {
                    case "Primary": locator.primary = skill; break;
                    case "Secondary": locator.secondary = skill; break;
                    case "Utility": locator.utility = skill; break;
                    case "Special": locator.special = skill; break;
                }
            }
            var made = new Dictionary<string, GenericSkill>();
            // Side skills stay off the locator; configureBody receives them by key.
            foreach (KeyValuePair<string, SkillSlot> entry in sideSkills)
            {
                made[entry.Key] = AddSkill(bodyPrefab, entry.Key, entry.Value, tokenPrefix);
            }
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = tokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = tokenPrefix + "PASSIVE_DESCRIPTION",
                icon = passiveIcon,
            };

            // The callbacks run after every component and skill exists, so they can look these up;
            // a null callback is skipped.
            configureBody?.Invoke(bodyPrefab, new SideSlots(made, colour));
            configureDisplay?.Invoke(displayPrefab);

            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            // The survivor's name matches the body's, which is how a survivor can be found by body
            // name.
            survivor.name = survivor.cachedName = bodyName;
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.primaryColor = colour;
            survivor.displayNameToken = tokenPrefix + "NAME";
            survivor.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            // Registered now; the game sees these objects only when it collects the content pack.
            JujutsuContentPack.Bodies.Add(bodyPrefab);
            JujutsuContentPack.Masters.Add(masterPrefab);
            JujutsuContentPack.Survivors.Add(survivor);
            Plugin.Log.LogInfo($"newcomers: built body={bodyName} bundle={assetBundleName} health={health:F0} "
                               + $"skills={skills.Count} sides={made.Count} rig={rig.MaterialPrefix} scale={rig.Scale:F2} "
                               + $"anim={rig.AnimationFile} networked={networked}");
            return survivor;
        }

        // The stance joins the extra-keys strip: its entry is kept on the body's JujutsuStance, whose HUD line shows it.
        internal static void AddStanceStrip(GameObject bodyPrefab, string owner, string nameToken, string descriptionToken,
            Sprite icon)
        {
            // A prefab without a JujutsuStance gets a warning and no strip.
            JujutsuStance stance = bodyPrefab ? bodyPrefab.GetComponent<JujutsuStance>() : null;
            if (!stance)
            {
                Plugin.Log.LogWarning($"newcomers: stance strip skipped owner={owner} reason=no-stance");
                return;
            }
            stance.SetStrip(nameToken, descriptionToken, icon);
        }

        internal static void GiveSkinIcon(GameObject bodyPrefab, string iconName)
        {
            // Inactive children are included because the prefab sits under the inactive holder.
            // Without a controller or skins, nothing changes.
            ModelSkinController skins = bodyPrefab ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
            if (!skins || skins.skins.Length == 0)
            {
                return;
            }
            // The fallback icon uses the body colour and a shade at 35% of it.
            Color colour = bodyPrefab.GetComponent<CharacterBody>().bodyColor;
            skins.skins[0].icon = GojoAssets.LoadIcon(iconName,
                () => GojoAssets.CreateSkinIcon("tex" + iconName, colour, colour * 0.35f));
        }

        // One inactive holder for every prefab, kept across scenes: prefabs never run, their clones do.
        private static Transform PrefabHolder()
        {
            // Created inactive, so nothing parented under it runs Awake or Update.
            // DontDestroyOnLoad keeps it across scenes.
            if (!prefabHolder)
            {
                var holder = new GameObject("JujutsuPrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                prefabHolder = holder.transform;
            }
            return prefabHolder;
        }

        private static EntityStateMachine AddMachine(GameObject bodyPrefab, string name, Type main)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            // The machine starts in, and returns to, the same state.
            machine.mainStateType = machine.initialStateType = new SerializableEntityStateType(main);
            return machine;
        }

        // The rig with the parts a model carries; its feet at the bottom of the body's capsule.
        private static GameObject AddModel(Transform parent, MixamoCharacterModel rig, CharacterBody body)
        {
            GameObject model = rig.Build(parent);
            // The capsule is centred on the body's origin, so moving the model down by half the
            // height puts its feet at the capsule's bottom.
            model.transform.localPosition = Vector3.down * (CapsuleHeight * 0.5f);
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var infos = new List<CharacterModel.RendererInfo>();
            // Every skinned renderer, inactive ones too, keeps its shared material as its default.
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial });
            }
            characterModel.baseRendererInfos = infos.ToArray();
            model.AddComponent<ModelSkinController>().characterModel = characterModel;
            model.AddComponent<GojoModelAnimator>();
            return model;
        }

        private static SkinDef DefaultSkin(GameObject model, string nameToken)
        {
            // The default skin reuses the model's base renderer infos, so it shows the rig's own
            // materials.
            SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + model.name + "Default";
            skin.nameToken = nameToken;
            skin.rootObject = model;
            skin.skinDefParams = parameters;
            skin.Bake();
            return skin;
        }

        // One GenericSkill named by its key, with its own family: the slot and then its alternatives.
        private static GenericSkill AddSkill(GameObject bodyPrefab, string key, SkillSlot slot, string tokenPrefix)
        {
            // The slot's own def is variant 0, then its alternatives.
            var variants = new List<SkillFamily.Variant> { new SkillFamily.Variant { skillDef = MakeDef(slot, tokenPrefix) } };
            foreach (SkillSlot alternative in slot.Alternatives ?? Array.Empty<SkillSlot>())
            {
                variants.Add(new SkillFamily.Variant { skillDef = MakeDef(alternative, tokenPrefix) });
            }
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            // Names the family after the body and key, for example "XBodyPrimaryFamily" for body
            // "XBody" and key "Primary".
            family.name = bodyPrefab.name + key + "Family";
            family.variants = variants.ToArray();
            JujutsuContentPack.SkillFamilies.Add(family);
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = key;
            // The family goes straight into the backing field.
            skill._skillFamily = family;
            return skill;
        }

        private static SkillDef MakeDef(SkillSlot slot, string tokenPrefix)
        {
            // A custom factory wins. Otherwise, a positive energy cost gives a
            // CursedEnergySkillDef, and anything else gives a plain SkillDef.
            SkillDef def = slot.MakeSkillDef != null ? slot.MakeSkillDef()
                : slot.EnergyCost > 0f ? ScriptableObject.CreateInstance<CursedEnergySkillDef>()
                : ScriptableObject.CreateInstance<SkillDef>();
            if (def is CursedEnergySkillDef paid)
            {
                paid.EnergyCost = slot.EnergyCost;
            }
            def.name = def.skillName = slot.Name;
            // The tokens join the prefix and suffix: prefix "X_" with suffix "PRIMARY" gives
            // "X_PRIMARY_NAME" and "X_PRIMARY_DESCRIPTION".
            def.skillNameToken = tokenPrefix + slot.TokenSuffix + "_NAME";
            def.skillDescriptionToken = tokenPrefix + slot.TokenSuffix + "_DESCRIPTION";
            def.icon = slot.Icon;
            // Matches the "Weapon" machine that Build adds to every body.
            def.activationStateMachineName = "Weapon";
            def.activationState = new SerializableEntityStateType(slot.State);
            def.interruptPriority = slot.Priority;
            def.baseRechargeInterval = slot.Cooldown;
            def.baseMaxStock = slot.MaxStock;
            def.mustKeyPress = slot.MustKeyPress;
            // Each def is registered, the alternatives included.
            JujutsuContentPack.SkillDefs.Add(def);
            return def;
        }
    }
}
