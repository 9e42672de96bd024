using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Economy;
using Nivalis.ApplicationsSystem;
using Nivalis.PhoneGui;
using Nivalis.LocationSystem;
using Nivalis.DialogueSystem;
using Nivalis.GUI;
using Nivalis.Controllers;
using Nivalis.Player.AbilitySystem;
using Nivalis.Player.Interaction;

namespace NivalisPhone;

internal static class Shop
{
    public class Restock { public Venue Venue; public string Name; public bool Managed; public List<(string name, int n)> Items = new(); }

    private static float Div => Plugin.MoneyDivisor.Value <= 0 ? 1f : Plugin.MoneyDivisor.Value;

    public static List<Restock> GetRestock(bool needsAttention = false)
    {
        var issues = new List<Restock>();
        var SL = S.Get<ShoppingListManager>();
        if (SL == null || SL.VenuesLowOnIngredientsMap == null) return issues;

        var vit = SL.VenuesLowOnIngredientsMap.GetEnumerator();
        while (vit.MoveNext())
        {
            var kv = vit.Current; var venue = kv.Key; var data = kv.Value;
            if (venue == null || data?.LowIngredients == null) continue;
            bool owned = false; try { owned = venue.PlayerOwned; } catch { }
            if (!owned) continue;
            var r = new Restock { Venue = venue, Name = Apps.Safe(() => venue.GetName(), "Venue").ToUpper() };

            try {
                var rt = S.Get<VenueManager>()?.GetRuntimeData(venue);
                r.Managed = rt != null && HasManager(rt);
            } catch { }
            if (needsAttention && r.Managed) continue;

            var it = data.LowIngredients.GetEnumerator();
            while (it.MoveNext())
            {
                var type = it.Current.Key; var d = it.Current.Value;
                int needed = Math.Max(0, d.demand - d.amount);
                r.Items.Add((ItemName(type), needed));
            }
            if (r.Items.Count > 0) issues.Add(r);
        }
        return issues;
    }

    public static string ItemName(ItemType it)
    {
        if (it == null) return "Item";
        return Apps.Safe(() => (string)it.Name, null) ?? Apps.Safe(() => (string)it.ShortName, null) ?? it.name;
    }

    internal class Best { public string vendor, where; public WorldLocation loc; public float price; public int stock; }

    private static Best BestVendor(ItemType it)
    {
        try
        {
            var eco = S.Get<EconomyManager>();
            var vendors = eco?.Vendors;
            if (vendors == null) return null;
            Best best = null;
            for (int i = 0; i < vendors.Length; i++)
            {
                Vendor v = vendors[i];
                if (v == null) continue;
                bool offered = false; try { offered = v.IsOffered(it) && eco.IsVendorTierUnlocked(v.Tier); } catch { }
                if (!offered) continue;
                WorldLocation loc = null; try { loc = v.Location?.Location; } catch { }
                if (loc != null && !Travel.Known(loc)) continue;
                int stock = 0; try { stock = v.GetItemAvailability(it); } catch { }
                if (stock <= 0) continue;
                float price = Travel.Price(eco, it, v);
                if (price <= 0) continue;
                if (best == null || price < best.price)
                    best = new Best { vendor = Apps.Safe(() => v.VendorName, "Vendor"),
                        where = Apps.Safe(() => loc?.DisplayName, ""), loc = loc, price = price, stock = stock };
            }
            return best;
        }
        catch { return null; }
    }

    public static bool HasManager(VenueAreaGhost rt)
    {
        try
        {
            var staff = rt.staff?.backingList; if (staff == null) return false;
            for (int i = 0; i < staff.Count; i++)
            {
                var ghost = staff[i]; var rtd = ghost?.RuntimeData;
                var tasks = rtd?.Tasks;
                if (tasks == null) continue;
                if (tasks.Value.ToString().Contains("Managing")) return true;
            }
        }
        catch (Exception ex) { Plugin.L.LogWarning("Manager check failed: " + ex.Message); }
        return false;
    }

    public static void BuildShop(RectTransform content, PhoneUI ui)
    {
        var SL = S.Get<ShoppingListManager>();
        var restock = GetRestock();

        if (restock.Count > 0)
        {
            var card = Apps.Card(content, null, true);
            UiKit.Text(card, "NEEDS RESTOCK", 13f, UiKit.Red, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2f;
            foreach (var r in restock)
            {
                UiKit.Text(card, $"<color={UiKit.GoldHex}><b>{r.Name}</b></color>  <color={UiKit.DimHex}>{r.Items.Count} low{(r.Managed ? " · manager" : "")}</color>",
                    16f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                string line = string.Join(", ", r.Items.Take(6).Select(i => i.n > 0 ? $"{i.name} x{i.n}" : i.name));
                if (r.Items.Count > 6) line += $" +{r.Items.Count - 6}";
                UiKit.Text(card, line, 13f, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                UiKit.Text(card, r.Managed
                        ? "<size=85%><color=" + UiKit.DimHex + ">Your manager restocks this one.</color></size>"
                        : "<size=85%><color=" + UiKit.RedHex + ">No manager here: restock it yourself.</color></size>",
                    12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
        }

        var list = new List<(ItemType item, int have, int want)>();
        if (SL?.ShoppingList != null)
        {
            var lit = SL.ShoppingList.GetEnumerator();
            while (lit.MoveNext())
            {
                var d = lit.Current.Value;
                list.Add((lit.Current.Key, d.amount, d.demand));
            }
        }

        if (list.Count == 0)
        {
            if (restock.Count == 0)
                Apps.Note(content, $"<color={UiKit.GreenHex}>All stocked up.</color>\n<size=85%><color={UiKit.DimHex}>Nothing on your shopping list.</color></size>");
            return;
        }

        int toBuy = list.Sum(i => Math.Max(0, i.want - i.have));
        var head = Apps.Card(content, null, false);
        UiKit.Text(head, $"SHOPPING LIST  <color={UiKit.DimHex}>{list.Count} items · {toBuy} to buy</color>", 13f, UiKit.TextMain,
            TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 1f;

        foreach (var (item, have, want) in list.OrderByDescending(i => i.want - i.have))
        {
            int need = Math.Max(0, want - have);
            var best = BestVendor(item);
            var bg = UiKit.Img(content, "Item", need > 0 ? UiKit.Card : UiKit.OkRow, best != null);
            if (best != null)
                UiKit.MakeButton(bg.gameObject, bg, () => Travel.GoToVendor(best.vendor, best.loc, ui));
            var row = bg.rectTransform;
            var h = UiKit.HLayout(row.gameObject, 10f, false);
            h.padding = new RectOffset(10, 12, 8, 8);
            h.childAlignment = TextAnchor.MiddleLeft;

            var icon = UiKit.Img(row, "Icon", UiKit.IconTint, false);
            try { icon.sprite = item.Icon; icon.preserveAspect = true; } catch { }
            if (icon.sprite == null) icon.color = UiKit.PillOff;
            UiKit.Size(icon.gameObject, 40f, 40f, -1f);

            var col = UiKit.Rect("Col", row);
            UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 1f);
            UiKit.Size(col.gameObject, -1f, -1f, 1f);
            UiKit.Text(col, ItemName(item), 16f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            if (best != null)
            {
                string where = string.IsNullOrEmpty(best.where) ? "" : " · " + best.where;
                string tap = Waypoint.HasVendorHere(best.vendor) ? "tap: waypoint" : Travel.CanFastTravel(best.loc) ? "tap: fast travel" : "";
                UiKit.Text(col, $"{best.vendor}{where}  <color={UiKit.GoldHex}>{best.price:N2}</color> <color={UiKit.DimHex}>({best.stock} left)  {tap}</color>",
                    12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);
            }
            else
                UiKit.Text(col, "No vendor has it in stock", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);

            string count = need <= 0
                ? "<color=" + UiKit.GreenHex + ">OK</color>"
                : $"<color={UiKit.GoldHex}>x{need}</color>\n<size=70%><color={UiKit.DimHex}>have {have}</color></size>";
            UiKit.Size(UiKit.Text(row, count, 18f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 60f, -1f, -1f);
        }
    }
}
