using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;
using Nivalis.GhostSystem;

namespace NivalisPhone;

// Greenhouses owned by the player: temperature, humidity, compost, and each planter's
// growth. Time-left estimates come from watching growth over in-game time.
internal static class Farm
{
    public class Plot
    {
        public string Id, Crop;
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

    private static List<House> _cache;

    public static void ResetCaches()
    {
        _cache = null;
        _cacheTime = -10f;
        _first.Clear();
    }

    public static List<House> GatherCached()
    {
        if (_cache == null || Time.unscaledTime - _cacheTime > 2f)
        {
            _cache = Gather();
            _cacheTime = Time.unscaledTime;
        }
        return _cache;
    }

    public static List<House> Gather()
    {
        var houses = new List<House>();
        var gm = S.Get<GreenhouseManager>();
        var gas = gm?.Greenhouses;
        for (int i = 0; gas != null && i < gas.Length; i++)
        {
            var g = gas[i];
            if (g == null) continue;
            bool owned = false;
            try { owned = g.PlayerOwned; } catch { }
            if (!owned) continue;

            GreenhouseAreaGhost area = null;
            try { area = g.RuntimeData; } catch { }

            var h = new House { Name = Apps.Safe(() => g.GetName(), "Greenhouse").ToUpper() };
            if (area != null)
            {
                try { h.Temp = area.Temperature; } catch { }
                try { h.Humidity = area.Humidity; } catch { }
                try { h.Compost = area.hasCompost; } catch { }
                try { h.Growing = area.IsGrowing; } catch { }
                try
                {
                    var mods = area.Modules?.backingList;
                    for (int m2 = 0; mods != null && m2 < mods.Count; m2++)
                    {
                        var r = mods[m2];
                        GreenhouseModuleGhost mod = null;
                        try { mod = r.Value; } catch { }
                        if (mod == null) continue;

                        var p = new Plot { Id = Apps.Safe(() => r.ReferencedId, m2.ToString()) };
                        try { p.Planted = mod.Planted; } catch { }
                        try { p.Ready = mod.ReadyForHarvest; } catch { }
                        try { p.Growth = mod.Growth; } catch { }
                        try { p.AutoHarvest = mod.AutoHarvest; p.AutoPlant = mod.AutoPlant; } catch { }
                        var crop = Apps.Safe(() => mod.PlantType, null);
                        if (crop != null)
                        {
                            p.Crop = Shop.ItemName(crop);
                            p.Icon = Apps.Safe(() => crop.Icon, null);
                        }
                        if (p.Growth > 1.01f) p.Growth /= 100f;   // reported on a 0..100 scale
                        h.Plots.Add(p);
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning("Greenhouse modules: " + e.Message); }
            }
            houses.Add(h);
        }
        return houses;
    }

    // Growth-rate tracking: remember the first (growth, time) sample per planter; once
    // growth has moved, extrapolate minutes remaining. Dictionary keyed by planter id.
    private static readonly Dictionary<string, (float growth, float minutes)> _first = new();
    private static float _cacheTime = -10f;

    private static string Eta(Plot p)
    {
        if (!p.Planted || p.Ready) return null;
        float now;
        try { now = TimeOfDayManager.TotalMinutes; } catch { return null; }
        if (!_first.TryGetValue(p.Id, out var f) || p.Growth < f.growth)
        {
            _first[p.Id] = (p.Growth, now);
            return null;
        }
        float dg = p.Growth - f.growth, dm = now - f.minutes;
        if (dg <= 0.001f || dm < 5f) return null;     // not enough signal yet
        float minLeft = (1f - p.Growth) / (dg / dm);
        if (minLeft > 20160f) return null;            // > 2 weeks: paused or stalled
        return minLeft < 1440f ? (minLeft < 60f ? $"~{minLeft:0}m" : $"~{minLeft / 60f:0.0}h")
                               : $"~{minLeft / 1440f:0.0}d";
    }

    // ---- UI -------------------------------------------------------------------
    public static void Build(RectTransform content)
    {
        var houses = Gather();
        if (houses.Count == 0)
        {
            Apps.Note(content, $"<color={UiKit.DimHex}>You don't have a greenhouse yet.</color>");
            return;
        }

        int ready = houses.Sum(h => h.Plots.Count(p => p.Ready));
        int growing = houses.Sum(h => h.Plots.Count(p => p.Planted && !p.Ready));
        int empty = houses.Sum(h => h.Plots.Count(p => !p.Planted));

        var top = Apps.Card(content, null, true);
        UiKit.Text(top, "ALL GREENHOUSES", 12, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2f;
        UiKit.Text(top, $"<color={UiKit.GreenHex}><b>{ready}</b> ready</color>    " +
                        $"<color={UiKit.GoldHex}><b>{growing}</b> growing</color>    " +
                        $"<color={UiKit.DimHex}><b>{empty}</b> empty</color>", 17, UiKit.TextMain);

        foreach (var h in houses)
        {
            var card = Apps.Card(content, null, false);
            UiKit.Text(card, $"<color={UiKit.GoldHex}><b>{h.Name}</b></color>", 19);
            string compost = h.Compost ? $"<color={UiKit.GreenHex}>compost ok</color>"
                                       : $"<color={UiKit.RedHex}>no compost</color>";
            UiKit.Text(card, $"<color={UiKit.DimHex}>{h.Temp:0}° · {(h.Humidity * (h.Humidity <= 1.01f ? 100 : 1)):0}% humidity ·</color> {compost}", 13);

            if (h.Plots.Count == 0) { UiKit.Text(card, "No planters placed", 14, UiKit.TextDim); continue; }

            foreach (var p in h.Plots.OrderByDescending(x => x.Ready).ThenByDescending(x => x.Growth))
            {
                var row = Apps.Row(card, 8);
                var iconI = UiKit.Img(row, "Icon", UiKit.IconTint);
                if (p.Icon != null) { iconI.sprite = p.Icon; iconI.preserveAspect = true; }
                else iconI.color = UiKit.PillOff;
                UiKit.Size(iconI.gameObject, w: 30, h: 30);

                var mid = UiKit.Rect("Col", row);
                UiKit.VLayout(mid.gameObject, 0, 0, 2, 0, 3); UiKit.Size(mid.gameObject, flex: 1);
                string label = p.Planted ? p.Crop ?? "Crop" : "Empty planter";
                string tag = (p.AutoHarvest || p.AutoPlant) ? "  <size=75%><color=" + UiKit.DimHex + ">AUTO</color></size>" : "";
                UiKit.Text(mid, label + tag, 14, p.Planted ? UiKit.TextMain : UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
                if (p.Planted) UiKit.Bar(mid, p.Ready ? 1f : p.Growth, p.Ready ? UiKit.Green : UiKit.Gold, 6);

                string status = !p.Planted ? ""
                              : p.Ready ? $"<color={UiKit.GreenHex}>READY</color>"
                              : $"{p.Growth * 100f:0}%" + (Eta(p) is string e ? "\n<size=75%><color=" + UiKit.DimHex + ">" + e + "</color></size>" : "");
                UiKit.Size(UiKit.Text(row, status, 14, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, w: 58);
            }
        }
        UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Time-left estimates appear after a few in-game minutes of tracking.</color></size>",
            12, UiKit.TextMain, TextAlignmentOptions.Center);
    }
}
