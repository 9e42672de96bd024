using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Inventory;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppSystem.Reflection;
using Nivalis.Locale.UI;

namespace NivalisPhone
{
    internal static partial class Apps
    {
        internal static RectTransform Card(RectTransform parent, Action onClick, bool highlight = false)
        {
            var img = UiKit.Img(parent, "Card", highlight ? UiKit.CardHi : UiKit.Card, onClick != null);
            RectTransform rt = img.rectTransform;
            UiKit.VLayout(rt.gameObject, 14, 12, 10, 12, 6);
            // left accent stripe - full height
            var stripe = UiKit.Img(rt, "Stripe", highlight ? UiKit.Gold : UiKit.GoldDim, false);
            RectTransform s = stripe.rectTransform;
            s.anchorMin = new Vector2(0, 0); s.anchorMax = new Vector2(0, 1); s.pivot = new Vector2(0, .5f);
            s.sizeDelta = new Vector2(3, 0); s.anchoredPosition = Vector2.zero;
            var le = stripe.gameObject.AddComponent<LayoutElement>(); le.ignoreLayout = true;
            if (onClick != null) UiKit.MakeButton(rt.gameObject, img, onClick);
            return rt;
        }

        public static void Note(RectTransform parent, string text)
        {
            UiKit.Text(Card(parent, null), text, 17f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }

        // -------------------------------------------------- layout

        // horizontal layout helper
        internal static RectTransform Row(Transform parent, float spacing = 8f)
        {
            RectTransform r = UiKit.Rect("Row", parent);
            UiKit.HLayout(r.gameObject, spacing, false);
            return r;
        }

        // quest-number badge: gold diamond, optional number in the middle
        internal static void Diamond(Transform parent, string label, float size, bool filled)
        {
            RectTransform holder = UiKit.Rect("Diamond", parent);
            UiKit.Size(holder.gameObject, size + 8, size + 8, -1);
            var outer = UiKit.Img(holder, "Outer", UiKit.Gold, false);
            outer.rectTransform.sizeDelta = new Vector2(size * .72f, size * .72f);
            outer.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            if (!filled)
            {
                var inner = UiKit.Img(holder, "Inner", UiKit.Inner, false);
                inner.rectTransform.sizeDelta = new Vector2(size * .72f - 4, size * .72f - 4);
                inner.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            }
            if (!string.IsNullOrEmpty(label))
            {
                UiKit.Stretch(UiKit.Text(holder, label, size * .42f, filled ? UiKit.Ink : UiKit.Gold,
                    TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            }
        }

        // ---------------------------------------------------------------- quests

        // strip [bracketed] tags and trim
        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = Regex.Replace(s, @"\[[^\]]*\]", "");
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }

        // progress value of a line as text; booleans show nothing
        private static string ValueText(Il2CppSystem.Object v)
        {
            if (v == null) return null;
            try
            {
                if (v.GetIl2CppType().FullName == "System.Boolean") return null;
                string s = v.ToString();
                if (string.IsNullOrWhiteSpace(s) || s == "True" || s == "False") return null;
                return Progress(s);
            }
            catch { return null; }
        }

        // accepts the plain numbers and the "(0/0)" shape quest inputs use in the game
        // rejects type names and huge serialized numbers like 1.79769313486231E+308
        internal static string Progress(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            var m = Regex.Match(s, @"^\(?\s*(-?\d+(?:\.\d+)?)\s*[,/]\s*(-?\d+(?:\.\d+)?)\s*\)?$");
            if (m.Success)
            {
                double a = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                double b = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (a < 0 || b <= 0 || b > 100000 || a > b * 10) return null;
                return a.ToString("0.##") + "/" + b.ToString("0.##");
            }
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
                return v < 0 || v > 1000000 ? null : s;
            if (s.StartsWith("(") || s.Contains("E+") || s.Length > 24) return null;
            return s;
        }

        internal class QuestInfo
        {
            public RuntimeQuest Rq;
            public Quest Quest;
            public string Guid;
            public string Title, Owner, Dist;
            public int Num;
            public bool GamePinned;
            public readonly List<(string label, string value, string desc)> Lines = new List<(string, string, string)>();
        }

        // the active quests the game displays, with their open objective lines
        public static List<QuestInfo> GatherQuests(Dictionary<IntPtr, ActiveJournalEntryItem> hud)
        {
            var list = new List<QuestInfo>();
            var qm = S.Get<QuestManager>();
            if (qm == null) return list;
            foreach (var kv in qm._activeQuests)
            {
                RuntimeQuest rq = kv.Value;
                if (rq == null || rq.Quest == null) continue;
                bool shown = true;
                try { shown = QuestManager.IsQuestDisplayed(rq); } catch { }
                if (!shown) continue;

                hud.TryGetValue(rq.Pointer, out ActiveJournalEntryItem item);
                var q = new QuestInfo { Rq = rq, Quest = rq.Quest, GamePinned = Pinned(rq) };
                q.Guid = Safe(() => rq.Quest.Guid, null) ?? Safe(() => rq.Quest.name, "");
                try { q.Num = rq.QuestNumber; } catch { }
                q.Title = Safe(() => item?.TitleText?.text, null)
                          ?? Safe(() => rq.Quest.Title, "Quest");
                q.Owner = Safe(() => rq.Quest.Owner?.DisplayedName, null);
                string dist = Safe(() => item?.distance?.text, null);
                q.Dist = string.IsNullOrWhiteSpace(dist) || dist.Trim() == "-" ? null : dist.Trim();

                // preferred: read the journal item's own progress lines, so it's the exact same "(0/0)" the game prints
                if (item != null && item._lines != null)
                {
                    for (int i = 0; i < item._lines.Count; i++)
                    {
                        ActiveJournalEntryItem.ProgressLineData pl = item._lines[i];
                        if (pl.IsCompleted) continue;
                        string label = Clean(pl.Label);
                        if (label == null) continue;
                        string value = ValueText(pl.Value);
                        string desc = Clean(pl.Description);
                        q.Lines.Add((label, value, desc));
                    }
                }

                // fallback: walk the quest's own sub-quests
                if (q.Lines.Count == 0 && rq.ActiveSubQuests != null)
                {
                    for (int i = 0; i < rq.ActiveSubQuests.Count; i++)
                    {
                        RuntimeQuest.SubQuestTrackerPair pair = rq.ActiveSubQuests[i];
                        SubQuest sq = pair.SubQuest;
                        if (sq == null) continue;
                        string label = Clean(Safe(() => sq.ProgressText, null)) ?? Clean(Safe(() => sq.GetTitleText(), null));
                        if (label == null) continue;
                        string value = null;
                        try { SubQuest.ProgressDisplayInfo p = pair.Tracker?.CurrentProgress; if (p != null) value = ValueText(p.Value); } catch { }
                        q.Lines.Add((label, value, null));
                    }
                }
                q.Rq = rq;
                list.Add(q);
                q.Lines.TrimExcess();
                LastUpdate(rq);
            }
            // pinned here first, then pinned in the game, then the most recently updated
            return list.OrderByDescending(q => Pins.Has(q.Guid)).ThenByDescending(q => q.GamePinned).ThenByDescending(q => LastUpdate(q.Rq)).ToList();
        }

        public static void BuildQuests(PhoneUI ui, RectTransform content, Dictionary<IntPtr, ActiveJournalEntryItem> hud)
        {
            List<QuestInfo> quests = GatherQuests(hud);
            if (quests.Count == 0)
            {
                Note(content, "<color=" + UiKit.DimHex + ">No active quests right now.</color>");
                return;
            }
            if (Pins.Count == 0)
            {
                UiKit.Text(Card(content, null), $"<color={UiKit.DimHex}>Tip: hit</color> <color={UiKit.GoldHex}>PIN</color> " +
                    $"<color={UiKit.DimHex}>to keep a quest on screen while the phone is away.</color>",
                    14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
            foreach (var q in quests)
            {
                Quest quest = q.Quest;
                bool pinned = Pins.Has(q.Guid);
                RectTransform card = Card(content, () =>
                {
                    ui.CloseAndRun(() => InGameMenuUi.Instance.OpenJournalOnQuest(quest));
                }, pinned);
                // header
                RectTransform head = Row(card, 8);
                Diamond(head, q.Num > 0 ? q.Num.ToString() : "", 30f, false);
                RectTransform titles = UiKit.Rect("Titles", head);
                UiKit.VLayout(titles.gameObject, 0, 0, 0, 0, 0);
                UiKit.Size(titles.gameObject, -1, -1, 1);
                UiKit.Text(titles, q.Title, 19f, UiKit.Accent, TextAlignmentOptions.Left, FontStyles.Bold);
                string meta = q.Owner ?? "";
                if (q.Dist != null) meta = meta.Length > 0 ? meta + "  ·  " + q.Dist : q.Dist;
                if (meta.Length > 0) UiKit.Text(titles, meta, 14f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);

                // pin chip on the right of the header
                Color slotColor = Pins.ColorOf(q.Guid);
                UnityEngine.UI.Image pin = UiKit.Img(head, "Pin", pinned ? slotColor : UiKit.Cell, true);
                UiKit.Size(pin.gameObject, 58, 26);
                TMPro.TextMeshProUGUI pt = UiKit.Text(pin.transform, pinned ? $"PIN {Pins.Index(q.Guid) + 1}"
                    : Pins.Count >= 3 ? "FULL" : "PIN", 11, pinned ? UiKit.Ink : (Pins.Count >= 3 ? UiKit.TextDim : UiKit.Gold), TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(pt.rectTransform);
                pt.characterSpacing = 1f;
                string guid = q.Guid;
                UiKit.MakeButton(pin.gameObject, pin, () => { Pins.Toggle(guid); ui.RefreshNow(false); });

                // objectives
                foreach (var line in q.Lines)
                    Objective(card, line.label, line.value, line.desc);

                if (q.Lines.Count == 0)
                {
                    UiKit.Text(card, "Check the journal for the next step", 15f, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }
        }

        private static void Objective(Transform card, string label, string value, string desc)
        {
            if (string.IsNullOrEmpty(label)) return;
            RectTransform row = Row(card, 8);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            // small gold diamond bullet
            RectTransform pad = UiKit.Rect("Pad", row);
            UiKit.Size(pad.gameObject, 4, 4);
            RectTransform bp = UiKit.Rect("Bullet", row);
            UiKit.Size(bp.gameObject, 12, 20);
            var bullet = UiKit.Img(bp, "D", UiKit.GoldDim, false);
            bullet.rectTransform.sizeDelta = new Vector2(8, 8);
            bullet.rectTransform.anchoredPosition = new Vector2(0, 0);
            bullet.rectTransform.localEulerAngles = new Vector3(0, 0, 45);

            RectTransform titles = UiKit.Rect("T", row);
            UiKit.VLayout(titles.gameObject, 0, 0, 0, 0, 0);
            UiKit.Size(titles.gameObject, -1, -1, 1);
            UiKit.Text(titles, label, 16f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            if (!string.IsNullOrEmpty(desc) && desc != label)
                UiKit.Text(titles, desc, 13f, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            if (!string.IsNullOrEmpty(value))
            {
                TMPro.TextMeshProUGUI vt = UiKit.Text(row, value, 16f, UiKit.Gold, TextAlignmentOptions.TopRight, FontStyles.Bold);
                UiKit.Size(vt.gameObject, 52, -1);
            }
        }

        private static bool Pinned(RuntimeQuest q) { try { return q.Pinned; } catch { return false; } }
        private static int LastUpdate(RuntimeQuest q) { try { return q.LastUpdateTime; } catch { return 0; } }
    }
}
