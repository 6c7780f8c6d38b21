/*
 * Tests the guide through the "press guide" command and the HUD lines "HUD Guide page" and "HUD
 * Guide moment". Pages follow the special in the loadout, goals show [ ] or [x], a refused clap
 * pops a moment card, and the side-skill lines show their keys and icon. The last test swaps in a
 * small probe GuideBook through Reading to pin the reader's rules exactly.
 */
using System;
using System.Linq;
using AoiTodo.Example;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2.UI;
using UnityEngine.UI;
using Xunit;

namespace AoiTodo.Tests
{
    public class GuideTests
    {
        [Fact]
        public void GuidePagesFollowTheSpecialAndADoneGoalIsTicked()
        {
            var session = World.Start();
            session.Run("press guide");
            Assert.Contains("Dash and kick", World.Hud("HUD Guide page"));
            Assert.DoesNotContain("The ring of stones", World.Hud("HUD Guide page"));
            session.Run("press guide");
            // The second press moves to the page holding the beat goal.
            Assert.Contains("[ ] Reach a full beat", World.Hud("HUD Guide page"));

            session.Run("spawn enemy Lemurian 0 0 4");
            session.Run("aim 0 1 4");
            // The clap fills the beat, which ticks the goal on the open page.
            session.Run("press clap");
            Assert.Contains("[x] Reach a full beat", World.Hud("HUD Guide page"));

            session.Run("loadout special 1");
            // A short wait lets the guide notice the new special, the ring-of-stones move, and
            // replace the dash page.
            session.Run("wait 0.1");
            Assert.Contains("The ring of stones", World.Hud("HUD Guide page"));
            Assert.DoesNotContain("Dash and kick", World.Hud("HUD Guide page"));
        }

        [Fact]
        public void ARefusedClapPopsUpItsCard()
        {
            var session = World.Start();
            session.Run("aim 0 1 30");
            session.Run("wait 0.1");
            // No card shows before the refused clap, so the card below comes from the clap.
            Assert.Null(World.Hud("HUD Guide moment"));

            session.Run("press clap");

            Assert.StartsWith("GUIDE: The clap\n-- The clap did nothing?", World.Hud("HUD Guide moment"));
        }

        [Fact]
        public void SideSkillHudShowsMarkAndClapWithTheirKeys()
        {
            World.Start();

            Assert.Equal("MARK [F] ready", World.Hud("HUD Skill MARK"));
            Assert.Equal("CLAP [C] ready", World.Hud("HUD Skill CLAP"));
            HGTextMeshProUGUI line = UnityEngine.Object.FindObjectsOfType<HGTextMeshProUGUI>().Single(text => text.name == "HUD Skill MARK");
            // The MARK line's child Image uses the cycle icon.
            Assert.Same(TodoAssets.CycleIcon, line.GetComponentInChildren<Image>().sprite);
        }

        [Fact]
        public void ReaderHidesPagesExpandsTextTicksGoalsAndFiresMomentsOnTheRise()
        {
            bool done = false, now = false;
            // The hidden page's If is always false. The shown page uses a key placeholder, an
            // unknown one and a skill token. The moment watches the closure variable now.
            GuideBook book = new GuideBook()
                .Add(GuidePage.Of("probe.hidden", "Hidden page", GuideCard.Of("Never")).If(_ => false))
                .Add(GuidePage.Of("probe.shown", "Keys {Side1} {Nope}",
                    GuideCard.Of("{Skill:CODEX_TODO_PRIMARY_NAME} on {Primary}").Do("Probe goal", _ => done)))
                .Add(GuideMoment.Of("probe.moment", "probe.shown", _ => now, GuideCard.Of("Probe moment")));

            Reading(book, session =>
            {
                session.Run("press guide");
                // "1/1" shows the hidden page is not counted. {Side1} becomes F, unknown {Nope}
                // stays as written, the skill token becomes its name, and {Primary} becomes M1.
                Assert.Equal("GUIDE 1/1 [F1] next\n> Keys F {Nope}\n-- Consecutive Blows on M1\n[ ] Probe goal",
                    World.Hud("HUD Guide page"));
                done = true;
                session.Run("wait 0.1");
                Assert.EndsWith("[x] Probe goal", World.Hud("HUD Guide page"));

                Assert.Null(World.Hud("HUD Guide moment"));
                now = true;
                session.Run("wait 0.1");
                Assert.Equal("GUIDE: Keys F {Nope}\n-- Probe moment", World.Hud("HUD Guide moment"));
                // A moment card shows for a few seconds, gone within 6 s, even while its condition
                // stays true.
                session.Run("wait 6");
                Assert.Null(World.Hud("HUD Guide moment"));
                // The condition must fall and rise again before the card returns: it fires on the
                // rise, not on the level.
                now = false;
                session.Run("wait 0.1");
                now = true;
                session.Run("wait 0.1");
                Assert.NotNull(World.Hud("HUD Guide moment"));
            });
        }

        // Todo's guide is this book for one run; his own comes back after.
        private static void Reading(GuideBook book, Action<Session> run)
        {
            // Guide is a factory, so replacing it changes which book a new session reads; finally
            // restores it even if the run fails.
            JujutsuCharacter todo = JujutsuCharacters.ForKey("Todo");
            Func<GuideBook> own = todo.Guide;
            todo.Guide = () => book;
            try
            {
                run(World.Start());
            }
            finally
            {
                todo.Guide = own;
            }
        }
    }
}
