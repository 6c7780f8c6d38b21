/*
 * Builds the in-game guide for the Boogie Woogie survivor as a GuideBook of pages and cards,
 * taking costs, counts and timings from the skill and state classes. Build adds the pages in a
 * chain. Pages that depend on the special are gated by SpecialIs, so the energy page and special
 * page shown follow the equipped special. When no special definition can be found, both variants
 * pass. Each goal or moment probe calls Look first, which caches the body's clap, rhythm and
 * stance components in static fields, then reads one flag from them.
 */
namespace GojoSatoruMod.Content
{
    using System;
    using GojoSatoruMod.Components;
    using GojoSatoruMod.Guide;
    using GojoSatoruMod.States;
    using RoR2;
    using UnityEngine;

    /**
     * How to play Boogie Woogie <i>todo</i>.
     *
     * <p>Pages for the fists, the stone, the clap and its Pair and Crowd stances, and whichever
     * special is equipped. A separate moment explains a clap that was refused.</p>
     */
    internal static class TodoGuide
    {
        /// <summary>
        /// SpecialToken and RevisedToken are compared with the equipped special's skillNameToken in
        /// SpecialIs, so they must equal the tokens the skill definitions carry. The other tokens
        /// are only passed to Teaches and to the {Skill:...} placeholders.
        /// </summary>
        private const string PrimaryToken = "CODEX_TODO_PRIMARY_NAME";
        private const string SecondaryToken = "CODEX_TODO_SECONDARY_NAME";
        private const string UtilityToken = "CODEX_TODO_UTILITY_NAME";
        private const string SpecialToken = "CODEX_TODO_SPECIAL_NAME";
        private const string RevisedToken = "CODEX_TODO_REVISED_NAME";
        private const string MarkToken = "CODEX_TODO_CYCLE_NAME";
        private const string ClapToken = "CODEX_TODO_SWAP_NAME";
        private const string StanceToken = "CODEX_TODO_STANCE_NAME";

        private static readonly GuideTarget BeatIcon =
            GuideTarget.BuffIcon("todo.beat", () => TodoBuffs.Rhythm);

        /// <summary>
        /// Cache filled by Look and read by every probe: the last body seen and three of its
        /// components. Each probe tests its component with Unity's implicit bool, so a missing or
        /// destroyed component reads as false and the probe returns false.
        /// </summary>
        private static CharacterBody seenBody;
        private static TodoBoogieWoogie seenClap;
        private static TodoRhythm seenBeat;
        private static JujutsuStance seenStance;

        /// <summary>
        /// Returns a new book on each call and keeps nothing from earlier calls. Only the probe
        /// cache fields are shared state.
        /// </summary>
        internal static GuideBook Build()
        {
            // Compile-time constants of the form "{Skill:<token>}", used as payer and spender
            // names in the two energy tables below.
            const string Blows = "{Skill:" + PrimaryToken + "}";
            const string Smash = "{Skill:" + SecondaryToken + "}";
            const string Ultra = "{Skill:" + SpecialToken + "}";
            const string Revised = "{Skill:" + RevisedToken + "}";

            string clapPrice = GuideText.Number(TodoBoogieWoogie.StoneClapEnergy) + " to " + GuideText.Number(TodoBoogieWoogie.RemoteClapEnergy);

            // Energy table for the dash-and-kick special. Punches restore StepRestore, while the
            // smash and the special refund HitRefund on hits. A clap spends clapPrice, and there
            // is no domain entry.
            GuideEnergy plusUltraEnergy = GuideEnergy.Of()
                .Pay(Blows, TodoSurvivor.Costs.StepRestore)
                .Pay(Smash, TodoSurvivor.Costs.HitRefund)
                .Pay(Ultra, TodoSurvivor.Costs.HitRefund)
                .Spend("a clap", clapPrice)
                .NoDomain();

            // Same as the table above, except the revised special is a spender of RevisedEnergy
            // instead of a payer of HitRefund.
            GuideEnergy revisedEnergy = GuideEnergy.Of()
                .Pay(Blows, TodoSurvivor.Costs.StepRestore)
                .Pay(Smash, TodoSurvivor.Costs.HitRefund)
                .Spend("a clap", clapPrice)
                .Spend(Revised, TodoSurvivor.Costs.RevisedEnergy)
                .NoDomain();

            GuideBook book = new GuideBook();
            // The ?. hands Add a null instead of throwing if GuideShared.Energy returns null. The
            // two As ids keep the energy pages distinct within one book. Each If hides the page
            // whose special is not the one equipped, unless no definition is found, in which case
            // both show.
            book.Add(GuideShared.Welcome())
                .Add(Different())
                .Add(GuideShared.Energy(plusUltraEnergy)?.If(SpecialIs(SpecialToken)).As("energy@2"))
                .Add(GuideShared.Energy(revisedEnergy)?.If(SpecialIs(RevisedToken)).As("todo.energy.revised@2"))
                .Add(Fists())
                .Add(Stone())
                .Add(Clap())
                .Add(Impact())
                .Add(Crowd())
                .Add(PlusUltra().If(SpecialIs(SpecialToken)))
                .Add(RevisedPage().If(SpecialIs(RevisedToken)));

            // Shown when a clap is refused: says what can stop it.
            book.Add(GuideMoment.Of("todo.clap.refused", "todo.clap",
                context => Refused(context?.Body),
                GuideCard.Of("The clap did nothing?")
                    .Say("Refused, nothing spent: no stone, a short bar (the grunt), no room to land, an "
                         + "arena boss, or a domain wall in the way.")
                    .At(GuideTarget.Strip(GuideKey.Interact))
                    .Teaches(ClapToken)));

            return book;
        }

        private static GuidePage Different()
        {
            return GuidePage.Of("todo.different", "Todo at a glance",
                GuideCard.Of("Your extra keys")
                    .Keys(GuideCap.Tap(GuideKey.Utility2).Labelled("mark"),
                        GuideCap.Tap(GuideKey.Interact).Labelled("clap"),
                        GuideCap.Tap(GuideKey.Ascend).Labelled("stance"),
                        GuideCap.Dead(GuideKey.Utility1),
                        GuideCap.Dead(GuideKey.Descend))
                    .Say("{Side2} claps: two things trade places. {Side1} marks one, {Stance} switches Pair "
                         + "and Crowd. {Domain} and {Rct} do nothing.")
                    .At(GuideTarget.StripAll)
                    .Teaches(MarkToken, ClapToken, StanceToken),
                GuideCard.Of("The beat")
                    .Say("Landed punches, smashes and kicks add steps, a clap fills it: attack speed and "
                         + "armour, and from halfway, blows heal.")
                    .At(BeatIcon)
                    .Do("Reach a full beat", FullBeat)
                    .Anchored(new[] { typeof(TodoRhythm) }));
        }

        private static GuidePage Fists()
        {
            // Fists page for the primary chain and both uses of the secondary, ground slam and air
            // dive. Its cards have no Do goals, so nothing here is tracked as done.
            return GuidePage.Of("todo.fists", "Fists",
                GuideCard.Of("Hold {Primary} to punch")
                    .Keys(GuideCap.Hold(GuideKey.Primary), GuideCap.Words("jab, cross, hook").Then)
                    .Say("Jab, cross, then a hook that throws what it hits far away. Each blow steps you "
                         + "forward. Punching is free.")
                    .At(GuideTarget.Skill(SkillSlot.Primary))
                    .Teaches(PrimaryToken),
                GuideCard.Of("{Secondary} on the ground")
                    .Keys(GuideCap.Tap(GuideKey.Secondary))
                    .Say("Both fists into the floor: everything around you is hit and thrown outward.")
                    .At(GuideTarget.Skill(SkillSlot.Secondary))
                    .Teaches(SecondaryToken),
                GuideCard.Of("{Secondary} in the air: a dive")
                    .Keys(GuideCap.Tap(GuideKey.Jump),
                        GuideCap.Tap(GuideKey.Secondary).Then,
                        GuideCap.Words("dive").Then)
                    .Say("You dive the way you face, or at an enemy you just clapped below you. Pressed higher, "
                         + "it hits harder and wider.")
                    .At(GuideTarget.Skill(SkillSlot.Secondary))
                    .Teaches(SecondaryToken));
        }

        private static GuidePage Stone()
        {
            return GuidePage.Of("todo.stone", "The stone",
                GuideCard.Of("Hold {Utility} to aim")
                    .Keys(GuideCap.Hold(GuideKey.Utility),
                        GuideCap.Tap(GuideKey.AimOut).Labelled("farther").Plus,
                        GuideCap.Tap(GuideKey.AimIn).Labelled("nearer").Or,
                        GuideCap.Release(GuideKey.Utility).Then,
                        GuideCap.Words("it flies").Then)
                    .Say("An arc shows where it lands. {ScrollUp} throws farther, {ScrollDown} nearer. Let go to "
                         + "throw; a tap uses the last range.")
                    .At(GuideTarget.Skill(SkillSlot.Utility))
                    .Do("Throw a stone", HasStone)
                    .Teaches(UtilityToken),
                GuideCard.Of("One stone at a time")
                    .Say("It hits every enemy it passes and where it lands, then stands under a beam for "
                         + GuideText.Seconds(TodoBoogieWoogie.StoneLifetime) + ". A new throw replaces it.")
                    .Teaches(UtilityToken),
                GuideCard.Of("A stone that hit someone")
                    .Keys(GuideCap.Release(GuideKey.Utility),
                        GuideCap.Words("it hits").Then,
                        GuideCap.Tap(GuideKey.Interact).Then,
                        GuideCap.Words("land by it").Then)
                    .Say("Clap to the landed stone just after it hit a far enemy: you land by that enemy, it is "
                         + "held, your next punch is the hook.")
                    .Teaches(UtilityToken, ClapToken));
        }

        private static GuidePage Clap()
        {
            return GuidePage.Of("todo.clap", "The clap",
                GuideCard.Of("Clap to trade places")
                    .Keys(GuideCap.Tap(GuideKey.Domain),
                        GuideCap.Tap(GuideKey.Interact).Plus,
                        GuideCap.Words("you trade places").Then)
                    .Say("With nothing marked, {Side2} swaps you with the enemy or ally you aim at, or with "
                         + "your stone if you aim at nothing.")
                    .At(GuideTarget.Strip(GuideKey.Interact))
                    .Do("Trade places with an enemy or ally", ClappedBody)
                    .Teaches(ClapToken),
                GuideCard.Of("Mark the far end")
                    .Keys(GuideCap.Tap(GuideKey.Utility2),
                        GuideCap.Tap(GuideKey.Domain).Then,
                        GuideCap.Tap(GuideKey.Interact).Plus,
                        GuideCap.Words("they trade").Then)
                    .Say("{Side1} marks what you aim at; again on it clears it. A clap then trades it with what "
                         + "you aim at, or with you if nothing.")
                    .At(GuideTarget.Registered("todo.mark"))
                    .Do("Mark something", HasMark)
                    .Teaches(MarkToken, ClapToken),
                GuideCard.Of("No cooldown, only energy")
                    .Say("A clap costs " + GuideText.Number(TodoBoogieWoogie.StoneClapEnergy) + " to your stone, "
                         + GuideText.Number(TodoBoogieWoogie.EnemyClapEnergy) + " with an enemy, "
                         + GuideText.Number(TodoBoogieWoogie.AllyClapEnergy) + " with an ally, "
                         + GuideText.Number(TodoBoogieWoogie.RemoteClapEnergy) + " if a mark leaves you out. Its slot never greys.")
                    .At(GuideTarget.Energy(GuideBarPart.Bar))
                    .Teaches(ClapToken));
        }

        private static GuidePage Impact()
        {
            return GuidePage.Of("todo.impact", "What a clap does",
                GuideCard.Of("Both ends blast")
                    .Say("Enemies near both ends are hit and thrown. The blast has its own short clock: claps "
                         + "sooner move but deal nothing.")
                    .Anchored(new[] { typeof(TodoBoogieWoogie) }),
                GuideCard.Of("Clapped enemies are stunned")
                    .Say("An enemy you clap is stunned where it lands, blast or no blast.")
                    .Teaches(ClapToken),
                GuideCard.Of("Ride a flying stone")
                    .Keys(GuideCap.Release(GuideKey.Utility),
                        GuideCap.Words("it flies").Then,
                        GuideCap.Tap(GuideKey.Interact).Then,
                        GuideCap.Words("ride it").Then)
                    .Say("Clap to your stone while it still flies and you take its speed: throw long, then clap "
                         + "to travel.")
                    .Teaches(UtilityToken, ClapToken));
        }

        private static GuidePage Crowd()
        {
            return GuidePage.Of("todo.crowd", "Pair and Crowd",
                GuideCard.Of("{Stance} switches the clap")
                    .Keys(GuideCap.Tap(GuideKey.Ascend))
                    .Say("Pair is the plain clap. In Crowd, enemies near each end ride to the other end too, up "
                         + "to " + GuideText.Number(TodoBoogieWoogie.CrowdLimit) + " a side. Bosses never ride.")
                    .At(GuideTarget.Stance)
                    .Do("Switch to Crowd", InCrowd)
                    .Teaches(StanceToken),
                GuideCard.Of("The crowd's clock")
                    .Say("After a crowd clap this ring fills. Clap before it is full and only the two ends move.")
                    .At(GuideTarget.Registered("todo.crowd"))
                    .Teaches(StanceToken),
                GuideCard.Of("You take the pile with you")
                    .Keys(GuideCap.Tap(GuideKey.Ascend),
                        GuideCap.Tap(GuideKey.Interact).Then,
                        GuideCap.Words("out alone").Then)
                    .Say("In Crowd, a clap to your stone brings the enemies around you along. Switch to Pair to "
                         + "get out alone.")
                    .At(GuideTarget.Stance)
                    .Teaches(StanceToken, ClapToken));
        }

        private static GuidePage PlusUltra()
        {
            // Seconds of holding needed to reach the shortest dash. For example, a LeastDash of 12
            // at a MetresPerSecond of 24 gives 0.5. Both inputs, and HoldEnd, must be compile-time
            // constants for this const to build.
            const float HoldStart = TodoPlusUltraState.LeastDash / TodoPlusUltraState.MetresPerSecond;
            const float HoldEnd = TodoPlusUltraState.HoldEnd;

            // The timeline runs from 0 to HoldEnd. It marks the shortest dash at HoldStart and the
            // longest at HoldEnd, splitting the hold into a tap zone before HoldStart and a
            // release-to-kick zone after it.
            return GuidePage.Of("todo.ultra", "Dash and kick",
                GuideCard.Of("Hold {Special} to dash far")
                    .Over(new GuideTimeline
                    {
                        Key = GuideKey.Special,
                        Length = HoldEnd,
                        Marks = new[]
                        {
                            new GuideMark(HoldStart, GuideText.Metres(TodoPlusUltraState.LeastDash)),
                            new GuideMark(HoldEnd, GuideText.Metres(TodoPlusUltraState.MostDash)),
                        },
                        Zones = new[]
                        {
                            new GuideZone(0f, HoldStart, "a tap", false),
                            new GuideZone(HoldStart, HoldEnd, "let go: kick", false),
                        },
                    })
                    .Say("Dash the way you face, then kick. Tap for the shortest dash, hold to go farther; it "
                         + "stops at the first enemy.")
                    .At(GuideTarget.Skill(SkillSlot.Special))
                    .Teaches(SpecialToken),
                GuideCard.Of("{Special} in the air")
                    .Keys(GuideCap.Tap(GuideKey.Jump),
                        GuideCap.Hold(GuideKey.Special).Then,
                        GuideCap.Words("level dash").Then)
                    .Say("In the air it dashes level, gravity off: it rises over what comes up under you but "
                         + "never follows the ground down.")
                    .At(GuideTarget.Skill(SkillSlot.Special))
                    .Teaches(SpecialToken),
                GuideCard.Of("Clap, then {Special}")
                    .Keys(GuideCap.Tap(GuideKey.Interact),
                        GuideCap.Words("full beat").Then,
                        GuideCap.Tap(GuideKey.Special).Then,
                        GuideCap.Words("bigger kick").Then)
                    .Say("At a full beat the dash goes farther and the kick is wider and harder. A clap fills "
                         + "the beat: press {Special} within " + GuideText.Seconds(TodoRhythm.DecaySeconds) + ".")
                    .At(BeatIcon)
                    .Teaches(SpecialToken, ClapToken));
        }

        private static GuidePage RevisedPage()
        {
            return GuidePage.Of("todo.revised", "The ring of stones",
                GuideCard.Of("One tap gathers them")
                    .Keys(GuideCap.Tap(GuideKey.Special),
                        GuideCap.Words("the nearest land round you").Then)
                    .Say("{Special} stomps: up to " + GuideText.Number(TodoSurvivor.Costs.RevisedStrikes)
                         + " of the nearest enemies are clapped onto stones round you, stunned "
                         + "and hit. Never a boss.")
                    .At(GuideTarget.Skill(SkillSlot.Special))
                    .Teaches(RevisedToken));
        }

        // ---------------------------------------------------------------- probes

        private static void Look(CharacterBody body)
        {
            // Reference equality rather than Unity's overloaded ==. A destroyed body still matches
            // its cached self and keeps its cached components. Passing null while the cache
            // already holds null also returns early, leaving the component fields as they were.
            if (ReferenceEquals(body, seenBody))
            {
                return;
            }

            // A new body replaces all four fields together, so every probe afterwards reads
            // components of the same body.
            seenBody = body;
            // The conditional uses Unity's implicit bool, so a null or destroyed body stores null
            // for all three components instead of calling GetComponent on it.
            seenClap = body ? body.GetComponent<TodoBoogieWoogie>() : null;
            seenBeat = body ? body.GetComponent<TodoRhythm>() : null;
            seenStance = body ? body.GetComponent<JujutsuStance>() : null;
        }

        /// <summary>
        /// Builds the visibility condition for pages tied to one special. It looks up the special
        /// slot through the body's skill locator, taking baseSkill when set and otherwise skillDef,
        /// then compares that definition's name token.
        /// </summary>
        private static Func<GuideContext, bool> SpecialIs(string token)
        {
            return context =>
            {
                CharacterBody body = context?.Body;
                GenericSkill skill = body && body.skillLocator ? body.skillLocator.special : null;
                RoR2.Skills.SkillDef definition = skill
                    ? (skill.baseSkill ? skill.baseSkill : skill.skillDef)
                    : null;
                // Any gap along the way yields a null definition and a true result. That gap can
                // be no context, no body, no locator, no special slot or no definition. In that
                // case both SpecialToken and RevisedToken pages pass, so a book shown without a
                // body lists both variants.
                return !definition || definition.skillNameToken == token;
            };
        }

        private static bool FullBeat(CharacterBody body)
        {
            Look(body);
            return seenBeat && seenBeat.Stacks >= TodoRhythm.MaximumStacks;
        }

        /// <summary>
        /// Goal probe for "Throw a stone". It reads HasStone from the cached clap component.
        /// </summary>
        private static bool HasStone(CharacterBody body)
        {
            Look(body);
            return seenClap && seenClap.HasStone;
        }

        /// <summary>
        /// Goal probe for trading places with a body. LastBodyClapAt is read as negative infinity
        /// while no body clap has been recorded, and any other value, including zero, passes.
        /// </summary>
        private static bool ClappedBody(CharacterBody body)
        {
            Look(body);
            return seenClap && !float.IsNegativeInfinity(seenClap.LastBodyClapAt);
        }

        /// <summary>
        /// Goal probe for "Mark something". It reads HasMark from the cached clap component.
        /// </summary>
        private static bool HasMark(CharacterBody body)
        {
            Look(body);
            return seenClap && seenClap.HasMark;
        }

        /// <summary>
        /// Goal probe for "Switch to Crowd". It needs the stance to be engaged and its ChangedAt to
        /// be above zero. An engaged stance whose ChangedAt is zero or below does not count.
        /// </summary>
        private static bool InCrowd(CharacterBody body)
        {
            Look(body);
            return seenStance && seenStance.Engaged && seenStance.ChangedAt > 0f;
        }

        private static bool Refused(CharacterBody body)
        {
            Look(body);
            return seenClap && seenClap.LastRefusal != TodoBoogieWoogie.ClapRefusal.None;
        }
    }
}
