using System;
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using GojoSatoruMod;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace AoiTodo.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadBuildsTheSurvivorWithNoFailures()
        {
            var session = World.Start();

            // FullLog is read rather than Log because World.Start moves its marker past the lines
            // written while the plugins loaded.
            Assert.Contains(World.FullLog, line => line == "Aoi Todo 1.4.4: Loaded steps=7 failures=0");
            Assert.Equal("AoiTodoBody(Clone)", session.Todo.name);
            Assert.NotNull(session.Todo.skillLocator.special);
            Assert.Equal(3, session.Todo.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.Single(def => def.bodyPrefab && def.bodyPrefab.name == "AoiTodoBody");
            // The display prefab's skin controller may sit on an inactive child, hence the
            // includeInactive flag; it must carry the same three skins as the body.
            Assert.Equal(3, survivor.displayPrefab.GetComponentInChildren<ModelSkinController>(true).skins.Length);
            GenericSkill[] skills = session.Todo.GetComponents<GenericSkill>();
            // GetComponents returns the skills in component order, so this pins both the names and
            // their order.
            Assert.Equal(new[] { "Primary", "Secondary", "Utility", "Special", "SideCycleTarget", "SideSwap" },
                skills.Select(skill => skill.skillName));
            Assert.All(skills, skill => Assert.NotNull(skill.skillDef));
            Assert.Equal(new[] { "TodoPlusUltra", "TodoRevised" },
                session.Todo.skillLocator.special.skillFamily.variants.Select(variant => variant.skillDef.skillName));
            // Same-instance checks show that each family and each variant's def is the one the
            // catalog holds at its index.
            Assert.All(skills, skill => Assert.Same(skill.skillFamily, SkillCatalog.GetSkillFamily(skill.skillFamily.catalogIndex)));
            Assert.All(skills.SelectMany(skill => skill.skillFamily.variants), variant =>
                Assert.Same(variant.skillDef, SkillCatalog.GetSkillDef(variant.skillDef.skillIndex)));
        }

        [Fact]
        public void CoreRefusesAWrongContractOrANewerCoreWithAReason()
        {
            World.Start();
            var log = new ManualLogSource("Probe");

            // Refused because contract 2 differs from the one contract the core speaks, 1.
            Assert.False(JujutsuCoreContract.Accepts(2, "1.4.4", "Probe", "1.0.0", log));
            Assert.True(World.Logged("core: refused addon=Probe contract=2 speaks=1"));
            // Contract 1 matches, but the addon was built against 1.5.0, newer than the running
            // core 1.4.4.
            Assert.False(JujutsuCoreContract.Accepts(1, "1.5.0", "Probe", "1.0.0", log));
            Assert.True(World.Logged("core: refused addon=Probe builtAgainst=1.5.0 core=1.4.4"));
            // Built against an older core, 1.4.3, passes.
            Assert.True(JujutsuCoreContract.Accepts(1, "1.4.3", "Probe", "1.0.0", log));
        }

        [Fact]
        public void AFailingStartupStepIsCountedAndTheNextStillRuns()
        {
            var session = World.Start();
            // The mark is taken first, so Loaded below counts only the four probe steps, giving
            // steps=4 failures=2.
            int before = JujutsuStartup.FailureMark();
            bool next = false, afterRoutine = false;

            JujutsuStartup.Step("probe throws", Throws);
            JujutsuStartup.Step("probe next", () => next = true);
            JujutsuStartup.Step("probe routine", ThrowsAfterAYield);
            JujutsuStartup.Step("probe after routine", () => afterRoutine = true);
            // The wait lets the coroutine step run past its yield and throw, and lets the step
            // after it run.
            session.Run("wait 0.1");
            JujutsuStartup.Loaded("Probe", "0.1", before, Plugin.Log);

            Assert.True(next && afterRoutine);
            Assert.True(World.Logged("startup: step failed label=probe throws"));
            Assert.True(World.Logged("startup: step failed label=probe routine"));
            Assert.True(World.Logged("Probe 0.1: Loaded steps=4 failures=2"));

            // A static local function, so the lambda-free step still throws synchronously inside
            // Step.
            static void Throws() => throw new InvalidOperationException("probe");
        }

        private static IEnumerator ThrowsAfterAYield()
        {
            yield return null;
            throw new InvalidOperationException("probe routine");
        }
    }
}
