// Stand-in for TextMeshPro: a UI text that keeps what it is given; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { Center = 514 }

    public enum FontStyles { Normal }

    public enum TextOverflowModes { Overflow }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping;
        public TextOverflowModes overflowMode;
        public Color32 outlineColor;
        public float outlineWidth;
    }
}
