using GojoSatoruMod;
using GojoSatoruMod.Content;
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
            int rhythm = Received("todo-rhythm"), clap = Received("todo-clap"), stone = Received("todo-stone");
            session.Run("aim 0 1 3");
            session.Run("press primary");
            session.Run("wait 0.4");
            Assert.True(near.Health() < 160f);
            Assert.Equal(1, session.Todo.GetBuffCount(TodoBuffs.Rhythm.buffIndex));
            Assert.Equal(rhythm + 1, Received("todo-rhythm"));

            session.Run("aim 8 1 0");
            session.Run("press clap");
            Assert.Equal(clap + 1, Received("todo-clap"));
            Assert.Equal(8f, session.Todo.footPosition.x, 1);
            Assert.Equal(0f, far.footPosition.x, 1);
            Assert.Equal(112f, far.Health());
            Assert.Equal(rhythm + 2, Received("todo-rhythm"));

            var third = session.Enemy(8, 10);
            session.Run("aim 8 0 25");
            session.Run("press utility");
            session.Run("wait 1");
            Assert.True(Received("todo-stone") > stone);
            Assert.Equal(70f, third.Health());
        }

        private static int Received(string tag) => JujutsuDiagnostics.Count(tag + " RECEIVED");
    }
}
