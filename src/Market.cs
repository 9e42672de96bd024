/*
 * Builds a phone market page from live economy data, listing the cheapest in-stock shop price for
 * each ingredient the player can reach. Compute walks the known vendors once, records their daily
 * deals and any running abundance or shortage, and then keeps, for each ingredient, the lowest
 * offer and its gap to the fresh gold market price. The results stay cached for 15 seconds of
 * unscaled time, and ResetCaches forces a rebuild on the next call. Build either draws the full
 * page or only the restock rows. Each row is a button that routes to its vendor through the
 * PhoneUI stored by the latest Build call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Economy;
using Nivalis.InventorySystem;

namespace NivalisPhone
{
    /// <summary>
    /// Shows the best real shop price for every ingredient sold in the areas the player
    /// knows, computed from live game data.
    /// </summary>
    internal static class Market
    {
        /// <summary>
        /// Holds one ingredient's cheapest offer. Offers counts the vendors with stock and a
        /// positive price, not just the winning one.
        /// </summary>
        private sealed class ItemDeal
        {
            public ItemType Item;
            public string Name;
            public Offer Best;
            public float MarketPrice;
            /// <summary>
            /// Fraction below the market price; for example, a best price of 8 against a market
            /// price of 10 gives 0.2, and a price above market gives a negative value.
            /// </summary>
            public float Deal;
            public int Offers;
        }
        /// <summary>
        /// A single vendor's price and stock at compute time; Loc is kept so a tapped row can route
        /// to the vendor.
        /// </summary>
        private sealed class Offer
        {
            public string Vendor, Area;
            public WorldLocation Loc;
            public float Price;
            public int Stock;
        }

        /// <summary>
        /// Null means nothing has been computed yet or the economy manager was missing; Build shows
        /// a "not ready" note in that case.
        /// </summary>
        private static List<ItemDeal> _cache;
        private static List<(string kind, string vendor, string area, int pct)> _daily;
        private static List<(string title, bool abundance, int days)> _events;
        /// <summary>
        /// Paired with a null cache, so the first Compute after startup or a reset always rebuilds.
        /// </summary>
        private static float _cacheTime = -100f;
        /// <summary>
        /// Count of distinct non-empty area names among the vendors the player knows, shown in the
        /// header.
        /// </summary>
        private static int _areas;
        /// <summary>
        /// Kept for row tap callbacks, which run after Build has returned.
        /// </summary>
        private static PhoneUI _ui;

        // Divisor to undo the money rescale in market price returns.
        private static float Div => Plugin.MoneyDivisor.Value > 0 ? Plugin.MoneyDivisor.Value : 1f;

        /// <summary>
        /// Clears every cached list so the next Compute rebuilds whatever their age.
        /// </summary>
        public static void ResetCaches()
        {
            _cache = null; _daily = null; _events = null; _cacheTime = -100f;
        }

        private static void Compute()
        {
            // Reuses the data for 15 seconds; if it was computed at 100s, calls up to 115s return
            // at once.
            if (_cache != null && Time.unscaledTime - _cacheTime < 15f) return;
            _cacheTime = Time.unscaledTime;
            _cache = new List<ItemDeal>();
            _daily = new List<(string, string, string, int)>();
            _events = new List<(string, bool, int)>();

            var eco = S.Get<EconomyManager>();
            // Only the deal cache is nulled here, so Build stops at its "not ready" note while the
            // news lists stay empty.
            if (eco == null) { _cache = null; return; }
            var tum = S.Get<TravelUnlockManager>();
            int day = SafeInt(() => eco.Day);

            var vendors = new List<(Vendor v, string area, WorldLocation loc)>();
            var areas = new HashSet<string>();
            // The cast lets ?? swap in an empty array when the game's vendor list is null.
            foreach (var v in (IEnumerable<Vendor>)eco.Vendors ?? Array.Empty<Vendor>())
            {
                if (v == null) continue;
                bool known = true;
                // If the tier check throws, the vendor is treated as known.
                try { known = eco.IsVendorTierUnlocked(v.Tier); } catch { }
                WorldLocation loc = null;
                try { loc = v.Location?.Location; } catch { }
                // The travel check runs only when a location exists, so a vendor with no location
                // is kept whenever its tier is unlocked.
                if (known && loc != null) known = Travel.Known(loc);
                if (!known) continue;
                // Vendors without an area name still give offers but are not counted in _areas or
                // in the cheapest-areas list.
                string area = Apps.Safe(() => loc?.DisplayName, "") ?? "";
                vendors.Add((v, area, loc));
                if (area.Length > 0) areas.Add(area);
                // Daily deals
                try
                {
                    var dd = v.dailyDeal;
                    // A deal with zero bonus or no item is not news and is skipped.
                    if (dd != null && dd.itemType != null && dd.bonus != 0)
                        _daily.Add((Shop.ItemName(dd.itemType), Apps.Safe(() => v.VendorName, "Vendor"), area, dd.bonus));
                }
                catch { }
            }
            _areas = areas.Count;

            // Market events
            try { var ab = eco.Abundance; if (ab != null && ab.lastDay >= day) _events.Add((Apps.Safe(() => ab.DisplayName, "Abundance"), true, ab.lastDay - day)); } catch { }
            try { var sh = eco.Shortage; if (sh != null && sh.lastDay >= day) _events.Add((Apps.Safe(() => sh.DisplayName, "Shortage"), false, sh.lastDay - day)); } catch { }

            // Per-item best prices across vendors that stock it
            foreach (var it in (IEnumerable<ItemType>)eco.itemTypes ?? Array.Empty<ItemType>())
            {
                if (it == null) continue;
                bool isIng = false;
                try { isIng = it.isIngredient; } catch { }
                // Only ingredients are priced; if the flag throws, the item is skipped.
                if (!isIng) continue;

                var d = new ItemDeal { Item = it, Name = Shop.ItemName(it) };
                foreach (var (v, area, loc) in vendors)
                {
                    bool offered = false;
                    try { offered = v.IsOffered(it); } catch { }
                    if (!offered) continue;
                    int stock = SafeInt(() => v.GetItemAvailability(it));
                    if (stock <= 0) continue;
                    float price = Travel.Price(eco, it, v);
                    if (price <= 0) continue;
                    d.Offers++;
                    // Strict less-than keeps the earlier vendor in list order when two prices tie.
                    if (d.Best == null || price < d.Best.Price)
                        d.Best = new Offer { Vendor = Apps.Safe(() => v.VendorName, "Vendor"), Area = area, Loc = loc, Price = price, Stock = stock };
                }
                // Items with no valid offer are dropped, so every cached deal has a non-null Best,
                // which Row and the area grouping rely on.
                if (d.Best == null) continue;
                // The market price is scaled back by Div; for example, 500 with a divisor of 100
                // gives 5. A failed lookup gives 0, which later forces Deal to 0.
                d.MarketPrice = SafeInt(() => eco.GetMarketPrice(it, EconomyManager.PriceType.Gold, FoodFreshness.Fresh)) / Div;
                d.Deal = d.MarketPrice > 0 ? 1f - d.Best.Price / d.MarketPrice : 0f;
                _cache.Add(d);
            }
        }

        /// <summary>The market page; restockOnly (the SHOP app's section) keeps just the rows for the
        /// shopping list and the ingredients your unmanaged venues are low on.</summary>
        public static void Build(RectTransform content, PhoneUI ui, bool restockOnly = false)
        {
            _ui = ui;
            Compute();
            if (_cache == null)
            {
                Apps.Note(content, $"<color={UiKit.DimHex}>Market data not ready yet.</color>");
                return;
            }

            // Restock mode skips the header, the news and the area summary.
            if (restockOnly) { RestockRows(content); return; }

            // Header
            var head = Apps.Card(content);
            var h1 = UiKit.Text(head, $"PRICES IN THE {_areas} AREAS YOU'VE VISITED", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            h1.characterSpacing = 2f;
            UiKit.Text(head, $"<size=85%><color={UiKit.DimHex}>Real shop prices · % vs city average · tap a deal to go there</color></size>", 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

            // Market news – only when there is something to report
            if (_events.Count > 0 || _daily.Count > 0)
            {
                var nb = Apps.Card(content, padding: false);
                Section(nb, "MARKET NEWS");
                foreach (var (title, ab, days) in _events)
                {
                    UiKit.Text(nb, (ab ? $"<color={UiKit.GreenHex}>ABUNDANCE</color>" : $"<color={UiKit.RedHex}>SHORTAGE</color>")
                                  + $"  {title}  <color={UiKit.DimHex}>{(days <= 0 ? "ends today" : $"{days}d left")}</color>", 14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
                // Shows the six largest bonuses by size, each printed as a positive "% off".
                foreach (var dd in _daily.OrderByDescending(x => Math.Abs(x.pct)).Take(6))
                {
                    UiKit.Text(nb, $"<color={UiKit.GoldHex}>DAILY DEAL</color>  {dd.kind}  <color={UiKit.GreenHex}>{Math.Abs(dd.pct)}% off</color>\n<size=85%><color={UiKit.DimHex}>{dd.vendor}{(dd.area.Length > 0 ? " · " + dd.area : "")}</color></size>", 14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }

            // Your shopping list first (if any ingredients are on it)
            var list = S.Get<ShoppingListManager>();
            // Items are matched by native pointer, not by wrapper reference, so two wrappers of
            // the same game object compare equal.
            var onList = new HashSet<IntPtr>();
            try { if (list?.ShoppingList != null) foreach (var kv in list.ShoppingList) if (kv.Key != null) onList.Add(kv.Key.Pointer); } catch { }
            // Items on the list are sorted by name and can also appear again under best deals.
            var mine = _cache.Where(d => onList.Contains(d.Item.Pointer)).OrderBy(d => d.Name).ToList();
            if (mine.Count > 0)
            {
                Label(content, "ON YOUR SHOPPING LIST");
                foreach (var d in mine) Row(content, d);
            }

            Label(content, "BEST DEALS RIGHT NOW");
            // Only offers more than 2% under the market price qualify, and at most 15 are shown,
            // the biggest discount first.
            foreach (var d in _cache.Where(d => d.Deal > 0.02f).OrderByDescending(d => d.Deal).Take(15))
                Row(content, d);

            // Groups items by the area of their cheapest offer. n is how many items are cheapest
            // there and pick is up to four names with the best deals; the area with the largest n
            // comes first.
            var cheapAreas = _cache.Where(d => !string.IsNullOrEmpty(d.Best.Area))
                .GroupBy(d => d.Best.Area)
                .Select(g => (area: g.Key, n: g.Count(), pick: g.OrderByDescending(x => x.Deal).Take(4).Select(x => x.Name)))
                .OrderByDescending(x => x.n).ToList();
            if (cheapAreas.Count > 0)
            {
                Label(content, "CHEAPEST AREAS");
                foreach (var (area, n, pick) in cheapAreas)
                {
                    var c = Apps.Card(content, padding: false);
                    UiKit.Text(c, $"<color={UiKit.GoldHex}><b>{area.ToUpper()}</b></color>  <color={UiKit.DimHex}>cheapest for {n} ingredient{(n == 1 ? "" : "s")}</color>", 15f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                    UiKit.Text(c, string.Join(", ", pick), 13f, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }
        }

        // The best price for each item on the shopping list or low in a venue without a manager.
        private static void RestockRows(RectTransform content)
        {
            var want = new HashSet<IntPtr>();
            try { var list = S.Get<ShoppingListManager>(); if (list?.ShoppingList != null) foreach (var kv in list.ShoppingList) if (kv.Key != null) want.Add(kv.Key.Pointer); } catch { }
            // Adds every item type reported by Shop.GetRestock(true), so the rows cover the
            // shopping list and restock needs together.
            foreach (var r in Shop.GetRestock(true)) foreach (var (it, _) in r.Types) if (it != null) want.Add(it.Pointer);
            var rows = _cache.Where(d => want.Contains(d.Item.Pointer)).OrderBy(d => d.Name).ToList();
            // The note appears when nothing wanted has a cached offer.
            if (rows.Count == 0) Apps.Note(content, $"<color={UiKit.DimHex}>Nothing on your list is on sale in the areas you've visited.</color>");
            foreach (var d in rows) Row(content, d);
        }

        private static void Section(Transform card, string t)
        {
            var x = UiKit.Text(card, t, 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            x.characterSpacing = 2f;
        }
        /// <summary>
        /// Like Section but placed between cards, with wider letter spacing and a small top and
        /// left margin.
        /// </summary>
        private static void Label(RectTransform content, string t)
        {
            var x = UiKit.Text(content, t, 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            x.characterSpacing = 3f;
            x.margin = new Vector4(4, 6, 0, 0);
        }

        private static void Row(RectTransform content, ItemDeal d)
        {
            // Whole row is the button: tap lays the way straight to the shop.
            var row = UiKit.Img(content, "Deal", UiKit.Card, true);
            // Copies the vendor and location into locals so the tap callback captures only them.
            string vendor = d.Best.Vendor; var loc = d.Best.Loc;
            // _ui is checked at tap time, not when the row is built.
            UiKit.MakeButton(row.gameObject, row, () => { if (_ui != null) Travel.GoToVendor(vendor, loc, _ui); });
            var rt = row.rectTransform;
            var hl = UiKit.HLayout(rt.gameObject, 10, expand: false);
            hl.padding = new RectOffset(10, 12, 7, 7);
            hl.childAlignment = TextAnchor.MiddleLeft;
            var icon = UiKit.Img(rt, "Icon", UiKit.IconTint, false);
            try { icon.sprite = d.Item.Icon; icon.preserveAspect = true; } catch { }
            // Without a sprite the icon gets a placeholder colour instead.
            if (icon.sprite == null) icon.color = UiKit.PillOff;
            UiKit.Size(icon.gameObject, 36, 36);
            var col = UiKit.Rect("Col", rt);
            UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 1f);
            UiKit.Size(col.gameObject, -1, -1, 1f);
            UiKit.Text(col, d.Name, 15f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            UiKit.Text(col, $"{d.Best.Vendor}{(string.IsNullOrEmpty(d.Best.Area) ? "" : " · " + d.Best.Area)}  <color={UiKit.DimHex}>({d.Best.Stock} left)</color>", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);

            // Deals within half a percent of market show "avg"; 0.237 gives "-24%" and -0.1 gives
            // "+10%".
            string pct = d.Deal > 0.005f ? $"<color={UiKit.GreenHex}>-{d.Deal * 100:0}%</color>"
                       : d.Deal < -0.005f ? $"<color={UiKit.RedHex}>+{(-d.Deal) * 100:0}%</color>"
                       : $"<color={UiKit.DimHex}>avg</color>";
            // The price column has a fixed width of 70 so prices line up down the list.
            UiKit.Size(UiKit.Text(rt, $"<color={UiKit.GoldHex}>{d.Best.Price:N2}</color>\n<size=75%>{pct}</size>", 16f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70);
        }

        /// <summary>
        /// Returns 0 when the call throws; callers read 0 as no day, no stock or no market price.
        /// </summary>
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
    }
}
