/*
 * A player-controlled body uses this component to swap the places of two ends: itself, a marked or
 * aimed body, or a thrown stone. Update turns key presses into a mark toggle or a swap-skill
 * activation. Swap picks the two ends, refuses anchored, walled or unaffordable pairs, and hands
 * them to Perform. On the host, or on a client moving only itself and the stone, Perform moves the
 * ends, carries nearby enemies, fires paired blasts and staggers or primes the ends. Otherwise it
 * sends a request that the host replays through PerformForClient. The stone, the mark and the
 * impact and sweep clocks are shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Systems;
using GojoSatoruMod.Visuals;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components;

internal sealed class TodoBoogieWoogie : MonoBehaviour
{
    /// <summary>
    /// Metres. Bounds the aim search and the stone angle check, and how far a marked body may stray
    /// before the mark is dropped.
    /// </summary>
    internal const float Range = 140f;
    internal const float StoneLifetime = 26f;
    /// <summary>
    /// Degrees for the body search cone. StoneCone is wider, so the stone stays selectable at
    /// larger angles than bodies.
    /// </summary>
    internal const float AimCone = 14f;
    internal const float ImpactCoefficient = 4f;
    internal const float ImpactRadius = 6f;
    /// <summary>
    /// Base seconds between blasts. ImpactIntervalNow and PerfectImpactWaitNow scale these by the
    /// swap skill's cooldown scale.
    /// </summary>
    internal const float ImpactInterval = 1.2f;
    internal const float PerfectImpactWait = 0.8f;
    /// <summary>
    /// Seconds after a stone hit during which the thrower may gut-punch that enemy. The host adds
    /// GutPunchLeeway when vouching, so it accepts up to 2.1 s.
    /// </summary>
    internal const float GutPunchWindow = 1.5f;
    const float GutPunchLeeway = 0.6f;
    internal const float GutPunchArming = 8f;
    /// <summary>
    /// Metres beyond the enemy's radius where the thrower lands on a gut punch.
    /// </summary>
    const float GutPunchStandOff = 1f;
    internal const float StunSeconds = 2f;
    /// <summary>
    /// Most crowd members carried from each end. Trim keeps the nearest ones.
    /// </summary>
    internal const int CrowdLimit = 6;
    internal const float SweepInterval = 1.2f;
    /// <summary>
    /// Slack the host grants a client's own impact and sweep clocks. A client-asked sweep passes
    /// after 1.2 - 0.15 = 1.05 s.
    /// </summary>
    const float ClockLeeway = 0.15f;
    internal const float StoneClapEnergy = 4f;
    internal const float EnemyClapEnergy = 9f;
    internal const float AllyClapEnergy = 20f;
    internal const float RemoteClapEnergy = 32f;
    /// <summary>
    /// Cap on the flying stone's speed handed to a body that swaps with it mid-flight.
    /// </summary>
    internal const float MostCarriedSpeed = 42f;
    internal const float StoneCone = 22f;

    [SerializeField] private GenericSkill? markSkill;
    [SerializeField] private GenericSkill? swapSkill;
    /// <summary>
    /// Start far in the past, so the stone reads as gone and the first impact is ready at once.
    /// </summary>
    private float stoneThrownAt = -1000f;
    private float lastImpactAt = -1000f;
    /// <summary>
    /// Negative infinity makes SweepReady true and SweepReadyFraction equal 1 before any sweep.
    /// </summary>
    private float lastSweepAt = float.NegativeInfinity;
    /// <summary>
    /// NaN never equals lastImpactAt, so the first perfect swap can rewind. Afterwards it equals
    /// the rewound time, which blocks a second rewind of the same impact.
    /// </summary>
    private float perfectedImpactAt = float.NaN;
    private CharacterBody? body;
    private JujutsuStance? stance;
    /// <summary>
    /// Last frame's key states, used for press-edge detection in Update.
    /// </summary>
    private bool previousMarkHeld;
    private bool previousSwapHeld;
    private EntityStateMachine? bodyMachine;
    private GameObject? stone;
    /// <summary>
    /// Raw mark. Reads go through Mark, which drops stale targets.
    /// </summary>
    private ClapTarget mark;
    /// <summary>
    /// Set by Perform to whether a gut punch actually happened. Swap reads it to choose the price
    /// and what to remember.
    /// </summary>
    private bool gutPunched;

    /// <summary>
    /// Static log-once flags, shared by every instance.
    /// </summary>
    static bool walledLogged;
    static bool walledBackstopLogged;
    static bool walledTrustedLogged;
    /// <summary>
    /// The host refuses a client clap across a wall whose room opened less than this many seconds
    /// ago. Older walls are logged once and the clap goes ahead.
    /// </summary>
    const float WallRoseInTransitSeconds = 0.5f;

    static bool anchoredLogged;

    /// <summary>
    /// Example: 0.6 s after a sweep, SweepReadyFraction is 0.5 and SweepReady is false.
    /// </summary>
    internal bool SweepReady => Time.time - lastSweepAt >= SweepInterval;

    internal float SweepReadyFraction =>
        Mathf.Clamp01((Time.time - lastSweepAt) / SweepInterval);

    /// <summary>
    /// Caps sweep-refusal log lines at 12. Both refusal messages share this count.
    /// </summary>
    static int sweepsRefused;

    /// <summary>
    /// An ally left at a swap end gets a Black Flash zone for 3 s, at most once every 6 s per ally.
    /// </summary>
    internal const float AllyFlashZoneSeconds = 3f;
    internal const float AllyFlashZoneCooldown = 6f;
    static bool flashPrimeLogged;

    /// <summary>
    /// Floor for the scaled impact interval. With a cooldown scale of 0.4, 1.2 × 0.4 = 0.48 is
    /// raised to 0.6.
    /// </summary>
    internal const float LeastImpactInterval = 0.6f;
    static bool scaleLogged;

    /// <summary>
    /// Once per-end delivery throws, every later impact fires both blasts whole.
    /// </summary>
    static bool deliverRefused;
    static int clipped;

    /// <summary>
    /// ThrowReach starts at 70 m. Each scroll notch moves it 8 m, within 15 to 140.
    /// </summary>
    internal const float ThrowRange = 70f;
    internal const float LeastThrowRange = 15f;
    internal const float MostThrowRange = 140f;
    internal const float MetresPerNotch = 8f;

    /// <summary>
    /// Keyed by body index, so each body kind gets its stagger verdict logged once.
    /// </summary>
    static readonly Dictionary<int, bool> staggered = new Dictionary<int, bool>();

    internal float LastCrowdClapAt { get; private set; } = float.NegativeInfinity;
    internal float LastClappedEnemyAt { get; private set; } = float.NegativeInfinity;
    internal float LastBodyClapAt { get; private set; } = float.NegativeInfinity;
    internal float StoneHitAt { get; private set; } = float.NegativeInfinity;
    /// <summary>
    /// Host-side stone hit times per enemy, used to vouch for a client's gut punch.
    /// </summary>
    readonly Dictionary<CharacterBody, float> stoneStrikes = new Dictionary<CharacterBody, float>();
    readonly Dictionary<CharacterBody, float> flashPrimedAt = new Dictionary<CharacterBody, float>();

    /// <summary>
    /// Raised with the number of crowd members left behind when a sweep is asked too early.
    /// </summary>
    internal event Action<int>? SweepRefused;

    internal CharacterBody? LastClappedEnemy { get; private set; }
    internal CharacterBody? StoneHitEnemy { get; private set; }
    internal GenericSkill? CycleSkill => markSkill;
    internal GenericSkill? SwapSkill => swapSkill;
    /// <summary>
    /// The stone counts only while its object lives and less than 26 s have passed since
    /// stoneThrownAt. Each clap that moves the stone resets that time.
    /// </summary>
    internal bool HasStone => stone && Time.time - stoneThrownAt < StoneLifetime;
    internal float ThrowReach { get; private set; } = ThrowRange;

    /// <summary>
    /// Checks the near end before the far end, and returns the first one a domain barrier separates
    /// from this body, with its room. Skips all work when no walls exist.
    /// </summary>
    bool WalledEnd(ClapTarget near, ClapTarget far, out ClapTarget walled, out DomainRegistry.Room? room)
    {
        walled = ClapTarget.None;
        room = null;
        if (DomainBarrier.WalledCount == 0 || body is null)
        {
            return false;
        }

        room = WallFromTodo(near);
        if (room != null)
        {
            walled = near;
            return true;
        }

        room = WallFromTodo(far);
        if (room != null)
        {
            walled = far;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The caster's own end is never walled. The stone is tested by its position, and a body end by
    /// its body.
    /// </summary>
    DomainRegistry.Room? WallFromTodo(ClapTarget end)
    {
        if (IsSelf(end))
        {
            return null;
        }

        if (end.IsStone)
        {
            return DomainBarrier.Divides(body!, PositionOf(end));
        }

        return end.Body ? DomainBarrier.Divides(body!, end.Body!) : null;
    }

    /// <summary>
    /// Separate once-flags keep the caster's own refusal and the host's backstop refusal each
    /// logged once.
    /// </summary>
    void ReportWalled(ClapTarget walled, DomainRegistry.Room? room, bool forSelf)
    {
        if (forSelf ? walledLogged : walledBackstopLogged)
        {
            return;
        }

        if (forSelf)
        {
            walledLogged = true;
        }
        else
        {
            walledBackstopLogged = true;
        }

        string caster = room != null && room.Caster ? room.Caster!.GetDisplayName() : "none";
        Plugin.Log.LogInfo(
            $"clap: refused end=walled who={NameOf(walled)} room={caster} machine={(forSelf ? "key" : "host-backstop")} spent=0");
    }

    /// <summary>
    /// Seals the refused end. It then looks for the first wall on the line from this body's core to
    /// that end and flashes it, using the passed room when FirstWall reports none.
    /// </summary>
    void ShowWalled(ClapTarget walled, DomainRegistry.Room? room)
    {
        Vector3 at = PositionOf(walled);
        TodoFx.Seal(at, false);

        Vector3 wall = default;
        DomainRegistry.Room? found = null;
        if (DomainBarrier.FirstWall(body ? body!.corePosition : at, at, 0f, ref wall, ref found))
        {
            DomainBarrier.Touch(found ?? room!, wall);
        }
    }

    /// <summary>
    /// Only a body end other than this one can be anchored. The stone and self return null.
    /// </summary>
    CharacterBody? AnchoredEnd(ClapTarget end)
    {
        CharacterBody? endBody = end.IsStone ? null : end.Body;
        if (!endBody || endBody == body || !JujutsuWorldRules.Anchored(endBody!))
        {
            return null;
        }

        return endBody;
    }

    static void ReportAnchored(CharacterBody anchored)
    {
        if (anchoredLogged)
        {
            return;
        }

        anchoredLogged = true;
        Plugin.Log.LogInfo($"clap: refused end=anchored who={anchored.GetDisplayName()} spent=0");
    }

    internal ClapRefusal LastRefusal { get; private set; }

    void Awake()
    {
        // Start and Configure may later replace the skills; only the components cached here are
        // fixed.
        body = GetComponent<CharacterBody>();
        stance = GetComponent<JujutsuStance>();
        bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
    }

    bool Crowded => stance && stance!.Engaged;

    /// <summary>
    /// Picks the side skills by skill name. A skill found here overrides any serialized or
    /// configured value.
    /// </summary>
    void Start()
    {
        GenericSkill[] skills = GetComponents<GenericSkill>();
        for (int i = 0; i < skills.Length; i++)
        {
            switch (skills[i].skillName)
            {
                case "SideCycleTarget":
                    markSkill = skills[i];
                    break;
                case "SideSwap":
                    swapSkill = skills[i];
                    break;
            }
        }
    }

    internal void Configure(GenericSkill mark, GenericSkill swap)
    {
        markSkill = mark;
        swapSkill = swap;
    }

    /// <summary>
    /// Looks up the Body machine again if it was lost. With no machine, the body counts as free.
    /// </summary>
    bool BodyIsFree()
    {
        if (!bodyMachine)
        {
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        return !bodyMachine || bodyMachine.CanInterruptState(InterruptPriority.Skill);
    }

    /// <summary>
    /// Only the player-controlled body with authority reads keys. While blocked, the held flags
    /// reset, so a key still held when input returns counts as a fresh press.
    /// </summary>
    void Update()
    {
        if (JujutsuInput.IsBlocked || !body || !body!.isPlayerControlled || !Util.HasEffectiveAuthority(gameObject))
        {
            previousMarkHeld = false;
            previousSwapHeld = false;
            return;
        }

        bool markHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
        bool swapHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill2Key);
        bool free = BodyIsFree();

        // Marking acts directly. Swapping goes through the skill's ExecuteIfReady, so the skill's
        // own readiness gates it.
        if (markHeld && !previousMarkHeld && free && markSkill && !body.allSkillsDisabled)
        {
            MarkAndSeal();
        }

        if (swapHeld && !previousSwapHeld && free)
        {
            swapSkill?.ExecuteIfReady();
        }

        previousMarkHeld = markHeld;
        previousSwapHeld = swapHeld;
    }

    /// <summary>
    /// Without an input bank, aims along the object's forward axis.
    /// </summary>
    Ray AimRay => body && body!.inputBank ? body.inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

    // The nearest thing whose centre lies inside the aim window, by angle.
    internal ClapTarget ResolveAimed()
    {
        // A body wins ties with the stone. Example: a body at 10° and the stone at 8° picks the
        // stone; at 8° each, the body.
        Ray aim = AimRay;
        CharacterBody? nearest = FindCharacter(aim, out float charAngle);
        float stoneAngle = StoneAngle(aim);

        if (nearest && charAngle <= stoneAngle)
        {
            return new ClapTarget(nearest!, false);
        }

        if (stoneAngle < float.MaxValue)
        {
            return ClapTarget.Stone;
        }

        return nearest ? new ClapTarget(nearest!, false) : ClapTarget.None;
    }

    /// <summary>
    /// Results come back sorted by distance and angle. The first living body that isn't this one is
    /// chosen, and its angle is measured to its core.
    /// </summary>
    CharacterBody? FindCharacter(Ray aim, out float angle)
    {
        angle = float.MaxValue;
        if (!body)
        {
            return null;
        }

        BullseyeSearch search = new BullseyeSearch
        {
            teamMaskFilter = TeamMask.all,
            filterByLoS = true,
            searchOrigin = aim.origin,
            searchDirection = aim.direction,
            sortMode = BullseyeSearch.SortMode.DistanceAndAngle,
            maxDistanceFilter = Range,
            maxAngleFilter = AimCone,
            viewer = body!
        };
        search.RefreshCandidates();

        foreach (HurtBox box in search.GetResults())
        {
            if (!box || !box.healthComponent || !box.healthComponent.alive)
            {
                continue;
            }

            CharacterBody? candidate = box.healthComponent.body;
            if (candidate && candidate != body)
            {
                angle = Vector3.Angle(aim.direction, candidate!.corePosition - aim.origin);
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns float.MaxValue as "no stone" when the stone is gone, beyond Range, or outside
    /// StoneCone.
    /// </summary>
    float StoneAngle(Ray aim)
    {
        if (!HasStone)
        {
            return float.MaxValue;
        }

        Vector3 toStone = stone!.transform.position - aim.origin;
        if (toStone.magnitude > Range)
        {
            return float.MaxValue;
        }

        float angle = Vector3.Angle(aim.direction, toStone);
        return angle <= StoneCone ? angle : float.MaxValue;
    }

    // Forgets a stone mark whose stone is gone, or a body mark that strayed out of range.
    internal ClapTarget Mark
    {
        // Compares squared foot distance with 140² = 19600 to avoid a square root. A dead body
        // mark is returned unchanged, and Exists rejects it.
        get
        {
            if (mark.IsStone)
            {
                return HasStone ? mark : ClapTarget.None;
            }

            if (!mark.Body || !body)
            {
                return mark;
            }

            Vector3 gap = mark.Body!.footPosition - body!.footPosition;
            return gap.sqrMagnitude > Range * Range ? ClapTarget.None : mark;
        }
    }

    internal bool HasMark => Mark.Exists;

    /// <summary>
    /// Aiming again at the marked target clears the mark instead of re-marking it.
    /// </summary>
    internal void MarkAimed()
    {
        ClapTarget aimed = ResolveAimed();
        mark = aimed.Exists && !Same(aimed, mark) ? aimed : ClapTarget.None;
    }

    internal void MarkAndSeal()
    {
        ClapTarget before = Mark;
        // The old position is taken before MarkAimed changes the mark.
        Vector3 from = PositionOf(before);
        MarkAimed();
        ClapTarget after = Mark;
        // A new mark gets an active seal. Clearing the mark seals its old spot as inactive.
        if (after.Exists)
        {
            TodoFx.Seal(PositionOf(after), true);
        }
        else if (before.Exists)
        {
            TodoFx.Seal(from, false);
        }
    }

    internal string NameOf(ClapTarget target)
    {
        if (target.IsStone)
        {
            return "STONE";
        }

        return target.Body ? Language.GetString(target.Body!.baseNameToken) : "NONE";
    }

    /// <summary>
    /// Any two stone targets match, and bodies match by reference.
    /// </summary>
    static bool Same(ClapTarget left, ClapTarget right)
    {
        return left.IsStone ? right.IsStone : !right.IsStone && left.Body == right.Body;
    }

    /// <summary>
    /// A missing stone or body yields the world origin.
    /// </summary>
    internal Vector3 PositionOf(ClapTarget target)
    {
        if (target.IsStone)
        {
            return stone ? stone!.transform.position : Vector3.zero;
        }

        return target.Body ? JujutsuTeleport.FootOf(target.Body!) : Vector3.zero;
    }

    bool Found(ClapTarget target)
    {
        return target.IsStone ? HasStone : target.Exists;
    }

    /// <summary>
    /// Ends: with a mark, the mark and the aimed target, or self if nothing different is aimed.
    /// Without a mark, self and the aimed target, or self and the stone. Refusal checks run in
    /// order: missing ends, anchored, walled, energy, then room to land. Energy is spent only after
    /// Perform succeeds.
    /// </summary>
    internal bool Swap()
    {
        ClapTarget aimed = ResolveAimed();
        ClapTarget held = Mark;
        ClapTarget self = new ClapTarget(body!, false);

        ClapTarget near;
        ClapTarget far;
        if (held.Exists)
        {
            near = held;
            far = aimed.Exists && !Same(aimed, held) ? aimed : self;
        }
        else
        {
            near = self;
            far = aimed.Exists ? aimed : ClapTarget.Stone;
        }

        // Two ends that are the same thing, such as self with self, also refuse.
        if (!Found(near) || !Found(far) || Same(near, far))
        {
            LastRefusal = far.IsStone && !HasStone || near.IsStone && !HasStone
                ? ClapRefusal.NoStone
                : ClapRefusal.NothingChosen;
            return false;
        }

        CharacterBody? anchored = AnchoredEnd(near) ?? AnchoredEnd(far);
        if (anchored)
        {
            LastRefusal = ClapRefusal.Anchored;
            TodoFx.Seal(JujutsuTeleport.FootOf(anchored!), false);
            ReportAnchored(anchored!);
            return false;
        }

        if (WalledEnd(near, far, out ClapTarget walled, out DomainRegistry.Room? room))
        {
            LastRefusal = ClapRefusal.Walled;
            ShowWalled(walled, room);
            ReportWalled(walled, room, true);
            return false;
        }

        CharacterBody? gutPunchTarget = GutPunchTarget(near, far);
        // A gut punch that can't be afforded becomes an ordinary clap, priced by ClapPrice,
        // instead of a refusal.
        if (gutPunchTarget && body!.TryGetComponent(out CursedEnergyController? gutEnergy) &&
            !gutEnergy!.CanAfford(EnemyClapEnergy))
        {
            gutPunchTarget = null;
        }

        if (gutPunchTarget && DomainBarrier.Divides(body!, gutPunchTarget!) is not null)
        {
            gutPunchTarget = null;
        }

        // A gut punch costs 9 even though a plain self-stone clap costs 4.
        float price = gutPunchTarget ? EnemyClapEnergy : ClapPrice(near, far);
        if (!Afford(price))
        {
            LastRefusal = ClapRefusal.NotAffordable;
            return false;
        }

        if (!Perform(near, far, true, true, gutPunchTarget, gutPunchTarget))
        {
            LastRefusal = ClapRefusal.NoRoom;
            return false;
        }

        // Perform may drop a gut punch to a hop, so the price is chosen again from the outcome.
        // Example: a failed gut punch spends 4, not 9.
        Spend(gutPunched ? EnemyClapEnergy : ClapPrice(near, far));
        Remember(near, far, gutPunched ? gutPunchTarget : null);
        if (body!.TryGetComponent(out TodoRhythm? rhythm))
        {
            rhythm!.Clapped();
            if (gutPunched)
            {
                rhythm!.PrimeHook();
            }
        }

        // A successful clap always consumes the mark.
        ClearMark();
        LastRefusal = ClapRefusal.None;
        return true;
    }

    /// <summary>
    /// A body without an energy controller swaps for free. A shortfall plays the effort voice.
    /// </summary>
    bool Afford(float price)
    {
        body!.TryGetComponent(out CursedEnergyController? energy);
        if (!energy! || energy!.CanAfford(price))
        {
            return true;
        }

        JujutsuCharacters.ForBody(body!)?.EffortVoice?.Invoke(body!.corePosition, 0.9f);
        return false;
    }

    void Spend(float price)
    {
        if (body!.TryGetComponent(out CursedEnergyController? energy))
        {
            energy!.TrySpendPriced(price);
        }
    }

    // 4 energy to a stone end, 9 for an enemy, 20 for an ally, 32 anywhere else.
    float ClapPrice(ClapTarget near, ClapTarget far)
    {
        bool nearIsSelf = !near.IsStone && near.Body == body;
        bool farIsSelf = !far.IsStone && far.Body == body;
        if (!nearIsSelf && !farIsSelf)
        {
            return RemoteClapEnergy;
        }

        ClapTarget other = nearIsSelf ? far : near;
        if (other.IsStone)
        {
            return StoneClapEnergy;
        }

        return SharesTeam(other.Body!) ? AllyClapEnergy : EnemyClapEnergy;
    }

    /// <summary>
    /// A missing team component on either side counts as not sharing a team.
    /// </summary>
    bool SharesTeam(CharacterBody other)
    {
        return other && body && other.teamComponent != null && body!.teamComponent != null &&
               other.teamComponent.teamIndex == body!.teamComponent.teamIndex;
    }

    internal void ClearMark()
    {
        mark = ClapTarget.None;
    }

    bool IsSelf(ClapTarget end)
    {
        return !end.IsStone && end.Body && end.Body == body;
    }

    // A target this clap can strike: another body, alive, and on the other team.
    bool IsEnemy(CharacterBody? other)
    {
        return other && other != body && other!.teamComponent != null && !SharesTeam(other!) && other.healthComponent && other.healthComponent.alive;
    }

    // The enemy the stone last wounded, when one end is you and the other the resting stone.
    CharacterBody? GutPunchTarget(ClapTarget near, ClapTarget far)
    {
        bool meetsStone = (IsSelf(near) && far.IsStone) || (near.IsStone && IsSelf(far));
        TodoStoneFlight? flight = stone ? stone!.GetComponent<TodoStoneFlight>() : null;
        if (!meetsStone || flight! && flight!.InFlight || !IsEnemy(StoneHitEnemy) || Time.time - StoneHitAt > GutPunchWindow)
        {
            return null;
        }

        return StoneHitEnemy;
    }

    /// <summary>
    /// Takes the horizontal bearing from the enemy toward the puncher. When the two stand almost on
    /// the same spot, it uses the enemy's facing, then world forward. Example: a capsule radius of
    /// 0.5 lands the puncher 1.5 m from the enemy's feet.
    /// </summary>
    static Vector3 GutPoint(CharacterBody enemy, Vector3 from)
    {
        Vector3 stood = JujutsuTeleport.FootOf(enemy);
        Vector3 bearing = from - stood;
        bearing.y = 0f;
        if (bearing.sqrMagnitude < 0.01f)
        {
            bearing = enemy.characterDirection ? enemy.characterDirection.forward : enemy.transform.forward;
            bearing.y = 0f;
        }

        if (bearing.sqrMagnitude < 0.01f)
        {
            bearing = Vector3.forward;
        }

        CapsuleCollider capsule = enemy.characterMotor && enemy.characterMotor!.Motor ? enemy.characterMotor!.Motor!.Capsule : null!;
        // Prefers the motor capsule radius, then the body radius if above 0.1, else 0.5.
        float radius = capsule ? capsule.radius : enemy.radius > 0.1f ? enemy.radius : 0.5f;
        return stood + bearing.normalized * (radius + GutPunchStandOff);
    }

    /// <summary>
    /// A gut punch wipes the stone hits so one hit can't be used twice. Otherwise the far end is
    /// preferred as the struck enemy.
    /// </summary>
    void Remember(ClapTarget near, ClapTarget far, CharacterBody? punched)
    {
        if (punched)
        {
            ForgetStoneHits();
            LastClappedEnemy = punched;
            LastClappedEnemyAt = Time.time;
            return;
        }

        CharacterBody? struck = !far.IsStone && IsEnemy(far.Body) ? far.Body : !near.IsStone && IsEnemy(near.Body) ? near.Body : null;
        if (struck)
        {
            LastClappedEnemy = struck;
            LastClappedEnemyAt = Time.time;
        }

        // Any body end other than this one counts as a body clap, whether ally or enemy.
        if ((!near.IsStone && near.Body && near.Body != body) || (!far.IsStone && far.Body && far.Body != body))
        {
            LastBodyClapAt = Time.time;
        }
    }

    /// <summary>
    /// Every peer keeps the latest hit for GutPunchTarget. The host also records per-enemy times,
    /// pruning stale ones past 16 entries, and forwards the hit to the owning client when it lacks
    /// authority.
    /// </summary>
    internal void RecordStoneHit(CharacterBody? enemy)
    {
        if (!enemy)
        {
            return;
        }

        StoneHitEnemy = enemy;
        StoneHitAt = Time.time;
        if (NetworkServer.active)
        {
            if (stoneStrikes.Count > 16)
            {
                ForgetStaleStrikes();
            }

            stoneStrikes[enemy!] = Time.time;
        }

        if (NetworkServer.active && !Util.HasEffectiveAuthority(gameObject))
        {
            TodoStoneSync.ReportStoneHit(body, enemy!);
        }
    }

    /// <summary>
    /// True within 1.5 + 0.6 = 2.1 s of the recorded hit.
    /// </summary>
    bool StruckLately(CharacterBody? enemy)
    {
        return enemy && stoneStrikes.TryGetValue(enemy!, out float struck) && Time.time - struck <= GutPunchWindow + GutPunchLeeway;
    }

    /// <summary>
    /// Collects keys first, because the dictionary can't be changed while it is enumerated.
    /// Destroyed bodies go too.
    /// </summary>
    void ForgetStaleStrikes()
    {
        List<CharacterBody>? gone = null;
        foreach (KeyValuePair<CharacterBody, float> struck in stoneStrikes)
        {
            if (!struck.Key || Time.time - struck.Value > GutPunchWindow + GutPunchLeeway)
            {
                (gone ??= new List<CharacterBody>()).Add(struck.Key);
            }
        }

        if (gone == null)
        {
            return;
        }

        for (int i = 0; i < gone!.Count; i++)
        {
            stoneStrikes.Remove(gone![i]);
        }
    }

    void ForgetStoneHits()
    {
        StoneHitEnemy = null;
        StoneHitAt = float.NegativeInfinity;
        stoneStrikes.Clear();
    }

    /// <summary>
    /// A client that rewinds also reports to the host, which replays it through
    /// ApplyPerfectFromWire.
    /// </summary>
    internal void PerfectSwap()
    {
        if (!RewindImpact())
        {
            return;
        }

        TodoFx.PerfectFlare(body!);
        if (!NetworkServer.active)
        {
            TodoStoneSync.ReportPerfect(body!);
        }
    }

    internal void ApplyPerfectFromWire()
    {
        if (RewindImpact())
        {
            TodoFx.PerfectFlare(body!);
        }
    }

    /// <summary>
    /// Example: interval 1.2 and wait 0.8, impact at t=10, perfect at t=10.3. Rewound gives 10 -
    /// 0.4 = 9.6, and Max(9.6, 9.1) keeps 9.6. The next blast is ready at 10.8 instead of 11.2. It
    /// fails once the interval has passed or this impact was already perfected.
    /// </summary>
    bool RewindImpact()
    {
        float interval = ImpactIntervalNow;
        if (lastImpactAt == perfectedImpactAt || Time.time - lastImpactAt >= interval)
        {
            return false;
        }

        float rewound = lastImpactAt - (interval - PerfectImpactWaitNow);
        lastImpactAt = Mathf.Max(rewound, Time.time - interval);
        perfectedImpactAt = lastImpactAt;
        return true;
    }

    internal void MoveStone(Vector3 destination)
    {
        if (!stone)
        {
            return;
        }

        // Stopping the flight and wiping hits means a moved stone can't back a gut punch.
        stone!.GetComponent<TodoStoneFlight>()?.Cancel();
        ForgetStoneHits();
        Vector3 from = stone!.transform.position;
        stone!.transform.position = destination;
        // Moves under 0.2 m (0.04 is 0.2 squared) skip the portals and settle.
        if ((from - destination).sqrMagnitude < 0.04f)
        {
            return;
        }

        float reach = TodoFx.Reach(body, 3f * 1.7f);
        TodoFx.Portal(from, destination, false, reach, false);
        TodoFx.Portal(destination, from, true, reach, false);
        stone!.GetComponent<TodoStoneMarker>()?.Settle();
    }

    internal void CatchStone(Vector3 at, Vector3 launch, CharacterBody? catcher)
    {
        if (!stone)
        {
            return;
        }

        stone!.GetComponent<TodoStoneFlight>()?.Catch(at, launch, catcher);
    }

    // The client builds its own stone, or an echo of one when the host threw.
    internal void AdoptStone(GameObject built)
    {
        if (stone && stone != built)
        {
            Destroy(stone!);
        }

        stone = built;
        stoneThrownAt = Time.time;
        ForgetStoneHits();
    }

    /// <summary>
    /// Host-side replay of a client's clap. The stone's position comes from the request when the
    /// host has no stone, and the host re-checks anchors, walls and the gut punch before moving
    /// anything.
    /// </summary>
    internal void PerformForClient(CharacterBody? nearBody, bool nearIsStone, CharacterBody? farBody, bool farIsStone,
        Vector3 stoneAt, bool stoneKnown, bool clientLands, bool sweeps, bool gutPunch, CharacterBody? gutPunchTarget)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        bool wantsStone = nearIsStone || farIsStone;
        if (wantsStone && !stone && stoneKnown)
        {
            // An empty object at the reported position gives the stone end a place. It is
            // destroyed after 4 s.
            stone = new GameObject("TodoBoogieWoogieStoneEcho");
            stone.transform.position = stoneAt;
            stoneThrownAt = Time.time;
            Destroy(stone, 4f);
        }

        if (wantsStone && !stone)
        {
            Plugin.Log.LogInfo("clap: refused end=stone pos=unknown");
            return;
        }

        ClapTarget near = nearIsStone ? ClapTarget.Stone : new ClapTarget(nearBody, false);
        ClapTarget far = farIsStone ? ClapTarget.Stone : new ClapTarget(farBody, false);
        if (!near.Exists || !far.Exists)
        {
            Plugin.Log.LogInfo("clap: refused end=gone");
            return;
        }

        CharacterBody? anchored = AnchoredEnd(near) ?? AnchoredEnd(far);
        // Refused silently apart from the once-only log, since the client already applied its own
        // effects.
        if (anchored)
        {
            ReportAnchored(anchored!);
            return;
        }

        if (WalledEnd(near, far, out ClapTarget walled, out DomainRegistry.Room? room))
        {
            // A wall whose room opened under 0.5 s ago, or that has no room, refuses. An older
            // wall lets the clap go ahead.
            float age = room != null ? Time.time - room.OpenedAt : 0f;
            if (room == null || age < WallRoseInTransitSeconds)
            {
                ReportWalled(walled, room, false);
                return;
            }

            if (!walledTrustedLogged)
            {
                walledTrustedLogged = true;
                string caster = room.Caster ? room.Caster!.GetDisplayName() : "none";
                string ageText = age.ToString("0.00", CultureInfo.InvariantCulture);
                string transitText = WallRoseInTransitSeconds.ToString("0.0#", CultureInfo.InvariantCulture);
                Plugin.Log.LogInfo(
                    $"clap: host saw a domain wall between the ends, key trusted who={NameOf(walled)} room={caster} age={ageText}s rose-in-transit<{transitText}s");
            }
        }

        CharacterBody? punched = null;
        if (gutPunch)
        {
            // The host vouches for the gut punch only with its own record of a recent stone hit on
            // a living enemy with no wall between. Otherwise the clap proceeds as a plain hop.
            if (IsEnemy(gutPunchTarget) && StruckLately(gutPunchTarget) && DomainBarrier.Divides(body!, gutPunchTarget!) is null)
            {
                punched = gutPunchTarget;
            }
            else
            {
                Plugin.Log.LogInfo("gutpunch: unvouched target=stale-gone-or-walled fallback=hop");
            }
        }

        // punched counts as true for the gut-punch flag only when it is a live object. forSelf
        // false turns on the host's clock leeway.
        Perform(near, far, clientLands, sweeps, punched, punched, false);
        if (punched)
        {
            ForgetStoneHits();
        }
    }

    /// <summary>
    /// Either sends a request or moves the ends itself. It returns true once a request is sent or
    /// the ends are ordered to move, and false when an end is missing or can't land.
    /// </summary>
    bool Perform(ClapTarget near, ClapTarget far, bool clientLands = true, bool clientSweeps = true,
        bool gutPunch = false, CharacterBody? gutTarget = null, bool forSelf = true)
    {
        gutPunched = false;
        if (!Found(near) || !Found(far))
        {
            Plugin.Log.LogInfo("clap: refused end=missing");
            return false;
        }

        bool nearIsSelf = IsSelf(near);
        Vector3 gut = Vector3.zero;
        if (gutPunch)
        {
            ClapTarget selfEnd = nearIsSelf ? near : far;
            ClapTarget stoneEnd = nearIsSelf ? far : near;
            // The gut punch needs a self end, a stone end, a living enemy and room at the gut
            // point. Otherwise it drops to a plain swap.
            gutPunch = IsSelf(selfEnd) && stoneEnd.IsStone && IsEnemy(gutTarget) &&
                       Landing(selfEnd, GutPoint(gutTarget!, PositionOf(selfEnd)), false, out gut);
            if (!gutPunch)
            {
                Plugin.Log.LogInfo("gutpunch: no room or enemy fallback=hop");
            }
        }

        // A client moving only itself and the stone acts locally. Moving anyone else, or
        // gut-punching, needs the host.
        if (!NetworkServer.active && (MovesSomebodyElse(near) || MovesSomebodyElse(far) || gutPunch))
        {
            // Pre-checks landings on the client, so a request that can't land is never sent or
            // paid for.
            if (!gutPunch && (!Landing(near, PositionOf(far), !far.IsStone, out _) || !Landing(far, PositionOf(near), !near.IsStone, out _)))
            {
                Plugin.Log.LogInfo("clap: no landing sent=false spent=0");
                return false;
            }

            // The client claims its impact and sweep clocks when it asks, so its own timers match
            // what it requested.
            bool impactAsked = ImpactReady;
            if (impactAsked)
            {
                lastImpactAt = Time.time;
            }

            Vector3 here = PositionOf(near);
            Vector3 there = PositionOf(far);
            List<CharacterBody>? nearSweep = null;
            List<CharacterBody>? farSweep = null;
            bool sweepAsked = !gutPunch && DecideSweep(here, there, near, far, true, forSelf, out nearSweep, out farSweep);
            if (sweepAsked)
            {
                Trim(nearSweep, here);
                Trim(farSweep, there);
                // A sweep is asked only if some trimmed member would actually move more than 0.2
                // m.
                sweepAsked = AnyWouldTravel(nearSweep, here, there) || AnyWouldTravel(farSweep, there, here);
            }

            if (sweepAsked)
            {
                lastSweepAt = Time.time;
                LastCrowdClapAt = Time.time;
            }

            TodoStoneSync.RequestClap(body, near.Body, near.IsStone, far.Body, far.IsStone,
                stone ? stone!.transform.position : Vector3.zero, stone, impactAsked, sweepAsked, gutPunch,
                gutPunch ? gutTarget : null);
            gutPunched = gutPunch;
            return true;
        }

        Vector3 from = PositionOf(near);
        Vector3 to = PositionOf(far);
        Vector3 nearLands;
        Vector3 farLands;
        bool nearFits;
        bool farFits;
        if (gutPunch)
        {
            // The puncher lands at the gut point and the stone takes the puncher's old spot.
            nearLands = nearIsSelf ? gut : to;
            farLands = nearIsSelf ? from : gut;
            nearFits = true;
            farFits = true;
        }
        else
        {
            // The ends trade positions. ontoBody tells Landing the destination is where another
            // body stood.
            nearFits = Landing(near, to, !far.IsStone, out nearLands);
            farFits = Landing(far, from, !near.IsStone, out farLands);
        }

        if (!nearFits || !farFits)
        {
            ClapTarget stuck = nearFits ? far : near;
            Vector3 wanted = nearFits ? from : to;
            Plugin.Log.LogInfo(
                $"clap: no landing end={(nearFits ? "far" : "near")} who={NameOf(stuck)} to={wanted:F1} fits={JujutsuTeleport.Clear(wanted, stuck.Body)} ground={JujutsuTeleport.InsideMap(wanted, stuck.Body)} moved=none");
            return false;
        }

        // For a client request, clientLands is the client's own impact claim.
        bool impact = clientLands && ImpactDue(forSelf);
        List<CharacterBody>? nearCrowd = null;
        List<CharacterBody>? farCrowd = null;
        bool swept = !gutPunch && DecideSweep(from, to, near, far, clientSweeps, forSelf, out nearCrowd, out farCrowd);
        Trim(nearCrowd, from);
        Trim(farCrowd, to);

        TodoStoneFlight? flight = stone ? stone!.GetComponent<TodoStoneFlight>() : null;
        // Swapping with a stone still in flight hands the body the stone's velocity, capped at 42.
        // A remote rider gets it in the move order. A local rider gets it set below after its move
        // is sent.
        bool carried = !gutPunch && flight && flight!.InFlight && (near.IsStone || far.IsStone);
        CharacterBody? rider = carried ? (near.IsStone ? far.Body : near.Body) : null;
        Vector3 launch = carried ? Vector3.ClampMagnitude(flight!.Velocity, MostCarriedSpeed) : Vector3.zero;
        bool riderRemote = rider && !Util.HasEffectiveAuthority(rider!.gameObject);
        bool nearSent = Send(near, nearLands, riderRemote && !near.IsStone ? launch : Vector3.zero);
        bool farSent = Send(far, farLands, riderRemote && !far.IsStone ? launch : Vector3.zero);
        SpeakIfBestFriend(near, far, from, to);

        if (carried && !riderRemote && (near.IsStone ? farSent : nearSent) && rider && rider!.characterMotor)
        {
            rider.characterMotor.velocity = launch;
            rider.characterMotor.Motor?.ForceUnground(0.1f);
        }

        if (near.IsStone || far.IsStone)
        {
            // Moving the stone renews its 26-second lifetime.
            stoneThrownAt = Time.time;
        }

        bool local = TodoFx.IsLocalPlayer(near.Body) || TodoFx.IsLocalPlayer(far.Body);
        Vector3 selfAt = nearIsSelf ? from : to;
        Vector3 portalFrom = gutPunch ? selfAt : from;
        Vector3 portalTo = gutPunch ? gut : to;
        // Gut-punch portals span from the puncher's start to the gut point, not to the stone.
        TodoFx.Portal(portalFrom, portalTo, false, ClapRadius(), local);
        TodoFx.Portal(portalTo, portalFrom, true, ClapRadius(), local);

        if (impact)
        {
            if (gutPunch)
            {
                Impact(selfAt, JujutsuTeleport.FootOf(gutTarget!), forSelf);
            }
            else
            {
                Impact(from, to, forSelf);
            }
        }

        if (gutPunch)
        {
            Stagger(new ClapTarget(gutTarget, false));
        }
        else
        {
            Stagger(near);
            Stagger(far);
            // Only the host primes Black Flash zones, and only for ally ends.
            if (NetworkServer.active)
            {
                PrimeFlash(near);
                PrimeFlash(far);
            }
        }

        // Crowds trade places with their ends. The sweep clock is consumed only if someone
        // actually moved.
        int moved = Carry(nearCrowd, from, to) + Carry(farCrowd, to, from);
        if (swept && moved > 0)
        {
            lastSweepAt = Time.time;
            if (forSelf)
            {
                LastCrowdClapAt = Time.time;
            }
        }

        gutPunched = gutPunch;
        return true;
    }

    /// <summary>
    /// Sweeps happen only while the stance is engaged. The caster needs a full interval. A client's
    /// ask on the host needs 1.05 s, and an early ask is cut to the two ends alone. Example: 8 near
    /// and 2 far enemies count as min(8,6) + 2 = 8 stayed.
    /// </summary>
    bool DecideSweep(Vector3 here, Vector3 there, ClapTarget near, ClapTarget far, bool asked, bool forSelf,
        out List<CharacterBody>? nearCrowd, out List<CharacterBody>? farCrowd)
    {
        nearCrowd = null;
        farCrowd = null;
        if (!Crowded)
        {
            return false;
        }

        bool ready = asked && (forSelf ? SweepReady : Time.time - lastSweepAt >= SweepInterval - ClockLeeway);
        if (!ready && !forSelf)
        {
            if (asked && sweepsRefused < 12)
            {
                sweepsRefused++;
                Plugin.Log.LogInfo($"crowd: client sweep refused last={Time.time - lastSweepAt:F2}s traded=ends-only");
            }

            return false;
        }

        nearCrowd = Gather(here, near, far);
        farCrowd = Gather(there, near, far);
        Divide(nearCrowd, here, farCrowd, there);
        int stayed = Mathf.Min(nearCrowd?.Count ?? 0, CrowdLimit) + Mathf.Min(farCrowd?.Count ?? 0, CrowdLimit);
        // When not ready on the caster's side, the crowd is still gathered, only to count who
        // stayed for the refusal event.
        if (stayed > 0 && ready)
        {
            return true;
        }

        if (stayed > 0)
        {
            RefuseSweep(stayed);
        }

        nearCrowd = null;
        farCrowd = null;
        return false;
    }

    /// <summary>
    /// Listener exceptions are logged, so a bad handler can't break the clap.
    /// </summary>
    void RefuseSweep(int stayed)
    {
        if (sweepsRefused < 12)
        {
            sweepsRefused++;
            Plugin.Log.LogInfo(
                $"crowd: early clap stayed={stayed} last={Time.time - lastSweepAt:F2}s interval={StatText.Number(SweepInterval)}s traded=pair");
        }

        try
        {
            SweepRefused?.Invoke(stayed);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"crowd: refusal listener failed ex={ex}");
        }
    }

    /// <summary>
    /// Prunes expired or destroyed entries only once 16 or more are held, before adding the new
    /// ally.
    /// </summary>
    void PrimeFlash(ClapTarget end)
    {
        CharacterBody? ally = end.IsStone ? null : end.Body;
        if (!ally || ally == body || !SharesTeam(ally!) || !ally!.healthComponent || !ally.healthComponent.alive)
        {
            return;
        }

        if (flashPrimedAt.TryGetValue(ally, out float primed) && Time.time - primed < AllyFlashZoneCooldown)
        {
            return;
        }

        if (flashPrimedAt.Count >= 16)
        {
            List<CharacterBody> stale = new List<CharacterBody>();
            foreach (KeyValuePair<CharacterBody, float> entry in flashPrimedAt)
            {
                if (!entry.Key || Time.time - entry.Value >= AllyFlashZoneCooldown)
                {
                    stale.Add(entry.Key);
                }
            }

            for (int i = 0; i < stale.Count; i++)
            {
                flashPrimedAt.Remove(stale[i]);
            }
        }

        flashPrimedAt[ally] = Time.time;
        BlackFlashZone.Enter(ally, AllyFlashZoneSeconds);
        if (!flashPrimeLogged)
        {
            flashPrimeLogged = true;
            Plugin.Log.LogInfo(
                $"clap: Black Flash zone ally={ally.GetDisplayName()} +{AllyFlashZoneSeconds:F0}s every={AllyFlashZoneCooldown:F0}s");
        }
    }

    /// <summary>
    /// Only bodies on another team are stunned. The stone, self and allies are skipped.
    /// </summary>
    void Stagger(ClapTarget end)
    {
        if (end.IsStone || !end.Body || end.Body == body || SharesTeam(end.Body!))
        {
            return;
        }

        StunClapped(end.Body, body);
    }

    /// <summary>
    /// Static, so it can be called without an instance. Only the host stuns, and a given attacker
    /// is tagged for kill credit.
    /// </summary>
    internal static void StunClapped(CharacterBody? victim, CharacterBody? todo = null)
    {
        if (!NetworkServer.active || !victim || !victim!.healthComponent || !victim.healthComponent.alive)
        {
            return;
        }

        ReportStagger(victim);
        SetStateOnHurt.SetStunOnObject(victim.gameObject, StunSeconds);
        if (todo)
        {
            JujutsuKillCredit.Tag(victim, todo!);
        }
    }

    /// <summary>
    /// Logs once per body index whether the stun can take hold: it needs a root SetStateOnHurt that
    /// allows stuns and has a target machine.
    /// </summary>
    static void ReportStagger(CharacterBody victim)
    {
        int index = (int)victim.bodyIndex;
        if (staggered.ContainsKey(index))
        {
            return;
        }

        SetStateOnHurt onHurt = victim.gameObject.GetComponent<SetStateOnHurt>();
        bool stunnable = onHurt && onHurt.canBeStunned && onHurt.targetStateMachine;
        staggered[index] = stunnable;
        string shown = victim.GetDisplayName();
        if (string.IsNullOrEmpty(shown))
        {
            shown = victim.name;
        }

        if (stunnable)
        {
            Plugin.Log.LogInfo($"stagger: stunnable name='{shown}' hold={StatText.Number(StunSeconds)}s");
            return;
        }

        string why = !onHurt ? "no SetStateOnHurt on root" : !onHurt.canBeStunned ? "canBeStunned=false" : "targetStateMachine=null";
        Plugin.Log.LogWarning($"stagger: refused name='{shown}' why={why} swap=ok blow=ok hold=none");
    }

    /// <summary>
    /// Fires only when this body is one end and the other body's character key matches. It speaks
    /// at this body's starting point.
    /// </summary>
    void SpeakIfBestFriend(ClapTarget near, ClapTarget far, Vector3 here, Vector3 there)
    {
        if (near.IsStone || far.IsStone || !body)
        {
            return;
        }

        CharacterBody? friend;
        Vector3 at;
        if (near.Body == body)
        {
            friend = far.Body;
            at = here;
        }
        else if (far.Body == body)
        {
            friend = near.Body;
            at = there;
        }
        else
        {
            return;
        }

        if (JujutsuCharacters.ForBody(friend!)?.Key != "Yuji")
        {
            return;
        }

        TodoStoneSync.Befriend(at);
    }

    float ClapRadius()
    {
        return TodoFx.Reach(body, 3f * 1.7f);
    }

    /// <summary>
    /// Requires a team component, since Blast reads this body's team.
    /// </summary>
    bool ImpactReady => body && body!.teamComponent != null && Time.time - lastImpactAt >= ImpactIntervalNow;

    bool ImpactDue(bool forSelf)
    {
        if (forSelf)
        {
            return ImpactReady;
        }

        return body && body!.teamComponent != null && Time.time - lastImpactAt >= ImpactIntervalNow - ClockLeeway;
    }

    /// <summary>
    /// No swap skill means a scale of 1. Negative scales clamp to 0, which the interval floor then
    /// lifts.
    /// </summary>
    float CooldownScale => swapSkill ? Mathf.Max(0f, swapSkill!.cooldownScale) : 1f;

    /// <summary>
    /// Example: a scale of 2 gives a 2.4 s interval and a 1.6 s perfect wait. A scale of 0.5 gives
    /// 0.6 and 0.4.
    /// </summary>
    internal float ImpactIntervalNow => Mathf.Max(LeastImpactInterval, ImpactInterval * CooldownScale);

    internal float PerfectImpactWaitNow => Mathf.Min(PerfectImpactWait * CooldownScale, ImpactIntervalNow);

    void ReportScaledInterval()
    {
        if (scaleLogged || Mathf.Approximately(CooldownScale, 1f))
        {
            return;
        }

        scaleLogged = true;
        Plugin.Log.LogInfo(
            $"blow: interval scaled cooldownScale={CooldownScale:F2} every={ImpactIntervalNow:F2}s perfect={PerfectImpactWaitNow:F2}s floor={LeastImpactInterval:F2}s");
    }

    /// <summary>
    /// Damage is four times the body's damage, with one crit roll shared by both blasts. Both
    /// blasts first gather hits without damage. A body inside both is then struck only from the
    /// nearer end, so it isn't hit twice.
    /// </summary>
    void Impact(Vector3 here, Vector3 there, bool forSelf)
    {
        if (!ImpactDue(forSelf))
        {
            return;
        }

        lastImpactAt = Time.time;
        ReportScaledInterval();
        float damage = body!.damage * ImpactCoefficient;
        bool crit = Util.CheckRoll(body.crit, body.master);
        BlastAttack hereBlast = Blast(here, damage, crit);
        BlastAttack thereBlast = Blast(there, damage, crit);
        BlastAttack.HitPoint[] hereHits = hereBlast.FireNoDamage().hitPoints;
        BlastAttack.HitPoint[] thereHits = thereBlast.FireNoDamage().hitPoints;

        if (!deliverRefused)
        {
            try
            {
                Deliver(hereBlast, Nearer(hereHits, here, thereHits, there, true));
                Deliver(thereBlast, Nearer(thereHits, there, hereHits, here, false));
            }
            catch (MemberAccessException ex)
            {
                deliverRefused = true;
                Plugin.Log.LogWarning(
                    $"blow: per-end delivery refused (BlastAttack.HandleHits private) ex={ex.Message} fallback=two-whole-blasts scope=run overlap=double-hit");
                hereBlast.Fire();
                thereBlast.Fire();
            }
        }
        else
        {
            hereBlast.Fire();
            thereBlast.Fire();
        }

        float weight = JujutsuFxScale.Weight(ImpactCoefficient);
        float reach = TodoFx.Reach(body, ImpactRadius);
        JujutsuImpact.Detonate(here, TodoFx.Colour, reach, weight, true, true);
        JujutsuImpact.Detonate(there, TodoFx.Colour, reach, weight, true, true);
        // Surface effects at the ends run only on the host.
        if (NetworkServer.active)
        {
            JujutsuImpact.Surface(here, Vector3.up, reach, true);
            JujutsuImpact.Surface(there, Vector3.up, reach, true);
        }
    }

    /// <summary>
    /// Radius 6, flat damage with no falloff, and no line-of-sight check.
    /// </summary>
    BlastAttack Blast(Vector3 position, float damage, bool crit)
    {
        return new BlastAttack
        {
            attacker = gameObject,
            inflictor = gameObject,
            teamIndex = body!.teamComponent.teamIndex,
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            position = position,
            radius = ImpactRadius,
            falloffModel = BlastAttack.FalloffModel.None,
            baseDamage = damage,
            baseForce = GojoDamageUtility.Knockback(1400f),
            bonusForce = GojoDamageUtility.Knockback(Vector3.up * 500f),
            crit = crit,
            procCoefficient = 1f,
            damageColorIndex = DamageColorIndex.Default,
            damageType = DamageTypeCombo.GenericSecondary,
            losType = BlastAttack.LoSType.None
        };
    }

    static void Deliver(BlastAttack blast, BlastAttack.HitPoint[] hits)
    {
        blast.HandleHits(hits);
        if (hits.Length != 0)
        {
            JujutsuImpact.Surface(blast.position, Vector3.up, Mathf.Max(1f, blast.radius * 0.6f), true);
        }
    }

    // Each body caught by both blasts is struck only by the nearer one.
    static BlastAttack.HitPoint[] Nearer(BlastAttack.HitPoint[] mine, Vector3 point, BlastAttack.HitPoint[] theirs, Vector3 theirPoint, bool winsTies)
    {
        if (mine == null)
        {
            return Array.Empty<BlastAttack.HitPoint>();
        }

        if (theirs == null || theirs.Length == 0)
        {
            return mine;
        }

        List<BlastAttack.HitPoint> kept = new List<BlastAttack.HitPoint>(mine.Length);
        for (int i = 0; i < mine.Length; i++)
        {
            HealthComponent? health = mine[i].hurtBox ? mine[i].hurtBox.healthComponent : null;
            if (health && Holds(theirs, health!))
            {
                Vector3 at = health!.body ? health.body.corePosition : mine[i].hitPosition;
                float mineDistance = (at - point).sqrMagnitude;
                float theirDistance = (at - theirPoint).sqrMagnitude;
                if (winsTies ? mineDistance > theirDistance : mineDistance >= theirDistance)
                {
                    continue;
                }
            }

            kept.Add(mine[i]);
        }

        return kept.ToArray();
    }

    static bool Holds(BlastAttack.HitPoint[] hits, HealthComponent health)
    {
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].hurtBox && hits[i].hurtBox.healthComponent == health)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gathers living, non-champion enemies within 6 m, excluding this body, both ends and anyone
    /// behind a domain wall. A body with several hurtboxes is added once.
    /// </summary>
    List<CharacterBody>? Gather(Vector3 point, ClapTarget near, ClapTarget far)
    {
        if (!body || body!.teamComponent == null)
        {
            return null;
        }

        Collider[] hits = Physics.OverlapSphere(point, ImpactRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
        List<CharacterBody>? crowd = null;
        TeamIndex team = body.teamComponent.teamIndex;
        for (int i = 0; i < hits.Length; i++)
        {
            HurtBox box = hits[i].GetComponent<HurtBox>();
            HealthComponent? health = box ? box.healthComponent : null;
            CharacterBody? other = health ? health!.body : null;
            if (!other || other == body || other == near.Body || other == far.Body || other!.teamComponent == null ||
                other.teamComponent.teamIndex == team || !health!.alive || other.isChampion)
            {
                continue;
            }

            if (crowd != null && crowd.Contains(other))
            {
                continue;
            }

            if (DomainBarrier.Divides(body, other) is null)
            {
                (crowd ??= new List<CharacterBody>(CrowdLimit)).Add(other);
            }
        }

        return crowd;
    }

    // A body near both ends stays with the nearer one.
    static void Divide(List<CharacterBody>? nearCrowd, Vector3 here, List<CharacterBody>? farCrowd, Vector3 there)
    {
        if (nearCrowd == null || farCrowd == null)
        {
            return;
        }

        for (int i = nearCrowd.Count - 1; i >= 0; i--)
        {
            CharacterBody member = nearCrowd[i];
            int farIndex = farCrowd.IndexOf(member);
            if (farIndex < 0)
            {
                continue;
            }

            if ((member.corePosition - here).sqrMagnitude <= (member.corePosition - there).sqrMagnitude)
            {
                farCrowd.RemoveAt(farIndex);
            }
            else
            {
                nearCrowd.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Sorts by distance to the end and keeps the 6 nearest. Example: 9 members lose the 3
    /// farthest.
    /// </summary>
    static void Trim(List<CharacterBody>? crowd, Vector3 point)
    {
        if (crowd == null || crowd.Count <= CrowdLimit)
        {
            return;
        }

        if (clipped < 12)
        {
            clipped++;
            Plugin.Log.LogInfo($"crowd: capped count={crowd.Count} carried={CrowdLimit}");
        }

        crowd.Sort((left, right) =>
            (left.corePosition - point).sqrMagnitude.CompareTo((right.corePosition - point).sqrMagnitude));
        crowd.RemoveRange(CrowdLimit, crowd.Count - CrowdLimit);
    }

    /// <summary>
    /// Every living member gets a move order. Only those displaced more than 0.2 m are counted.
    /// </summary>
    int Carry(List<CharacterBody>? crowd, Vector3 from, Vector3 to)
    {
        if (crowd == null)
        {
            return 0;
        }

        int moved = 0;
        for (int i = 0; i < crowd.Count; i++)
        {
            CharacterBody member = crowd[i];
            if (!member || !member.healthComponent || !member.healthComponent.alive)
            {
                continue;
            }

            Vector3 destination = CarriedTo(member, from, to, out Vector3 stood);
            if ((destination - stood).sqrMagnitude > 0.04f)
            {
                moved++;
            }

            TodoStoneSync.Order(member, destination, false);
        }

        return moved;
    }

    /// <summary>
    /// Keeps each member's horizontal offset from the source end, capped at 6 m, and applies it at
    /// the other end before finding an open spot.
    /// </summary>
    static Vector3 CarriedTo(CharacterBody other, Vector3 from, Vector3 to, out Vector3 stood)
    {
        stood = JujutsuTeleport.FootOf(other);
        Vector3 offset = stood - from;
        offset.y = 0f;
        offset = Vector3.ClampMagnitude(offset, ImpactRadius);
        return JujutsuTeleport.UnblockedPoint(to + offset, other, stood, JujutsuTeleport.Footing.Enemy, "swap");
    }

    static bool AnyWouldTravel(List<CharacterBody>? crowd, Vector3 from, Vector3 to)
    {
        if (crowd == null)
        {
            return false;
        }

        for (int i = 0; i < crowd.Count; i++)
        {
            CharacterBody member = crowd[i];
            if (member && member.healthComponent && member.healthComponent.alive &&
                (CarriedTo(member, from, to, out Vector3 stood) - stood).sqrMagnitude > 0.04f)
            {
                return true;
            }
        }

        return false;
    }

    bool MovesSomebodyElse(ClapTarget target)
    {
        return !target.IsStone && target.Body && target.Body != body;
    }

    /// <summary>
    /// The stone always fits. A body fits only if its open landing spot is more than 0.2 m from
    /// where it stands, so a swap that wouldn't move it counts as no room.
    /// </summary>
    bool Landing(ClapTarget target, Vector3 destination, bool ontoBody, out Vector3 answer)
    {
        answer = destination;
        if (target.IsStone)
        {
            return true;
        }

        if (!target.Body)
        {
            return false;
        }

        Vector3 stood = JujutsuTeleport.FootOf(target.Body!);
        JujutsuTeleport.Footing footing = ontoBody
            ? JujutsuTeleport.Footing.OntoBody
            : SharesTeam(target.Body!) ? JujutsuTeleport.Footing.Ally : JujutsuTeleport.Footing.Enemy;
        answer = JujutsuTeleport.UnblockedPoint(destination, target.Body!, stood, footing, "swap");
        return (answer - stood).sqrMagnitude > 0.04f;
    }

    /// <summary>
    /// Moves the stone locally and broadcasts it. A body gets a move order carrying any launch
    /// velocity.
    /// </summary>
    bool Send(ClapTarget target, Vector3 destination, Vector3 launch)
    {
        if (target.IsStone)
        {
            MoveStone(destination);
            TodoStoneSync.OrderStone(body, destination);
            return true;
        }

        if (!target.Body)
        {
            return false;
        }

        TodoStoneSync.Order(target.Body!, destination, true, launch);
        return true;
    }

    /// <summary>
    /// Example: reach 70 and 2 notches gives 86. -10 notches gives -10, clamped to 15.
    /// </summary>
    internal float AimThrow(float notches)
    {
        ThrowReach = Mathf.Clamp(ThrowReach + notches * MetresPerNotch, LeastThrowRange, MostThrowRange);
        return ThrowReach;
    }

    internal static Vector3 ThrowOrigin(CharacterBody? thrower)
    {
        if (!thrower)
        {
            return Vector3.zero;
        }

        return thrower!.corePosition + Vector3.up * 0.5f + thrower.transform.forward * 0.9f;
    }

    /// <summary>
    /// Clamps the reach, then stops at the first world hit raised 0.4 m. With no hit, it lands at
    /// full reach.
    /// </summary>
    internal static Vector3 ThrowDestination(Ray aim, float reach = ThrowRange)
    {
        reach = Mathf.Clamp(reach, LeastThrowRange, MostThrowRange);
        if (!Physics.Raycast(aim, out RaycastHit hit, reach, LayerIndex.world.mask))
        {
            return aim.origin + aim.direction * reach;
        }

        return hit.point + Vector3.up * 0.4f;
    }

    internal void PlaceStone(Vector3 position)
    {
        // A stone mark whose stone is already gone doesn't pass to the new one.
        if (mark.IsStone && !HasStone)
        {
            ClearMark();
        }

        // Only one stone exists at a time. A new throw replaces the old one and wipes its hits.
        if (stone)
        {
            Destroy(stone!);
        }

        Vector3 origin = ThrowOrigin(body);
        stone = Build(body, origin, position);
        stoneThrownAt = Time.time;
        ForgetStoneHits();
        TodoStoneSync.Broadcast(body, origin, position);
    }

    /// <summary>
    /// The stone object starts at the origin. Its marker shows it for StoneLifetime and its flight
    /// carries it to the destination.
    /// </summary>
    internal static GameObject Build(CharacterBody? thrower, Vector3 origin, Vector3 destination)
    {
        GameObject built = new GameObject("TodoBoogieWoogieStone");
        built.transform.position = origin;
        built.AddComponent<TodoStoneMarker>().Initialize(TodoLanguage.Colour, StoneLifetime);
        TodoStoneFlight flight = built.AddComponent<TodoStoneFlight>();
        flight.Configure(thrower);
        flight.Launch(origin, destination);
        return built;
    }

    /// <summary>
    /// The default value is None: no body and no stone, so Exists is false.
    /// </summary>
    internal readonly struct ClapTarget
    {
        internal ClapTarget(CharacterBody? body, bool isStone)
        {
            Body = body;
            IsStone = isStone;
        }

        internal CharacterBody? Body { get; }

        internal bool IsStone { get; }

        internal bool Exists => IsStone || Body && Body!.healthComponent && Body.healthComponent.alive;

        internal static ClapTarget None => default;

        internal static ClapTarget Stone => new ClapTarget(null, true);
    }

    /// <summary>
    /// Swap stores the reason here. NoRoom covers Perform failing on a missing end or a blocked
    /// landing.
    /// </summary>
    internal enum ClapRefusal
    {
        None = 0,
        NothingChosen = 1,
        NoStone = 2,
        NotAffordable = 3,
        NoRoom = 4,
        Anchored = 5,
        Walled = 6
    }
}
