/*
 * Drives the utility stone through session commands: its charge and recharge, the aiming arc with
 * scrolled reach, the stone's flight and landing, how long it stands, and an ally's boost of a
 * stone in flight.
 */
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace AoiTodo.Tests
{
    public class StoneTests
    {
        [Fact]
        public void StoneAimsWithTheArcScrollsItsRangeGrazesAndStands()
        {
            var session = World.Start();
            var woogie = session.Todo.GetComponent<TodoBoogieWoogie>();
            GenericSkill utility = session.Todo.skillLocator.utility;
            session.Run("aim 0 0 -25");
            session.Run("press utility");
            // The second press finds no stock left, so stock stays at 0.
            session.Run("press utility");
            Assert.Equal(0, utility.stock);
            session.Run("wait 4.85");
            Assert.Equal(0, utility.stock);
            // Stock returns between 4.85 s and 5.05 s after the throws.
            session.Run("wait 0.2");
            Assert.Equal(1, utility.stock);

            var lemurian = session.Enemy(0, 10);
            session.Run("aim 0 0 25");
            session.Run("hold utility 0.3");
            session.Run("wait 0.1");
            Assert.NotEmpty(ArcParts());
            // After 20 steps up the reach reads 140 and after 30 down it reads 15, the two ends;
            // one step up from 15 gives 23, so a step adds 8.
            session.Run("scroll 20");
            Assert.Equal(140f, woogie.ThrowReach);
            session.Run("scroll -30");
            Assert.Equal(15f, woogie.ThrowReach);
            session.Run("scroll 1");
            Assert.Equal(23f, woogie.ThrowReach);
            session.Run("wait 1.2");
            Assert.Empty(ArcParts());
            // The lemurian at z=10 lies on the stone's path and is hit on the way.
            Assert.Equal(70f, lemurian.Health());
            // The stone lands at the scrolled reach, 23 along z.
            Assert.Equal(23f, Stone().transform.position.z, 0);
            session.Run("wait 24.5");
            Assert.True(woogie.HasStone && Stone());
            session.Run("wait 1");
            // The stone stands between 24.5 s and 25.5 s after the previous check, then goes with
            // the stone state.
            Assert.False(woogie.HasStone || Stone());
        }

        [Fact]
        public void AllyTouchingAFlyingStoneBoostsIt()
        {
            var session = World.Start();
            session.Spawn("ally", "Commando", new Vector3(0f, 0f, 10f));
            var lemurian = session.Enemy(0, 20);
            session.Run("aim 0 0 25");
            session.Run("press utility");
            session.Run("wait 0.5");

            Assert.True(Stone().GetComponent<TodoStoneFlight>().Boosted);
            Assert.False(lemurian.healthComponent.alive);
        }

        private static GameObject Stone()
            => Object.FindObjectsOfType<GameObject>().FirstOrDefault(go => go.name == "TodoBoogieWoogieStone");

        private static IEnumerable<GameObject> ArcParts()
            => Object.FindObjectsOfType<GameObject>().Where(go => go.name.StartsWith("TodoThrow"));
    }
}
