/*
 * Defines the shared look of the phone pages: six accent colors, a section header and two card
 * variants. A header is a bold title with an optional dim subtitle over a thin rule in the accent
 * color. Both cards are vertical layouts with a stripe pinned to their left edge outside the
 * layout, and they become buttons only when given a click action.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    // apps, touch up views
    internal static partial class Apps
    {
        // colors
        internal static readonly Color SecRed = new Color(1f, 0.33f, 0.36f);
        internal static readonly Color SecGold = new Color(1f, 0.78f, 0.25f);
        internal static readonly Color SecCyan = new Color(0.2f, 0.85f, 1f);
        internal static readonly Color SecGreen = new Color(0.35f, 0.95f, 0.5f);
        internal static readonly Color SecPurple = new Color(0.72f, 0.5f, 1f);
        internal static readonly Color SecPink = new Color(1f, 0.42f, 0.78f);

        // section title
        internal static void Section(RectTransform parent, string title, Color accent, string sub = null)
        {
            var header = UiKit.Rect("Section", parent);
            UiKit.VLayout(header.gameObject, 4, 4, 10, 2, 3f);
            var t = UiKit.Text(header, "<b>" + title + "</b>" +
                (sub != null ? $"  <size=80%><color={UiKit.DimHex}>{sub}</color></size>" : ""),
                13f, accent, TextAlignmentOptions.Left);
            t.characterSpacing = 3f;
            // The rule is the accent color at 55 percent opacity and 2 high.
            var rule = UiKit.Img(header, "Rule", new Color(accent.r, accent.g, accent.b, 0.55f));
            UiKit.Size(rule.gameObject, -1f, 2f);
        }

        // card with a left accent stripe
        internal static RectTransform Card(RectTransform parent, Action onClick, bool highlight = false)
        {
            // The highlight flag picks both the background and the color of a 3-wide stripe, gold
            // or dim gold.
            var img = UiKit.Img(parent, "Card", highlight ? UiKit.CardHi : UiKit.Card, onClick != null);
            var tr = img.rectTransform;
            UiKit.VLayout(tr.gameObject, 14, 12, 10, 12, 6f);

            // accent stripe
            var st = UiKit.Img(tr, "Stripe", highlight ? UiKit.Gold : UiKit.GoldDim);
            var str = st.rectTransform;
            // The anchors stretch the stripe over the card's full height along its left edge.
            // ignoreLayout keeps the vertical layout from placing it among the card's children.
            str.anchorMin = new Vector2(0, 0);
            str.anchorMax = new Vector2(0, 1);
            str.pivot = new Vector2(0, 0.5f);
            str.sizeDelta = new Vector2(3f, 0);
            str.anchoredPosition = Vector2.zero;
            st.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            if (onClick != null) UiKit.MakeButton(tr.gameObject, img, onClick);
            return tr;
        }

        // plain card without a click action: highlighted, or themed in color; padding false drops the inner padding
        internal static RectTransform Card(RectTransform parent, bool highlight = false, Color? color = null, bool padding = true)
        {
            var tr = color.HasValue ? Card(parent, null, color.Value) : Card(parent, null, highlight);
            if (!padding) tr.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(0, 0, 0, 0);
            return tr;
        }

        // themed card
        internal static RectTransform Card(RectTransform parent, Action onClick, Color accent)
        {
            // The themed card tints the base card color 7 percent toward the accent and uses a
            // 4-wide stripe in the accent color itself.
            var img = UiKit.Img(parent, "Card", Color.Lerp(UiKit.Card, accent, 0.07f), onClick != null);
            var tr = img.rectTransform;
            UiKit.VLayout(tr.gameObject, 14, 12, 10, 12, 6f);

            var st = UiKit.Img(tr, "Stripe", accent);
            var str = st.rectTransform;
            str.anchorMin = new Vector2(0, 0);
            str.anchorMax = new Vector2(0, 1);
            str.pivot = new Vector2(0, 0.5f);
            str.sizeDelta = new Vector2(4f, 0);
            str.anchoredPosition = Vector2.zero;
            st.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            if (onClick != null) UiKit.MakeButton(tr.gameObject, img, onClick);
            return tr;
        }
    }
}
