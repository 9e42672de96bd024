/*
 * Builds the phone's restock screen from the game's map of venues that are low on ingredients.
 * GetRestock keeps player-owned venues and works out each shortfall, and HasManager marks a venue
 * as managed by checking its staff tasks. BuildShop draws search, restock needs and market in that
 * order, each in its own try so that one failing section leaves the others drawn. Needs keeps only
 * venues without a manager and merges their shortages per item. It then asks BestVendor for the
 * cheapest reachable vendor of each item, sums an estimated cost and draws rows that travel to
 * that vendor when tapped. Icon lookups share a static cache that RememberIcon fills and that a
 * throttled asset scan tops up.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace NivalisPhone
{
    internal static class Shop
    {
        /// <summary>
        /// one venue's shortages; Items and Types are filled together, so the same index holds the
        /// same ingredient by name and by ItemType.
        /// </summary>
        public class Restock
        {
            public Venue Venue;
            public string Name;
            public bool Managed;
            public List<(string name, int amt)> Items = new List<(string name, int amt)>();
            public List<(ItemType it, int amt)> Types = new List<(ItemType it, int amt)>();
        }

        /// <summary>
        /// with needsAttention set, managed venues are skipped; the result is empty when the
        /// manager or its map is missing, and venues with no low-ingredient entries are left out.
        /// </summary>
        public static List<Restock> GetRestock(bool needsAttention = false)
        {
            var list = new List<Restock>();
            var slm = S.Get<ShoppingListManager>();
            if (slm == null || slm.VenuesLowOnIngredientsMap == null) return list;
            foreach (var kv in slm.VenuesLowOnIngredientsMap)
            {
                var v = kv.Key;
                var data = kv.Value;
                if (v == null || data?.LowIngredients == null) continue;
                // if reading ownership throws, the venue counts as not owned and is skipped.
                bool own = false; try { own = v.PlayerOwned; } catch { }
                if (!own) continue;
                var r = new Restock { Venue = v, Name = Apps.Safe(() => v.GetName(), "Venue").ToUpper() };
                // Managed stays false when the runtime data is null or the lookup throws.
                try { var rt = S.Get<VenueManager>()?.GetRuntimeData(v); r.Managed = rt != null && HasManager(rt); } catch { }
                if (needsAttention && r.Managed) continue;
                foreach (var kv2 in data.LowIngredients)
                {
                    var it = kv2.Key;
                    var sd = kv2.Value;
                    // the shortfall is clamped at zero, e.g. demand 10 and amount 4 gives 6, but
                    // amount 12 gives 0; zero entries are still listed and still keep the venue in
                    // the result.
                    int missing = Math.Max(0, sd.demand - sd.amount);
                    r.Items.Add((ItemName(it), missing));
                    r.Types.Add((it, missing));
                }
                if (r.Items.Count > 0) list.Add(r);
            }
            return list;
        }

        // a loaded item icon, keyed by name. unknown names trigger a scan of the game's loaded ItemType
        // assets (at most once a minute); names a scan can't find are remembered as missing.
        private static readonly Dictionary<string, Sprite> _iconByName = new Dictionary<string, Sprite>();
        /// <summary>
        /// starting far in the past makes the first lookup's throttle check pass, so that lookup
        /// always scans.
        /// </summary>
        private static float _iconScanAt = -999f;
        private static readonly HashSet<string> _iconMissing = new HashSet<string>();

        public static void RememberIcon(ItemType it)
        {
            try { if (it != null && it.Icon != null) _iconByName[ItemName(it)] = it.Icon; } catch { }
        }

        /// <summary>
        /// a cache hit returns at once; otherwise it returns null while the name is marked missing
        /// or while a scan ran under 60 seconds ago, and only then scans every loaded ItemType.
        /// </summary>
        public static Sprite IconFor(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_iconByName.TryGetValue(name, out var spr) && spr != null) return spr;
            if (_iconMissing.Contains(name) || Time.unscaledTime - _iconScanAt < 60f) return null;
            // the timestamp is set before scanning, so a scan that throws still holds back the
            // next one for a minute.
            _iconScanAt = Time.unscaledTime;
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<ItemType>());
                for (int i = 0; i < all.Length; i++)
                {
                    var it = all[i].TryCast<ItemType>();
                    if (it == null) continue;
                    var n = ItemName(it);
                    // entries already cached are kept, so icons stored by RememberIcon are never
                    // replaced by the scan.
                    if (string.IsNullOrEmpty(n) || _iconByName.ContainsKey(n)) continue;
                    try { if (it.Icon != null) _iconByName[n] = it.Icon; } catch { }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("Icon scan: " + e.Message); }
            if (_iconByName.TryGetValue(name, out spr)) return spr;
            // a name is marked missing only after a real scan fails; RememberIcon can still
            // resolve it later, because the cache is checked before the missing set.
            _iconMissing.Add(name);
            return null;
        }

        public static string ItemName(ItemType it)
        {
            if (it == null) return "Item";
            // tries Name, then ShortName, then the Unity object name, moving on whenever a getter
            // throws or gives null.
            return Apps.Safe(() => it.Name, null) ?? Apps.Safe(() => it.ShortName, null) ?? it.name;
        }

        /// <summary>
        /// a zero or negative configured divisor falls back to 1, so dividing by it never divides
        /// by zero.
        /// </summary>
        private static float Div => Plugin.MoneyDivisor.Value > 0f ? Plugin.MoneyDivisor.Value : 1f;

        internal class Best { public string vendor, where; public WorldLocation loc; public float price; public int stock; }

        // cheapest available vendor we KNOW (their area is a discovered location)
        private static Best BestVendor(ItemType it)
        {
            try
            {
                var em = S.Get<EconomyManager>();
                var arr = em?.Vendors;
                if (arr == null) return null;
                Best best = null;
                for (int i = 0; i < arr.Length; i++)
                {
                    var v = arr[i];
                    if (v == null) continue;
                    bool offered = false;
                    try { offered = v.IsOffered(it) && em.IsVendorTierUnlocked(v.Tier); } catch { }
                    if (!offered) continue;
                    WorldLocation loc = null; try { loc = v.Location?.Location; } catch { }
                    // a vendor whose location is null is not filtered here and can still win.
                    if (loc != null && !Travel.Known(loc)) continue; // only vendors behind a known location
                    int stock = 0; try { stock = v.GetItemAvailability(it); } catch { }
                    if (stock <= 0) continue;
                    float price = Travel.Price(em, it, v);
                    if (price <= 0f) continue;
                    // strict less-than keeps the earliest vendor in array order when prices tie.
                    if (best == null || price < best.price)
                        best = new Best { vendor = Apps.Safe(() => v.VendorName, "Vendor"), where = Apps.Safe(() => loc?.DisplayName, ""), loc = loc, price = price, stock = stock };
                }
                return best;
            }
            catch { return null; }
        }

        // a venue counts as managed if one of its staff has a "Managing" task
        public static bool HasManager(VenueAreaGhost rt)
        {
            try
            {
                var list = rt.staff?.backingList;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var t = list[i]?.RuntimeData?.Tasks;
                    if (t != null && t.Value.ToString().Contains("Managing")) return true;
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("Manager check failed: " + e.Message); }
            return false;
        }

        public static void BuildShop(RectTransform content, PhoneUI ui)
        {
            try { ShopSearch.Build(content, ui); } catch (Exception e) { Plugin.L.LogWarning("Shop search: " + e.Message); }
            try { Needs(content, ui); } catch (Exception e) { Plugin.L.LogWarning("Shopping: " + e.Message); }
            try
            {
                Apps.Section(content, "MARKET", Apps.SecCyan, "prices in areas you've visited");
                Market.Build(content, ui, restockOnly: true);
            }
            catch (Exception e)
            {
                Apps.Note(content, "Market unavailable: " + e.Message);
            }
        }

        private static void Needs(RectTransform content, PhoneUI ui)
        {
            var all = GetRestock(false);
            // managed venues are only counted, then reported as hidden.
            var unmanaged = all.Where(r => !r.Managed).ToList(); // venues without a manager
            int managed = all.Count - unmanaged.Count;

            Apps.Section(content, "RESTOCK", Apps.SecRed, unmanaged.Count > 0 ? $"{unmanaged.Count} venue{(unmanaged.Count == 1 ? "" : "s")} need you" : "all good");
            var v = Apps.Card(content, null, unmanaged.Count > 0 ? Apps.SecRed : Apps.SecGreen);
            if (unmanaged.Count == 0) UiKit.Text(v, $"<color={UiKit.GreenHex}><b>NOTHING TO RESTOCK</b></color>", 14f, UiKit.TextMain);
            foreach (var r in unmanaged)
                UiKit.Text(v, $"<color={UiKit.RedHex}><b>{r.Name}</b></color>  <size=85%><color={UiKit.DimHex}>{r.Items.Count} ingredient{(r.Items.Count == 1 ? "" : "s")} low · no manager</color></size>", 14f, UiKit.TextMain);
            if (managed > 0)
                UiKit.Text(v, $"<size=85%><color={UiKit.DimHex}>{managed} managed venue{(managed == 1 ? "" : "s")} hidden: managers restock themselves.</color></size>", 11f, UiKit.TextMain);
            // with every venue managed, no shopping list is drawn.
            if (unmanaged.Count == 0) return;

            // dedupe across venues, counting at least one of each item per venue
            var need = new Dictionary<IntPtr, (ItemType it, int amt)>();
            // keyed by native pointer, so the same item from several venues merges; each venue
            // adds at least 1, e.g. one venue short 3 and another short 0 gives 4.
            foreach (var r in unmanaged)
                foreach (var (it, amt) in r.Types)
                    if (it != null) need[it.Pointer] = need.TryGetValue(it.Pointer, out var o) ? (it, o.amt + Math.Max(1, amt)) : (it, Math.Max(1, amt));

            float total = 0f;
            var rows = new List<(ItemType it, int amt, Best best)>();
            // only rows with a vendor add to the total, e.g. 4 units at 2.50 add 10; items with no
            // vendor add nothing to the estimate.
            foreach (var nd in need.Values) { var b = BestVendor(nd.it); rows.Add((nd.it, nd.amt, b)); if (b != null) total += b.price * nd.amt; }
            Apps.Section(content, "SHOPPING LIST", Apps.SecGold, $"{rows.Count} items · ~${total:N0}");
            var c = Apps.Card(content, null, Apps.SecGold);

            // sorting by vendor keeps each stop's items together; rows with no vendor share the
            // key "~", and within a group larger amounts come first.
            foreach (var (it, amt, best) in rows.OrderBy(r => r.best?.vendor ?? "~").ThenByDescending(r => r.amt))
            {
                // rows with no vendor get a transparent background and no tap action.
                var row = UiKit.Img(c, "Row", new Color(1, 1, 1, best != null ? 0.035f : 0f), best != null);
                var rrt = row.rectTransform;
                UiKit.HLayout(row.gameObject, 8f, false);
                // tapping a row asks Travel to route to that vendor's location.
                if (best != null) UiKit.MakeButton(row.gameObject, row, () => Travel.GoToVendor(best.vendor, best.loc, ui));
                var ic = UiKit.Img(rrt, "Icon", UiKit.IconTint, false);
                try { ic.sprite = it.Icon; ic.preserveAspect = true; } catch { }
                // without a sprite the icon is tinted PillOff so the slot still shows.
                if (ic.sprite == null) ic.color = UiKit.PillOff;
                UiKit.Size(ic.gameObject, 26f, 26f);
                var label = UiKit.Text(rrt, $"<b>{ItemName(it)}</b>  <size=85%><color={UiKit.DimHex}>{(best != null ? $"{best.vendor} · {best.price:N2}" : "out of stock")}</color></size>", 13f, UiKit.TextMain, TextAlignmentOptions.Left);
                label.raycastTarget = false;
                UiKit.Size(label.gameObject, -1f, -1f, 1f);
                UiKit.Size(UiKit.Text(rrt, $"<color={UiKit.GoldHex}>x{amt}</color>", 14f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 40f);
            }

            // one entry per vendor and area pair with its item count, e.g. "Vendor · Area (3)";
            // the area part is dropped when it is empty.
            var stops = string.Join(", ", rows.Where(r => r.best != null).GroupBy(r => r.best.vendor + (string.IsNullOrEmpty(r.best.where) ? "" : " · " + r.best.where)).Select(g => $"{g.Key} ({g.Count()})"));
            UiKit.Text(c, $"<size=85%><color={UiKit.DimHex}>Stops: {stops}\nTap an item for a waypoint / fast travel.</color></size>", 11f, UiKit.TextMain);
        }
    }
}
