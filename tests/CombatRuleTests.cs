/*
 * Tests combat rules below the skills. BlackFlash.Roll is checked with and without a zone,
 * DomainBarrier.Divides and a melee fire are checked around an open domain, and
 * JujutsuTeleport.UnblockedPoint is checked against a wall. Each rule is called directly on a
 * fresh session's bodies, apart from one jab that checks a zone's damage.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Systems;
using RoR2;
using UnityEngine;
using Xunit;

namespace AoiTodo.Tests
{
    public class CombatRuleTests
    {
        [Fact]
        public void BlackFlashMultipliesOnlyWhenLandedForcesACritAndAlwaysLandsInAZone()
        {
            var session = World.Start();
            CharacterBody enemy = session.Enemy(0, 3);
            // With no zone, a 0% roll misses with multiplier 1; with no body, even a 100% roll
            // misses.
            Assert.Equal((false, 1f), (BlackFlash.Roll(0f, session.Todo).Landed, BlackFlash.Roll(0f, session.Todo).Multiplier));
            Assert.False(BlackFlash.Roll(100f, null).Landed);

            BlackFlashZone.Enter(session.Todo, 2f);
            // Inside a 2 s zone, even a 0% roll lands with x2.5.
            Assert.Equal((true, 2.5f), (BlackFlash.Roll(0f, session.Todo).Landed, BlackFlash.Roll(0f, session.Todo).Multiplier));
            session.Run("aim 0 1 3");
            session.Run("press primary");
            session.Run("wait 0.6");
            // The jab's 1.4 * 12 = 16.8 becomes 42 with Black Flash and 84 with the forced crit,
            // so the enemy goes from 160 to 76.
            Assert.Equal(1.4f * 12f * 2.5f * 2f, 160f - enemy.Health(), 3);

            session.Run("wait 1.5");
            // 2.1 s after entry, the 2 s zone has run out.
            Assert.False(BlackFlash.Roll(0f, session.Todo).Landed);
        }

        [Fact]
        public void ADomainWallDividesInsideFromOutsideAndKeepsBlowsOnItsSide()
        {
            var session = World.Start();
            CharacterBody inside = session.Enemy(2, 0), outside = session.Enemy(0, 7), farther = session.Enemy(0, 20);
            // The room goes with its caster at the next run.
            DomainRegistry.Room room = DomainRegistry.Open(session.Todo, session.Todo.corePosition, 6f);

            Assert.Same(room, DomainBarrier.Divides(session.Todo, outside));
            Assert.Same(room, DomainBarrier.Divides(outside, session.Todo));
            Assert.Null(DomainBarrier.Divides(session.Todo, inside));
            Assert.Null(DomainBarrier.Divides(outside, farther));
            // The sphere at (1, 1, 3) with radius 4.5 reaches both the inside enemy (about 3.3
            // away) and the outside one (about 4.2 away), but only one is hit. The inside enemy
            // loses 50, the outside one nothing.
            Assert.Equal(1, Punch(session.Todo, new Vector3(1f, 1f, 3f), 4.5f));
            Assert.Equal((110f, 160f), (inside.Health(), outside.Health()));
        }

        [Fact]
        public void UnblockedPointRefusesASpotInsideAWallAndKeepsTheBodyWhereItStood()
        {
            var session = World.Start();
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(10f, 2f, 0f);
            // The wall spans x 5 to 15, y 0 to 4 and z -5 to 5, so (10, 0, 0) lies inside it.
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 4f, 10f);
            Vector3 stood = session.Todo.footPosition;
            Assert.Equal(stood, JujutsuTeleport.UnblockedPoint(new Vector3(10f, 0f, 0f), session.Todo, stood, JujutsuTeleport.Footing.Level, "test"));
            // A spot inside the wall returns the standing point; an open spot is returned brought
            // down to y 0.
            Assert.Equal(new Vector3(-10f, 0f, 0f), JujutsuTeleport.UnblockedPoint(new Vector3(-10f, 0.5f, 0f), session.Todo, stood, JujutsuTeleport.Footing.Level, "test"));
        }

        /// <summary>
        /// Returns how many bodies were hit by a 50 damage sphere with no force.
        /// </summary>
        private static int Punch(CharacterBody todo, Vector3 centre, float radius)
            => GojoMeleeAttackUtility.Fire(todo.gameObject, todo, TeamIndex.Player, centre, radius, 50f, Vector3.zero, false,
                DamageTypeCombo.GenericPrimary, default);
    }
}
