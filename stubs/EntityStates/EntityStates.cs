// Stand-in for Risk of Rain 2 (RoR2): entity states (EntityStates), written for this project. Not the game's code.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// Only four levels are defined here. The game's InterruptPriority also has higher levels such
    /// as Frozen and Death, so Stun is not the top level there.
    /// </summary>
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Stun
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        /// <summary>
        /// Holds the Type itself, whereas the game's struct stores the type's name as a string and
        /// looks the Type up from it.
        /// </summary>
        public Type stateType;

        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; protected set; }

        public float age { get; protected set; }

        public GameObject gameObject => outer ? outer.gameObject : null;

        public Transform transform => outer ? outer.transform : null;

        public CharacterBody characterBody => Get<CharacterBody>();

        public CharacterMotor characterMotor => Get<CharacterMotor>();

        public CharacterDirection characterDirection => Get<CharacterDirection>();

        public InputBankTest inputBank => Get<InputBankTest>();

        public SkillLocator skillLocator => Get<SkillLocator>();

        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        T Get<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public TeamIndex GetTeam()
        {
            TeamComponent team = Get<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }
    }

    public class BaseState : EntityState
    {
        public float damageStat;

        public float attackSpeedStat = 1f;

        public float critStat;

        public float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                damageStat = body.damage;
                attackSpeedStat = body.attackSpeed;
                critStat = body.crit;
                moveSpeedStat = body.moveSpeed;
            }
        }

        public Ray GetAimRay()
        {
            InputBankTest input = inputBank;
            if (input)
            {
                return new Ray(input.aimOrigin, input.aimDirection);
            }

            Transform t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        public bool RollCrit()
        {
            CharacterBody body = characterBody;
            return body && body.master && Util.CheckRoll(critStat, body.master);
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Handles only the skill buttons and a single jump from the ground. The game's
        /// GenericCharacterMain also turns move input into motion, handles sprinting and allows air
        /// jumps.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest input = inputBank;
            if (!isAuthority || !input)
            {
                return;
            }

            CharacterBody body = characterBody;
            SkillLocator skills = skillLocator;
            if (skills && !(body && body.allSkillsDisabled))
            {
                HandleSkill(skills.primary, ref input.skill1);
                HandleSkill(skills.secondary, ref input.skill2);
                HandleSkill(skills.utility, ref input.skill3);
                HandleSkill(skills.special, ref input.skill4);
            }

            CharacterMotor motor = characterMotor;
            if (!motor)
            {
                return;
            }

            if (input.jump.justPressed && motor.isGrounded && body)
            {
                Vector3 v = motor.velocity;
                motor.velocity = new Vector3(v.x, body.jumpPower, v.z);
                if (motor.Motor)
                {
                    motor.Motor.ForceUnground(0.1f);
                }
            }
        }

        static void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (!slot || !slot.skillDef || button.hasPressBeenClaimed)
            {
                return;
            }

            bool mustKeyPress = slot.skillDef.mustKeyPress;
            if ((mustKeyPress ? button.justPressed : button.down) && slot.ExecuteIfReady() && mustKeyPress)
            {
                button.hasPressBeenClaimed = true;
            }
        }
    }

    public class Idle : EntityState
    {
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            if (fixedAge >= stunDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        void StopMoving()
        {
            CharacterMotor motor = characterMotor;
            if (motor)
            {
                motor.moveDirection = Vector3.zero;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Stun;
        }
    }
}
