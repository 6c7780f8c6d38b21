using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Visuals;
using UnityEngine;
using Xunit;
using Kind = GojoSatoruMod.Visuals.JujutsuFxBudget.Kind;

namespace AoiTodo.Tests
{
    public class FxRuleTests
    {
        [Fact]
        public void RingBuildsThreeRowsBetweenItsRadiiWithItsColourStops()
        {
            var mesh = new Mesh();
            JujutsuFxMesh.Ring(mesh, 1f, 3f, Color.red, Color.green, Color.blue, 12, 0f, 7);
            Vector3[] at = mesh.vertices;
            Color[] colours = mesh.colors;

            Assert.Equal(36, at.Length);
            Assert.Equal(144, mesh.triangles.Length);
            for (int i = 0; i < 12; i++)
            {
                Assert.Equal(1f, at[i].magnitude, 4);
                Assert.Equal(2f, at[12 + i].magnitude, 4);
                Assert.Equal(3f, at[24 + i].magnitude, 4);
                Assert.Equal((Color.red, Color.green, Color.blue), (colours[i], colours[12 + i], colours[24 + i]));
            }

            JujutsuFxMesh.Ring(mesh, 1f, 3f, Color.red, Color.green, Color.blue, 1, 0.5f, 7);
            Assert.Equal(9, mesh.vertexCount);
            Assert.All(mesh.vertices.Skip(6), outer => Assert.InRange(outer.magnitude, 3f, 4f));
        }

        [Fact]
        public void SequenceEndsAtOneAndFiresEachTimedActionOnce()
        {
            var session = World.Start();
            var ticks = new List<float>();
            int early = 0, late = 0;
            JujutsuFxSequence.Run(0.5f).While(ticks.Add).AtSeconds(0.2f, () => early++).AtSeconds(9f, () => late++);
            session.Run("wait 1");

            Assert.Equal(1f, ticks.Last());
            Assert.Equal(1, ticks.Count(t => t >= 1f));
            Assert.Equal(ticks.OrderBy(t => t), ticks);
            Assert.Equal((1, 1), (early, late));
        }

        [Fact]
        public void BudgetRefusesPastItsCapAndFreesADestroyedPlace()
        {
            World.Start();
            int free = JujutsuFxBudget.Available(Kind.WorldEffect, 1000);
            var made = Enumerable.Range(0, free).Select(i => new GameObject("BudgetFiller")).ToList();
            made.ForEach(item => JujutsuFxBudget.Register(item, Kind.WorldEffect));

            Assert.InRange(free, 1, 160);
            Assert.Equal(0, JujutsuFxBudget.Available(Kind.WorldEffect, 1));
            Object.DestroyImmediate(made[0]);
            Assert.Equal(1, JujutsuFxBudget.Available(Kind.WorldEffect, 3));
            made.ForEach(Object.DestroyImmediate);
        }
    }
}
