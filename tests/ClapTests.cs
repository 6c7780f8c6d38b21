using System;
using System.Linq;
using AoiTodo.Example;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Systems;
using RoR2;
using UnityEngine;
using Xunit;
using Refusal = GojoSatoruMod.Components.TodoBoogieWoogie.ClapRefusal;

namespace AoiTodo.Tests
{
    public class ClapTests
    {
        [Fact]
        public void ClapTradesPlacesBlastsBothEndsOncePerIntervalAndStuns()
        {
            var session = World.Start();
            var lemurian = session.Enemy(0, 8);
            var bystander = session.Enemy(2, 8);
            session.Run("aim 0 1 8");
            session.Run("press clap");

            Assert.Equal(8f, session.Todo.footPosition.z, 1);
            Assert.Equal(0f, lemurian.footPosition.z, 1);
            Assert.Equal(112f, lemurian.Health());
            Assert.Equal(112f, bystander.Health());
            Assert.True(Stunned(lemurian));
            session.Run("wait 0.6");
            AimAt(session, lemurian);
            // 0.6 s after the first clap the swap happens but no blast lands (health stays 112).
            // At 1.2 s the third clap blasts again, 112 to 64.
            session.Run("press clap");
            Assert.Equal(0f, session.Todo.footPosition.z, 1);
            Assert.Equal(112f, lemurian.Health());
            session.Run("wait 0.6");
            AimAt(session, lemurian);
            session.Run("press clap");
            Assert.Equal(64f, lemurian.Health());
            // The stun from the third clap still holds at 1.9 s and is gone by 2.1 s.
            session.Run("wait 1.9");
            Assert.True(Stunned(lemurian));
            session.Run("wait 0.2");
            Assert.False(Stunned(lemurian));
        }

        [Fact]
        public void ClapPricesStoneEnemyAllyAndRemoteEndsAndPrimesAnAlly()
        {
            var session = World.Start();
            var lemurian = session.Enemy(0, 8);
            var beetle = session.Spawn("ally", "Beetle", new Vector3(8f, 0f, 0f));
            session.Run("aim -20 0 0");
            session.Run("press utility");
            session.Run("wait 1");

            // Each Spent call both prices and performs a clap, so the ends keep moving between
            // these lines. Aiming straight up after the throw takes the stone.
            Assert.Equal(4f, Spent(session, "0 10 0"));
            Assert.Equal(9f, Spent(session, "0 1 8"));
            Assert.Equal(20f, Spent(session, "8 1 0"));
            // Swapping with the ally leaves it inside a Black Flash zone.
            Assert.True(BlackFlashZone.Holds(beetle));
            AimAt(session, lemurian);
            session.Run("press mark");
            Assert.Equal(32f, Spent(session, "0 1 8"));
            Assert.Equal(8f, lemurian.footPosition.z, 0);
            Assert.True(beetle.footPosition.x < -15f);
            Assert.Equal(8f, session.Todo.footPosition.x, 1);
        }

        [Fact]
        public void ClapAfterAStoneHitGutPunchesTheEnemyItHit()
        {
            var session = World.Start();
            var lemurian = session.Enemy(0, 10);
            session.Run("aim 0 0 25");
            session.Run("press utility");
            session.Run("wait 0.6");

            Assert.Equal(9f, Spent(session, "0 10 0"));
            Assert.InRange(Vector3.Distance(session.Todo.footPosition, lemurian.footPosition), 1f, 2f);
        }

        [Fact]
        public void JabJustAfterAClapRewindsTheBlastClock()
        {
            var session = World.Start();
            var lemurian = session.Enemy(0, 4).Sturdy();
            session.Run("aim 0 1 4");
            session.Run("press clap");
            session.Run("aim 0 1 0");
            session.Run("press primary");
            session.Run("wait 0.76");
            float before = lemurian.Health();
            AimAt(session, lemurian);
            session.Run("press clap");

            // The second clap comes about 0.76 s after the first, under the 1.2 s that
            // ClapTradesPlaces shows between blasts, yet it still deals 48. That is the jab's
            // rewind.
            Assert.Equal(before - 48f, lemurian.Health());
        }

        [Fact]
        public void ClapToAFlyingStoneRidesIt()
        {
            var session = World.Start();
            session.Run("aim 0 0 100");
            session.Run("press utility");
            session.Run("wait 0.3");
            session.Run("aim 0 10 0");
            session.Run("press clap");

            Assert.True(session.Todo.footPosition.y > 3f);
            Assert.InRange(session.Todo.characterMotor.velocity.z, 30f, 42f);
        }

        [Fact]
        public void RefusedClapsSpendNothingAndMoveNothing()
        {
            var session = World.Start();
            var lemurian = session.Enemy(0, 8);
            var walled = session.Enemy(-8, 0);

            // No stone has been thrown, so aiming up is refused as NoStone; the Lemurian is passed
            // only to check it did not move.
            Refused(session, "0 10 0", lemurian, Refusal.NoStone);
            DomainRegistry.Open(walled, walled.corePosition, 3f);
            Refused(session, "-8 1 0", walled, Refusal.Walled);
            // Placed on the world layer so it counts as level geometry. The box spans y 1.7 to 3.3
            // over the Lemurian's spot, leaving too little height to arrive there.
            var roof = new GameObject("Roof") { layer = LayerIndex.world.intVal };
            roof.transform.position = new Vector3(0f, 2.5f, 8f);
            roof.AddComponent<BoxCollider>().size = new Vector3(8f, 1.6f, 8f);
            Refused(session, "0 1 8", lemurian, Refusal.NoRoom);
            // DestroyImmediate removes the roof before the next clap, which runs in the same
            // frame.
            UnityEngine.Object.DestroyImmediate(roof);
            // The bar is drained only after the other cases, so they are not tested with a short
            // bar.
            session.Energy().TrySpendPriced(95f);
            Refused(session, "0 1 8", lemurian, Refusal.NotAffordable);
        }

        [Fact]
        public void OnlyAnArenaBossAnchorsAClap()
        {
            var session = World.Start();
            var brother = session.Spawn("champion", "Brother", new Vector3(8f, 0f, 0f));
            var queen = session.Spawn("champion", "BeetleQueen", new Vector3(0f, 0f, 8f));

            // Brother is refused as Anchored, while BeetleQueen, also spawned as a champion, swaps
            // at the normal enemy price and is stunned.
            Refused(session, "8 1 0", brother, Refusal.Anchored);
            Assert.Equal(9f, Spent(session, "0 1 8"));
            Assert.Equal(8f, session.Todo.footPosition.z, 1);
            Assert.True(Stunned(queen));
        }

        [Fact]
        public void MarkTakesTheAimedEnemyAllyOrStoneAndClearsAgain()
        {
            var session = World.Start();
            session.Enemy(0, 8);
            session.Spawn("ally", "Beetle", new Vector3(8f, 0f, 0f));

            Assert.Equal("MARK Lemurian", Mark(session, "0 1 8"));
            // Marking the same target again clears the mark, and aiming at empty ground clears it
            // too.
            Assert.Equal("MARK NONE", Mark(session, "0 1 8"));
            Assert.Equal("MARK Beetle", Mark(session, "8 1 0"));
            Assert.Equal("MARK NONE", Mark(session, "0 1 -8"));
            session.Run("aim -20 0 0");
            session.Run("press utility");
            session.Run("wait 1");
            Assert.Equal("MARK STONE", Mark(session, "-20 1 0"));
        }

        [Fact]
        public void CrowdStanceCarriesUpToSixNonBossEnemiesWhenItsClockIsFull()
        {
            var session = World.Start();
            var target = session.Enemy(0, 12);
            var crowd = Enumerable.Range(0, 7).Select(i => session.Enemy(2.5f * Mathf.Cos(i), 2.5f * Mathf.Sin(i))).ToArray();
            var other = session.Enemy(2, 12);
            var titan = session.Spawn("champion", "Titan", new Vector3(-2f, 0f, 12f));
            session.Run("press stance");
            Assert.StartsWith("STANCE CROWD", World.Hud("HUD Stance"));
            session.Run("aim 0 1 12");
            session.Run("press clap");

            Assert.Equal(6, crowd.Count(body => Near(body, 12f)));
            Assert.True(Near(other, 0f));
            Assert.True(Near(titan, 12f));
            session.Run("wait 0.5");
            AimAt(session, target);
            // Only 0.5 s after the first clap the crowd clock is not full (it takes about 1.2 s,
            // as the HUD test shows), so this swap moves the pair alone and the crowd stays at 12.
            session.Run("press clap");
            Assert.True(Near(session.Todo, 0f) && Near(target, 12f));
            Assert.Equal(6, crowd.Count(body => Near(body, 12f)));
            Assert.True(Near(other, 0f));
            session.Run("press stance");
            Assert.StartsWith("STANCE PAIR", World.Hud("HUD Stance"));
        }

        [Fact]
        public void TargetHudShowsTheMarkAndTheCrowdClockFilling()
        {
            var session = World.Start();
            session.Enemy(0, 8);
            session.Enemy(2, 8);
            session.Run("press stance");
            Assert.Equal("CROWD 100% ready", World.Hud("HUD Todo crowd"));

            Assert.Equal("MARK Lemurian", Mark(session, "0 1 8"));
            session.Run("aim 0 10 0");
            session.Run("press clap");
            Assert.Equal("MARK NONE", World.Hud("HUD Todo mark"));
            // The clock empties on a clap and fills linearly: 50% at 0.6 s, ready at 1.22 s.
            Assert.Equal("CROWD 0%", World.Hud("HUD Todo crowd"));
            session.Run("wait 0.6");
            Assert.Equal("CROWD 50%", World.Hud("HUD Todo crowd"));
            session.Run("wait 0.62");
            Assert.Equal("CROWD 100% ready", World.Hud("HUD Todo crowd"));
        }

        private static void Refused(Session session, string aim, CharacterBody end, Refusal why)
        {
            Vector3 todoAt = session.Todo.footPosition, endAt = end.footPosition;
            Assert.Equal(0f, Spent(session, aim));
            Assert.Equal(why, session.Todo.GetComponent<TodoBoogieWoogie>().LastRefusal);
            Assert.True(Vector3.Distance(todoAt, session.Todo.footPosition) < 0.01f);
            Assert.True(Vector3.Distance(endAt, end.footPosition) < 0.01f);
        }

        /// <summary>
        /// Returns the energy the clap took; zero when it was refused.
        /// </summary>
        private static float Spent(Session session, string aim)
        {
            float before = session.Energy().Current;
            session.Run("aim " + aim);
            session.Run("press clap");
            return before - session.Energy().Current;
        }

        private static string Mark(Session session, string aim)
        {
            session.Run("aim " + aim);
            session.Run("press mark");
            return World.Hud("HUD Todo mark");
        }

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal sign, so the command parses under any
        /// locale.
        /// </summary>
        private static void AimAt(Session session, CharacterBody body)
            => session.Run(FormattableString.Invariant($"aim {body.corePosition.x} {body.corePosition.y} {body.corePosition.z}"));

        /// <summary>
        /// Compares only z, within 6 units, since swapped and carried bodies land spread around a
        /// spot.
        /// </summary>
        private static bool Near(CharacterBody body, float z) => Mathf.Abs(body.footPosition.z - z) < 6f;

        private static bool Stunned(CharacterBody body)
            => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state is StunState;
    }
}
