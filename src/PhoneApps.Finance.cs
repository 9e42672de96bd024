/*
 * Ranks the player against rival owners. Ranking builds one row per owner from
 * OwnerRanking.Calculate and caches the sorted list for 5 seconds of unscaled time, and both
 * PlayerPlace and BuildRank read it from there. BuildRank draws the player's standing with the
 * gaps to the owners just above and below, a podium for the top three, and a list of everyone else
 * with bars measured against the leader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;
using Nivalis.UI.InGameMenu;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Ai;

namespace NivalisPhone
{
    // apps ranking
    internal static partial class Apps
    {
        /// <summary>
        /// Holds one owner's standing. Points orders the list, Total breaks ties, Income is the
        /// average day income and Me marks the local player.
        /// </summary>
        internal class RankRow
        {
            public string Id, Name;
            public float Points, Income;
            public int Total;
            public bool Me;
        }
        private static List<RankRow> _rankCache;
        private static float _rankTime = -10f;

        public static List<RankRow> Ranking()
        {
            // Within 5 seconds the same list object is returned. The time is stamped before
            // building, so a slow or failing build also holds off the next rebuild.
            if (_rankCache != null && Time.unscaledTime - _rankTime < 5f) return _rankCache;
            _rankTime = Time.unscaledTime;

            var rows = new List<RankRow>();
            var owners = new List<IPropertyOwner>();
            try
            {
                // Owners come from the AI owner manager's rank list with nulls skipped, and any
                // failure leaves the list empty.
                var list = S.Get<AiOwnerManager>()?.GetOwnersRank();
                for (int i = 0; list != null && i < list.Count; i++)
                    if (list[i] != null) owners.Add(list[i]);
            }
            catch { }

            var player = S.Get<PlayerManager>()?.LocalPlayer;
            string me = Safe(() => player?.OwnerId, null);
            // The local player is appended, wrapped as an IPropertyOwner by its pointer, unless an
            // owner with the same OwnerId is already listed.
            if (player != null && !owners.Any(o => Safe(() => o.OwnerId, "") == me))
                owners.Add(new IPropertyOwner(player.Pointer));

            int day = SafeInt(() => TimeOfDayManager.GameplayGameDay);
            foreach (var o in owners)
            {
                var r = new RankRow
                {
                    Id = Safe(() => o.OwnerId, ""),
                    Name = Safe(() => o.Name, "Owner"),
                };
                r.Me = r.Id == me;
                // The player shows as You when their name is missing or still the default.
                if (r.Me && (string.IsNullOrEmpty(r.Name) || r.Name == "Owner")) r.Name = "You";
                try
                {
                    // A failed calculation is logged, and the owner stays in the list with zero
                    // points.
                    var bd = OwnerRanking.Calculate(o, day);
                    r.Points = bd.Points; r.Total = bd.Total; r.Income = bd.AverageDayIncome;
                }
                catch (Exception e) { Plugin.L.LogWarning($"Rank calc failed for {r.Name}: {e.Message}"); }
                rows.Add(r);
            }
            // Rows are sorted by points, highest first, with ties broken by the higher Total.
            _rankCache = rows.OrderByDescending(r => r.Points).ThenByDescending(r => r.Total).ToList();
            return _rankCache;
        }

        /// <summary>
        /// Returns the player's 1-based place, or 0 when unranked, and sets count to the number of
        /// rows.
        /// </summary>
        public static int PlayerPlace(out int count)
        {
            var rows = Ranking();
            count = rows.Count;
            int i = rows.FindIndex(r => r.Me);
            return i < 0 ? 0 : i + 1;
        }

        public static void BuildRank(RectTransform content)
        {
            var rows = Ranking();
            if (rows.Count == 0) { Note(content, $"<color={UiKit.DimHex}>No ranking yet.</color>"); return; }
            int mine = rows.FindIndex(r => r.Me);
            float div = Plugin.MoneyDivisor.Value <= 0 ? 1f : Plugin.MoneyDivisor.Value;
            // The leader's points with a floor of 1, used as the denominator for the city bars so
            // they never divide by zero.
            float max = Math.Max(1f, rows[0].Points);

            // your rank
            Section(content, "YOUR STANDING", SecGreen);
            var hero = Card(content, null, SecGreen);
            var heroTop = Row(hero, 12f);
            // The filled diamond shows the place number, or a dash when the player is unranked.
            Diamond(heroTop, mine >= 0 ? $"{mine + 1}" : "-", 50f, true);
            var you = UiKit.Rect("Y", heroTop);
            UiKit.VLayout(you.gameObject, 0, 0, 0, 0, 2f);
            UiKit.Size(you.gameObject, -1f, -1f, 1f);
            UiKit.Text(you, mine >= 0 ? $"#{mine + 1} <size=60%><color={UiKit.DimHex}>OF {rows.Count} OWNERS</color></size>" : "UNRANKED",
                26f, SecGreen, TextAlignmentOptions.Left, FontStyles.Bold);
            if (mine >= 0)
            {
                var r = rows[mine];
                UiKit.Text(you, $"<b>{r.Points:0}</b> pts" + (r.Income > 0 ? $"  <color={UiKit.DimHex}>·  ~{r.Income / div:N0} / day</color>" : ""),
                    14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
                if (mine > 0)
                {
                    var ahead = rows[mine - 1];
                    // The gap to the owner above never shows as negative. The bar fills by the
                    // player's share of that owner's points, so 300 against 400 gives 0.75.
                    float gap = Math.Max(0f, ahead.Points - r.Points);
                    UiKit.Text(you, $"<color={UiKit.GoldHex}>{gap:0} pts</color> to pass <b>{ahead.Name}</b>",
                        13f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
                    var bar = UiKit.Rect("Gap", hero);
                    UiKit.VLayout(bar.gameObject, 0, 0, 2, 0, 0f);
                    UiKit.Bar(bar, Mathf.Clamp01(r.Points / Math.Max(1f, ahead.Points)), SecGreen, 6f);
                }
                else
                    UiKit.Text(you, $"<color={UiKit.GoldHex}>You're on top of the city.</color>",
                        13f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
                // When someone ranks below the player, a line shows how far behind they are,
                // floored at 0.
                if (mine < rows.Count - 1)
                {
                    var below = rows[mine + 1];
                    UiKit.Text(hero, $"<size=85%><color={UiKit.DimHex}>{below.Name} is {Math.Max(0f, r.Points - below.Points):0} pts behind you.</color></size>",
                        11f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
                }
            }

            // podium
            Section(content, "TOP 3", SecGold);
            var pod = Row(content, 6f);
            pod.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.LowerCenter;
            // The order 1, 0, 2 draws second place on the left, the leader in the middle and third
            // on the right. With bottom-aligned children and heights of 108, 126 and 96 they form
            // steps. Places beyond the row count are skipped.
            var order = new[] { 1, 0, 2 };
            foreach (int i in order)
            {
                if (i >= rows.Count) continue;
                var r = rows[i];
                var c = i == 0 ? SecGold : i == 1 ? Silver : Bronze;
                int h = i == 0 ? 126 : i == 1 ? 108 : 96;
                // The player's own step is tinted 30 percent toward its medal color, and the
                // others 14 percent.
                var step = UiKit.Img(pod, "Podium", Color.Lerp(UiKit.Card, c, r.Me ? 0.30f : 0.14f));
                UiKit.Size(step.gameObject, -1f, h, 1f);
                var inner = UiKit.VLayout(step.gameObject, 6, 6, 8, 6, 2f);
                inner.childAlignment = TextAnchor.UpperCenter;
                var bar = UiKit.Img(step.transform, "Top", c);
                var br = bar.rectTransform;
                br.anchorMin = new Vector2(0, 1); br.anchorMax = new Vector2(1, 1);
                br.pivot = new Vector2(0.5f, 1f); br.sizeDelta = new Vector2(0, 4f);
                // The colored bar is anchored across the step's top edge and kept out of the
                // layout.
                bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                UiKit.Text(step.transform, $"#{i + 1}", i == 0 ? 24 : 20, c, TextAlignmentOptions.Center, FontStyles.Bold);
                var nm = UiKit.Text(step.transform, r.Me ? "YOU" : r.Name, 12f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
                nm.enableWordWrapping = true; nm.maxVisibleLines = 2; nm.overflowMode = TextOverflowModes.Ellipsis;
                UiKit.Text(step.transform, $"{r.Points:0} <size=70%><color={UiKit.DimHex}>pts</color></size>", 13f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            }

            // Fourth place onward goes into one card. The player's row gets a green tint and the
            // others a clear background.
            if (rows.Count > 3)
            {
                Section(content, "THE CITY", SecCyan, "points vs the leader");
                var list = Card(content, null, SecCyan);
                for (int i = 3; i < rows.Count; i++)
                {
                    var r = rows[i];
                    var row = UiKit.Img(list, "Row", r.Me ? Color.Lerp(UiKit.Card, SecGreen, 0.22f) : new Color(0, 0, 0, 0));
                    UiKit.VLayout(row.gameObject, 6, 6, 4, 4, 2f);
                    var line = Row(row.transform, 8f);
                    UiKit.Size(UiKit.Text(line, $"{i + 1}", 15f, r.Me ? SecGreen : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).gameObject, 26f, -1);
                    UiKit.Size(UiKit.Text(line, r.Me ? "<color=" + UiKit.GreenHex + "><b>YOU</b></color>" : "<b>" + r.Name + "</b>", 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, -1, -1, 1f);
                    if (r.Income > 0) UiKit.Size(UiKit.Text(line, $"<color={UiKit.DimHex}>~{r.Income / div:N0}/d</color>", 11f, UiKit.TextMain, TextAlignmentOptions.Right).gameObject, 70f, -1);
                    UiKit.Size(UiKit.Text(line, $"{r.Points:0}", 14f, r.Me ? SecGreen : UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 50f, -1);
                    var bar = UiKit.Rect("Bar", row.transform);
                    UiKit.VLayout(bar.gameObject, 34, 0, 0, 0, 0f);
                    // Each bar is that owner's points over the leader's, so with a leader at 500 a
                    // 125-point owner fills 0.25.
                    UiKit.Bar(bar, Mathf.Clamp01(r.Points / max), r.Me ? SecGreen : new Color(SecCyan.r, SecCyan.g, SecCyan.b, 0.6f), 3f);
                }
            }
        }
    }
}
