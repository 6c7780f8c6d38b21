// Stand-in for the Unity engine (UnityEngine): the UI image (UnityEngine.UI) and Risk of Rain 2's UI text (RoR2.UI) as plain holders of what is shown, written for this project. Not Unity's code.
namespace UnityEngine.UI
{
    // A GameObject holds one UI graphic: a second one (text beside an image) is refused.
    [DisallowMultipleComponent]
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
