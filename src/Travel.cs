/*
 * Sends the player to a vendor's area or an apartment through the game's TravelManager, and
 * reports area status for the phone map. A vendor that can already be pinned just gets a waypoint.
 * Otherwise fast travel needs a reachable area and two taps within 4 seconds, tracked in _confirm.
 * After travel starts, the vendor name stays pending for 90 seconds, and Tick retries the waypoint
 * until it succeeds or that time runs out. Reset drops both the pending vendor and any
 * half-finished confirmations.
 */
using System.Collections.Generic;
using Nivalis;
using Nivalis.Economy;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NivalisPhone
{
    // Fast travel straight from the map, through the game's own TravelManager.
    internal static class Travel
    {
        /// <summary>
        /// Maps a confirmation key to the unscaled time when its first tap expires.
        /// </summary>
        private static readonly Dictionary<string, float> _confirm = new();
        private static string _pendingVendor;
        private static float _pendingUntil;
        private static float Div => Plugin.MoneyDivisor.Value > 0f ? Plugin.MoneyDivisor.Value : 1f;

        public static WorldLocation CurrentArea()
        {
            try { return S.Get<GameSceneManager>()?.CurrentWorldLocation; } catch { return null; }
        }

        public static string CurrentAreaName()
        {
            var l = CurrentArea();
            return Apps.Safe(() => l?.DisplayName, null);
        }

        /// <summary>
        /// Compares native pointers, and a null on either side never counts as the same area.
        /// </summary>
        private static bool Same(WorldLocation a, WorldLocation b) =>
            a != null && b != null && a.Pointer == b.Pointer;

        // A vendor is navigable if it's in the area you're standing in or in
        // one you've visited.
        public static bool Known(WorldLocation loc)
        {
            if (loc == null) return false;
            if (Same(loc, CurrentArea())) return true;
            // A missing unlock manager, or one that throws, counts as visited. CanFastTravel
            // treats the same failures as unreachable.
            try { return S.Get<TravelUnlockManager>()?.IsLocationVisited(loc) ?? true; }
            catch { return true; }
        }

        // An area you can be taken to: not the one you're in, unlocked and
        // visited, with a default arrival point.
        public static bool CanFastTravel(WorldLocation loc)
        {
            if (loc == null || Same(loc, CurrentArea())) return false;
            try
            {
                var m = S.Get<TravelUnlockManager>();
                return m != null && m.IsLocationUnlocked(loc) && m.IsLocationVisited(loc) &&
                       loc.DefaultLocation != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the economy's fresh, Living-type price when it is positive, otherwise the vendor's
        /// own buy cost. Both are divided by the money divisor, and the result is 0 when both reads
        /// fail.
        /// </summary>
        public static float Price(EconomyManager eco, ItemType it, Vendor v)
        {
            try
            {
                var p = eco.GetPrice(it, v, EconomyManager.PriceType.Living, FoodFreshness.Fresh);
                if (p.finalPrice > 0) return p.finalPrice / Div;
            }
            catch { }
            try { return v.GetItemBuyCost(it, FoodFreshness.Fresh) / Div; }
            catch { return 0f; }
        }

        public static void Reset()
        {
            _pendingVendor = null;
            _confirm.Clear();
        }

        public static void GoToVendor(string vendorName, WorldLocation loc, PhoneUI ui)
        {
            // A vendor that can be pinned right away just gets a waypoint.
            if (Waypoint.TryVendor(vendorName)) { ui.RefreshNow(false); return; }
            var area = Apps.Safe(() => loc?.DisplayName, "another area");
            if (!CanFastTravel(loc))
            {
                Notify.Push("MAP", "NOT REACHABLE YET", vendorName + " is in " + area + ". Visit it once to unlock fast travel.", UiKit.Red);
                return;
            }
            // Two taps: the first only announces, so an accidental brush
            // can't throw you across the city.
            string key = vendorName + "|" + area;
            // The key includes the area, so the same vendor name in two areas needs separate
            // confirmation. A tap after the 4-second deadline counts as a new first tap.
            if (!_confirm.TryGetValue(key, out float until) || Time.unscaledTime >= until)
            {
                _confirm[key] = Time.unscaledTime + 4f;
                Notify.Push("MAP", "TAP AGAIN TO FAST TRAVEL", area + ", then a waypoint to " + vendorName, UiKit.Gold);
                return;
            }
            // Removing the key makes a later tap start the two-tap sequence again.
            _confirm.Remove(key);
            _pendingVendor = vendorName;
            // Tick keeps retrying the waypoint for up to 90 seconds while the new area loads.
            _pendingUntil = Time.unscaledTime + 90f;
            ui.CloseAndRun(() =>
            {
                Plugin.L.LogInfo($"[travel] fast travel to {area} for {vendorName}");
                S.Get<TravelManager>().RequestTravel(loc.DefaultLocation, true, false);
            });
        }

        // An apartment is reached through its portal.
        public static void GoToApartment(Nivalis.Apartment.Apartment ap, string name, PhoneUI ui)
        {
            if (ap == null) return;
            PortalKey portal = null;
            try { portal = ap.portal; } catch { }
            WorldLocation loc = null;
            try { loc = portal?.TargetLocation; } catch { }
            var area = Apps.Safe(() => loc?.DisplayName, "another area");
            bool reachable = false;
            try
            {
                var m = S.Get<TravelUnlockManager>();
                // The apartment only needs a portal and an unlocked target, or no readable target
                // at all. Unlike vendor travel, a visit is not required.
                reachable = portal != null && (loc == null || (m != null && m.IsLocationUnlocked(loc)));
            }
            catch { }
            if (!reachable)
            {
                Notify.Push("MAP", "CAN'T GET THERE YET", name + " is in " + area + ", which isn't unlocked.", UiKit.Red);
                return;
            }
            string key = "apt|" + name;
            if (!_confirm.TryGetValue(key, out float until) || Time.unscaledTime >= until)
            {
                _confirm[key] = Time.unscaledTime + 4f;
                Notify.Push("MAP", "TAP AGAIN FOR A TAXI HOME", name + " · " + area, UiKit.Gold);
                return;
            }
            _confirm.Remove(key);
            // Apartment travel leaves no pending waypoint, so Tick has nothing to finish.
            ui.CloseAndRun(() => { Plugin.L.LogInfo($"[travel] taxi to apartment {name} ({area})"); S.Get<TravelManager>().RequestTravel(portal, true, false); });
        }

        // Completes a pending travel by laying the waypoint once the area has
        // actually loaded.
        public static void Tick()
        {
            if (_pendingVendor == null) return;
            // Once the window has expired, the pending vendor is dropped without any further
            // waypoint attempt.
            if (Time.unscaledTime > _pendingUntil) { _pendingVendor = null; return; }
            if (Waypoint.TryVendor(_pendingVendor)) _pendingVendor = null;
        }
    }
}
