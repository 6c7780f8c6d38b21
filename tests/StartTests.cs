using GojoSatoruMod;
using RoR2;
using Xunit;

namespace AoiTodo.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadBuildsTheSurvivorWithNoFailures()
        {
            var session = World.Start();

            Assert.Contains(World.FullLog, line => line == "Aoi Todo 1.4.4: Loaded steps=7 failures=0");
            Assert.Equal("AoiTodoBody(Clone)", session.Todo.name);
            Assert.NotNull(session.Todo.skillLocator.special);
            Assert.Equal(3, session.Todo.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
        }
    }
}
