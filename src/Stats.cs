/*
 * Builds a stats card for each venue the player owns: Build walks the VenueManager's venues, keeps
 * the player-owned ones and passes each, with its runtime data, to BuildOne. BuildOne reads
 * per-day profit from the venue's finances and individual meals from its receipt book through
 * Sales, then draws a profit chart, a row of totals, best sellers, busiest and quietest hour, and
 * the rating. Sales results are cached per venue in _cache until the receipt count changes or 30
 * seconds pass, and ResetCaches empties that cache. Every money figure is divided by the
 * configured money divisor, with 1 used when that setting is zero or negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static NivalisPhone.UiKit;

namespace NivalisPhone
{
    internal static class Stats
    {
        // The receipt book holds every meal ever sold; scanning it on every
        // refresh would cost real frames, so a scan is reused for up to 30
        // seconds as long as nothing new was sold.
        private static float Div => Plugin.MoneyDivisor.Value > 0f ? Plugin.MoneyDivisor.Value : 1f;
        /// <summary>
        /// Keyed by the venue's native pointer; each entry holds the receipt count at scan time,
        /// the unscaled time of the scan and the sales it found.
        /// </summary>
        private static readonly Dictionary<IntPtr, (int count, float at, List<Sale> sales)> _cache = new();

        /// <summary>
        /// One restaurant receipt reduced to what the card needs; Hour stays 0 when the receipt's
        /// time can't be read.
        /// </summary>
        private class Sale
        {
            public string Meal;
            public int Count, Amount, Day, Hour;
        }

        /// <summary>
        /// Empties the cache, so the next Sales call for any venue rescans its receipts.
        /// </summary>
        public static void ResetCaches() => _cache.Clear();

        /// <summary>
        /// Returns this week's restaurant sales for one venue, or an empty list when the receipt
        /// book can't be reached. On a cache hit the cached list itself is returned, so callers
        /// must only read it; BuildOne filters it into a new list.
        /// </summary>
        private static List<Sale> Sales(Venue v, int today)
        {
            var list = new List<Sale>();
            IReceiptList book = null;
            try { book = v.Receipts; } catch { }
            if (book == null) return list;
            // Receipts -> the list -> its backing array. Cast step by step;
            // any missing piece just means "no sales yet".
            Il2CppSystem.Collections.Generic.List<ReceiptBase> backing = null;
            // The book may be either receipt-list type, so BaseReceiptList is tried first and
            // ReceiptList second.
            try { backing = book.TryCast<BaseReceiptList>()?._backingList; } catch { }
            if (backing == null)
            {
                try { backing = book.TryCast<ReceiptList>()?._backingList; } catch { }
            }
            if (backing == null) return list;
            int count = backing.Count;
            // A changed receipt count means something was sold, so the scan is redone even inside
            // the 30-second window.
            if (_cache.TryGetValue(v.Pointer, out var cached) &&
                cached.count == count && Time.unscaledTime - cached.at < 30f)
                return cached.sales;

            int seenOld = 0;
            // Walks from the end of the backing array and looks at no more than 4000 entries; with
            // 10000 receipts, i runs from 9999 down to 6000.
            for (int i = count - 1; i >= 0 && i >= count - 4000; i--)
            {
                var r = backing[i];
                if (r == null) continue;
                RestaurantReceipt rr = null;
                try { rr = r.TryCast<RestaurantReceipt>(); } catch { }
                if (rr == null) continue; // non-restaurant receipts
                var sale = new Sale();
                try { sale.Meal = Shop.ItemName(rr.Meal); } catch { sale.Meal = "Meal"; }
                try { sale.Count = Math.Max(1, rr.Count); } catch { sale.Count = 1; }
                try { sale.Amount = rr.Amount; } catch { }
                bool haveTime = false;
                try
                {
                    var ts = rr.Time;
                    sale.Day = ts.GameplayGameDay;
                    sale.Hour = ts.ClockHour;
                    haveTime = true;
                }
                catch { }
                // With today = 20, a sale on day 13 is old and is skipped, while day 14 is kept.
                // The walk stops on the 51st old receipt, so up to 50 old ones are skipped before
                // the scan gives up.
                if (haveTime && sale.Day <= today - 7)
                {
                    if (++seenOld > 50) break;  // older than this week; stop walking
                    continue;
                }
                // A sale with no readable timestamp counts as today, so it still falls inside the
                // 7-day window.
                if (!haveTime) sale.Day = today;
                list.Add(sale);
            }
            // The list is cached even when the walk stopped early, together with the full receipt
            // count.
            _cache[v.Pointer] = (count, Time.unscaledTime, list);
            return list;
        }

        public static void Build(RectTransform content)
        {
            var vm = S.Get<VenueManager>();
            var arr = vm?._venues;
            int today = 0;
            // If the game day can't be read, today stays 0 and the chart shows only day 0.
            try { today = TimeOfDayManager.GameplayGameDay; } catch { }
            int n = 0;
            for (int i = 0; arr != null && i < arr.Length; i++)
            {
                var v = arr[i];
                if (v == null) continue;
                bool owned = false;
                try { owned = v.PlayerOwned; } catch { }
                if (!owned) continue;
                VenueAreaGhost rt = null;
                // rt can stay null; BuildOne then shows zero profit and leaves out the rating
                // line.
                try { rt = vm.GetRuntimeData(v); } catch { }
                n++;
                BuildOne(content, v, rt, today, true);
            }
            if (n == 0) Apps.Note(content, "<color=" + DimHex + ">You don't own any venues yet.</color>");
        }

        /// <summary>One venue's stats card: 14-day profit chart, 7-day meals and sales, best
        /// sellers, busiest hour and rating. title adds the venue's name on top.</summary>
        public static void BuildOne(RectTransform content, Venue v, VenueAreaGhost rt, int today, bool title)
        {
                var c = Apps.Card(content);
                if (title) Text(c, "<color=" + GoldHex + "><b>" + Apps.Safe(() => v.GetName(), "Venue").ToUpper() + "</b></color>",
                     19f, TextMain, TextAlignmentOptions.TopLeft);

                var days = new List<(int day, float profit)>();
                // Up to 14 days ending today, never before day 0; with today = 5 the chart gets
                // days 0 to 5, six bars.
                for (int d = Math.Max(0, today - 13); d <= today; d++)
                    days.Add((d, rt?.Finances != null ? Apps.ProfitPublic(v, rt.Finances, d) / Div : 0f));
                Chart(c, days, today);

                // Day > today - 7 keeps seven days; with today = 20 that is days 14 to 20.
                var sales = Sales(v, today).Where(s => s.Day > today - 7).ToList();
                int meals = sales.Sum(s => s.Count);
                float money = sales.Sum(s => s.Amount) / Div;
                // Best and average use the chart's days, up to 14, not the 7-day sales window, and
                // zero-profit days lower the average.
                float best = days.Count > 0 ? days.Max(d => d.profit) : 0f;
                float avg = days.Count > 0 ? days.Average(d => d.profit) : 0f;
                var row = Apps.Row(c, 5f);
                Stat(row, "MEALS · 7D", meals.ToString("N0"));
                Stat(row, "SALES · 7D", money.ToString("N0"));
                Stat(row, "AVG / DAY", avg.ToString("N0"));
                Stat(row, "BEST DAY", best.ToString("N0"));

                if (sales.Count > 0)
                {
                    // Meals are grouped by name and ranked by portions sold, not revenue; the five
                    // highest are kept, and each revenue is divided by the money divisor.
                    var tops = sales.GroupBy(s => s.Meal)
                        .Select(g => (name: g.Key, n: g.Sum(x => x.Count), amount: g.Sum(x => x.Amount) / Div))
                        .OrderByDescending(x => x.n).Take(5).ToList();
                    Text(c, "BEST SELLERS · 7 DAYS", 11f, TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2f;
                    // Bars are scaled against the top seller; with a top of 40 portions, a meal
                    // with 10 gets a quarter-length bar. Math.Max guards against dividing by zero.
                    int maxN = Math.Max(1, tops.Max(t => t.n));
                    foreach (var (nm, cn, amount) in tops)
                    {
                        var r = Apps.Row(c, 8f);
                        Size(Text(r, nm, 14f, TextMain, TextAlignmentOptions.Left).gameObject, 130f);
                        var barHolder = Rect("BarHolder", r);
                        VLayout(barHolder.gameObject, 0, 0, 6, 0);
                        Size(barHolder.gameObject, flex: 1f);
                        Bar(barHolder, cn / (float)maxN, Gold, 7f);
                        Size(Text(r, cn + "  <size=75%><color=" + DimHex + ">" + amount.ToString("N0") + "</color></size>", 14f,
                            TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 76f);
                    }
                    // Only hours that had at least one sale appear, so the quietest hour is the
                    // slowest hour with sales, never an empty one.
                    var byHour = sales.GroupBy(s => s.Hour).Select(g => (hour: g.Key, n: g.Sum(x => x.Count)))
                        .OrderByDescending(x => x.n).ToList();
                    if (byHour.Count > 0)
                    {
                        var peak = byHour[0];
                        var quiet = byHour.Last();
                        Text(c, "<color=" + DimHex + ">Busiest hour</color> <color=" + GoldHex + ">" + peak.hour.ToString("00")
                            + ":00</color> <color=" + DimHex + ">(" + peak.n + " meals)  ·  quietest</color> "
                            + quiet.hour.ToString("00") + ":00", 13f, TextMain, TextAlignmentOptions.TopLeft);
                    }
                }
                else Text(c, "<color=" + DimHex + ">No sales recorded in the last 7 days.</color>", 13f,
                    TextMain, TextAlignmentOptions.TopLeft);

                if (rt != null)
                {
                    float rating = 0f; int reviews = 0;
                    // If the score read throws, both values stay 0. If only the review count
                    // throws, the score is kept and the count shows 0.
                    try { rating = rt.AvgReviewScore(); reviews = rt.Reviews.Count; } catch { }
                    Text(c, "<color=" + DimHex + ">Rating</color> " + rating.ToString("0.0")
                        + " <color=" + DimHex + ">from " + reviews + " reviews</color>", 13f, TextMain, TextAlignmentOptions.TopLeft);
                }
        }

        /// <summary>
        /// Adds one flexible cell to the row, so the four stats share the row's width equally.
        /// </summary>
        private static void Stat(Transform row, string label, string value)
        {
            var cell = Img(row, "Stat", Cell);
            VLayout(cell.gameObject, 4, 4, 5, 5);
            Size(cell.gameObject, flex: 1f);
            Text(cell.transform, label, 9f, TextDim, TextAlignmentOptions.Center, FontStyles.Bold).characterSpacing = 1f;
            var v = Text(cell.transform, value, 15f, TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            // Fit, don't clip: a longer number must shrink, never overflow the
            // card.
            v.enableWordWrapping = false;
            v.enableAutoSizing = true;
            v.fontSizeMin = 10;
            v.fontSizeMax = 15;
        }

        // A profit chart with one bar per day: red for a loss, green for today,
        // gold otherwise, day numbers under every other bar and the scale
        // labelled.
        private static void Chart(Transform card, List<(int day, float profit)> days, int today)
        {
            // The scale is the largest absolute profit, and at least 1. days must not be empty,
            // because Max throws on an empty list.
            float max = Math.Max(1f, days.Max(d => Math.Abs(d.profit)));
            var img = Img(card, "Chart", Cell);
            Size(img.gameObject, height: 96f);
            var chart = img.rectTransform;
            int n = days.Count;
            for (int i = 0; i < n; i++)
            {
                var (d, p) = days[i];
                // Heights scale to at most 70 px; with max 700, a day of 350 or of -350 gets 35
                // px. A 2 px floor keeps zero-profit days visible.
                float h = Mathf.Max(2f, 70f * Math.Abs(p) / max);
                var bar = Img(chart, "B", p < 0 ? Red : d == today ? Green : Gold).rectTransform;
                // Anchors give each bar an equal horizontal slice of the chart. The offsets inset
                // it 2 px on each side and lift it 18 px, leaving room for the day labels.
                bar.anchorMin = new Vector2(i / (float)n, 0f);
                bar.anchorMax = new Vector2((i + 1) / (float)n, 0f);
                bar.pivot = new Vector2(0.5f, 0f);
                bar.offsetMin = new Vector2(2, 18);
                bar.offsetMax = new Vector2(-2, 18 + h);
                // Labels go on indices with the same parity as the last one, so today's bar is
                // always labelled; with 14 days, indices 1, 3 and so on up to 13 get labels.
                if (i % 2 == (n - 1) % 2)
                {
                    var label = Text(chart, d.ToString(), 9f, d == today ? Gold : TextDim, TextAlignmentOptions.Center);
                    var lbl = label.rectTransform;
                    lbl.anchorMin = new Vector2(i / (float)n, 0f);
                    lbl.anchorMax = new Vector2((i + 1) / (float)n, 0f);
                    lbl.pivot = new Vector2(0.5f, 0f);
                    lbl.offsetMin = new Vector2(-6, 2);
                    lbl.offsetMax = new Vector2(6, 16);
                    label.enableWordWrapping = false;
                }
            }
            // The max shown is the scale after division by the money divisor, pinned as a strip
            // across the chart's top edge.
            var scale = Text(chart, "PROFIT · LAST " + n + " DAYS  <color=" + GoldHex + ">max " + max.ToString("N0") + "</color>",
                9f, TextDim, TextAlignmentOptions.TopLeft, FontStyles.Bold).rectTransform;
            scale.anchorMin = new Vector2(0f, 1f);
            scale.anchorMax = new Vector2(1f, 1f);
            scale.pivot = new Vector2(0f, 1f);
            scale.offsetMin = new Vector2(6, -16);
            scale.offsetMax = new Vector2(-6, -3);
        }
    }
}
