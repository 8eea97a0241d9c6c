// Stand-in for TextMesh Pro (TMPro): a UI text and a text input field.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.Behaviour
    {
        public string text = "";
        public readonly UnityEvent<string> onEndEdit = new();
    }
}
