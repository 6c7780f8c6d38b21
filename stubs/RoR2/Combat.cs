// Stand-in for Risk of Rain 2 (RoR2): damage, blast attacks, target searches and layers, written for this project. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        /// <summary>
        /// Only Generic is defined, while the game's DamageType has many more flags.
        /// </summary>
        Generic = 0
    }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;

        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);

        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);

        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageSource.Special);
    }

    public enum DamageColorIndex
    {
        Default
    }

    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf
    }

    public struct ProcChainMask
    {
        public uint mask;
    }

    public class DamageInfo
    {
        public GameObject attacker;

        public GameObject inflictor;

        public float damage;

        public bool crit;

        public Vector3 force;

        public Vector3 position;

        public float procCoefficient = 1f;

        public DamageTypeCombo damageType;

        public DamageColorIndex damageColorIndex;

        public ProcChainMask procChainMask;
    }

    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask none = default;

        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };

        public static readonly TeamMask allButNeutral = GetEnemyTeams(TeamIndex.Neutral);

        static bool Valid(TeamIndex teamIndex) => teamIndex >= TeamIndex.Neutral && teamIndex < TeamIndex.Count;

        public bool HasTeam(TeamIndex teamIndex)
        {
            return Valid(teamIndex) && (a & (1 << (int)teamIndex)) != 0;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (Valid(teamIndex))
            {
                a &= (byte)~(1 << (int)teamIndex);
            }
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerIndex(int intVal)
        {
            this.intVal = intVal;
        }

        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex body = new LayerIndex(8);

        public static readonly LayerIndex world = new LayerIndex(11);

        public static readonly LayerIndex entityPrecise = new LayerIndex(22);
    }

    public class BlastAttack
    {
        /// <summary>
        /// Has no SweetSpot model, which the game's BlastAttack also offers.
        /// </summary>
        public enum FalloffModel
        {
            None,
            Linear
        }

        public enum LoSType
        {
            None
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;

            public Vector3 hitPosition;

            public Vector3 hitNormal;

            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;

            public HitPoint[] hitPoints;
        }

        public GameObject attacker;

        public GameObject inflictor;

        public TeamIndex teamIndex;

        public AttackerFiltering attackerFiltering;

        public Vector3 position;

        public float radius;

        public FalloffModel falloffModel = FalloffModel.Linear;

        public float baseDamage;

        public float baseForce;

        public Vector3 bonusForce;

        public bool crit;

        public float procCoefficient = 1f;

        public DamageColorIndex damageColorIndex;

        public DamageTypeCombo damageType;

        public ProcChainMask procChainMask;

        public LoSType losType;

        public Result Fire()
        {
            Result result = FireNoDamage();
            HandleHits(result.hitPoints);
            return result;
        }

        public Result FireNoDamage()
        {
            TeamMask enemies = TeamMask.GetEnemyTeams(teamIndex);
            Dictionary<HealthComponent, HitPoint> best = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive || !Hits(health, enemies))
                {
                    continue;
                }

                Bounds bounds = collider.bounds;
                Vector3 hit = Vector3.Max(bounds.min, Vector3.Min(bounds.max, position));
                Vector3 away = hit - position;
                if (away.sqrMagnitude < 1e-8f)
                {
                    away = bounds.center - position;
                }

                HitPoint point = new HitPoint
                {
                    hurtBox = hurtBox,
                    hitPosition = hit,
                    hitNormal = away.normalized,
                    distanceSqr = (hit - position).sqrMagnitude
                };
                if (!best.TryGetValue(health, out HitPoint known) || point.distanceSqr < known.distanceSqr)
                {
                    best[health] = point;
                }
            }

            HitPoint[] points = best.Values.OrderBy(p => p.distanceSqr).ToArray();
            return new Result { hitCount = points.Length, hitPoints = points };
        }

        bool Hits(HealthComponent health, TeamMask enemies)
        {
            if (attacker && health.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf)
            {
                return false;
            }

            TeamComponent team = health.GetComponent<TeamComponent>();
            return enemies.HasTeam(team ? team.teamIndex : TeamIndex.None);
        }

        public void HandleHits(HitPoint[] hitPoints)
        {
            if (hitPoints == null || hitPoints.Length == 0)
            {
                return;
            }

            // A client hands its hits to the server, as RoR2's blast damage message does.
            if (!NetworkServer.active)
            {
                NetworkSides.OnServer(() => Deliver(hitPoints));
                return;
            }

            Deliver(hitPoints);
        }

        void Deliver(HitPoint[] hitPoints)
        {
            foreach (HitPoint hit in hitPoints)
            {
                HealthComponent health = hit.hurtBox ? hit.hurtBox.healthComponent : null;
                if (!health)
                {
                    continue;
                }

                float distance = Mathf.Sqrt(hit.distanceSqr);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                Vector3 direction = hit.hitNormal.sqrMagnitude > 0f ? hit.hitNormal : (hit.hitPosition - position).normalized;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    force = (direction * baseForce + bonusForce) * falloff,
                    position = hit.hitPosition,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    procChainMask = procChainMask
                });
            }
        }
    }

    public class BullseyeSearch
    {
        /// <summary>
        /// Has only two modes, while the game's SortMode also has None and Angle.
        /// </summary>
        public enum SortMode
        {
            Distance,
            DistanceAndAngle
        }

        struct Candidate
        {
            public HurtBox hurtBox;

            public float distance;

            public float angle;
        }

        public CharacterBody viewer;

        public Vector3 searchOrigin;

        public Vector3 searchDirection;

        public float maxDistanceFilter = float.PositiveInfinity;

        public float maxAngleFilter = 180f;

        public TeamMask teamMaskFilter = TeamMask.allButNeutral;

        public bool filterByLoS = true;

        public SortMode sortMode = SortMode.Distance;

        List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            candidates = new List<Candidate>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent || !teamMaskFilter.HasTeam(body.teamComponent.teamIndex))
                {
                    continue;
                }

                // Every HurtBox under a body becomes a candidate, so one body can appear several
                // times in the results. The game searches only hurt boxes registered as bullseyes.
                foreach (HurtBox hurtBox in body.GetComponentsInChildren<HurtBox>())
                {
                    Vector3 centre = hurtBox.collider ? hurtBox.collider.bounds.center : hurtBox.transform.position;
                    Vector3 to = centre - searchOrigin;
                    float distance = to.magnitude;
                    float angle = searchDirection.sqrMagnitude > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                    if (distance > maxDistanceFilter || angle > maxAngleFilter)
                    {
                        continue;
                    }

                    if (filterByLoS && Physics.Linecast(searchOrigin, centre, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    candidates.Add(new Candidate { hurtBox = hurtBox, distance = distance, angle = angle });
                }
            }

            switch (sortMode)
            {
                case SortMode.Distance:
                    candidates = candidates.OrderBy(c => c.distance).ToList();
                    break;
                case SortMode.DistanceAndAngle:
                    candidates = candidates.OrderBy(c => c.distance).ThenBy(c => c.angle).ToList();
                    break;
            }
        }

        public IEnumerable<HurtBox> GetResults()
        {
            return candidates.Select(c => c.hurtBox);
        }
    }
}
