// Stand-in for TextMeshPro (TMPro): the text and layout settings the plug-in writes, kept, not
// drawn. Not TextMeshPro's code; written from the plug-in's calls.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    // Lives on an object whose transform is a RectTransform.
    public class TextMeshPro : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;

        public RectTransform rectTransform => transform as RectTransform;
    }
}
