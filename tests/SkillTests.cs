using System.Linq;
using EntityStates;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace AoiTodo.Tests
{
    public class SkillTests
    {
        [Fact]
        public void ConsecutiveBlowsHurtRestoreEnergyAndTheHookKnocksBack()
        {
            var session = World.Start();
            CharacterBody enemy = session.Enemy(0, 3).Sturdy();
            session.Run("aim 0 1 3");
            // Leaves 10, so the refunds show: 10 to 12 to 14 to 18, that is +2, +2 and +4 per
            // blow.
            session.Energy().TrySpendPriced(90f);
            float[] loss = { 1.4f * 12f, 1.5f * 12f, 2.2f * 12f }, energy = { 12f, 14f, 18f }, pushed = new float[3];
            for (int blow = 0; blow < 3; blow++)
            {
                float health = enemy.Health(), z = enemy.footPosition.z;
                session.Run("press primary");
                session.Run("wait 0.6");
                Assert.True(PlainOrBlackFlash(loss[blow], health - enemy.Health()), (health - enemy.Health()).ToString());
                Assert.Equal(energy[blow], session.Energy().Current);
                pushed[blow] = enemy.footPosition.z - z;
            }

            // Only the third blow, the hook, moves the enemy more than 10 units.
            Assert.True(pushed[0] < 2f && pushed[1] < 2f && pushed[2] > 10f, string.Join(" ", pushed));
        }

        [Fact]
        public void OverheadOnTheGroundSmashesAllAroundKnocksOutAndRefundsOnAHit()
        {
            var session = World.Start();
            CharacterBody[] enemies = { session.Enemy(0, 3).Sturdy(), session.Enemy(-4, -2).Sturdy() };
            session.Run("aim 0 1 5");
            session.Run("press secondary");
            // The overhead costs 14 on the press, and its hit refunds 6: 100, 86, 92. Each Sturdy
            // enemy takes 13 * 12 = 156 and is thrown over 12 units flat from the origin.
            Assert.Equal(86f, session.Energy().Current);
            session.Run("wait 1");
            Assert.Equal(92f, session.Energy().Current);
            foreach (CharacterBody enemy in enemies)
            {
                Assert.True(PlainOrBlackFlash(13f * 12f, 2000f - enemy.Health()), enemy.Health().ToString());
                Assert.True(Flat(enemy.footPosition).magnitude > 12f, enemy.footPosition.ToString());
            }
        }

        [Fact]
        public void OverheadInTheAirDivesForwardAndHitsWhereItEnds()
        {
            var session = World.Start();
            session.Run("place 0 10 0");
            session.Run("aim 0 10 20");
            CharacterBody ahead = session.Enemy(0, 6), behind = session.Enemy(0, -8);
            session.Run("press secondary");
            session.Run("wait 1.5");
            // Starting at y 10 and aiming ahead, the dive ends on the ground between z 3 and 7.
            // The enemy at 6 takes more than 156 and the one behind is untouched.
            Assert.Equal(0f, session.Todo.footPosition.y, 2);
            Assert.InRange(session.Todo.footPosition.z, 3f, 7f);
            Assert.True(ahead.Health() < 160f - 13f * 12f);
            Assert.Equal(160f, behind.Health());
        }

        [Fact]
        public void OverheadInTheAirDivesAtAnEnemyJustClappedBelow()
        {
            var session = World.Start();
            session.Run("place 0 12 0");
            CharacterBody marked = session.Enemy(20, 20), below = session.Enemy(0, 20);
            session.Run("aim 20 1 20");
            session.Run("press mark");
            session.Run("aim 0 1 20");
            session.Run("press clap");
            // With a mark set, the clap sends the enemy below to the marked one's x of 20; the
            // overhead then dives to within 3 units of it.
            Assert.Equal(20f, below.footPosition.x, 1);
            session.Run("press secondary");
            session.Run("wait 1.5");
            Assert.InRange(Flat(session.Todo.footPosition - below.footPosition).magnitude, 0f, 3f);
            Assert.True(below.Health() < 160f - 4f * 12f);
        }

        [Fact]
        public void AClapBeforeTheOverheadLandsHalvesItsCooldownButNotAfter()
        {
            foreach (bool landed in new[] { false, true })
            {
                var session = World.Start();
                session.Enemy(0, 3);
                session.Run("aim 0 1 5");
                session.Run("press secondary");
                if (landed) session.Run("wait 0.4");
                GenericSkill slot = session.Todo.skillLocator.secondary;
                float before = slot.cooldownRemaining;
                session.Run("press clap");
                float expected = landed ? before : before / 2f;
                // Pressed at once, the clap halves the remaining cooldown; after the 0.4 s landing
                // it leaves it alone. The range allows up to 0.1 s of ticking.
                Assert.InRange(slot.cooldownRemaining, expected - 0.1f, expected);
            }
        }

        [Fact]
        public void PlusUltraStopsAtTheFirstEnemyAndKicksACriticalBlackFlash()
        {
            var session = World.Start();
            CharacterBody first = session.Enemy(0, 12).Sturdy(), second = session.Enemy(0, 20);
            session.Run("aim 0 1 100");
            session.Run("hold special 0.5");
            session.Run("wait 1.5");
            Assert.InRange(session.Todo.footPosition.z, 7f, 11f);
            Assert.Equal(13f * 2.5f * 12f * 2f, 2000f - first.Health(), 2);
            Assert.Equal(160f, second.Health());
            Assert.Equal(100f - 30f + 6f, session.Energy().Current);
            // About 1.5 s of the 9 s cooldown has run since the press.
            Assert.InRange(session.Todo.skillLocator.special.cooldownRemaining, 9f - 1.6f, 9f - 1.4f);
        }

        [Fact]
        public void PlusUltraDashFollowsTheHoldStaysLevelInTheAirAndGrowsAtAFullBeat()
        {
            // Holding 0.02 s dashes about 7 units and holding 1 s about 32. A 0.3 s hold lands
            // between 15.6 and 17.68; in the air the same, and after a clap (full beat) 1.25 times
            // that.
            Assert.InRange(Dash(0.02f), 6.9f, 7.05f);
            Assert.InRange(Dash(1f), 31.9f, 32.05f);
            float held = Dash(0.3f);
            Assert.InRange(held, 0.3f * 52f, 0.34f * 52f);
            Assert.InRange(Dash(0.3f, air: true), held - 0.1f, held + 0.1f);
            Assert.InRange(Dash(0.3f, clap: true), held * 1.25f - 0.1f, held * 1.25f + 0.1f);
        }

        [Fact]
        public void RevisedSetsTheTenNearestVisibleNonBossEnemiesDownOnStonesStunnedAndHit()
        {
            var session = World.Start();
            session.Run("loadout special 1");
            // Eleven enemies at x 5 to 35; the eleventh, row[10], is beyond the ten nearest.
            CharacterBody[] row = Enumerable.Range(0, 11).Select(i => session.Enemy(5 + i * 3, 10)).ToArray();
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(-6.5f, 1f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);
            // These should not move: the eleventh enemy, one behind the one-unit wall at x -6.5,
            // one at z 50 and a champion.
            CharacterBody[] stay = { row[10], session.Enemy(-9, 0), session.Enemy(0, 50), session.Spawn("champion", "Boss", new Vector3(-4, 0, 4)) };
            Vector3[] stood = stay.Select(body => body.footPosition).ToArray();
            session.Run("aim 0 1 10");
            session.Run("press special");
            session.Run("wait 1");
            foreach (CharacterBody pulled in row.Take(10))
            {
                Assert.InRange(Flat(pulled.footPosition - session.Todo.footPosition).magnitude, 3.5f, 5.5f);
                Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(pulled.gameObject, "Body").state);
                Assert.Equal(160f - 13f * 12f, pulled.Health(), 3);
            }

            for (int i = 0; i < stay.Length; i++)
            {
                Assert.Equal(stood[i], stay[i].footPosition);
                Assert.Equal(stay[i].healthComponent.fullHealth, stay[i].Health());
            }

            // 100 - 30: Revised costs 30.
            Assert.Equal(70f, session.Energy().Current);
        }

        [Fact]
        public void RevisedIsRefusedWithNobodyInReachOrAShortBarAndSpendsNothing()
        {
            var session = World.Start();
            session.Run("loadout special 1");
            session.Enemy(0, 50);
            session.Run("aim 0 1 10");
            session.Run("press special");
            session.Run("wait 1");
            GenericSkill special = session.Todo.skillLocator.special;
            Assert.Equal(100f, session.Energy().Current);
            // With nobody in reach nothing is spent: the stock stays 1 and no cooldown starts.
            Assert.Equal((1, 0f), (special.stock, special.cooldownRemaining));

            CharacterBody near = session.Enemy(0, 6);
            session.Energy().TrySpendPriced(80f);
            session.Run("press special");
            session.Run("wait 0.5");
            Assert.Equal(20f, session.Energy().Current);
            Assert.Equal(1, special.stock);
            Assert.Equal((new Vector3(0f, 0f, 6f), 160f), (near.footPosition, near.Health()));
            // Draining to 20 leaves 10 short of the 30 cost, and the energy bar says so; the enemy
            // at 6 is not moved or hit.
            Assert.Contains("short by 10", World.Hud("HUD Energy bar"));
        }

        [Fact]
        public void TheBeatCountsHitsFillsOnAClapRaisesStatsHealsFromThreeAndDecays()
        {
            var session = World.Start();
            session.Enemy(0, 3).Sturdy();
            CharacterBody todo = session.Todo;
            todo.healthComponent.health = 100f;
            session.Run("aim 0 1 3");
            session.Run("press primary");
            session.Run("wait 0.4");
            // One stack gives speed 1.12 and armor 28. Six give 1.72 and 68, and five give 1.60
            // and 60, which fits +0.12 speed and +8 armor per stack over 1.0 and 20.
            Assert.Equal((1, 1.12f, 28f, 100f), (Beat(todo), Speed(todo), todo.armor, todo.Health()));

            session.Run("press clap");
            session.Run("aim 0 1 -5");
            session.Run("wait 0.1");
            Assert.Equal((6, 1.72f, 68f), (Beat(todo), Speed(todo), todo.armor));
            session.Run("press primary");
            session.Run("wait 0.4");
            // At a full beat the jab heals 1.5% of 160, 100 to 102.4, and the beat stays capped at
            // 6.
            Assert.Equal((6, 100f + 160f * 0.015f), (Beat(todo), todo.Health()));

            session.Run("wait 1.4");
            // 1.4 s later one stack has gone; after 5.6 s more, one is left.
            Assert.Equal((5, 1.60f, 60f), (Beat(todo), Speed(todo), todo.armor));
            session.Run("wait 5.6");
            Assert.Equal((1, 1.12f), (Beat(todo), Speed(todo)));
        }

        // Each blow rolls a Black Flash (x2.5, and a forced crit x2): either outcome is right.
        private static bool PlainOrBlackFlash(float plain, float lost)
            => Mathf.Abs(lost - plain) < 1e-3f || Mathf.Abs(lost - plain * 2.5f * 2f) < 1e-3f;

        private static float Dash(float hold, bool air = false, bool clap = false)
        {
            var session = World.Start();
            if (air) session.Run("place 0 5 0");
            if (clap)
            {
                session.Enemy(3, 0);
                session.Run("aim 3 1 0");
                session.Run("press clap");
            }

            session.Run("aim 0 1 100");
            Vector3 start = session.Todo.footPosition;
            session.Run($"hold special {hold}");
            session.Run($"wait {hold + 0.35f}");
            Assert.InRange(session.Todo.footPosition.y, start.y - 0.05f, start.y + 0.05f);
            session.Run("wait 1");
            return Flat(session.Todo.footPosition - start).magnitude;
        }

        private static int Beat(CharacterBody todo) => todo.GetBuffCount(TodoBuffs.Rhythm);

        /// <summary>
        /// Rounding to two places lets attack speed be compared exactly with values like 1.12.
        /// </summary>
        private static float Speed(CharacterBody todo) => (float)System.Math.Round(todo.attackSpeed, 2);

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
