// Stands in for TextMeshPro (TMPro): a text component that only keeps its settings. Put it on a
// GameObject created with typeof(RectTransform), as the game's HUD texts are.
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap }

    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
