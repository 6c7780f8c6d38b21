// Stand-in for Risk of Rain 2 (RoR2): state machines, skills and stuns, written for this project. Not the game's code.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        public SerializableEntityStateType initialStateType;

        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }

        internal EntityState nextState;

        void Awake()
        {
            if (state == null)
            {
                SetState(Create(initialStateType.stateType ?? mainStateType.stateType));
            }
        }

        /// <summary>
        /// Any type is made here by reflection; RoR2 builds states through its EntityStateCatalog,
        /// which also applies each state's configured field values.
        /// </summary>
        static EntityState Create(Type type)
        {
            return type != null ? (EntityState)Activator.CreateInstance(type) : new Idle();
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority))
            {
                return false;
            }

            SetNextState(newNextState);
            return true;
        }

        public void SetNextStateToMain()
        {
            SetNextState(Create(mainStateType.stateType));
        }

        // As in RoR2, a pending state counts over the running one.
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool HasPendingState()
        {
            return nextState != null;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject)
            {
                return null;
            }

            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (string.Equals(machine.customName, customName, StringComparison.Ordinal))
                {
                    return machine;
                }
            }

            return null;
        }

        void ApplyPending()
        {
            if (nextState != null)
            {
                SetState(nextState);
            }
        }

        void FixedUpdate()
        {
            ApplyPending();
            state?.FixedUpdate();
        }

        void Update()
        {
            ApplyPending();
            state?.Update();
        }

        void OnDestroy()
        {
            EntityState old = state;
            state = null;
            nextState = null;
            old?.OnExit();
        }
    }

    public enum SkillSlot
    {
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;

        [SerializeField]
        public SkillFamily _skillFamily;

        public float cooldownScale = 1f;

        SkillDef current;
        SkillDef baseDef;
        CharacterBody body;
        EntityStateMachine machine;
        SkillDef machineFor;

        // The state this slot last started; holds the cooldown for beginSkillCooldownOnSkillEnd.
        internal EntityState launched;

        public SkillFamily skillFamily => _skillFamily;

        public SkillDef skillDef
        {
            get
            {
                EnsureSkill();
                return current;
            }
        }

        public SkillDef baseSkill
        {
            get
            {
                EnsureSkill();
                return baseDef;
            }
        }

        public int stock { get; set; }

        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        public float rechargeStopwatch { get; set; }

        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval * cooldownScale : 0f;

        public float cooldownRemaining => stock < maxStock ? finalRechargeInterval - rechargeStopwatch : 0f;

        public CharacterBody characterBody
        {
            get
            {
                if (!body)
                {
                    body = GetComponent<CharacterBody>();
                }

                return body;
            }
        }

        public EntityStateMachine stateMachine
        {
            get
            {
                SkillDef def = skillDef;
                if (!def)
                {
                    return null;
                }

                if (!machine || machineFor != def)
                {
                    machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
                    machineFor = def;
                }

                return machine;
            }
        }

        void Awake()
        {
            EnsureSkill();
        }

        // A family set after Awake (on a live object) is picked up on first use.
        void EnsureSkill()
        {
            if (current || !_skillFamily)
            {
                return;
            }

            SkillDef def = _skillFamily.defaultSkillDef;
            if (def)
            {
                baseDef = def;
                current = def;
                stock = def.baseMaxStock;
                rechargeStopwatch = 0f;
            }
        }

        public void SetBaseSkill(SkillDef skillDef)
        {
            baseDef = skillDef;
            current = skillDef;
            launched = null;
            if (skillDef && skillDef.fullRestockOnAssign && stock < skillDef.baseMaxStock)
            {
                stock = skillDef.baseMaxStock;
                rechargeStopwatch = 0f;
            }
        }

        public bool CanExecute()
        {
            SkillDef def = skillDef;
            return def && def.CanExecute(this);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute())
            {
                return false;
            }

            OnExecute();
            return true;
        }

        public virtual void OnExecute()
        {
            skillDef.OnExecute(this);
        }

        public void DeductStock(int count)
        {
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
            }

            stock = Math.Max(0, stock - count);
        }

        public void RunRecharge(float dt)
        {
            SkillDef def = skillDef;
            if (!def || stock >= maxStock)
            {
                return;
            }

            if (!def.beginSkillCooldownOnSkillEnd || !StillRunning())
            {
                rechargeStopwatch += dt;
            }

            if (rechargeStopwatch >= finalRechargeInterval)
            {
                stock = Math.Min(maxStock, stock + def.rechargeStock);
                rechargeStopwatch = 0f;
            }
        }

        bool StillRunning()
        {
            EntityStateMachine activationMachine = stateMachine;
            if (launched != null && activationMachine && (activationMachine.state == launched || activationMachine.nextState == launched))
            {
                return true;
            }

            launched = null;
            return false;
        }

        void FixedUpdate()
        {
            if (Util.HasEffectiveAuthority(gameObject))
            {
                RunRecharge(Time.fixedDeltaTime);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;

            public string skillNameToken;

            public string skillDescriptionToken;

            public Sprite icon;
        }

        public GenericSkill primary;

        public GenericSkill secondary;

        public GenericSkill utility;

        public GenericSkill special;

        public PassiveSkill passiveSkill;
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public bool canBeStunned = true;

        public EntityStateMachine targetStateMachine;

        public EntityStateMachine[] idleStateMachine;

        public static void SetStunOnObject(GameObject target, float duration)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'SetStateOnHurt.SetStunOnObject' called on client");
                return;
            }

            SetStateOnHurt onHurt = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (onHurt)
            {
                onHurt.SetStun(duration);
            }
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine)
            {
                return;
            }

            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            if (idleStateMachine == null)
            {
                return;
            }

            foreach (EntityStateMachine machine in idleStateMachine)
            {
                if (machine)
                {
                    machine.SetNextState(new Idle());
                }
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public int skillIndex { get; set; } = -1;

        public string skillName;

        public string skillNameToken;

        public string skillDescriptionToken;

        public Sprite icon;

        public string activationStateMachineName;

        public SerializableEntityStateType activationState;

        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval = 1f;

        public int baseMaxStock = 1;

        public int rechargeStock = 1;

        public int requiredStock = 1;

        public int stockToConsume = 1;

        public bool beginSkillCooldownOnSkillEnd;

        public bool mustKeyPress;

        public bool fullRestockOnAssign = true;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            return IsReady(skillSlot) && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return HasRequiredStockAndDelay(skillSlot);
        }

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock;
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            Type type = activationState.stateType;
            EntityState state = type != null ? (EntityState)Activator.CreateInstance(type) : null;
            if (state is BaseSkillState skillState)
            {
                skillState.activatorSkillSlot = skillSlot;
            }

            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = InstantiateNextState(skillSlot);
            EntityStateMachine machine = skillSlot.stateMachine;
            if (state != null && machine && machine.SetInterruptState(state, interruptPriority))
            {
                skillSlot.launched = state;
            }

            skillSlot.DeductStock(stockToConsume);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public int catalogIndex { get; set; } = -1;

        public Variant[] variants = Array.Empty<Variant>();

        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef =>
            variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
