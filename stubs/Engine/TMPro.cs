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
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile;
        public Material material;
    }

    public class TMP_SpriteAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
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
        public Vector4 margin;
        public int maxVisibleLines = 99999;
        public Color outlineColor = Color.black;
        public float outlineWidth;
        protected TMP_Text() { }
        protected TMP_Text(IntPtr pointer) : base(pointer) { }

        public string GetParsedText() => StandIn.Strip(text);
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        // No layout: sizes are estimated from the characters and the font size.
        public float preferredWidth => GetParsedText().Split('\n').Max(l => l.Length) * fontSize * 0.55f;
        public float preferredHeight => GetParsedText().Split('\n').Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string s) => new(StandIn.Strip(s).Length * fontSize * 0.55f, fontSize * 1.2f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
    }

    internal static class Ext
    {
        internal static int Max(this string[] a, Func<string, int> f) { int m = 0; foreach (var s in a) m = Math.Max(m, f(s)); return m; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { }
        public TextMeshPro(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable
    {
        public string text = "";
        public Graphic placeholder;
        public bool isFocused => EventSystem_Selected == gameObject;
        private GameObject EventSystem_Selected => UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
    }
}
