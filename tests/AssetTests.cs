/*
 * Checks the character's content through a fresh World.Start session per test. Language tokens
 * must resolve and carry the live skill numbers, and skill, buff and skin icons must not be blank.
 * A PNG placed in the icon folder must override a drawn icon. The clap, chatter and spawn sounds
 * must show up as AudioSource objects whose GameObject names begin with a fixed prefix. Two
 * helpers do the shared lookups: one reads the skins from the model's ModelSkinController, the
 * other collects sounds by name prefix so the tests can count them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace AoiTodo.Tests
{
    public class AssetTests
    {
        [Fact]
        public void EveryTodoTokenResolvesWithItsLiveNumbers()
        {
            var session = World.Start();
            CharacterBody todo = session.Todo;
            // First throws if no survivor def's body prefab is named "AoiTodoBody". The Unity bool
            // test on bodyPrefab skips defs without a prefab before name is read.
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.First(def => def.bodyPrefab && def.bodyPrefab.name == "AoiTodoBody");
            JujutsuStance stance = todo.GetComponent<JujutsuStance>();
            SkillLocator.PassiveSkill passive = todo.skillLocator.passiveSkill;
            // Gathers the name and description token of every variant in every GenericSkill slot,
            // each skin's name token, and the body, passive, survivor and stance tokens. The query
            // is deferred, so each Assert.All below enumerates it afresh.
            IEnumerable<string> tokens = todo.GetComponents<GenericSkill>().SelectMany(skill => skill.skillFamily.variants)
                .SelectMany(variant => new[] { variant.skillDef.skillNameToken, variant.skillDef.skillDescriptionToken })
                .Concat(Skins(session).Select(skin => skin.nameToken))
                .Concat(new[] { todo.baseNameToken, todo.subtitleNameToken, passive.skillNameToken, passive.skillDescriptionToken,
                    survivor.displayNameToken, survivor.descriptionToken, survivor.outroFlavorToken,
                    survivor.mainEndingEscapeFailureFlavorToken, stance.StripName, stance.StripDescription });

            // A token that Language.GetString hands back unchanged counts as unresolved.
            Assert.All(tokens, token => Assert.NotEqual(token, Language.GetString(token)));
            Assert.All(tokens, token => Assert.StartsWith("CODEX_TODO_", token));
            // 510% is the sum of the three blows' coefficients checked in SkillTests: 1.4 + 1.5 +
            // 2.2 = 5.1.
            Assert.Contains("<style=cIsDamage>510%</style> total", Language.GetString("CODEX_TODO_PRIMARY_DESCRIPTION"));
            Assert.Contains("<style=cIsDamage>750%</style>", Language.GetString("CODEX_TODO_UTILITY_DESCRIPTION"));
            Assert.StartsWith("Toggle with B:", Language.GetString("CODEX_TODO_STANCE_DESCRIPTION"));
        }

        [Fact]
        public void SkillBeatAndSkinIconsHavePixels()
        {
            var session = World.Start();
            Sprite[] icons =
            {
                TodoAssets.BlowIcon, TodoAssets.SlamIcon, TodoAssets.StoneIcon, TodoAssets.CycleIcon, TodoAssets.SwapIcon,
                TodoAssets.UltraIcon, TodoAssets.RevisedIcon, TodoAssets.StancePairIcon, TodoAssets.StanceCrowdIcon,
                TodoBuffs.Rhythm.iconSprite,
            };

            // An icon passes only with at least two distinct colours among its non-transparent
            // pixels, so a fully clear or single flat-colour sprite fails. The icon's name is the
            // failure message.
            Assert.All(icons.Concat(Skins(session).Select(skin => skin.icon)), icon =>
                Assert.True(icon.texture.GetPixels().Where(pixel => pixel.a > 0f).Distinct().Count() >= 2, icon.name));
        }

        [Fact]
        public void APngInTheIconFolderReplacesTheDrawnIcon()
        {
            var session = World.Start();
            string folder = Path.Combine(AppContext.BaseDirectory, "assets", "icons");
            string file = Path.Combine(folder, "todo-blow.png");
            // Records whether the folder was absent, so the finally block removes only a folder
            // this test created.
            bool made = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            // The portrait PNG gives the override known pixels. Overwrite is true so a leftover
            // file from an earlier run does not make the copy throw.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "assets", "ui", "todo-portrait.png"), file, true);
            try
            {
                // The key matches the file name without extension; the lambda is the fallback the
                // test expects to lose to the file.
                Sprite icon = GojoAssets.LoadIcon("todo-blow", () => TodoAssets.BlowIcon);

                Assert.NotSame(TodoAssets.BlowIcon, icon);
                // Pixel-for-pixel equality with the body's portrait texture shows the icon came
                // from the copied file.
                Assert.Equal(((Texture2D)session.Todo.portraitIcon).GetPixels(), icon.texture.GetPixels());
            }
            finally
            {
                // Deleting the file even when an assertion fails keeps later LoadIcon calls on the
                // drawn icon.
                File.Delete(file);
                if (made) Directory.Delete(folder);
            }
        }

        [Fact]
        public void AClapPlaysTheDecodedClap()
        {
            var session = World.Start();
            session.Run("spawn enemy Lemurian 0 0 4");
            session.Run("aim 0 1 4");
            session.Run("press clap");

            // Exactly one clap source must exist, and its decoded clip must have samples.
            AudioSource clap = Assert.Single(Sounds("Sound todo-boogie-woogie"));
            Assert.True(clap.isPlaying);
            Assert.True(clap.clip.samples > 0);
        }

        [Fact]
        public void ChatterPlaysAtMostOncePerTwelveSeconds()
        {
            var session = World.Start();
            // Waits 12 seconds before the first call, so the chatter gate is open.
            session.Run("wait 12");
            TodoAssets.TryPlayVoice(session.Todo.corePosition, 1f);
            TodoAssets.TryPlayVoice(session.Todo.corePosition, 1f);
            // Two calls in a row give only one source: the second is held back by the 12 second
            // gap.
            Assert.Single(Sounds("Sound todo-voice"));

            // At 11.5 s after the first line nothing plays; at 12.1 s it plays again. Assert.Empty
            // also requires the first source to be gone by then.
            session.Run("wait 11.5");
            TodoAssets.TryPlayVoice(session.Todo.corePosition, 1f);
            Assert.Empty(Sounds("Sound todo-voice"));
            session.Run("wait 0.6");
            TodoAssets.TryPlayVoice(session.Todo.corePosition, 1f);
            Assert.True(Assert.Single(Sounds("Sound todo-voice")).isPlaying);
        }

        [Fact]
        public void AClapRefusedForEnergyGruntsAndSpendsNothing()
        {
            var session = World.Start();
            session.Run("wait 12");
            session.Run("spawn enemy Lemurian 0 0 4");
            session.Run("aim 0 1 4");
            // Drains the bar so the clap cannot be afforded. This is the same refusal ClapTests
            // checks as NotAffordable.
            session.Energy().TrySpendPriced(95f);
            float left = session.Energy().Current;
            // The grunt is rolled at 90%: a fixed seed makes the roll pass.
            UnityEngine.Random.InitState(1);
            session.Run("press clap");

            Assert.Single(Sounds("Sound todo-voice"));
            Assert.Empty(Sounds("Sound todo-boogie-woogie"));
            Assert.Equal(left, session.Energy().Current);
            Assert.Equal(0f, session.Todo.footPosition.z, 1);
        }

        [Fact]
        public void ChoosingAnOutfitShowsItsGroup()
        {
            var session = World.Start();
            Transform model = session.Todo.modelLocator.modelTransform;
            // Skin order fixes the indices used by "skin 1" and "skin 2" below.
            Assert.Equal(new[] { "Jujutsu High", "Off Duty", "Jacket Off" }, Skins(session).Select(skin => Language.GetString(skin.nameToken)));

            session.Run("skin 1");
            Assert.True(model.Find("TodoOutfitOFFDUTY").gameObject.activeSelf);
            Assert.False(model.Find("TodoOutfitDEFAULT").gameObject.activeSelf);
            Assert.NotEmpty(model.Find("TodoOutfitOFFDUTY").GetComponentsInChildren<SkinnedMeshRenderer>());
            session.Run("skin 2");
            Assert.True(model.Find("TodoOutfitJACKETOFF").gameObject.activeSelf);
            Assert.False(model.Find("TodoOutfitOFFDUTY").gameObject.activeSelf);
        }

        [Fact]
        public void TodoSaysHisSpawnLineWhenHisBodySpawns()
        {
            // This first start only makes the spawn line available to read and swap before the
            // start that is checked.
            World.Start();
            GojoAssets.DecodedAttackSound line = TodoAssets.SpawnVoice;
            AudioClip decoded = line.Clip;
            // Two seconds long, so it still plays once the start has run half a second.
            line.Clip = AudioClip.Create(decoded.name, decoded.frequency * 2, decoded.channels, decoded.frequency, false);
            try
            {
                var session = World.Start();

                AudioSource spawn = Assert.Single(Sounds("Sound todo-spawn"));
                Assert.True(spawn.isPlaying);
                Assert.True(Vector3.Distance(session.Todo.corePosition, spawn.transform.position) < 2f);
            }
            finally
            {
                // Puts the decoded clip back so later sessions use the real spawn line.
                line.Clip = decoded;
            }
        }

        private static SkinDef[] Skins(Example.Session session)
            => session.Todo.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins;

        /// <summary>
        /// Prefix matching lets a test count every source for one sound, whatever follows the name.
        /// </summary>
        private static AudioSource[] Sounds(string name)
            => UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(source => source.gameObject.name.StartsWith(name)).ToArray();
    }
}
