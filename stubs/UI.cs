// Stand-in for the Unity engine's UI components (UnityEngine.UI and TextMesh Pro): they hold their values.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }

    public class Slider : Component
    {
        public float value;
        public float maxValue = 1;
    }

    public class Button : Component
    {
        public bool interactable = true;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }
}
