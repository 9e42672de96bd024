/*
 * The phone's building kit: the theme colours (set by ApplyTheme from the Theme setting), small
 * builders for rects, images, text and layouts, and the list of clickable controls that PhoneUI's
 * own pointer and pad code hit-tests and runs. Art is read from PNG files beside the plug-in; a
 * missing file gives null, and the image stays a blank placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    internal static class UiKit
    {
        /// <summary>One tappable control. InContent marks controls built inside the scrolling content.</summary>
        internal class Clickable
        {
            public RectTransform Rect;
            public Graphic Target;
            public Color BaseColor;
            public Action Action;
            public bool InContent;
        }

        /// <summary>Every live control, in the order built; PhoneUI walks it for pointer and pad.</summary>
        internal static readonly List<Clickable> Clickables = new List<Clickable>();
        /// <summary>Set by PhoneUI while an app builds its content, so MakeButton marks controls InContent.</summary>
        internal static bool BuildingContent;

        // ---- Theme colours (ApplyTheme sets them) ----
        internal static Color Gold, GoldDim, Accent, Ink, Card, CardHi, Cell, Inner, Screen, TextMain, TextDim,
            Green, Red, Muted, PillOn, PillOff, Track, LedOff, HudBox, TitleBg, ChoiceBg, IconTint,
            BubbleMine, BubbleMineText, BubbleTheirs;
        internal static string GoldHex => Hex(Gold);
        internal static string GreenHex => Hex(Green);
        internal static string RedHex => Hex(Red);
        internal static string DimHex => Hex(TextDim);
        internal static string MutedHex => Hex(Muted);

        internal static readonly string[] ThemeNames = { "PipBoy", "Amber", "Neon", "Arctic", "Rust", "Blackout" };
        static string _theme = "PipBoy";

        /// <summary>The theme's own name for a setting's text (any case); unknown text gives PipBoy.</summary>
        internal static string NormalizeTheme(string name)
        {
            foreach (var t in ThemeNames)
                if (string.Equals(t, name?.Trim(), StringComparison.OrdinalIgnoreCase)) return t;
            return ThemeNames[0];
        }

        internal static void ApplyTheme(string name)
        {
            _theme = NormalizeTheme(name);
            // Per theme: the main colour, the second accent, the screen and the two text colours.
            (Color main, Color accent, Color screen, Color text, Color dim) p = _theme switch
            {
                "Amber" => (C(1f, 0.62f, 0.12f), C(1f, 0.85f, 0.45f), C(0.07f, 0.045f, 0.02f), C(1f, 0.88f, 0.7f), C(0.7f, 0.55f, 0.38f)),
                "Neon" => (C(1f, 0.3f, 0.85f), C(0.2f, 0.92f, 1f), C(0.05f, 0.02f, 0.09f), C(0.96f, 0.9f, 1f), C(0.66f, 0.56f, 0.78f)),
                "Arctic" => (C(0.55f, 0.86f, 1f), C(0.9f, 0.97f, 1f), C(0.03f, 0.06f, 0.1f), C(0.92f, 0.97f, 1f), C(0.55f, 0.66f, 0.76f)),
                "Rust" => (C(0.95f, 0.45f, 0.2f), C(0.85f, 0.7f, 0.45f), C(0.08f, 0.04f, 0.03f), C(0.98f, 0.9f, 0.84f), C(0.7f, 0.56f, 0.48f)),
                "Blackout" => (C(0.92f, 0.92f, 0.92f), C(0.65f, 0.65f, 0.65f), C(0f, 0f, 0f), C(0.95f, 0.95f, 0.95f), C(0.55f, 0.55f, 0.55f)),
                _ => (C(1f, 0.78f, 0.25f), C(0.45f, 1f, 0.55f), C(0.04f, 0.06f, 0.05f), C(0.93f, 0.95f, 0.9f), C(0.6f, 0.66f, 0.62f)),
            };
            Gold = p.main;
            GoldDim = Color.Lerp(p.screen, p.main, 0.55f);
            Accent = p.accent;
            Screen = p.screen;
            Ink = Color.Lerp(p.screen, Color.black, 0.5f);
            Card = Color.Lerp(p.screen, p.text, 0.07f);
            CardHi = Color.Lerp(Card, p.main, 0.14f);
            Cell = Color.Lerp(p.screen, p.text, 0.11f);
            Inner = Color.Lerp(p.screen, p.text, 0.04f);
            TextMain = p.text;
            TextDim = p.dim;
            Muted = Color.Lerp(p.dim, p.screen, 0.35f);
            Green = _theme == "Blackout" ? C(0.75f, 0.95f, 0.75f) : C(0.35f, 0.92f, 0.48f);
            Red = _theme == "Blackout" ? C(1f, 0.55f, 0.55f) : C(1f, 0.33f, 0.33f);
            PillOn = Color.Lerp(Card, Green, 0.22f);
            PillOff = Color.Lerp(p.screen, p.text, 0.16f);
            Track = Color.Lerp(p.screen, p.text, 0.14f);
            LedOff = Color.Lerp(p.screen, p.text, 0.2f);
            HudBox = new Color(p.screen.r, p.screen.g, p.screen.b, 0.9f);
            TitleBg = Color.Lerp(p.screen, p.main, 0.08f);
            ChoiceBg = Color.Lerp(Card, p.main, 0.22f);
            IconTint = Color.white;
            BubbleMine = p.main;
            BubbleMineText = Ink;
            BubbleTheirs = Cell;
        }

        static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

        static UiKit() => ApplyTheme("PipBoy");

        /// <summary>#RRGGBB, with AA added when the colour is not opaque.</summary>
        internal static string Hex(Color c)
        {
            string h = "#" + B(c.r) + B(c.g) + B(c.b);
            return c.a < 1f ? h + B(c.a) : h;
        }
        static string B(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");

        // The app tiles' own colours, by colour number.
        static readonly Color[] AppColors =
        {
            C(0.95f, 0.7f, 0.2f), C(0.92f, 0.36f, 0.6f), C(0.96f, 0.85f, 0.4f), C(0.35f, 0.8f, 0.4f), C(0.25f, 0.7f, 0.95f),
            C(0.3f, 0.85f, 0.8f), C(0.6f, 0.45f, 0.95f), C(0.95f, 0.45f, 0.35f), C(0.95f, 0.6f, 0.25f), C(0.45f, 0.55f, 0.95f),
            C(0.85f, 0.4f, 0.9f), C(0.55f, 0.6f, 0.68f), C(0.9f, 0.25f, 0.3f), C(0.25f, 0.85f, 0.6f),
        };

        /// <summary>An app tile's colour: its own colour number's, or the theme colour when IconStyle is Theme.</summary>
        internal static Color IconColor(int color) => Plugin.IconStyle?.Value == "Theme" ? Gold : AppColors[Math.Abs(color) % AppColors.Length];

        /// <summary>Game text made safe for the phone font: typographic quotes, dashes, ellipses and
        /// odd spaces become plain characters, and carriage returns go.</summary>
        internal static string Fix(string s)
        {
            if (s == null) return null;
            return s.Replace('\u2018', '\'').Replace('\u2019', '\'').Replace('\u201C', '"').Replace('\u201D', '"')
                .Replace('\u2013', '-').Replace('\u2014', '-').Replace("\u2026", "...").Replace('\u00A0', ' ')
                .Replace("\r", "");
        }

        /// <summary>The game's own font, borrowed by PhoneUI; text uses TMP's default until then.</summary>
        internal static TMP_FontAsset Font;

        // ---- Builders ----
        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            go.layer = parent != null ? parent.gameObject.layer : 5;
            return rt;
        }

        internal static Image Img(Transform parent, string name, Color color, bool raycast = false)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, float size = 14f, Color? color = null,
            TextAlignmentOptions align = TextAlignmentOptions.Left, FontStyles style = FontStyles.Normal)
        {
            var t = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            t.richText = true;
            t.text = text;
            t.fontSize = size;
            t.color = color ?? TextMain;
            t.alignment = align;
            t.fontStyle = style;
            t.enableWordWrapping = true;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Preferred width and height and flexible width for the layout; -1 leaves one unset.</summary>
        internal static LayoutElement Size(GameObject go, float width = -1f, float height = -1f, float flex = -1f)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            le.flexibleWidth = flex;
            return le;
        }

        internal static HorizontalLayoutGroup HLayout(GameObject go, float spacing = 0f, bool expand = false)
        {
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = expand;
            h.childForceExpandHeight = false;
            h.childAlignment = TextAnchor.MiddleLeft;
            return h;
        }

        /// <summary>A column with padding left, right, top, bottom and child spacing; it grows to its children's height.</summary>
        internal static VerticalLayoutGroup VLayout(GameObject go, int left = 0, int right = 0, int top = 0, int bottom = 0, float spacing = 0f)
        {
            var v = go.AddComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset(left, right, top, bottom);
            v.spacing = spacing;
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            v.childAlignment = TextAnchor.UpperLeft;
            return v;
        }

        /// <summary>Fills the parent, inset by left, top, right and bottom.</summary>
        internal static void Stretch(RectTransform rt, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Places a rect at x, y from the parent's top-left corner, w by h.</summary>
        internal static void PlaceTL(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>Registers go as a control: PhoneUI hit-tests its rect, tints target on hover and runs action on a tap.</summary>
        internal static Clickable MakeButton(GameObject go, Graphic target, Action action)
        {
            var c = new Clickable
            {
                Rect = go.GetComponent<RectTransform>(),
                Target = target,
                BaseColor = target != null ? target.color : Color.white,
                Action = action,
                InContent = BuildingContent,
            };
            // A control catches the pointer, so clicks on it don't fall through to the game.
            if (target != null) target.raycastTarget = true;
            Clickables.Add(c);
            return c;
        }

        /// <summary>A progress bar: a track of the given height filled to frac in color.</summary>
        internal static void Bar(Transform parent, float frac, Color color, float height = 6f)
        {
            var track = Img(parent, "Bar", Track);
            Size(track.gameObject, -1f, height);
            var fill = Img(track.transform, "Fill", color).rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
        }

        /// <summary>Five stars of the given size; as many as the rounded rating are gold.</summary>
        internal static void Stars(Transform parent, float rating, float size)
        {
            var row = Rect("Stars", parent);
            HLayout(row.gameObject, 1f);
            Size(row.gameObject, size * 5f + 4f, size);
            int full = Mathf.RoundToInt(Mathf.Clamp(rating, 0f, 5f));
            for (int i = 0; i < 5; i++)
            {
                var s = Img(row, "Star", i < full ? Gold : Track);
                s.sprite = StarSprite;
                s.preserveAspect = true;
                Size(s.gameObject, size, size);
            }
        }

        static Sprite _circle;
        /// <summary>A white disc, made once.</summary>
        internal static Sprite Circle()
        {
            if (_circle != null) return _circle;
            _circle = Shape(64, (x, y) => x * x + y * y <= 1f);
            return _circle;
        }

        internal static Sprite StarSprite;

        /// <summary>A white five-pointed star on a size by size texture.</summary>
        internal static Sprite MakeStar(int size)
        {
            return Shape(size, (x, y) =>
            {
                // Inside when the radius is under the star's edge at this angle (outer 1, inner 0.42).
                float a = Mathf.Atan2(x, y) * Mathf.Rad2Deg;
                float seg = Mathf.Repeat(a, 72f) / 36f;             // 0 at a point, 1 between points
                float t = seg <= 1f ? seg : 2f - seg;
                float edge = Mathf.Lerp(1f, 0.42f, t);
                return Mathf.Sqrt(x * x + y * y) <= edge;
            });
        }

        static Sprite Shape(int n, Func<float, float, bool> inside)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                    px[y * n + x] = inside(fx, fy) ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            tex.SetPixels32(px);
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(tex, new UnityEngine.Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        // ---- Art beside the plug-in ----
        /// <summary>The theme's own shell and glass art; PhoneUI falls back to shell.png and glass.png.</summary>
        internal static string ShellFile => "shell_" + _theme.ToLowerInvariant() + ".png";
        internal static string GlassFile => "glass_" + _theme.ToLowerInvariant() + ".png";

        static string ArtDir
        {
            get
            {
                try { return Path.GetDirectoryName(typeof(UiKit).Assembly.Location) ?? ""; }
                catch { return ""; }
            }
        }

        /// <summary>Reads file (a PNG in the plug-in's folder) into a sprite at scale x 100 pixels per
        /// unit; null when the file is absent or can't be decoded.</summary>
        internal static Sprite LoadSprite(string file, float scale, bool mipmaps)
        {
            if (string.IsNullOrEmpty(file)) return null;
            string path = Path.Combine(ArtDir, file);
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f * scale);
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        /// <summary>LoadSprite once per file; a missing file is remembered as null.</summary>
        internal static Sprite Cached(string file, bool mipmaps = false)
        {
            string key = file + (mipmaps ? "|m" : "");
            if (_cache.TryGetValue(key, out var s)) return s;
            try { s = LoadSprite(file, 1f, mipmaps); } catch { s = null; }
            _cache[key] = s;
            return s;
        }
    }
}
