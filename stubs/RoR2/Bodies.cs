// Stand-in for Risk of Rain 2 (RoR2): bodies, health, teams, motors, input, models, skins and defs, written for this project. Not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public enum BuffIndex { None = -1 }

    public enum BodyIndex { None = -1 }

    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        private static readonly global::On.RoR2.CharacterBody.orig_RecalculateStats orig = self => self.RecalculateFromBase();

        public string baseNameToken;
        public string subtitleNameToken;
        public float baseMaxHealth = 100f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseArmor;
        public float baseMoveSpeed = 7f;
        public float baseCrit = 1f;
        public float baseJumpPower = 15f;
        public float level = 1f;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public bool isChampion;
        public BodyIndex bodyIndex = BodyIndex.None;

        private Dictionary<BuffIndex, int> buffs;
        private bool statsDirty;
        private float aimTimer;
        private HealthComponent health;
        private CharacterMotor motor;

        public float damage { get; set; }

        public float attackSpeed { get; set; }

        public float armor { get; set; }

        public float crit { get; set; }

        public float moveSpeed { get; set; }

        public float maxHealth { get; set; }

        public float jumpPower { get; set; }

        public CharacterMaster master { get; set; }

        public bool isPlayerControlled { get; internal set; }

        public bool allSkillsDisabled => false;

        public Vector3 corePosition => transform.position;

        public Vector3 footPosition
        {
            get
            {
                CapsuleRadius(out float height);
                return transform.position - Vector3.up * (height * 0.5f);
            }
        }

        public float radius => CapsuleRadius(out _);

        public HealthComponent healthComponent => health ? health : (health = GetComponent<HealthComponent>());

        public CharacterMotor characterMotor => motor ? motor : (motor = GetComponent<CharacterMotor>());

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        // The body's capsule scaled to the world: returns the radius, gives the height.
        private float CapsuleRadius(out float height)
        {
            var kinematicMotor = characterMotor ? characterMotor.Motor : null;
            CapsuleCollider capsule = kinematicMotor && kinematicMotor.Capsule ? kinematicMotor.Capsule : GetComponent<CapsuleCollider>();
            height = 0f;
            if (!capsule) return 0f;
            Vector3 scale = transform.lossyScale;
            height = Mathf.Max(capsule.height, capsule.radius * 2f) * Mathf.Abs(scale.y);
            return capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Start() => RecalculateStats();

        private void FixedUpdate()
        {
            if (aimTimer > 0f) aimTimer -= Time.fixedDeltaTime;
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            global::On.RoR2.CharacterBody.Invoke_RecalculateStats(this, orig);
            if (healthComponent) healthComponent.FollowFullHealth(maxHealth);
        }

        /// <summary>
        /// Copies the base values as they are, so level, items and buffs change nothing here;
        /// RoR2's RecalculateStats scales them with level and folds in items and buffs.
        /// </summary>
        private void RecalculateFromBase()
        {
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            armor = baseArmor;
            crit = baseCrit;
            moveSpeed = baseMoveSpeed;
            maxHealth = baseMaxHealth;
            jumpPower = baseJumpPower;
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void RoR2.CharacterBody::SetBuffCount(RoR2.BuffIndex,System.Int32)' called on client");
                return;
            }
            if (buffType < 0) return;
            buffs ??= new Dictionary<BuffIndex, int>();
            newCount = Math.Max(0, newCount);
            if (GetBuffCount(buffType) == newCount) return;
            buffs[buffType] = newCount;
            statsDirty = true;
        }

        public int GetBuffCount(BuffIndex buffType) =>
            buffs != null && buffs.TryGetValue(buffType, out int count) ? count : 0;

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;

        public string GetDisplayName() => string.IsNullOrEmpty(baseNameToken) ? "" : Language.GetString(baseNameToken);

        public void SetAimTimer(float duration) => aimTimer = duration;

        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1 }

        public BodyFlags bodyFlags;
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health;
        public GameObject lastHitAttacker;
        private bool filled;

        public float fullHealth { get; private set; }

        public bool alive => health > 0f;

        public CharacterBody body => GetComponent<CharacterBody>();

        // A body's first stats (at the latest in its Start) fill it; later growth of its maximum adds the difference.
        internal void FollowFullHealth(float max)
        {
            float gain = max - fullHealth;
            fullHealth = max;
            if (!filled) health = max;
            else if (gain > 0f && alive) health += gain;
            filled = max > 0f;
            health = Mathf.Min(health, fullHealth);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void RoR2.HealthComponent::TakeDamage(RoR2.DamageInfo)' called on client");
                return;
            }
            if (damageInfo == null || !alive) return;
            if (damageInfo.attacker) lastHitAttacker = damageInfo.attacker;
            var motor = GetComponent<CharacterMotor>();
            if (motor && motor.mass > 0f) motor.velocity += damageInfo.force / motor.mass;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            // The whole amount comes off health in this stub, with no barrier or shield to absorb
            // it first as RoR2's HealthComponent has.
            health = Mathf.Max(0f, health - amount);
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored in this stub, while RoR2's Heal reads both.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Single RoR2.HealthComponent::Heal(System.Single,RoR2.ProcChainMask,System.Boolean)' called on client");
                return 0f;
            }
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, fullHealth - health);
            if (healed <= 0f) return 0f;
            health += healed;
            return healed;
        }
    }

    public class TeamComponent : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;

        public Collider collider => GetComponent<Collider>();
    }

    public class CharacterMotor : NetworkBehaviour
    {
        private const float Acceleration = 80f, AirControl = 0.25f, Skin = 0.05f;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public bool useGravity = true;
        public float mass = 100f;
        private bool grounded;

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        public bool isGrounded => grounded && !(Motor && Motor.Ungrounding);

        /// <summary>
        /// Moves the body with only a downward ground probe and no sweep against walls, unlike
        /// RoR2's motor, where the kinematic character controller resolves collisions.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Util.HasEffectiveAuthority(gameObject)) return;
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var kcc = Motor;
            Vector3 wish = moveDirection * (body ? body.moveSpeed : 0f);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(wish.x, 0f, wish.z),
                Acceleration * (isGrounded ? 1f : AirControl) * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity.y += Physics.gravity.y * dt;
            // Root motion is a displacement for this step, as in RoR2.
            Vector3 step = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            // Probe straight down from the capsule top at the new spot, as far as the feet will travel: a capsule
            // sunk into the world is lifted out onto it.
            CapsuleCollider capsule = kcc ? kcc.Capsule : GetComponent<CapsuleCollider>();
            float half = capsule ? Mathf.Max(capsule.height, capsule.radius * 2f) * 0.5f * Mathf.Abs(transform.lossyScale.y) : 0f;
            Vector3 from = transform.position + new Vector3(step.x, 0f, step.z);
            bool wasGrounded = isGrounded;
            grounded = false;
            if (step.y <= 0f && !(kcc && kcc.Ungrounding) && Physics.Raycast(from + Vector3.up * half, Vector3.down,
                    out RaycastHit hit, 2f * half - step.y + (wasGrounded ? Skin : 0f), LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                from.y = hit.point.y + half;
                grounded = true;
                if (velocity.y < 0f) velocity.y = 0f;
            }
            else from.y += step.y;
            if (kcc) kcc.SetPosition(from);
            else transform.position = from;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                if (value.x * value.x + value.z * value.z < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Turn();
            }
        }

        /// <summary>
        /// Only copies yaw onto the model each frame; RoR2's CharacterDirection also turns the yaw
        /// toward its move vector at a set turn speed.
        /// </summary>
        private void Update() => Turn();

        private void Turn()
        {
            var locator = GetComponent<ModelLocator>();
            Transform model = !locator ? null : locator.modelBaseTransform ? locator.modelBaseTransform : locator.modelTransform;
            if (model) model.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        private Vector3 origin, direction;
        private bool originSet;

        public Vector3 aimOrigin
        {
            get
            {
                if (originSet) return origin;
                var body = GetComponent<CharacterBody>();
                return (body ? body.corePosition : transform.position) + Vector3.up * 0.5f;
            }
            set { origin = value; originSet = true; }
        }

        public Vector3 aimDirection
        {
            get => direction.sqrMagnitude > 0f ? direction
                : GetComponent<CharacterDirection>() is { } facing ? facing.forward : transform.forward;
            set => direction = value.normalized;
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        internal CharacterBody body;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public CharacterModel characterModel;
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;

        private void Awake()
        {
            if (!characterModel) characterModel = GetComponent<CharacterModel>();
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(characterModel ? characterModel.gameObject : gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
        private List<(string path, bool active)> baked;

        public void Bake()
        {
            baked = new List<(string, bool)>();
            if (!skinDefParams || !rootObject || skinDefParams.gameObjectActivations == null) return;
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                if (!activation.gameObject) continue;
                string path = PathUnder(activation.gameObject.transform, rootObject.transform);
                if (path == null) Debug.LogError($"SkinDef {name}: {activation.gameObject.name} is not under {rootObject.name}");
                else baked.Add((path, activation.shouldActivate));
            }
        }

        private static string PathUnder(Transform t, Transform root)
        {
            if (t == root) return "";
            string path = t.name;
            for (Transform p = t.parent; p; p = p.parent)
            {
                if (p == root) return path;
                path = p.name + "/" + path;
            }
            return null;
        }

        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            if (baked == null) Bake();
            foreach (var skin in baseSkins ?? Array.Empty<SkinDef>())
                if (skin && skin != this) skin.Apply(modelObject);
            // Only the baked object activations are applied here; RoR2's SkinDef also puts the
            // renderer materials and mesh replacements of its params onto the model.
            foreach (var (path, active) in baked)
            {
                Transform found = modelObject.transform;
                foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    found = found ? found.Find(part) : null;
                if (found) found.gameObject.SetActive(active);
            }
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public string cachedName;
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;

        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody { get; internal set; }
    }

    public static class LocalUserManager
    {
        private static ReadOnlyCollection<LocalUser> users;

        // The local player belongs to the client machine when there is one; the host then has none.
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList
        {
            get => NetworkServer.active && NetworkSides.RemoteClient ? new List<LocalUser>().AsReadOnly() : users;
            internal set => users = value;
        }
    }
}
