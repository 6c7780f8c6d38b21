// Stand-in for the Unity engine (UnityEngine): the UI image (UnityEngine.UI) and Risk of Rain 2's UI text (RoR2.UI) as plain holders of what is shown, written for this project. Not Unity's code.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;

        public Color color = Color.white;
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";

        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
