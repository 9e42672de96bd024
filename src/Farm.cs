/*
 * Reads the game's player-owned greenhouses into plain House and Plot snapshots and builds the
 * farm app page from them: totals of ready, growing and empty planters, the crops that owned
 * venues' menus call for, and one card per greenhouse with a row per planter. Every read of a game
 * object is wrapped in try/catch or Apps.Safe, so an unreadable property keeps its default and the
 * page still builds. GatherCached reuses a snapshot for 2 seconds, while Build always gathers
 * anew. _first keeps one growth sample per plot id across builds for Eta, and ResetCaches clears
 * it along with the snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone;

internal static class Farm
{
    private static List<House> _cache;
    private static float _cacheTime = -10f;
    // growth / seen-time samples for the time-left estimate
    private static readonly Dictionary<string, (float g, float t)> _first = new();

    public static void ResetCaches()
    {
        _cache = null; _cacheTime = -10f; _first.Clear();
    }

    /// <summary>
    /// Returns the last snapshot for up to 2 s of unscaled time, so repeated calls within that
    /// window share one read of the game.
    /// </summary>
    public static List<House> GatherCached()
    {
        if (_cache == null || Time.unscaledTime - _cacheTime > 2f) { _cache = Gather(); _cacheTime = Time.unscaledTime; }
        return _cache;
    }

    /// <summary>
    /// A greenhouse whose ownership can't be read is skipped. One whose RuntimeData can't be read
    /// is still listed, with default readings and no plots.
    /// </summary>
    public static List<House> Gather()
    {
        var list = new List<House>();
        var gm = S.Get<GreenhouseManager>();
        var gs = gm?.Greenhouses;
        for (int i = 0; gs != null && i < gs.Length; i++)
        {
            var g = gs[i];
            if (g == null) continue;
            bool own = false;
            try { own = g.PlayerOwned; } catch { }
            if (!own) continue;

            GreenhouseAreaGhost data = null;
            try { data = g.RuntimeData; } catch { }

            var h = new House { Name = Apps.Safe(() => g.GetName(), "Greenhouse").ToUpper() };
            if (data != null)
            {
                try { h.Temp = data.Temperature; } catch { }
                try { h.Humidity = data.Humidity; } catch { }
                try { h.Compost = data.hasCompost; } catch { }
                try { h.Growing = data.IsGrowing; } catch { }
                // A failure inside the module loop logs a warning and keeps the plots already
                // added.
                try
                {
                    var mods = data.Modules;
                    var entries = mods?.backingList;
                    for (int m = 0; entries != null && m < entries.Count; m++)
                    {
                        var r = entries[m];
                        GreenhouseModuleGhost mod = null;
                        try { mod = r.Value; } catch { }
                        if (mod == null) continue;
                        // Falls back to the module's index when the referenced id can't be read;
                        // Eta keys its samples on this Id.
                        var p = new Plot { Id = Apps.Safe(() => r.ReferencedId, m.ToString()) };
                        try { p.Planted = mod.Planted; } catch { }
                        try { p.Ready = mod.ReadyForHarvest; } catch { }
                        try { p.Growth = mod.Growth; } catch { }
                        try { p.AutoHarvest = mod.AutoHarvest; p.AutoPlant = mod.AutoPlant; } catch { }
                        var t = Apps.Safe(() => mod.PlantType, null);
                        if (t != null)
                        {
                            p.Crop = Shop.ItemName(t);
                            p.Icon = Apps.Safe(() => t.Icon, null);
                        }
                        // Growth above 1.01 is taken as a percentage and scaled to 0–1, so 45
                        // becomes 0.45. This way the bar and the percent label share one range.
                        if (p.Growth > 1.01f) p.Growth /= 100f;
                        h.Plots.Add(p);
                    }
                }
                catch (System.Exception e) { Plugin.L.LogWarning("Greenhouse modules: " + e.Message); }
            }
            list.Add(h);
        }
        return list;
    }

    // minutes remaining, roughly, from how fast this plot has grown since first seen
    private static string Eta(Plot p)
    {
        // The first sample stored for a plot is the baseline, so the rate is averaged over all the
        // time since then. Example: a plot first seen at 0.20 growth and minute 100 is now at 0.30
        // and minute 120. That gives 0.005 per minute, and 0.70 / 0.005 = 140 minutes left, shown
        // as ~2.3h.
        if (!p.Planted || p.Ready) return null;
        float now = 0f;
        try { now = (float)Nivalis.TimeOfDayManager.TotalMinutes; } catch { return null; }
        // On a first sighting, or when growth is below the baseline after a replant, stores a new
        // baseline and shows nothing yet.
        if (!_first.TryGetValue(p.Id, out var start) || p.Growth < start.g)
        {
            _first[p.Id] = (p.Growth, now);
            return null;
        }
        float dg = p.Growth - start.g, dt = now - start.t;
        // Needs at least 5 in-game minutes and some measurable growth, which also keeps the rate
        // division away from zero.
        if (dg <= 0.001f || dt < 5f) return null;
        float remainingMin = (1f - p.Growth) / (dg / dt);
        if (remainingMin > 20160f) return null;      // more than 2 weeks - not useful
        // Switches to days or hours once the estimate reaches a full day or hour of minutes.
        if (remainingMin >= 1440f) return $"~{remainingMin / 1440f:0.0}d";
        if (remainingMin >= 60f) return $"~{remainingMin / 60f:0.0}h";
        return $"~{remainingMin:0}m";
    }

    public class Plot
    {
        public string Id;
        public string Crop;
        public Sprite Icon;
        public float Growth;
        public bool Planted, Ready, AutoHarvest, AutoPlant;
    }

    public class House
    {
        public string Name;
        public float Temp, Humidity;
        public bool Compost, Growing;
        public List<Plot> Plots = new();
    }

    /// <summary>
    /// One ingredient totalled across all menus. Dishes and Venues are sets, so a repeated dish is
    /// named once, while Amount counts every use.
    /// </summary>
    private class Need
    {
        public string Name;
        public Sprite Icon;
        public bool Growable;
        public int Amount;
        public HashSet<string> Dishes = new();
        public HashSet<string> Venues = new();
    }

    // What the greenhouses could be growing for YOUR venues' menus: the ingredients
    // their dishes use (amounts summed), flagged if they can be grown.
    private static void MenuCrops(RectTransform content, List<House> houses)
    {
        // Holds the names of every plant type the greenhouse manager lists; an ingredient with a
        // matching name counts as growable. A read failure just leaves the set empty.
        var seeds = new HashSet<string>();
        try
        {
            var pts = S.Get<GreenhouseManager>()?.PlantTypes;
            for (int i = 0; pts != null && i < pts.Length; i++)
                if (pts[i] != null) seeds.Add(Shop.ItemName(pts[i]));
        }
        catch { }

        var need = new Dictionary<string, Need>();
        // Counts every non-null menu entry across owned venues, repeats included.
        int dishCount = 0;
        var venues = S.Get<VenueManager>()?._venues;
        for (int v = 0; venues != null && v < venues.Length; v++)
        {
            var ve = venues[v];
            if (ve == null) continue;
            bool own = false;
            try { own = ve.PlayerOwned; } catch { }
            if (!own) continue;
            string vname = Apps.Safe(() => ve.GetName(), "Venue");
            Il2CppReferenceArray<Nivalis.Locale.MealMenuItem> menu = null;
            try { menu = ve.CurrentMealMenu; } catch { }
            for (int d = 0; menu != null && d < menu.Length; d++)
            {
                var mmi = menu[d];
                if (mmi == null) continue;
                string dish = Apps.Safe(() => Shop.ItemName(mmi.Meal), "Dish");
                dishCount++;
                Il2CppReferenceArray<Nivalis.CraftingSystem.MealRecipeDefinition.InputDefinition> ins = null;
                try { ins = mmi.Recipe?.Inputs; } catch { }
                // Falls back to RecipeDefinition's inputs when Recipe is null or can't be read.
                if (ins == null) try { ins = mmi.RecipeDefinition?.Inputs; } catch { }
                for (int j = 0; ins != null && j < ins.Length; j++)
                {
                    var inp = ins[j];
                    if (inp == null) continue;
                    ItemType it = null;
                    int amt = 1;
                    // Amount is raised to at least 1. If reading Amount fails after the item was
                    // read, 1 is kept.
                    try { it = inp.DefaultItem; amt = System.Math.Max(1, inp.Amount); } catch { }
                    if (it == null) continue;
                    string name = Shop.ItemName(it);
                    if (string.IsNullOrEmpty(name)) continue;
                    // Ingredients merge by display name, so different items sharing a name land in
                    // one entry.
                    if (!need.TryGetValue(name, out var n))
                    {
                        bool plant = seeds.Contains(name);
                        // Growable if the name matches a seed or the item reports IsPlant.
                        try { plant |= it.IsPlant; } catch { }
                        need[name] = n = new Need { Name = name, Icon = Apps.Safe(() => it.Icon, null), Growable = plant };
                    }
                    n.Amount += amt;
                    n.Dishes.Add(dish);
                    n.Venues.Add(vname);
                }
            }
        }

        Apps.Section(content, "GROW FOR YOUR MENUS", Apps.SecGreen);
        var card = Apps.Card(content, color: Apps.SecGreen);
        if (need.Count == 0)
        {
            UiKit.Text(card, "<color=" + UiKit.DimHex + ">No dishes on your venues' menus yet. Add some and this lists what to plant.</color>",
                13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            return;
        }

        // Counts planted plots per crop name. Both this and the needs use Shop.ItemName, which is
        // what lets the lookup below match them.
        var have = new Dictionary<string, int>();
        foreach (var h in houses)
            foreach (var p in h.Plots)
                if (p.Planted && p.Crop != null) have[p.Crop] = have.TryGetValue(p.Crop, out var c) ? c + 1 : 1;

        // Crops used by more dishes come first, with ties broken by total amount; buy-only items
        // sort by dish count alone.
        var growable = need.Values.Where(n => n.Growable).OrderByDescending(n => n.Dishes.Count).ThenByDescending(n => n.Amount).ToList();
        var buy = need.Values.Where(n => !n.Growable).OrderByDescending(n => n.Dishes.Count).ToList();

        UiKit.Text(card, $"<color={UiKit.DimHex}>{dishCount} dishes on your menus use {growable.Count} crops you can grow.</color>",
            12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        foreach (var n in growable)
        {
            var row = Apps.Row(card, 8f);
            var ic = UiKit.Img(row, "Icon", UiKit.IconTint);
            if (n.Icon != null) { ic.sprite = n.Icon; ic.preserveAspect = true; }
            else ic.color = UiKit.PillOff;
            UiKit.Size(ic.gameObject, 30f, 30f);
            var col = UiKit.Rect("Col", row);
            UiKit.VLayout(col.gameObject, spacing: 1f);
            UiKit.Size(col.gameObject, flex: 1f);
            UiKit.Text(col, n.Name, 14f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            // Shows up to three dish names plus a count of the rest, so five dishes give three
            // names and +2.
            string dishes = string.Join(", ", n.Dishes.Take(3)) + (n.Dishes.Count > 3 ? $" +{n.Dishes.Count - 3}" : "");
            UiKit.Text(col, $"<color={UiKit.DimHex}>{dishes}</color>", 11f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            have.TryGetValue(n.Name, out int owned);
            // Shows how many planters already grow this crop, or a PLANT prompt when none do.
            string tag = owned > 0 ? $"<color={UiKit.GreenHex}>{owned} PLANTED</color>" : "<color=" + UiKit.GoldHex + ">PLANT</color>";
            UiKit.Size(UiKit.Text(row, tag, 12f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 84f);
        }

        if (buy.Count > 0)
        {
            UiKit.Text(card, "BUY (CAN'T BE GROWN)", 11f, Apps.SecRed, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2;
            UiKit.Text(card, $"<color={UiKit.DimHex}>{string.Join(", ", buy.Select(b => b.Name))}</color>",
                12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }
    }

    /// <summary>
    /// Always gathers fresh instead of using GatherCached. With no greenhouses it still shows the
    /// menu crop list, which depends only on venues. MenuCrops is wrapped so a failure there logs a
    /// warning and the rest of the page still builds.
    /// </summary>
    public static void Build(RectTransform content)
    {
        var houses = Gather();
        if (houses.Count == 0)
        {
            Apps.Note(content, "<color=" + UiKit.DimHex + ">You don't have a greenhouse yet.</color>");
            try { MenuCrops(content, houses); } catch (System.Exception e) { Plugin.L.LogWarning("Menu crops: " + e.Message); }
            return;
        }

        // Ready plots count as ready, planted plots not yet ready as growing, and unplanted ones
        // as empty.
        int ready = houses.Sum(h => h.Plots.Count(p => p.Ready));
        int growing = houses.Sum(h => h.Plots.Count(p => p.Planted && !p.Ready));
        int empty = houses.Sum(h => h.Plots.Count(p => !p.Planted));

        Apps.Section(content, "OVERVIEW", Apps.SecGold);
        var sum = Apps.Card(content, color: Apps.SecGold);
        UiKit.Text(sum, "ALL GREENHOUSES", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2;
        UiKit.Text(sum, $"<color={UiKit.GreenHex}><b>{ready}</b> ready</color>    <color={UiKit.GoldHex}><b>{growing}</b> growing</color>    <color={UiKit.DimHex}><b>{empty}</b> empty</color>",
            17f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

        try { MenuCrops(content, houses); }
        catch (System.Exception e) { Plugin.L.LogWarning("Menu crops: " + e.Message); }

        Apps.Section(content, "GREENHOUSES", Apps.SecCyan);
        foreach (var h in houses)
        {
            var card = Apps.Card(content, color: Apps.SecCyan);
            UiKit.Text(card, $"<color={UiKit.GoldHex}><b>{h.Name}</b></color>", 19f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            string comp = h.Compost ? "<color=" + UiKit.GreenHex + ">compost ok</color>" : "<color=" + UiKit.RedHex + ">no compost</color>";
            // Humidity at or below 1.01 is read as a fraction and scaled, so 0.62 and 62 both
            // print 62%.
            UiKit.Text(card, $"<color={UiKit.DimHex}>{h.Temp:0}° · {h.Humidity * (h.Humidity <= 1.01f ? 100 : 1):0}% humidity ·</color> {comp}",
                13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

            if (h.Plots.Count == 0)
            {
                UiKit.Text(card, "No planters placed", 14f, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                continue;
            }

            // Ready planters come first, then the rest by growth, highest first.
            foreach (var p in h.Plots.OrderByDescending(x => x.Ready).ThenByDescending(x => x.Growth))
            {
                var row = Apps.Row(card, 8f);
                var ic = UiKit.Img(row, "Icon", UiKit.IconTint);
                if (p.Icon != null) { ic.sprite = p.Icon; ic.preserveAspect = true; }
                else ic.color = UiKit.PillOff;
                UiKit.Size(ic.gameObject, 30f, 30f);
                var col = UiKit.Rect("Col", row);
                UiKit.VLayout(col.gameObject, spacing: 3f);
                UiKit.Size(col.gameObject, flex: 1f);
                string name = !p.Planted ? "Empty planter" : (p.Crop ?? "Crop");
                string auto = (p.AutoHarvest || p.AutoPlant) ? "  <size=75%><color=" + UiKit.DimHex + ">AUTO</color></size>" : "";
                UiKit.Text(col, name + auto, 14f, p.Planted ? UiKit.TextMain : UiKit.TextDim,
                    TextAlignmentOptions.Left, FontStyles.Bold);
                // The bar is drawn full once the plot is ready, whatever Growth reads.
                if (p.Planted) UiKit.Bar(col, p.Ready ? 1f : p.Growth, p.Ready ? UiKit.Green : UiKit.Gold, 6f);
                // Ready shows READY, planted shows the percent plus an estimate line when Eta
                // returns one, and empty shows nothing. Calling Eta here is what records samples,
                // so estimates only appear on later builds.
                string right = !p.Ready
                    ? (p.Planted ? $"{p.Growth * 100f:0}%" + (Eta(p) is string eta ? $"\n<size=75%><color={UiKit.DimHex}>{eta}</color></size>" : "") : "")
                    : "<color=" + UiKit.GreenHex + ">READY</color>";
                UiKit.Size(UiKit.Text(row, right, 14f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 58f);
            }
        }
        UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Time-left estimates appear after a few in-game minutes of tracking.</color></size>",
            12f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
    }
}
