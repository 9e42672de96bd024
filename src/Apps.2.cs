using System;
using System.Collections.Generic;
using System.Linq;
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
using Nivalis.Locale.UI.InGameMenu.Venue.Overview;
namespace NivalisPhone
{
    internal static partial class Apps
    {
        private static VenueOverviewTabLevelingSection _levelUi;
        private static VenueOverviewTabStaffSection _staffUi;
        private static bool _happyLogged;
        private static bool _moneyLogged;
        private static List<RankRow> _rankCache;

        public static void BuildVenues(PhoneUI ui, RectTransform content)
        {
            VenueManager vm = S.Get<VenueManager>();
            int today = TimeOfDayManager.GameplayGameDay;
            var venues = vm._venues;
            float div = Plugin.MoneyDivisor.Value <= 0 ? 1f : Plugin.MoneyDivisor.Value;

            // gather money for every place I own
            float sumToday = 0, sumWeek = 0, sumLife = 0;
            List<(Venue v, VenueAreaGhost rt, float t, float w, float l)> owned = new List<(Venue, VenueAreaGhost, float, float, float)>();
            for (int i = 0; i < venues.Length; i++)
            {
                Venue v = venues[i];
                if (v == null) continue;
                bool mine = false;
                try { mine = v.PlayerOwned; } catch { }
                if (!mine) continue;

                VenueAreaGhost rt = null;
                try { rt = vm.GetRuntimeData(v); } catch { }
                float t = 0, w = 0, l = 0;
                if (rt?.Finances != null)
                {
                    VenueFinances f = rt.Finances;
                    int days = today - DaysSinceMonday();
                    t = Profit(v, f, today) / div;
                    for (int d = 0; d <= today; d++)
                    {
                        float p = Profit(v, f, d) / div;
                        l += p;
                        if (d >= days) w += p;
                    }
                    if (!_moneyLogged)
                    {
                        Plugin.L.LogInfo($"[money] {Safe(() => v.GetName(), "?")} day {today}: " +
                            $"game-ui={SafeInt(() => FinanceUi()?.GetProfitsForDay(v, today) ?? -1)} " +
                            $"finances={SafeInt(() => f.GetProfitsForDay(today))} " +
                            $"calc={SafeInt(() => f.CalculateProfitsForDay(today))} " +
                            $"income={SafeFloat(() => rt.DayIncome(today))} " +
                            $"clean={SafeFloat(() => rt.DayCleanIncome(today))} " +
                            $"weekStart={days}");
                    }
                }
                sumToday += t; sumWeek += w; sumLife += l;
                owned.Add((v, rt, t, w, l));
            }
            _moneyLogged = true;

            if (owned.Count == 0)
            {
                Note(content, "<color=" + UiKit.DimHex + ">You don't own any venues yet.</color>");
                return;
            }

            // ---------------- the totals first
            RectTransform total = Card(content, null, true);
            TextMeshProUGUI th = UiKit.Text(total, "ALL VENUES", 14f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            th.characterSpacing = 2f;
            MoneyCells(total, sumToday, sumWeek, sumLife);

            // ---------------- then each one, richest first
            foreach (var row in owned.OrderByDescending(x => x.l))
            {
                Venue v = row.v;
                VenueAreaGhost rt = row.rt;
                RectTransform card = Card(content, () =>
                {
                    ui.CloseAndRun(() =>
                    {
                        InGameMenuUi m = InGameMenuUi.Instance;
                        m.OpenOnTab(InGameMenuTab.Venues);
                        try { m.venueSelectionPanel.SelectVenue(v); } catch { }
                    });
                });

                RectTransform head = Row(card, 8);
                UiKit.Size(UiKit.Text(head, Safe(() => v.GetName(), "Venue").ToUpper(), 20f, UiKit.Accent,
                    TextAlignmentOptions.Left, FontStyles.Bold).gameObject, -1, -1, 1);
                int level = rt != null ? SafeInt(() => rt.CurrentLevel) : 0;
                if (level > 0)
                {
                    UiKit.Size(UiKit.Text(head, $"LVL {level}", 14f, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 46, -1);
                }
                bool open = rt != null && SafeBool(() => rt.IsOpen.Value);
                UnityEngine.UI.Image pill = UiKit.Img(head, "Pill", open ? UiKit.PillOn : UiKit.PillOff, false);
                UiKit.Size(pill.gameObject, 62, 20);
                UiKit.Stretch(UiKit.Text(pill.transform, open ? "OPEN" : "CLOSED", 12f,
                    open ? UiKit.Green : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);

                if (rt != null)
                {
                    float score = SafeFloat(() => rt.AvgReviewScore());
                    int count = SafeInt(() => rt.Reviews.Count);
                    RectTransform starrow = Row(card, 6);
                    UiKit.Stars(starrow, score, 17f);
                    UiKit.Size(UiKit.Text(starrow, $"{score:0.0}  <color={UiKit.DimHex}>({count} reviews)</color>", 14f,
                        UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, -1, -1, 1);
                }

                try
                {
                    Shop.Restock z = Shop.GetRestock(false).FirstOrDefault(r => r.Venue != null && r.Venue.Pointer == v.Pointer);
                    if (z != null)
                    {
                        UiKit.Text(card, z.Managed
                            ? $"<color={UiKit.GoldHex}><b>LOW STOCK</b></color>  <color={UiKit.DimHex}>your manager will restock ({z.Items.Count} low)</color>"
                            : $"<color={UiKit.RedHex}><b>NEEDS RESTOCK</b></color>  <color={UiKit.DimHex}>{z.Items.Count} ingredient{(z.Items.Count == 1 ? "" : "s")} low, no manager here</color>",
                            14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                    }
                }
                catch { }

                MoneyCells(card, row.t, row.w, row.l);

                if (rt != null) LevelSection(card, rt, v);
                if (rt != null) StaffRow(card, rt);
            }
        }

        private static void MoneyCells(Transform card, float t, float w, float l)
        {
            RectTransform row = Row(card, 5);
            Cell(row, "TODAY", t, true);
            Cell(row, "THIS WEEK", w, false);
            Cell(row, "LIFETIME", l, false);
        }

        private static void Cell(Transform row, string label, float value, bool colorize)
        {
            var cell = UiKit.Img(row, "Cell", UiKit.Cell, false);
            UiKit.VLayout(cell.gameObject, 6, 6, 5, 6, 0);
            UiKit.Size(cell.gameObject, -1, -1, 1);
            TextMeshProUGUI lab = UiKit.Text(cell.transform, label, 11f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold);
            lab.characterSpacing = 2f;
            Color c = colorize ? (value > 0 ? UiKit.Green : (value < 0 ? UiKit.Red : UiKit.TextMain)) : UiKit.TextMain;
            TextMeshProUGUI num = UiKit.Text(cell.transform, value.ToString("N2"), 17f, c, TextAlignmentOptions.Center, FontStyles.Bold);
            num.enableWordWrapping = false;
            num.enableAutoSizing = true;
            num.fontSizeMin = 11;
            num.fontSizeMax = 17;
        }

        // staff happiness in percent, read from the game's staff terminal; -1 when unknown
        public static float StaffHappiness(Venue v, VenueAreaGhost rt)
        {
            if (v == null) return -1f;
            IntPtr key = v.Pointer;
            if (_happyCache.TryGetValue(key, out var cached) && Time.unscaledTime - cached.time < 5f) return cached.value;

            // the same readout the manager's terminal shows
            float pct = -1f;
            string how = "";
            try
            {
                if (_staffUi == null)
                {
                    var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<VenueOverviewTabStaffSection>());
                    if (all.Length > 0) _staffUi = all[0].Cast<VenueOverviewTabStaffSection>();
                }
                if (_staffUi != null)
                {
                    _staffUi.Show(v);
                    string txt = _staffUi.happinessValue == null ? null : _staffUi.happinessValue.text;
                    if (float.TryParse(new string((txt ?? "").Where(ch => char.IsDigit(ch) || ch == '.').ToArray()),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float n))
                    {
                        pct = n <= 1.0001f && !(txt ?? "").Contains("%") ? n * 100f : n;
                        how = $"terminal text '{txt}'";
                    }
                    else if (_staffUi.happinessFill != null)
                    {
                        float v2 = _staffUi.happinessFill.value;
                        pct = v2 <= 1.0001f ? v2 * 100f : v2;
                        how = $"terminal slider {v2}";
                    }
                }
            }
            catch (Exception e) { how = "terminal failed: " + e.Message; }

            // fall back to the average work satisfaction of the staff themselves
            if (pct < 0 && rt != null)
            {
                try
                {
                    float sum = 0;
                    int n = 0;
                    Il2CppSystem.Collections.Generic.List<Nivalis.GhostSystem.Ai.Person> sl = rt.staff?.backingList;
                    if (sl != null) for (int i = 0; i < sl.Count; i++)
                        {
                            Nivalis.GhostSystem.Ai.Person p = sl[i];
                            float v2 = SafeFloat(() => p.RuntimeData.WorkSatisfaction.Value);
                            sum += v2; n++;
                        }
                    if (n > 0) { pct = sum / n; if (pct <= 1.0001f) pct *= 100f; how = $"average of {n} staff"; }
                }
                catch (Exception e) { how += " / staff average failed: " + e.Message; }
            }

            if (!_happyLogged)
            {
                _happyLogged = true;
                Plugin.L.LogInfo($"[staff] {Safe(() => v.GetName(), "?")} happiness {pct:0} via {how}");
            }
            _happyCache[key] = (pct, Time.unscaledTime);
            return pct;
        }

        // the goals the game's levelling section lists, captured while it builds them
        private static List<(string label, float value, float target)> GameObjectives(Venue v)
        {
            try
            {
                if (_levelUi == null)
                {
                    var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<VenueOverviewTabLevelingSection>());
                    if (all.Length > 0) _levelUi = all[0].Cast<VenueOverviewTabLevelingSection>();
                }
                if (_levelUi == null) return null;
                LevelCapture.Entries = new List<(string, float, float)>();
                _levelUi.Show(v);
                return LevelCapture.Entries;
            }
            catch (Exception e) { Plugin.L.LogWarning("Level objectives: " + e.Message); return null; }
            finally { LevelCapture.Entries = null; }
        }

        private static void LevelSection(Transform card, VenueAreaGhost rt, Venue v)
        {
            List<(string label, float value, float target)> confirmed = GameObjectives(v);
            if (confirmed != null && confirmed.Count > 0)
            {
                int done = confirmed.Count(g => g.value >= g.target);
                RectTransform hr = Row(card, 6);
                TextMeshProUGUI lvl = UiKit.Text(hr, "NEXT LEVEL", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
                lvl.characterSpacing = 2f;
                UiKit.Size(lvl.gameObject, -1, -1, 1);
                UiKit.Text(hr, done == confirmed.Count ? "<color=" + UiKit.GreenHex + ">READY</color>" : $"{done}/{confirmed.Count}", 12f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold);
                foreach (var (label, value, target) in confirmed)
                {
                    bool met = value >= target;
                    string fmt = Mathf.Approximately(target, Mathf.Round(target)) && Mathf.Approximately(value, Mathf.Round(value)) ? "0" : "0.0";
                    UiKit.Text(card, Clean(label) ?? "Goal", 14f, met ? UiKit.TextDim : UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
                    RectTransform row = Row(card, 8);
                    RectTransform holder = UiKit.Rect("BarHolder", row);
                    UiKit.VLayout(holder.gameObject, 0, 0, 5, 0, 0);
                    UiKit.Size(holder.gameObject, -1, -1, 1);
                    UiKit.Bar(holder, target > 0 ? value / target : 1f, met ? UiKit.Green : UiKit.Gold, 7);
                    UiKit.Size(UiKit.Text(row, value.ToString(fmt) + "/" + target.ToString(fmt), 14f, met ? UiKit.Green : UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 76, -1);
                }
                return;
            }

            // fallback when the game's section can't be found: the next level's own limits
            VenueLevelData nextData = null;
            try { nextData = rt.NextLevelData; } catch { }
            if (nextData == null)
            {
                UiKit.Text(card, "<color=" + UiKit.GoldHex + ">MAX LEVEL</color>", 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
                return;
            }
            List<(string label, float value, float target, string fmt)> goals = new List<(string, float, float, string)>();
            try
            {
                if (nextData.mealsServed != null && nextData.mealsServed.HasValue)
                    goals.Add(("Meals served", SafeInt(() => rt.MealsServed), nextData.mealsServed.Value, "0"));
            }
            catch { }
            try
            {
                if (nextData.avgReviews != null && nextData.avgReviews.HasValue)
                    goals.Add(("Avg rating", SafeFloat(() => rt.AvgReviewScore()), nextData.avgReviews.Value, "0.0"));
            }
            catch { }
            try
            {
                if (nextData.numTables != null && nextData.numTables.HasValue)
                    goals.Add(("Tables", SafeInt(() => rt.TablesCount(false)), nextData.numTables.Value, "0"));
            }
            catch { }
            try
            {
                if (nextData.numStaff != null && nextData.numStaff.HasValue)
                    goals.Add(("Staff", SafeInt(() => rt.staff.Count), nextData.numStaff.Value, "0"));
            }
            catch { }
            if (goals.Count == 0) return; // nothing to show, don't invent numbers
            int got = goals.Count(g => g.value >= g.target);

            RectTransform hdrow = Row(card, 6);
            TextMeshProUGUI lvl2 = UiKit.Text(hdrow, "NEXT LEVEL", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            lvl2.characterSpacing = 2f;
            UiKit.Size(lvl2.gameObject, -1, -1, 1);
            UiKit.Text(hdrow, got == goals.Count ? "<color=" + UiKit.GreenHex + ">READY</color>" : $"{got}/{goals.Count}", 12f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold);

            foreach (var (label, value, target, fmt) in goals)
            {
                bool met = value >= target;
                RectTransform row = Row(card, 8);
                UiKit.Size(UiKit.Text(row, label, 14f, met ? UiKit.TextDim : UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, 96, -1);
                RectTransform holder = UiKit.Rect("BarHolder", row);
                UiKit.VLayout(holder.gameObject, 0, 0, 6, 0, 0);
                UiKit.Size(holder.gameObject, -1, -1, 1);
                UiKit.Bar(holder, target > 0 ? value / target : 1f, met ? UiKit.Green : UiKit.Gold, 7);
                UiKit.Size(UiKit.Text(row, Math.Min(value, target * 9.99f).ToString(fmt) + "/" + target.ToString(fmt), 14f,
                    met ? UiKit.Green : UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70, -1);
            }
        }

        // staff count against the limit, with a happiness bar
        private static void StaffRow(Transform card, VenueAreaGhost rt)
        {
            int count = SafeInt(() => rt.staff.Count);
            int limit = SafeInt(() => rt.StaffLimit);
            float happy = StaffHappiness(rt.Venue, rt);
            if (happy < 0) { happy = SafeFloat(() => rt.DayHappiness); if (happy <= 1.01f) happy *= 100f; }
            Color hc = happy >= 60 ? UiKit.Green : (happy >= 35 ? UiKit.Gold : UiKit.Red);

            RectTransform row = Row(card, 8);
            UiKit.Size(UiKit.Text(row, $"Staff {count}/{limit}", 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, 96, -1);
            RectTransform holder = UiKit.Rect("BarHolder", row);
            UiKit.VLayout(holder.gameObject, 0, 0, 6, 0, 0);
            UiKit.Size(holder.gameObject, -1, -1, 1);
            UiKit.Bar(holder, happy / 100f, hc, 7);
            UiKit.Size(UiKit.Text(row, $"{happy:0}% <size=80%>happy</size>", 14f, hc, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70, -1);
        }

        // the game's income summary, looked up again at most every 30 seconds
        private static VenueOverviewTabFinancesSectionSummaryIncome _financeUi;
        private static float _financeRetry;

        private static VenueOverviewTabFinancesSectionSummaryIncome FinanceUi()
        {
            if (_financeUi != null) return _financeUi;
            if (Time.unscaledTime < _financeRetry) return null;
            _financeRetry = Time.unscaledTime + 30f;
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<VenueOverviewTabFinancesSectionSummaryIncome>());
                if (all.Length > 0)
                    _financeUi = all[0].Cast<VenueOverviewTabFinancesSectionSummaryIncome>();
            }
            catch { }
            return _financeUi;
        }

        internal static int ProfitPublic(Venue v, VenueFinances f, int day) { return Profit(v, f, day); }

        private static int Profit(Venue v, VenueFinances f, int day)
        {
            VenueOverviewTabFinancesSectionSummaryIncome ui = FinanceUi();
            if (ui != null) { try { return ui.GetProfitsForDay(v, day); } catch { } }
            return SafeInt(() => f.GetProfitsForDay(day));
        }

        private static int DaysSinceMonday()
        {
            try { return ((int)TimeOfDayManager.CurrentDayOfWeek + 6) % 7; } catch { return 6; }
        }

        public static void ResetCaches()
        {
            _staffUi = null; _happyCache.Clear(); _rankCache = null; _rankTime = -10f;
            _financeUi = null; _financeRetry = 0f;
            _levelUi = null;
            LevelCapture.Entries = null;
        }
        private static readonly Dictionary<IntPtr, (float value, float time)> _happyCache = new Dictionary<IntPtr, (float, float)>();

        internal class RankRow { public string Id, Name; public float Points, Income; public int Total; public bool Me; }

        private static float _rankTime = -10f;

        public static List<RankRow> Ranking()
        {
            if (_rankCache != null && Time.unscaledTime - _rankTime < 5f) return _rankCache;
            _rankTime = Time.unscaledTime;
            var rows = new List<RankRow>();

            // the game's owner ranking; the player is added when missing from it
            var owners = new List<IPropertyOwner>();
            try
            {
                Il2CppSystem.Collections.Generic.List<IPropertyOwner> l = S.Get<AiOwnerManager>()?.GetOwnersRank();
                for (int i = 0; l != null && i < l.Count; i++) if (l[i] != null) owners.Add(l[i]);
            }
            catch { }

            PlayerManager.Player player = S.Get<PlayerManager>()?.LocalPlayer;
            string me = Safe(() => player?.OwnerId, null);
            if (player != null && !owners.Any(o => Safe(() => o.OwnerId, "") == me))
                owners.Add(new IPropertyOwner(player.Pointer));

            int today = SafeInt(() => TimeOfDayManager.GameplayGameDay);
            foreach (IPropertyOwner o in owners)
            {
                var row = new RankRow { Id = Safe(() => o.OwnerId, ""), Name = Safe(() => o.Name, "Owner") };
                row.Me = row.Id == me;
                // an unnamed player shows as "You"
                if (row.Me && (string.IsNullOrEmpty(row.Name) || row.Name == "Owner")) row.Name = "You";
                try
                {
                    OwnerRankBreakdown b = OwnerRanking.Calculate(o, today);
                    row.Points = b.Points;
                    row.Total = b.Total;
                    row.Income = b.AverageDayIncome;
                }
                catch (Exception e)
                {
                    Plugin.L.LogWarning("Rank calc failed for " + row.Name + ": " + e.Message);
                }
                rows.Add(row);
            }
            _rankCache = rows.OrderByDescending(r => r.Points).ThenByDescending(r => r.Total).ToList();
            return _rankCache;
        }

        // 1-based, 0 when nobody has a row
        public static int PlayerPlace(out int count)
        {
            List<RankRow> rows = Ranking();
            count = rows.Count;
            int i = rows.FindIndex(r => r.Me);
            return i < 0 ? 0 : i + 1;
        }

        public static void BuildRank(RectTransform content)
        {
            List<RankRow> rows = Ranking();
            if (rows.Count == 0)
            {
                Note(content, "<color=" + UiKit.DimHex + ">No ranking yet.</color>");
                return;
            }
            int place = rows.FindIndex(r => r.Me) + 1;
            float div = Plugin.MoneyDivisor.Value <= 0 ? 1f : Plugin.MoneyDivisor.Value;

            // the headline card first - where I am and what's between me and the next spot
            RectTransform top = Card(content, null, true);
            RectTransform topRow = Row(top, 10);
            Diamond(topRow, place > 0 ? place.ToString() : "-", 44f, true);
            RectTransform col = UiKit.Rect("T", topRow);
            UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 0);
            UiKit.Size(col.gameObject, -1, -1, 1);
            TextMeshProUGUI lab = UiKit.Text(col, "YOUR RANK", 13f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            lab.characterSpacing = 2f;
            UiKit.Text(col, place > 0 ? $"#{place} <size=70%><color={UiKit.DimHex}>of {rows.Count} owners</color></size>" : "Unranked",
                24f, UiKit.Gold, TextAlignmentOptions.Left, FontStyles.Bold);
            if (place > 1)
            {
                RankRow above = rows[place - 2], mine = rows[place - 1];
                UiKit.Text(col, $"{Math.Max(0f, above.Points - mine.Points):0} pts to pass {above.Name}", 14f,
                    UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
            }

            // then everyone, in standing order
            for (int i = 0; i < rows.Count; i++)
            {
                RankRow r = rows[i];
                RectTransform rw = UiKit.Img(content, "RankRow", r.Me ? UiKit.CardHi : UiKit.Card, false).rectTransform;
                UnityEngine.UI.HorizontalLayoutGroup h = UiKit.HLayout(rw.gameObject, 8, false);
                h.padding = new RectOffset(10, 12, 7, 7);
                h.childAlignment = TextAnchor.MiddleLeft;

                UiKit.Size(UiKit.Text(rw, $"{i + 1}", 18f, i < 3 ? UiKit.Gold : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).gameObject, 28, -1);
                RectTransform names = UiKit.Rect("N", rw);
                UiKit.VLayout(names.gameObject, 0, 0, 0, 0, 0);
                UiKit.Size(names.gameObject, -1, -1, 1);
                UiKit.Text(names, r.Me ? r.Name + " <size=75%><color=" + UiKit.GreenHex + ">YOU</color></size>" : r.Name,
                    16f, r.Me ? UiKit.Gold : UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
                if (r.Income > 0)
                    UiKit.Text(names, $"~{r.Income / div:N0} / day", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);
                UiKit.Size(UiKit.Text(rw, $"{r.Points:0} <size=70%><color=" + UiKit.DimHex + ">pts</color></size>", 17f,
                    UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 84, -1);
            }
        }

        internal static T Safe<T>(Func<T> f, T fallback)
        {
            try { T v = f(); return v == null ? fallback : v; }
            catch { return fallback; }
        }

        private static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
        private static float SafeFloat(Func<float> f) { try { return f(); } catch { return 0f; } }
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

    }
}
