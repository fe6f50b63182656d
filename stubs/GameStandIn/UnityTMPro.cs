// Stand-in for TextMeshPro (TMPro): text components and font assets that hold their values;
// no text is shaped or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : Object
    {
        /// <summary>Every printable character counts as present.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            !char.IsControl(character);
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Nothing here resizes the text when enableAutoSizing is set. TextMeshPro picks a size
        /// between fontSizeMin and fontSizeMax to fit the text.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        /// <summary>The alpha of color.</summary>
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
