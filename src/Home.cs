/*
 * Builds the phone's lock screen and Home screen by appending UiKit elements to a caller-supplied
 * content RectTransform, in the order they are created. BuildLock adds a clock and day line, bill,
 * restock and harvest alerts, a music card, up to five notifications and an unlock hint, and
 * stores the clock label in LockClock. Build adds a spacer, the widget strip and the app grid in
 * rows of Columns, then up to four notifications with a CLEAR button. Icon builds each grid cell
 * and wires its tile to the app's Open action. Most reads of game data sit in empty catch blocks,
 * so a failing source leaves its default value instead of stopping the build.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    /// <summary>
    /// The lock screen and Home screen. Deliberately no dock.
    ///
    /// The grid simply grows a row at a time until every app fits, so every
    /// app is always visible.
    /// </summary>
    internal static class Home
    {
        /// <summary>Grid width: four columns.</summary>
        public const int Columns = 4;

        // -------------------------------------------------------------- LOCK

        /// <summary>The lock-screen clock label.</summary>
        public static TextMeshProUGUI LockClock;

        // -------------------------------------------------------------- WIDGETS

        /// <summary>
        /// Four live readouts above the icon grid: today's profit, your rank on
        /// the leaderboard, crops ready to harvest, and the phone bill.
        /// </summary>
        private static void Widgets(RectTransform content)
        {
            // The 54 given to this row matches the 54 given to each card in Widget.
            var row = UiKit.Rect("Widgets", content);
            UiKit.HLayout(row.gameObject, 5, true).childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(row.gameObject, -1, 54, -1);

            // Each reading starts at a neutral default that an exception leaves untouched, so one
            // failing source only changes its own widget. Profit 0 shows a green "$0", rank 0
            // shows "-" and zero ready plots shows "GROWING".
            float today = 0f;
            try { today = Extras.TodayProfit(); } catch { }

            int rank = 0;
            try { rank = Apps.PlayerPlace(out _); } catch { }

            var ready = 0;
            // This sums the ready plots across every entry from GatherCached, so two entries with
            // 3 and 1 ready plots give 4, shown as "4 READY". BuildLock repeats the same sum for
            // its harvest alert.
            try { ready = Farm.GatherCached().Sum(x => x.Plots.Count(p => p.Ready)); } catch { }

            // The checks run in order: a disabled bill shows OFF whatever else is set, and Overdue
            // wins over a positive Owed. billCol tests the same conditions in the same order, so
            // the text and its colour always match.
            string bill = !Bill.Enabled ? "OFF"
                        : Bill.Overdue ? "OVERDUE"
                        : Bill.Owed > 0 ? "DUE"
                        : "PAID";
            var billCol = !Bill.Enabled ? UiKit.TextDim
                        : Bill.Overdue ? UiKit.Red
                        : Bill.Owed > 0 ? UiKit.Gold
                        : UiKit.Green;

            // The minus sign goes before the dollar sign and the amount is made absolute, so
            // -1234.6 shows as "-$1,235" in red. Zero counts as non-negative and shows green.
            Widget(row, "TODAY", (today < 0 ? "-" : "") + "$" + Mathf.Abs(today).ToString("N0"),
                today >= 0 ? UiKit.Green : UiKit.Red);
            Widget(row, "RANK", rank > 0 ? "#" + rank : "-", UiKit.Gold);
            Widget(row, "CROPS", ready > 0 ? ready + " READY" : "GROWING", ready > 0 ? UiKit.Green : UiKit.TextDim);
            Widget(row, "BILL", bill, billCol);
        }

        /// <summary>
        /// Builds one card in the widget row: a translucent dark panel holding a small dim label
        /// above a bold value in the given colour.
        /// </summary>
        private static void Widget(Transform row, string label, string value, Color c)
        {
            var card = UiKit.Img(row, "W" + label, new Color(0f, 0f, 0f, 0.55f), false);
            UiKit.VLayout(card.gameObject, 4, 4, 6, 6).childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(card.gameObject, -1, 54, 1);

            var l = UiKit.Text(card.transform, label, 10f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold);
            l.characterSpacing = 2f;
            var v = UiKit.Text(card.transform, value, 15f, c, TextAlignmentOptions.Center, FontStyles.Bold);
            // With wrapping off and auto-size allowed from 15 down to 9, a long value such as
            // "OVERDUE" shrinks to fit the card instead of breaking onto a second line.
            v.enableWordWrapping = false;
            v.enableAutoSizing = true;
            v.fontSizeMin = 9f;
            v.fontSizeMax = 15f;
        }

        public static void BuildLock(RectTransform content)
        {
            UiKit.Size(UiKit.Rect("Top", content).gameObject, -1, 40, -1);

            // Time and day, read at a glance.
            string t = "", day = "";
            try
            {
                // Two-digit formatting turns hour 9 and minute 5 into "09:05". If the time manager
                // throws, t and day stay empty and the labels are built blank.
                t = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
                day = $"{Nivalis.TimeOfDayManager.CurrentDayOfWeek.ToString().ToUpper()}  ·  DAY {Nivalis.TimeOfDayManager.GameplayGameDay}";
            }
            catch { }
            var clock = UiKit.Text(content, t, 92f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            // Each BuildLock call replaces LockClock with the label it has just built.
            LockClock = clock;
            clock.outlineWidth = 0.12f;
            clock.outlineColor = new Color32(0, 0, 0, 255);
            clock.characterSpacing = 4f;
            var d = UiKit.Text(content, day, 16f, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
            d.characterSpacing = 4f;
            d.outlineWidth = 0.2f;
            d.outlineColor = new Color32(0, 0, 0, 255);
            UiKit.Size(UiKit.Rect("Gap", content).gameObject, -1, 24, -1);

            // The banner reads Bill.Owed when the screen is built. N0 formats 1500 as "1,500".
            if (Bill.Overdue)
            {
                var bill = UiKit.Img(content, "Overdue",
                    new Color(UiKit.Red.r, UiKit.Red.g, UiKit.Red.b, 0.85f), false);
                UiKit.VLayout(bill.gameObject, 12, 12, 8, 8);
                var bt = bill.transform;
                UiKit.Text(bt, $"<b>{Bill.Carrier}: BILL OVERDUE</b>  ·  ads are on until you pay ${Bill.Owed:N0}",
                    13f, Color.white, TextAlignmentOptions.Center, FontStyles.Normal);
            }

            // Restock: a fridge or cooker is out of stock AND no manager is
            // handling it.
            if (Plugin.RestockAlerts.Value)
            {
                List<Shop.Restock> low = null;
                // Passes true to GetRestock. An exception, a null result or an empty list all skip
                // the alert.
                try { low = Shop.GetRestock(true); }
                catch { }
                if (low != null && low.Count > 0)
                {
                    var rb = Alert(UiKit.Red);
                    UiKit.Text(rb, "<color=" + UiKit.RedHex + "><b>RESTOCK NEEDED</b></color>", 14f, UiKit.TextMain,
                        TextAlignmentOptions.TopLeft, FontStyles.Normal).characterSpacing = 2f;
                    // Only the first three entries are listed. The item count sets the plural, so
                    // 1 gives "1 item" and 2 gives "2 items".
                    foreach (var r in low.Take(3))
                        UiKit.Text(rb, $"<b>{r.Name}</b>  <color={UiKit.DimHex}>{r.Items.Count} item{(r.Items.Count == 1 ? "" : "s")} low · no manager</color>", 13f, UiKit.TextMain,
                            TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }

            // Harvest: crops are ready to pick.
            if (Plugin.HarvestAlerts.Value)
            {
                int ready = 0;
                // This is the same sum the CROPS widget uses. The alert appears only when at least
                // one plot is ready, and the count sets the plural, e.g. "1 crop".
                try { ready = Farm.GatherCached().Sum(h => h.Plots.Count(p => p.Ready)); }
                catch { }
                if (ready > 0)
                {
                    var hb = Alert(UiKit.Green);
                    UiKit.Text(hb, $"<color={UiKit.GreenHex}><b>HARVEST READY</b></color>  <color={UiKit.DimHex}>{ready} crop{(ready == 1 ? "" : "s")} ready to pick</color>", 14f, UiKit.TextMain,
                        TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }

            // Music controls on the lock screen.
            try { Music.LockCard(content); } catch { }

            // Takes the first five entries of Notify.Recent in list order. Each card shows a
            // coloured title with its time, and a body line only when the body is non-empty.
            foreach (var n in Notify.Recent.Take(5))
            {
                var card = UiKit.Img(content, "Note", new Color(0f, 0f, 0f, 0.62f), false);
                UiKit.VLayout(card.gameObject, 12, 12, 8, 8, 2);
                var nt = card.transform;
                UiKit.Text(nt, $"<color={UiKit.Hex(n.Color)}><b>{n.Title}</b></color>  <color={UiKit.DimHex}>{n.When}</color>",
                    13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                if (!string.IsNullOrEmpty(n.Body))
                    UiKit.Text(nt, n.Body, 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }

            UiKit.Size(UiKit.Rect("Gap", content).gameObject, -1, 18, -1);
            var hint = UiKit.Text(content, "CLICK TO UNLOCK", 13f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            hint.characterSpacing = 5f;
            hint.outlineWidth = 0.2f;
            hint.outlineColor = new Color32(0, 0, 0, 255);

            // A dark alert box with a coloured stripe down its left edge.
            RectTransform Alert(Color stripe)
            {
                // Alert adds the box to content directly, so alerts appear in the order they are
                // created.
                var box = UiKit.Img(content, "Alert", new Color(0f, 0f, 0f, 0.72f), false);
                UiKit.VLayout(box.gameObject, 16, 12, 9, 9, 3);
                var stripeImg = UiKit.Img(box.transform, "Stripe", stripe, false);
                var srt = stripeImg.rectTransform;
                srt.anchorMin = new Vector2(0, 0);
                srt.anchorMax = new Vector2(0, 1);
                srt.pivot = new Vector2(0, 0.5f);
                srt.sizeDelta = new Vector2(4, 0);
                // The stripe is anchored down the box's full height at its left edge and is 4
                // units wide. ignoreLayout keeps the box's vertical layout from treating the
                // stripe as a row.
                stripeImg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                return box.rectTransform;
            }
        }

        // ---------------------------------------------------------------- HOME

        public static void Build(RectTransform content, PhoneUI ui, HomeApp[] apps)
        {
            UiKit.Size(UiKit.Rect("Top", content).gameObject, -1, 4, -1);

            // The widget strip above the grid.
            Widgets(content);

            // r steps by Columns, so 10 apps start rows at 0, 4 and 8. The last row holds apps 8
            // and 9 plus two Pad rects, which get the same size arguments as an icon cell so the
            // columns stay aligned.
            for (int r = 0; r < apps.Length; r += Columns)
            {
                var rowT = UiKit.Rect("Row", content);
                UiKit.HLayout(rowT.gameObject, 4, true).childAlignment = TextAnchor.UpperCenter;
                UiKit.Size(rowT.gameObject, -1, 100, -1);
                for (int c = 0; c < Columns; c++)
                {
                    int i = r + c;
                    if (i >= apps.Length)
                        UiKit.Size(UiKit.Rect("Pad", rowT).gameObject, -1, 100, 1);
                    else Icon(rowT, apps[i]);
                }
            }

            // The recent-notifications strip, so toasts can be read later.
            if (Notify.Recent.Count == 0) return;

            // This point is reached only when Notify.Recent holds at least one entry.
            var head = UiKit.Rect("RecentHead", content);
            UiKit.HLayout(head.gameObject, 6);
            var hv = UiKit.Text(head, "LATEST", 12f, UiKit.TextMain, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            hv.characterSpacing = 3f;
            hv.margin = new Vector4(4, 10, 0, 0);
            UiKit.Size(hv.gameObject, -1, -1, 1);
            hv.outlineWidth = 0.2f;
            hv.outlineColor = new Color32(0, 0, 0, 255);
            var clear = UiKit.Img(head, "Clear", UiKit.Cell, true);
            UiKit.Size(clear.gameObject, 64, 24, -1);
            UiKit.Stretch(UiKit.Text(clear.transform, "CLEAR", 11f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            // CLEAR empties the shared Notify.Recent list, which BuildLock also reads, and then
            // calls RefreshNow(false) so the strip disappears.
            UiKit.MakeButton(clear.gameObject, clear, () => { Notify.Recent.Clear(); ui.RefreshNow(false); });

            // Only the first four entries appear here, against five on the lock screen.
            foreach (var n in Notify.Recent.Take(4))
            {
                var card = Apps.Card(content, null);
                UiKit.Text(card, $"<color={UiKit.Hex(n.Color)}><b>{n.Title}</b></color>  <color={UiKit.DimHex}>{n.When}</color>",
                    13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                if (!string.IsNullOrEmpty(n.Body))
                    UiKit.Text(card, n.Body, 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
        }

        /// <summary>
        /// One app on the grid: a painted tile (the icon_tile background) with a
        /// glyph centred on it, and a dark pill below with the name.
        ///
        /// The pill is separate from the tile deliberately. Behind a glyph a pill
        /// just makes the glyph look shrunk; below it, the glyph is the whole
        /// icon and the label reads as a caption, which is what app labels are.
        ///
        /// Returns the cell holding the tile and its label.
        /// </summary>
        public static RectTransform Icon(Transform parent, HomeApp a, float tile = 70)
        {
            // th adds 25 units below the tile for the label pill, so the default tile of 70 gives
            // a cell 95 high.
            float th = tile + 25;

            var cell = UiKit.Rect("App" + a.Label, parent);
            var v = UiKit.VLayout(cell.gameObject, 0, 0, 0, 0, 3);
            v.childAlignment = TextAnchor.UpperCenter;
            v.childForceExpandWidth = false;
            UiKit.Size(cell.gameObject, -1, th, 1);

            // Icon holder, sized to the tile.
            var column = UiKit.Rect("Holder", cell);
            UiKit.Size(column.gameObject, tile, tile, -1);

            // Painted tile, tinted with the app's colour.
            var tilePath = "icon_tile.png";
            var bg = UiKit.Img(column, "Tile", UiKit.IconColor(a.Color), true);
            bg.sprite = UiKit.Cached(tilePath, false);
            UiKit.Stretch(bg.rectTransform, 0, 0, 0, 0);

            // One glyph, centred in the tile, at full colour with a dark offset
            // copy behind it for legibility.
            float gs = Mathf.Round(tile * 0.56f);
            // The glyph file name comes from a.Icon, so an Icon of "map" loads "icon_map.png". The
            // glyph size is the tile times 0.56, rounded: 70 gives 39.
            var glyphPath = "icon_" + a.Icon + ".png";
            var glyphTex = UiKit.Cached(glyphPath, true);
            // The shadow is created before the glyph, so it is drawn behind it. Its offset of
            // (2,-3) against the glyph's (0,-1) lets it show 2 units right and 2 units down.
            var shadow = UiKit.Img(bg.transform, "Shadow", new Color(0f, 0f, 0f, 0.6f), false);
            shadow.sprite = glyphTex;
            var srt = shadow.rectTransform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 0.5f);
            srt.sizeDelta = new Vector2(gs, gs);
            srt.anchoredPosition = new Vector2(2, -3);
            var glyph = UiKit.Img(bg.transform, "Glyph", new Color(0.97f, 0.95f, 0.90f, 1f), false);
            glyph.sprite = glyphTex;
            var gr = glyph.rectTransform;
            gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 0.5f);
            gr.sizeDelta = new Vector2(gs, gs);
            gr.anchoredPosition = new Vector2(0, -1);

            // A badge is drawn only for a positive count, and counts above 9 read "9+". It is
            // anchored to the holder's top-right corner with its centre 4 units in, so the circle
            // overlaps the tile's corner.
            int badge = Notify.Badge(a.Badge);
            if (badge > 0)
            {
                var b = UiKit.Img(column, "Badge", UiKit.Red, false);
                b.sprite = UiKit.Circle();
                var brt = b.rectTransform;
                brt.anchorMin = brt.anchorMax = new Vector2(1, 1);
                brt.pivot = new Vector2(0.5f, 0.5f);
                brt.sizeDelta = new Vector2(24, 24);
                brt.anchoredPosition = new Vector2(-4, -4);
                UiKit.Stretch(UiKit.Text(b.transform, badge > 9 ? "9+" : badge.ToString(), 12f, Color.white,
                    TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            }

            // Label strip. The translucent black pill keeps the text readable
            // over any painted tile regardless of its colour.
            var lab = UiKit.Img(cell, "Label", new Color(0f, 0f, 0f, 0.55f), false);
            // The pill is 26 units wider than the tile, 96 for the default 70, so the label can
            // reach past the tile's edges.
            UiKit.Size(lab.gameObject, tile + 26, 19, -1);
            var lt = UiKit.Text(lab.transform, a.Label, 12.5f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(lt.rectTransform, 2, 0, 2, 0);
            lt.enableWordWrapping = false;
            lt.characterSpacing = 1.5f;
            // Wrapping is off and the font can shrink from 12.5 to 9, so a long app name shrinks
            // to fit on one line.
            lt.enableAutoSizing = true;
            lt.fontSizeMin = 9f;
            lt.fontSizeMax = 12.5f;
            lt.outlineWidth = 0.18f;
            lt.outlineColor = new Color32(0, 0, 0, 255);

            // The button is attached to the tile image only and runs a.Open when clicked.
            UiKit.MakeButton(bg.gameObject, bg, a.Open);
            return cell;
        }
    }
}
