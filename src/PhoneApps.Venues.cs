/*
 * Builds the venues page of the phone and the detail page for one venue. BuildVenues sums each
 * owned venue's profit for today, the current week and all days so far. It then either hands the
 * venue in OpenVenue to VenuePage or draws a summary card and one card per venue. Staff happiness,
 * level objectives and daily profit are read by driving the game's own overview panels, each found
 * once and cached in a static field, with a fallback to raw venue data when that fails.
 * ResetCaches drops all of these cached objects and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Ai;

namespace NivalisPhone
{
    internal static partial class Apps
    {
        // venue whose page is open
        public static IntPtr OpenVenue = IntPtr.Zero;

        // objective UIs
        private static Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection _levelUi;

        public static void BuildVenues(PhoneUI ui, RectTransform content)
        {
            var mgr = S.Get<VenueManager>();
            int today = TimeOfDayManager.GameplayGameDay;

            var venues = mgr._venues;
            // Money is divided by the configured divisor, and zero or negative settings count as 1
            // so nothing is divided by zero.
            float div = Plugin.MoneyDivisor.Value <= 0f ? 1f : Plugin.MoneyDivisor.Value;

            var list = new List<(Venue v, VenueAreaGhost rt, float today, float week, float life)>();

            float totalToday = 0f, totalWeek = 0f, totalLife = 0f;
            // Only player-owned venues are listed, and a venue whose ownership can't be read is
            // skipped.
            for (int i = 0; i < venues.Length; i++)
            {
                var v = venues[i];
                if (v == null) continue;
                bool owned = false;
                try { owned = v.PlayerOwned; } catch { }
                if (!owned) continue;

                VenueAreaGhost rt = null;
                try { rt = mgr.GetRuntimeData(v); } catch { }

                float t = 0f, w = 0f, lf = 0f;
                // Without finance data all three totals stay 0, but the venue is still listed.
                if (rt?.Finances != null)
                {
                    var fin = rt.Finances;
                    // The week starts at today minus the days since Monday. On day 10 with
                    // DaysSinceMonday at 2 it starts at day 8, so the week sums days 8, 9 and 10
                    // while lifetime sums days 0 through 10.
                    int wkStart = today - DaysSinceMonday();
                    t = Profit(v,fin, today) / div;
                    // This pass runs on every build and calls Profit once per day from 0 to today
                    // for each owned venue.
                    for (int d = 0; d <= today; d++)
                    {
                        float p = Profit(v, fin, d) / div;
                        lf += p;
                        if (d >= wkStart) w += p;
                    }
                    // The first build logs each venue's day figures from several sources side by
                    // side. _moneyLogged is set only after the loop, so every venue in that first
                    // build is logged once.
                    if (!_moneyLogged)
                        Plugin.L.LogInfo($"[money] {Safe(() => v.GetName(), "?")} day {today}: game-ui={SafeInt(() => FinanceUi()?.GetProfitsForDay(v, today) ?? -1)} finances={SafeInt(() => fin.GetProfitsForDay(today))} calc={SafeInt(() => fin.CalculateProfitsForDay(today))} income={SafeFloat(() => rt.DayIncome(today))} clean={SafeFloat(() => rt.DayCleanIncome(today))} weekStart={wkStart}");
                }

                totalToday += t; totalWeek += w; totalLife += lf;
                list.Add((v, rt, t, w, lf));
            }
            _moneyLogged = true;
            if (list.Count == 0)
            {
                Note(content, $"<color={UiKit.DimHex}>You don't own any venues yet.</color>");
                return;
            }

            // When the open venue is no longer in the owned list, OpenVenue is reset and the list
            // page is drawn instead. The default tuple from FirstOrDefault has a null venue, which
            // is what the check relies on.
            if (OpenVenue != IntPtr.Zero)
            {
                var found = list.FirstOrDefault(x => x.v.Pointer == OpenVenue);
                if (found.v != null) { VenuePage(ui, content, found.v, found.rt, found.today, found.week, found.life, today); return; }
                OpenVenue = IntPtr.Zero;
            }

            // A non-empty PhoneApi.VenueBanner is shown as a red bar above everything else.
            if (!string.IsNullOrEmpty(PhoneApi.VenueBanner))
            {
                var bar = UiKit.Img(content, "Alert", UiKit.Red);
                UiKit.VLayout(bar.gameObject, 12, 12, 10, 10, 2f);
                UiKit.Text(bar.transform, PhoneApi.VenueBanner, 15f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            }

            Section(content, "ALL VENUES", SecGold);
            var sum = Card(content, null, SecGold);
            var st = UiKit.Text(sum, "ALL VENUES", 14f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            st.characterSpacing = 2f;
            MoneyCells(sum, totalToday, totalWeek, totalLife);

            Section(content, "YOUR VENUES", SecPink, "tap one for its stats");
            // Venues are ordered by lifetime profit, highest first.
            foreach (var x in list.OrderByDescending(q => q.life))
            {
                var v = x.v; var rt = x.rt;
                // A card turns red when BreachApp reports a status for the venue or when the venue
                // has a restock entry not marked Managed.
                bool alert = !string.IsNullOrEmpty(BreachApp.VenueStatus(v.name));
                try { alert |= Shop.GetRestock().Any(r => r.Venue != null && r.Venue.Pointer == v.Pointer && !r.Managed); } catch { }
                // Tapping a card stores the venue's pointer and redraws, which takes the OpenVenue
                // branch above.
                var card = Card(content, () => { OpenVenue = v.Pointer; ui.RefreshNow(true); }, alert ? SecRed : SecPink);
                var head = Row(card, 8f);
                UiKit.Size(UiKit.Text(head, Safe(() => v.GetName(), "Venue").ToUpper(), 20f,
                    UiKit.Accent, TextAlignmentOptions.Left, FontStyles.Bold).gameObject, -1, -1, 1f);
                // The level tag shows only for a level above 0. That also covers missing runtime
                // data and failed reads, which both give 0.
                int lvl = rt != null ? SafeInt(() => rt.CurrentLevel) : 0;
                if (lvl > 0)
                    UiKit.Size(UiKit.Text(head, $"LVL {lvl}", 14f, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 46f, -1);
                bool isOpen = rt != null && SafeBool(() => rt.IsOpen.Value);
                var pill = UiKit.Img(head, "Pill", isOpen ? UiKit.PillOn : UiKit.PillOff);
                UiKit.Size(pill.gameObject, 62f, 20f);
                UiKit.Stretch(UiKit.Text(pill.transform, isOpen ? "OPEN" : "CLOSED", 12f, isOpen ? UiKit.Green : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
                var raid = BreachApp.VenueStatus(v.name);
                if (!string.IsNullOrEmpty(raid))
                {
                    var band = UiKit.Img(card, "Raid", new Color(UiKit.Red.r * 0.35f, UiKit.Red.g * 0.25f, UiKit.Red.b * 0.25f, 1f));
                    UiKit.VLayout(band.gameObject, 10, 10, 6, 6, 2f);
                    UiKit.Text(band.transform, raid, 14f, Color.white, TextAlignmentOptions.Left, FontStyles.Bold);
                }
                if (rt != null)
                {
                    float avg = SafeFloat(() => rt.AvgReviewScore());
                    int nRev = SafeInt(() => rt.Reviews.Count);
                    var rr = Row(card, 6f);
                    UiKit.Stars(rr, avg, 17f);
                    UiKit.Size(UiKit.Text(rr, $"{avg:0.0}  <color={UiKit.DimHex}>({nRev} reviews)</color>", 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, -1, -1, 1f);
                }

                try
                {
                    // The restock line is gold when Managed and red otherwise, and it counts the
                    // low items with a plural only when there is more than one. A failure during
                    // the restock lookup simply drops the line.
                    var rs = Shop.GetRestock().FirstOrDefault(r => r.Venue != null && r.Venue.Pointer == v.Pointer);
                    if (rs != null)
                    {
                        string need = rs.Managed
                            ? $"<color={UiKit.GoldHex}><b>LOW STOCK</b></color>  <color={UiKit.DimHex}>your manager will restock ({rs.Items.Count} low)</color>"
                            : $"<color={UiKit.RedHex}><b>NEEDS RESTOCK</b></color>  <color={UiKit.DimHex}>{rs.Items.Count} ingredient{(rs.Items.Count == 1 ? "" : "s")} low, no manager here</color>";
                        UiKit.Text(card, need, 14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                    }
                }
                catch { }

                MoneyCells(card, x.today, x.week, x.life);
                UiKit.Text(card, $"<size=85%><color={UiKit.DimHex}>Tap for stats, best sellers and busy hours</color></size>", 11f, UiKit.TextMain, TextAlignmentOptions.Right);
            }
        }

        /// <summary>
        /// Draws the detail page for one venue. A back button clears OpenVenue, and a second button
        /// closes the phone and opens the game's venues tab with this venue selected. Below them
        /// come the overview card with status lines, money, level and staff, and then the stats
        /// section.
        /// </summary>
        private static void VenuePage(PhoneUI ui, RectTransform content, Venue v, VenueAreaGhost rt, float t, float w, float l, int today)
        {
            var top = Row(content);
            var back = UiKit.Img(top, "Back", UiKit.PillOff, true);
            UiKit.Size(back.gameObject, 130f, 30f);
            UiKit.Stretch(UiKit.Text(back.transform, "<  ALL VENUES", 12f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.MakeButton(back.gameObject, back, () => { OpenVenue = IntPtr.Zero; ui.RefreshNow(true); });
            // The flexible spacer takes up the free width, so the two buttons sit at either end of
            // the row.
            UiKit.Size(UiKit.Rect("Sp", top).gameObject, -1, -1, 1f);
            var go = UiKit.Img(top, "Game", UiKit.PillOn, true);
            UiKit.Size(go.gameObject, 130f, 30f);
            UiKit.Stretch(UiKit.Text(go.transform, "OPEN IN GAME", 12f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.MakeButton(go.gameObject, go, () => ui.CloseAndRun(() =>
            {
                var g = InGameMenuUi.Instance; g.OpenOnTab(InGameMenuTab.VenuesTab);
                // If selecting the venue in the game panel fails, the venues tab still stays open.
                try { g.venueSelectionPanel.SelectVenue(v); } catch { }
            }));

            Section(content, "OVERVIEW", SecPink);
            var ov = Card(content, null, SecPink);
            var head = Row(ov, 8f);
            UiKit.Size(UiKit.Text(head, Safe(() => v.GetName(), "Venue").ToUpper(), 22f,
                UiKit.Accent, TextAlignmentOptions.Left, FontStyles.Bold).gameObject, -1, -1, 1f);
            bool isOpen = rt != null && SafeBool(() => rt.IsOpen.Value);
            var pill = UiKit.Img(head, "Pill", isOpen ? UiKit.PillOn : UiKit.PillOff);
            UiKit.Size(pill.gameObject, 62f, 20f);
            UiKit.Stretch(UiKit.Text(pill.transform, isOpen ? "OPEN" : "CLOSED", 12f, isOpen ? UiKit.Green : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            var rcd = BreachApp.VenueStatus(v.name);
            if (!string.IsNullOrEmpty(rcd))
                UiKit.Text(ov, $"<color={UiKit.RedHex}><b>{rcd}</b></color>", 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
            var wsh = BreachApp.VenueWash(v.name);
            if (!string.IsNullOrEmpty(wsh))
                UiKit.Text(ov, $"<color={UiKit.Hex(SecPurple)}><b>{wsh}</b></color>", 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
            MoneyCells(ov, t, w, l);
            // The level and staff rows need runtime data and are left out without it.
            if (rt != null) LevelSection(ov, rt, v);
            if (rt != null) StaffRow(ov, rt);

            Section(content, "STATS", SecCyan);
            // A stats failure becomes a note with the exception message, so the rest of the page
            // still draws.
            try { Stats.BuildOne(content, v, rt, today, false); }
            catch (Exception ex) { Note(content, "Stats unavailable: " + ex.Message); }
        }

        // today, week and lifetime cells
        private static void MoneyCells(Transform card, float t, float w, float l)
        {
            // Draws three equal-width cells. Only today's cell is colored: green above 0, red
            // below 0 and plain at exactly 0.
            var row = Row(card, 5f);
            Cell(row, "TODAY", t, true); Cell(row, "THIS WEEK", w, false); Cell(row, "LIFETIME", l, false);
        }
        private static void Cell(Transform row, string label, float value, bool colorize)
        {
            var cell = UiKit.Img(row, "Cell", UiKit.Cell);
            UiKit.VLayout(cell.gameObject, 6, 6, 5, 6, 0f);
            UiKit.Size(cell.gameObject, -1f, -1f, 1f);
            var lab = UiKit.Text(cell.transform, label, 11f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold);
            lab.characterSpacing = 2f;
            Color col = !colorize ? UiKit.TextMain : (value > 0 ? UiKit.Green : value < 0 ? UiKit.Red : UiKit.TextMain);
            // N2 keeps two decimals and uses the current culture's group separators. Auto-sizing
            // shrinks long figures from 17 down to 11 instead of wrapping them.
            var v = UiKit.Text(cell.transform, value.ToString("N2"), 17f, col, TextAlignmentOptions.Center, FontStyles.Bold);
            v.enableWordWrapping = false;
            v.enableAutoSizing = true;
            v.fontSizeMin = 11f;
            v.fontSizeMax = 17f;
        }

        // staff happyness
        private static readonly Dictionary<IntPtr, (float val, float time)> _happyCache =
            new Dictionary<IntPtr, (float, float)>();
        /// <summary>
        /// The game's staff panel, found once and then reused for every venue by calling Show on
        /// it.
        /// </summary>
        private static Nivalis.Locale.UI.VenueOverviewTabStaffSection _staffUi;
        private static bool _happyLogged;

        /// <summary>
        /// Returns staff happiness as a percentage from 0 to 100, or -1 when no source worked.
        /// Results, including -1, are cached per venue pointer for 5 seconds of unscaled time, so
        /// redraws within that window reuse the value without touching the game panel.
        /// </summary>
        public static float StaffHappiness(Venue v, VenueAreaGhost rt)
        {
            if (v == null) return -1f;
            if (_happyCache.TryGetValue(v.Pointer, out var c) && Time.unscaledTime - c.time < 5f)
                return c.val;
            float val = -1f;
            string how = "";

            // source = terminal's own reading
            try
            {
                if (_staffUi == null)
                {
                    var found = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Nivalis.Locale.UI.VenueOverviewTabStaffSection>());
                    if (found.Length > 0)
                        _staffUi = found[0].Cast<Nivalis.Locale.UI.VenueOverviewTabStaffSection>();
                }
                if (_staffUi != null)
                {
                    // The panel is shown for this venue and its happiness label is read back. Only
                    // digits and dots are kept, so "72%" parses as 72 and any minus sign is lost.
                    _staffUi.Show(v);
                    string txt = _staffUi.happinessValue != null ? _staffUi.happinessValue.text : null;
                    string digits = new string((txt ?? "").Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
                    if (float.TryParse(digits, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float parsed))
                    {
                        // A value of at most 1 without a percent sign is taken as a fraction, so
                        // "0.72" becomes 72 while "1%" stays 1.
                        val = parsed <= 1.0001f && (txt == null || !txt.Contains("%")) ? parsed * 100f : parsed;
                        how = "terminal text '" + txt + "'";
                    }
                    else if (_staffUi.happinessFill != null)
                    {
                        // When the label doesn't parse, the slider value is used instead and
                        // scaled the same way.
                        float fill = _staffUi.happinessFill.value;
                        val = fill <= 1.0001f ? fill * 100f : fill;
                        how = $"terminal slider {fill}";
                    }
                }
            }
            catch (Exception e) { how = "terminal failed: " + e.Message; }

            // fallback
            if (val < 0 && rt != null)
            {
                try
                {
                    // The fallback averages each staff member's WorkSatisfaction, and a failed
                    // read counts as 0 in that average. An average of at most 1 is scaled up to a
                    // percentage.
                    float sum = 0f; int n = 0;
                    if (rt.staff?.backingList != null)
                        for (int i = 0; i < rt.staff.backingList.Count; i++)
                        {
                            var s = rt.staff.backingList[i];
                            sum += SafeFloat(() => s.RuntimeData.WorkSatisfaction.Value);
                            n++;
                        }
                    if (n > 0) { val = sum / n; if (val <= 1.0001f) val *= 100f; how = $"average of {n} staff"; }
                }
                catch (Exception e) { how += " / staff average failed: " + e.Message; }
            }

            // Only the very first reading is logged, together with the source it came from.
            if (!_happyLogged)
                { _happyLogged = true; Plugin.L.LogInfo($"[staff] {Safe(() => v.GetName(), "?")} happiness {val:0} via {how}"); }
            _happyCache[v.Pointer] = (val, Time.unscaledTime);
            return val;
        }

        // objectives
        private static List<(string label, float value, float max)> GameObjectives(Venue v)
        {
            // Reads the game's next-level objectives by showing its leveling panel for the venue.
            // LevelCapture.Entries gets a fresh list just before Show and is read right after it.
            // The return value is taken before the finally block sets Entries to null, so the
            // caller keeps the list while the field is cleared on every path. Null means there is
            // no panel or the read failed, and a failure is logged as a warning.
            try
            {
                if (_levelUi == null)
                {
                    var found = Resources.FindObjectsOfTypeAll(
                        Il2CppInterop.Runtime.Il2CppType
                            .Of<Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection>());
                    if (found.Length > 0) _levelUi = found[0].Cast<
                        Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection>();
                }
                if (_levelUi == null) return null;
                LevelCapture.Entries = new List<(string, float, float)>();
                _levelUi.Show(v);
                return LevelCapture.Entries;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("Level objectives: " + e.Message);
                return null;
            }
            finally { LevelCapture.Entries = null; }
        }

        // level block
        private static void LevelSection(Transform card, VenueAreaGhost rt, Venue v)
        {
            // Captured game objectives are used when there are any. Otherwise the requirements
            // come from the venue's next level data.
            var objs = GameObjectives(v);
            if (objs != null && objs.Count > 0)
            {
                // An objective is met when its value reaches max. When all are met the header
                // reads READY; otherwise it shows a count such as 2/3.
                int got = objs.Count(o => o.value >= o.max);
                var ln = Row(card, 6f);
                var lab = UiKit.Text(ln, "NEXT LEVEL", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
                lab.characterSpacing = 2f;
                UiKit.Size(lab.gameObject, -1, -1, 1f);
                UiKit.Text(ln, got == objs.Count ? $"<color={UiKit.GreenHex}>READY</color>" : $"{got}/{objs.Count}", 12f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold);
                foreach (var o in objs)
                {
                    bool done = o.value >= o.max;
                    // Whole numbers print without decimals, as in 3/5. If either number has a
                    // fraction, both switch to one decimal, as in 2.5/4.0.
                    string nf = Mathf.Approximately(o.max, Mathf.Round(o.max)) && Mathf.Approximately(o.value, Mathf.Round(o.value)) ? "0" : "0.0";
                    UiKit.Text(card, Clean(o.label) ?? "Goal", 14f, done ? UiKit.TextDim : UiKit.TextMain, TextAlignmentOptions.Left);
                    var r = Row(card, 8f);
                    var holder = UiKit.Rect("BarHolder", r);
                    UiKit.VLayout(holder.gameObject, 0, 0, 5, 0, 0f);
                    UiKit.Size(holder.gameObject, -1f, -1f, 1f);
                    // The bar fill is value over max, and a max of 0 or less shows a full bar.
                    UiKit.Bar(holder, o.max > 0 ? o.value / o.max : 1f, done ? UiKit.Green : UiKit.Gold);
                    UiKit.Size(UiKit.Text(r, o.value.ToString(nf) + "/" + o.max.ToString(nf), 14f, done ? UiKit.Green : UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 76f, -1);
                }
                return;
            }

            // fallback
            Nivalis.GhostSystem.CustomerLoop.VenueLevelData next = null;
            try { next = rt.NextLevelData; } catch { }
            // No next level data means the venue is already at its top level.
            if (next == null)
            {
                UiKit.Text(card, $"<color={UiKit.GoldHex}>MAX LEVEL</color>", 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
                return;
            }

            var req = new List<(string label, float val, float max, string fmt)>();
            // Each requirement is added only when the next level sets it, and its current value is
            // read with 0 as the fallback.
            try { if (next.mealsServed != null && next.mealsServed.HasValue) req.Add(("Meals served", SafeInt(() => rt.MealsServed), next.mealsServed.Value, "0")); } catch { }
            try { if (next.avgReviews != null && next.avgReviews.HasValue) req.Add(("Avg rating", SafeFloat(() => rt.AvgReviewScore()), next.avgReviews.Value, "0.0")); } catch { }
            try { if (next.numTables != null && next.numTables.HasValue) req.Add(("Tables", SafeInt(() => rt.TablesCount()), next.numTables.Value, "0")); } catch { }
            try { if (next.numStaff != null && next.numStaff.HasValue) req.Add(("Staff", SafeInt(() => rt.staff.Count), next.numStaff.Value, "0")); } catch { }
            // When the next level sets no requirements, no level block is drawn.
            if (req.Count == 0) return;

            int met = req.Count(r => r.val >= r.max);
            var row = Row(card, 6f);
            var label = UiKit.Text(row, "NEXT LEVEL", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            label.characterSpacing = 2f;
            UiKit.Size(label.gameObject, -1, -1, 1f);
            UiKit.Text(row, met == req.Count ? $"<color={UiKit.GreenHex}>READY</color>" : $"{met}/{req.Count}",
                12f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold);

            foreach (var r in req)
            {
                bool done = r.val >= r.max;
                var rc = Row(card, 8f);
                UiKit.Size(UiKit.Text(rc, r.label, 14f, done ? UiKit.TextDim : UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, 96f, -1);
                var holder = UiKit.Rect("BarHolder", rc);
                UiKit.VLayout(holder.gameObject, 0, 0, 6, 0, 0f);
                UiKit.Size(holder.gameObject, -1f, -1f, 1f);
                UiKit.Bar(holder, r.max > 0 ? r.val / r.max : 1f, done ? UiKit.Green : UiKit.Gold);
                // The shown current value is capped at 9.99 times the target, so 500 against 20
                // prints 200/20.
                UiKit.Size(UiKit.Text(rc, Math.Min(r.val, r.max * 9.99f).ToString(r.fmt) + "/" + r.max.ToString(r.fmt),
                    14f, done ? UiKit.Green : UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70f, -1);
            }
        }

        // staff bar
        private static void StaffRow(Transform card, VenueAreaGhost rt)
        {
            // The staff count and limit read as 0 on failure. Happiness comes from StaffHappiness;
            // when that gives -1 it comes from DayHappiness instead, scaled to a percentage when
            // it is at most 1.01.
            int n = SafeInt(() => rt.staff.Count), lim = SafeInt(() => rt.StaffLimit);
            float hap = StaffHappiness(rt.Venue, rt);
            if (hap < 0)
            {
                hap = SafeFloat(() => rt.DayHappiness);
                if (hap <= 1.01f) hap *= 100f;
            }
            // Color bands are green from 60 up, gold from 35 to below 60 and red below 35, so 72
            // shows green and 40 gold.
            var col = hap >= 60 ? UiKit.Green : hap >= 35 ? UiKit.Gold : UiKit.Red;
            var row = Row(card, 8f);
            UiKit.Size(UiKit.Text(row, $"Staff {n}/{lim}", 14f, UiKit.TextMain, TextAlignmentOptions.Left).gameObject, 96f, -1);
            var holder = UiKit.Rect("BarHolder", row);
            UiKit.VLayout(holder.gameObject, 0, 0, 6, 0, 0f);
            UiKit.Size(holder.gameObject, -1f, -1f, 1f);
            UiKit.Bar(holder, hap / 100f, col);
            UiKit.Size(UiKit.Text(row, $"{hap:0}% <size=80%>happy</size>", 14f, col, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70f, -1);
        }

        /// <summary>
        /// The game's finances summary panel, found on demand. _financeRetry holds the unscaled
        /// time before which no new search is made.
        /// </summary>
        private static Nivalis.Locale.UI.VenueOverviewTabFinancesSectionSummaryIncome
            _financeUi;
        private static float _financeRetry;
        private static bool _moneyLogged;

        // finances view
        private static Nivalis.Locale.UI.VenueOverviewTabFinancesSectionSummaryIncome FinanceUi()
        {
            // Once found, the panel is returned directly. The retry time is moved 30 seconds ahead
            // before searching, so an empty or failed search is not repeated until then.
            if (_financeUi != null) return _financeUi;
            if (Time.unscaledTime < _financeRetry) return null;
            _financeRetry = Time.unscaledTime + 30f;
            try
            {
                var found = Resources.FindObjectsOfTypeAll(
                    Il2CppInterop.Runtime.Il2CppType.Of<
                        Nivalis.Locale.UI.VenueOverviewTabFinancesSectionSummaryIncome>());
                if (found.Length > 0)
                    _financeUi = found[0].Cast<
                        Nivalis.Locale.UI.VenueOverviewTabFinancesSectionSummaryIncome>();
            }
            catch { }
            return _financeUi;
        }

        /// <summary>
        /// Gives the same figure as Profit to code outside this class.
        /// </summary>
        internal static int ProfitPublic(Venue v, VenueFinances f, int day) => Profit(v, f, day);

        private static int Profit(Venue v, VenueFinances f, int day)
        {
            // A day's profit prefers the game panel's per-venue figure and falls back to the
            // venue's finances. When both fail, the day counts as 0.
            var gameUi = FinanceUi();
            if (gameUi != null)
            {
                try { return gameUi.GetProfitsForDay(v, day); }
                catch { }
            }
            return SafeInt(() => f.GetProfitsForDay(day));
        }

        private static int DaysSinceMonday()
        {
            // Shifts the day-of-week value by 6 modulo 7, so value 1 maps to 0 and value 0 maps to
            // 6. On failure 6 is used, which makes the week span the last seven days.
            try { return ((int)TimeOfDayManager.CurrentDayOfWeek + 6) % 7; }
            catch { return 6; }
        }

        public static void ResetCaches()
        {
            // Drops every cached panel, reading and ranking so the next build searches again. The
            // ranking time is set back so Ranking recomputes.
            _staffUi = null; _happyCache.Clear();
            _rankCache = null; _rankTime = -10f;
            _financeUi = null; _financeRetry = 0f; _levelUi = null;
            LevelCapture.Entries = null;
        }
    }
}
