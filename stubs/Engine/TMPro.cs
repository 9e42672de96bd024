// Stand-in for TextMeshPro (TMPro): text components keep their text and settings as plain fields.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        /// <summary>
        /// Setting text here only stores the string, with null kept as empty; TextMeshPro's setter
        /// also marks the component dirty so that its layout and mesh are rebuilt.
        /// </summary>
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public float characterSpacing, lineSpacing;
        public Vector4 margin;
        public int maxVisibleLines = 99999;
        public Color outlineColor = Color.black;
        public float outlineWidth;
        protected TMP_Text() { }
        protected TMP_Text(IntPtr pointer) : base(pointer) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable
    {
        public string text = "";
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
    }
}
