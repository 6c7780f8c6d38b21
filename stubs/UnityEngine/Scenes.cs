// Stand-in for the Unity engine (UnityEngine.SceneManagement, UnityEngine.Events, UnityEngine.AddressableAssets):
// scene changes and the namespaces the mod imports, written for this project. Not Unity's code.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        // A single-scene load: every scene object goes, as Unity does.
        public static void LoadScene(string sceneName)
        {
            // Takes effect at once here; Unity completes a LoadScene load on the next frame.
            HostLoop.Reset();
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    // Nothing here is called; the mod only imports the namespace.
    public static class Addressables { }
}
