/*
 * Builds the quest page of the phone. GatherQuests reads every active quest from the quest manager
 * and looks up its HUD journal entry in the dictionary, which is keyed by quest pointer. It turns
 * each quest into a QuestInfo with a title, owner, area, distance and open objective lines, and
 * returns them in display order. BuildQuests then draws one card per QuestInfo, with a pin button
 * on each. Area names come from a scene-index map kept in a static field, and objective text
 * passes through Clean, ValueText and Progress so bracketed text, booleans and implausible numbers
 * stay off the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Ai;

namespace NivalisPhone
{
    // apps, information
    internal static partial class Apps
    {
        // card with a message on it
        public static void Note(RectTransform parent, string text)
        {
            // The card gets no click action, so it is a plain message panel that only holds the
            // text.
            UiKit.Text(Card(parent, null), text, 17f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
        }

        // horizontal row
        internal static RectTransform Row(Transform parent, float spacing = 8f)
        {
            var r = UiKit.Rect("Row", parent);
            UiKit.HLayout(r.gameObject, spacing, false);
            return r;
        }

        // a gold diamond with a number in it
        internal static void Diamond(Transform parent, string label, float size, bool filled = false)
        {
            var bg = UiKit.Rect("Diamond", parent);
            UiKit.Size(bg.gameObject, size + 8f, size + 8f);
            var outer = UiKit.Img(bg, "Outer", UiKit.Gold);
            // The holder is 8 larger than size so the rotated square's corners have room. A square
            // of size times 0.72 turned 45 degrees spans about size across its diagonal: for size
            // 30 the square is 21.6 and reaches about 30.5 corner to corner.
            outer.rectTransform.sizeDelta = new Vector2(size * 0.72f, size * 0.72f);
            outer.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            if (!filled)
            {
                // An outlined diamond is a second square, 4 smaller, drawn in the Inner color over
                // the gold one, which leaves a 2-wide gold border on each side.
                var inner = UiKit.Img(bg, "Inner", UiKit.Inner);
                inner.rectTransform.sizeDelta = new Vector2(size * 0.72f - 4f, size * 0.72f - 4f);
                inner.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            }
            if (!string.IsNullOrEmpty(label))
            {
                // The label is dark on a filled diamond and gold on an outlined one, sized at 42
                // percent of size.
                var t = UiKit.Text(bg, label, size * 0.42f, filled ? UiKit.Ink : UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(t.rectTransform);
            }
        }

        // clean text
        private static string Clean(string s)
        {
            // Returns null for blank input or when nothing is left, so callers can chain it with
            // ??. Text in square brackets is removed together with the brackets, so "[x]Find the
            // key" becomes "Find the key".
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\[[^\]]*\]", "").Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// Turns an objective's boxed value into display text, or null when it should be hidden.
        /// Booleans never show, whether boxed as Boolean or as the strings True and False, and any
        /// failure while reading the object also gives null. Everything else goes through Progress.
        /// </summary>
        private static string ValueText(Il2CppSystem.Object v)
        {
            if (v == null) return null;
            try
            {
                if (v.GetIl2CppType().FullName == "System.Boolean") return null;
                string t = v.ToString();
                if (string.IsNullOrWhiteSpace(t) || t == "True" || t == "False") return null;
                return Progress(t);
            }
            catch { return null; }
        }

        // keep progress readable
        internal static string Progress(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // A pair such as "(3, 5)" or "2.50/4" is rewritten as "3/5" or "2.5/4", parsed with
            // the invariant culture so the dot is always the decimal point. The pair is dropped
            // when the first number is negative, when the second is 0 or less or above 100000, or
            // when the first is more than ten times the second, so "60/5" gives null.
            var pair = System.Text.RegularExpressions.Regex.Match(s, @"^\(?\s*(-?\d+(?:\.\d+)?)\s*[,/]\s*(-?\d+(?:\.\d+)?)\s*\)?$");
            if (pair.Success)
            {
                double a = double.Parse(pair.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                double b = double.Parse(pair.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (a < 0 || b <= 0 || b > 100000 || a > b * 10) return null;
                return FormattableString.Invariant($"{a:0.##}/{b:0.##}");
            }
            // A lone number is kept exactly as written when it lies from 0 to 1000000, so "42"
            // stays "42" and "1500000" gives null.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n))
                return n < 0 || n > 1000000 ? null : s;
            // Other text is dropped when it starts with a parenthesis, contains scientific
            // notation or runs past 24 characters; anything else is shown as is.
            if (s.StartsWith("(") || s.Contains("E+") || s.Length > 24) return null;
            return s;
        }

        /// <summary>
        /// Maps scene index to world location; filled on demand by LocForScene.
        /// </summary>
        private static Dictionary<int, WorldLocation> _locByScene;

        private static WorldLocation LocForScene(int idx)
        {
            // The map is rebuilt whenever it is empty, so a search that found nothing is repeated
            // on the next call rather than remembered as a miss.
            if (_locByScene == null || _locByScene.Count == 0)
            {
                _locByScene = new Dictionary<int, WorldLocation>();
                try
                {
                    // FindObjectsOfTypeAll also returns objects that are not active in a scene.
                    // World locations claim their own scene index first, and the first one found
                    // for an index wins.
                    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<WorldLocation>()))
                    {
                        var w = o.TryCast<WorldLocation>();
                        if (w == null) continue;
                        int s = -1;
                        try { s = w.SceneIndex; } catch { }
                        if (s >= 0 && !_locByScene.ContainsKey(s)) _locByScene[s] = w;
                    }
                    // Portal keys only fill scene indices that no world location claimed, mapping
                    // each index to the portal's target location.
                    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<PortalKey>()))
                    {
                        var p = o.TryCast<PortalKey>(); if (p == null) continue;
                        int s = -1; WorldLocation w = null;
                        try { s = p.SceneIndex; w = p.TargetLocation; } catch { }
                        if (s >= 0 && w != null && !_locByScene.ContainsKey(s)) _locByScene[s] = w;
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning("Quest areas: " + e.Message); }
            }
            // An index with no entry gives null.
            _locByScene.TryGetValue(idx, out var loc);
            return loc;
        }

        // area of a quest
        internal static (string, bool) QuestArea(RuntimeQuest rq)
        {
            // Collects the quest's target scene indices from TargetLocations, and reads
            // DebugTargetLocations only when that gave none.
            var scenes = new List<int>();
            try
            {
                var en = rq.TargetLocations?.GetEnumerator();
                // The enumerator is cast to the Il2Cpp IEnumerator to reach MoveNext, while
                // Current is read from the original typed enumerator. Entries without a value are
                // skipped.
                var it = en?.TryCast<Il2CppSystem.Collections.IEnumerator>();
                while (it != null && it.MoveNext())
                {
                    var e = en.Current;
                    try { if (e.HasValue) scenes.Add(e.sceneIndex); } catch { }
                }
            }
            catch { }
            if (scenes.Count == 0)
            {
                try
                {
                    var dbg = rq.DebugTargetLocations;
                    for (int i = 0; dbg != null && i < dbg.Count; i++)
                        if (dbg[i].HasValue) scenes.Add(dbg[i].sceneIndex);
                }
                catch { }
            }

            // Returns the first location whose scene is loaded, flagged true. Failing that it
            // returns the first location that resolved at all, flagged false, and with none it
            // returns (null, false). Scene indices with no known location are skipped.
            WorldLocation first = null;
            foreach (int s in scenes)
            {
                var loc = LocForScene(s);
                if (loc == null) continue;
                bool here = false;
                try { here = loc.SceneIsLoaded; } catch { }
                if (here) return (Safe(() => loc.DisplayName, null), true);
                if (first == null) first = loc;
            }
            if (first != null) return (Safe(() => first.DisplayName, null), false);
            return (null, false);
        }

        /// <summary>
        /// Holds one quest card's data. Guid is the key the phone pins use, and each entry in Lines
        /// is a label, value and description for one open objective; the value and description may
        /// be null.
        /// </summary>
        internal class QuestInfo
        {
            public RuntimeQuest Rq;
            public Nivalis.Quest Quest;
            public string Guid;
            public string Title;
            public string Owner;
            public string Dist;
            public string Area;
            /// <summary>
            /// Num is the game's quest number, drawn inside the card's diamond only when it is
            /// above 0.
            /// </summary>
            public int Num;
            public bool GamePinned;
            public bool AreaHere;
            public readonly List<(string label, string value, string desc)> Lines =
                new List<(string, string, string)>();
        }

        public static List<QuestInfo> GatherQuests(Dictionary<IntPtr, ActiveJournalEntryItem> hud)
        {
            var list = new List<QuestInfo>();
            var qm = S.Get<QuestManager>();
            // Without a quest manager an empty list is returned and Pins.Prune is not called.
            if (qm == null) return list;
            // Ids are collected for every active quest before the display filter, so quests that
            // are active but hidden still count as live when passed to Pins.Prune.
            var liveGuids = new HashSet<string>();

            foreach (var kv in qm._activeQuests)
            {
                var rq = kv.Value;
                if (rq == null || rq.Quest == null) continue;
                // The quest's Guid is the id, with the object name as the fallback and an empty
                // string when both fail.
                string g = Safe(() => rq.Quest.Guid, null) ?? Safe(() => ((UnityEngine.Object)rq.Quest).name, "");
                if (!string.IsNullOrEmpty(g)) liveGuids.Add(g);

                bool shown = true;
                try { shown = QuestManager.IsQuestDisplayed(rq); } catch { }
                if (!shown) continue;

                // The HUD entry is optional. Without one, item stays null and the title, distance
                // and objective lines fall back to the quest's own data.
                hud.TryGetValue(rq.Pointer, out var item);
                var info = new QuestInfo { Rq = rq, Quest = rq.Quest, GamePinned = Pinned(rq) };
                info.Guid = Safe(() => rq.Quest.Guid, null) ?? Safe(() => ((UnityEngine.Object)rq.Quest).name, "");
                try { info.Num = rq.QuestNumber; } catch { }
                info.Title = Safe(() => item?.TitleText?.text, null) ?? Safe(() => rq.Quest.Title, "Quest");
                info.Owner = Safe(() => rq.Quest.Owner?.DisplayedName, null);
                try { var a = QuestArea(rq); info.Area = a.Item1; info.AreaHere = a.Item2; } catch { }
                string d = Safe(() => item?.distance?.text, null);
                // A blank distance or a lone dash counts as no distance.
                info.Dist = (string.IsNullOrWhiteSpace(d) || d.Trim() == "-") ? null : d.Trim();

                // HUD lines come first. Completed ones are skipped, and so are lines whose label
                // cleans to nothing.
                if (item != null && item._lines != null)
                {
                    for (int i = 0; i < item._lines.Count; i++)
                    {
                        var ln = item._lines[i];
                        if (ln.IsCompleted) continue;
                        string label = Clean(ln.Label);
                        if (label != null) info.Lines.Add((label, ValueText(ln.Value), Clean(ln.Description)));
                    }
                }
                // Active sub-quests are read only when the HUD gave no lines. Each is labelled by
                // its progress text, or by its title when that is empty, and the tracker's current
                // progress becomes the value.
                if (info.Lines.Count == 0 && rq.ActiveSubQuests != null)
                {
                    var pairs = rq.ActiveSubQuests;
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        var pair = pairs[i];
                        var sq = pair.SubQuest;
                        if (sq == null) continue;
                        string label = Clean(Safe(() => sq.ProgressText, null)) ?? Clean(Safe(() => sq.GetTitleText(), null));
                        if (label == null) continue;
                        string val = null;
                        try { var prog = pair.Tracker?.CurrentProgress; if (prog != null) val = ValueText(prog.Value); } catch { }
                        info.Lines.Add((label, val, null));
                    }
                }

                info.Rq = rq;
                list.Add(info);
                info.Lines.TrimExcess();
                LastUpdate(rq);
            }

            Pins.Prune(liveGuids);
            // Descending order on booleans puts true first. Phone-pinned quests therefore lead,
            // then quests pinned in the game, then the higher LastUpdateTime.
            return list
                .OrderByDescending(q => Pins.Has(q.Guid))
                .ThenByDescending(q => q.GamePinned)
                .ThenByDescending(q => LastUpdate(q.Rq))
                .ToList();
        }

        /// <summary>
        /// Draws the quest page from GatherQuests, so pins are pruned against the active quests
        /// every time this runs.
        /// </summary>
        public static void BuildQuests(PhoneUI ui, RectTransform content, Dictionary<IntPtr, ActiveJournalEntryItem> hud)
        {
            var quests = GatherQuests(hud);
            if (quests.Count == 0) { Note(content, $"<color={UiKit.DimHex}>No active quests right now.</color>"); return; }

            // The pin tip shows only while nothing is pinned.
            if (Pins.Count == 0)
            {
                UiKit.Text(Card(content, null), $"<color={UiKit.DimHex}>Tip: hit</color> <color={UiKit.GoldHex}>PIN</color> <color={UiKit.DimHex}>to keep a quest on screen while the phone is away.</color>",
                    14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }

            foreach (var q in quests)
            {
                var quest = q.Quest;
                bool pinned = Pins.Has(q.Guid);
                // Tapping a card closes the phone and opens the game journal on this quest. Pinned
                // quests get a gold accent and the others cyan.
                var card = Card(content, () => ui.CloseAndRun(() => InGameMenuUi.Instance.OpenJournalOnQuest(quest)),
                    pinned ? SecGold : SecCyan);

                var head = Row(card, 8f);

                Diamond(head, q.Num > 0 ? q.Num.ToString() : "", 30f, false);
                var titles = UiKit.Rect("Titles", head);
                UiKit.VLayout(titles.gameObject, 0, 0, 0, 0, 0f);
                UiKit.Size(titles.gameObject, -1, -1, 1f);
                UiKit.Text(titles, q.Title, 19f, UiKit.Accent, TextAlignmentOptions.Left, FontStyles.Bold);
                // The meta line joins owner, area and distance with dots and skips empty parts.
                // Owner "Chef", area "Docks" not loaded and distance "120m" give "Chef · GO TO
                // DOCKS · 120m", with the area in white. A loaded area reads "DOCKS (HERE)" in
                // gold.
                string meta = q.Owner ?? "";
                if (q.Area != null)
                    meta = (meta.Length > 0 ? meta + "  ·  " : "") +
                        (q.AreaHere ? $"<color={UiKit.GoldHex}>{q.Area.ToUpperInvariant()} (HERE)</color>" : "<color=#ffffff>GO TO " + q.Area.ToUpperInvariant() + "</color>");
                if (q.Dist != null) meta = meta.Length > 0 ? meta + "  ·  " + q.Dist : q.Dist;
                if (meta.Length > 0)
                    UiKit.Text(titles, meta, 14f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);

                // pin button
                var tint = Pins.ColorOf(q.Guid);
                var pin = UiKit.Img(head, "Pin", pinned ? tint : UiKit.Cell, true);
                UiKit.Size(pin.gameObject, 58f, 26f);
                // A pinned quest's button shows its 1-based slot, such as PIN 2. Once three quests
                // are pinned, unpinned quests read FULL in dim text; otherwise they read PIN.
                var pt = UiKit.Text(pin.transform, pinned ? $"PIN {Pins.Index(q.Guid) + 1}" : (Pins.Count >= Pins.Max ? "FULL" : "PIN"), 11f, pinned ? UiKit.Ink : (Pins.Count >= Pins.Max ? UiKit.TextDim : UiKit.Gold), TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(pt.rectTransform); pt.characterSpacing = 1f;
                string gid = q.Guid;
                // The button toggles this quest's id and redraws the page straight away.
                UiKit.MakeButton(pin.gameObject, pin, () => { Pins.Toggle(gid); ui.RefreshNow(); });
                foreach (var item in q.Lines) Objective(card, item.label, item.value, item.desc);
                // A quest with no readable objectives gets a line pointing to the journal instead.
                if (q.Lines.Count == 0)
                    UiKit.Text(card, "Check the journal for the next step", 15f, UiKit.TextDim, TextAlignmentOptions.TopLeft);
            }
        }

        /// <summary>
        /// Draws one objective row. A small rotated gold square serves as the bullet, a flexible
        /// column holds the label and, when it differs, the description, and a fixed 52-wide column
        /// on the right holds the value when there is one.
        /// </summary>
        private static void Objective(Transform card, string label, string value, string desc)
        {
            if (string.IsNullOrEmpty(label)) return;
            var row = Row(card, 8f);
            // Upper-left alignment keeps the bullet and the value level with the label's first
            // line when the description adds lines below it.
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            UiKit.Size(UiKit.Rect("Pad", row).gameObject, 4f, 4f);
            var bullet = UiKit.Rect("Bullet", row);
            UiKit.Size(bullet.gameObject, 12, 20);
            var dot = UiKit.Img(bullet, "D", UiKit.GoldDim);
            dot.rectTransform.sizeDelta = new Vector2(8, 8);
            dot.rectTransform.anchoredPosition = new Vector2(0, 0);
            dot.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            var texts = UiKit.Rect("T", row);
            UiKit.VLayout(texts.gameObject, 0, 0, 0, 0, 0f);
            UiKit.Size(texts.gameObject, -1, -1, 1f);
            UiKit.Text(texts, label, 16f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(desc) && desc != label)
                UiKit.Text(texts, desc, 13f, UiKit.TextDim, TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(value))
                UiKit.Size(UiKit.Text(row, value, 16f, UiKit.Gold, TextAlignmentOptions.TopRight, FontStyles.Bold).gameObject, 52f, -1);
        }

        /// <summary>
        /// Property reads are wrapped so that a quest whose read fails counts as unpinned and as
        /// last updated at 0, which sorts it last.
        /// </summary>
        private static bool Pinned(RuntimeQuest q) { try { return q.Pinned; } catch { return false; } }
        private static int LastUpdate(RuntimeQuest q) { try { return q.LastUpdateTime; } catch { return 0; } }
    }
}
