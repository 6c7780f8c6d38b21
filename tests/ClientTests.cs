using GojoSatoruMod;
using GojoSatoruMod.Content;
using UnityEngine;
using Xunit;

namespace AoiTodo.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ClientSkillsReachTheServerAndItsReceiversAct()
        {
            var session = World.Start(client: true);
            var near = session.Enemy(0, 3);
            var far = session.Enemy(8, 0);
            // Diagnostic counts carry over between tests, so each is read first and the asserts
            // compare against that baseline.
            int rhythm = Received("todo-rhythm"), clap = Received("todo-clap"), stone = Received("todo-stone");
            session.Run("aim 0 1 3");
            session.Run("press primary");
            session.Run("wait 0.4");
            // Enemies start at 160 health.
            Assert.True(near.Health() < 160f);
            Assert.Equal(1, session.Todo.GetBuffCount(TodoBuffs.Rhythm.buffIndex));
            Assert.Equal(rhythm + 1, Received("todo-rhythm"));

            session.Run("aim 8 1 0");
            session.Run("press clap");
            Assert.Equal(clap + 1, Received("todo-clap"));
            Assert.Equal(8f, session.Todo.footPosition.x, 1);
            Assert.Equal(0f, far.footPosition.x, 1);
            // A clap deals 4 × 12 = 48, so 160 - 48 = 112.
            Assert.Equal(112f, far.Health());
            // The clap also adds a beat, which sends a second rhythm message.
            Assert.Equal(rhythm + 2, Received("todo-rhythm"));

            var third = session.Enemy(8, 10);
            session.Run("aim 8 0 25");
            session.Run("press utility");
            session.Run("wait 1");
            Assert.True(Received("todo-stone") > stone);
            Assert.Equal(70f, third.Health());
        }

        [Fact]
        public void ClientStoneHitPerfectAndRevisedGoThroughTheirMessages()
        {
            var session = World.Start(client: true);
            var enemy = session.Enemy(0, 20);
            int hit = Received("todo-stone-hit"), perfect = Received("todo-perfect");
            int revised = Received("todo-revised"), landed = Received("todo-revised-landed");

            // The server's stone hits far away and tells the client, whose clap to it is then a gut punch.
            session.Run("aim 0 1 20");
            session.Run("hold utility 0.3");
            session.Run("scroll -6");
            session.Run("wait 1.2");
            Assert.True(Received("todo-stone-hit") > hit);
            session.Run("aim 0 5 -40");
            session.Run("press clap");
            Assert.InRange((session.Todo.footPosition - enemy.footPosition).magnitude, 1f, 2f);

            // A jab just after a clap with a body is perfect, and the server hears of it (once the hook the gut
            // punch primed has gone).
            session.Run("wait 2.1");
            Vector3 at = session.Todo.footPosition;
            session.Enemy(at.x + 4f, at.z);
            session.Run($"aim {at.x + 4f} 1 {at.z}");
            session.Run("press clap");
            session.Run($"aim {at.x} 1 {at.z}");
            session.Run("press primary");
            session.Run("wait 0.4");
            Assert.Equal(perfect + 1, Received("todo-perfect"));

            // Revised: the strike is the server's, its first landing charged on the client.
            session.Run("wait 2");
            float before = ClientEnergy(session);
            session.Run("loadout special 1");
            session.Run("press special");
            session.Run("wait 1");
            Assert.Equal(revised + 1, Received("todo-revised"));
            Assert.True(Received("todo-revised-landed") > landed);
            // Revised's 30 comes off the client's own bar.
            Assert.Equal(before - 30f, ClientEnergy(session));
        }

        // The bar is the client's own: read it as that machine.
        private static float ClientEnergy(AoiTodo.Example.Session session)
        {
            float current = 0f;
            // If the callback does not run before this returns, the result stays 0.
            UnityEngine.Networking.NetworkSides.OnClient(() => current = session.Energy().Current);
            return current;
        }

        private static int Received(string tag) => JujutsuDiagnostics.Count(tag + " RECEIVED");
    }
}
