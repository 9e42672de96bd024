using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Nivalis;            // VendorInteraction, VenueSignInteraction
using Nivalis.Navigation; // NavigationMarkerType
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone;

// Your map. The venues in this area, signed so you know which are yours,
// and a one-tap native waypoint onto any of them.
// No actual map — the honest sign is a number of metres.
internal static class MapApp
{
    public static void Build(RectTransform content, PhoneUI ui)
    {
        // All of it needed up front: vendors are grouped by area to guess
        // the one you're standing in, and venues are split into yours and
        // everyone else's.
        var vendors = Waypoint.Vendors();
        var venues = Waypoint.Venues();

        // The area you're in, as the game names it; failing that guessed
        // from the vendors around you.
        string whereAmI = Travel.CurrentAreaName()
                          ?? vendors.Where(v => !string.IsNullOrEmpty(v.where))
                                    .GroupBy(v => v.where).OrderByDescending(g => g.Count())
                                    .Select(g => g.Key).FirstOrDefault()
                          ?? "THIS AREA";

        // Where you are, first of all — and whether a waypoint is on.
        var here = Apps.Card(content, null, true);
        UiKit.Text(here, "YOU ARE IN", 12, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2f;
        UiKit.Text(here, whereAmI.ToUpper(), 22, UiKit.Gold, TextAlignmentOptions.Left, FontStyles.Bold);

        // Where the waypoint points — named, with meters and a compass
        // word, and a way to cancel it without going back to the sign.
        if (Waypoint.Active)
        {
            var row = Apps.Row(Apps.Card(content, null, true), 8f);
            var col = UiKit.Rect("Col", row);
            UiKit.VLayout(col.gameObject, spacing: 1f);
            UiKit.Size(col.gameObject, -1, -1, 1);
            UiKit.Text(col, "WAYPOINT", 12, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 2f;
            float meters = Waypoint.Distance(Waypoint.Target);
            UiKit.Text(col, $"<color={UiKit.GoldHex}><b>{Waypoint.Label}</b></color>  " +
                            $"{(meters >= 0 ? $"{meters:0} m" : "")}  " +
                            $"<color={UiKit.DimHex}>{Waypoint.Direction()}</color>",
                       16, UiKit.TextMain, TextAlignmentOptions.TopLeft);
            var clear = UiKit.Img(row, "Clear", UiKit.Cell, true);
            UiKit.Size(clear.gameObject, 64, 30);
            UiKit.Stretch(UiKit.Text(clear.transform, "CLEAR", 12, UiKit.Red,
                                     TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.MakeButton(clear.gameObject, clear, () => { Waypoint.Clear(); ui.RefreshNow(); });
        }

        Apartments(content, ui);

        // Your own venues, nearest first.
        var mine = venues.Where(v => v.owned).ToList();
        if (mine.Count > 0)
        {
            Label(content, "YOUR VENUES HERE");
            foreach (var (sign, name, _) in mine.OrderBy(v => Waypoint.Distance(v.vs.transform)))
                Place(content, ui, sign.transform, name.ToUpper(), "Your venue", NavigationMarkerType.Store);
        }

        // The items on your shopping list, to check vendor shelves against.
        var onList = new HashSet<IntPtr>();
        try
        {
            var list = S.Get<global::Nivalis.ShoppingListManager>()?.ShoppingList;
            if (list != null) foreach (var kv in list)
                    if (kv.Key != null) onList.Add(kv.Key.Pointer);
        }
        catch { }

        if (vendors.Count == 0)
        {
            Apps.Note(content, $"<color={UiKit.DimHex}>No vendors in this area.</color>");
        }
        else Label(content, "VENDORS HERE");
        foreach (var (vi, name, _) in vendors.OrderBy(v => Waypoint.Distance(v.vi.transform)))
        {
            // Which items on your shopping list its shelf offers and has
            // in stock; failing that, what kind of vendor it is.
            string sub = "";
            try
            {
                var def = vi.Definition;
                var holds = new List<string>();
                if (onList.Count > 0) foreach (var kv in S.Get<global::Nivalis.ShoppingListManager>().ShoppingList)
                    {
                        var t = kv.Key;
                        if (t != null && def.IsOffered(t) && def.GetItemAvailability(t) > 0)
                            holds.Add(Shop.ItemName(t));
                    }
                sub = holds.Count > 0
                    ? $"<color={UiKit.GreenHex}>Has: {string.Join(", ", holds.Take(4))}</color>"
                    : Apps.Safe(() => def.Type.ToString(), "");
            }
            catch { }
            Place(content, ui, vi.transform, name, sub, NavigationMarkerType.Client);
        }

        // Rivals, last and few: where other people's venues are.
        var rivals = venues.Where(v => !v.owned).ToList();
        if (rivals.Count > 0)
        {
            Label(content, "OTHER VENUES");
            foreach (var (sign, name, _) in rivals.OrderBy(v => Waypoint.Distance(v.vs.transform)).Take(10))
                Place(content, ui, sign.transform, name, "Rival venue", NavigationMarkerType.Store);
        }
    }

    // Apartments. Two kinds: YOURS, pointed at their door when it is in
    // this area and otherwise reached by taxi; and the buildings in this
    // area you don't hold, pointed at a door like any other building.
    private static void Apartments(RectTransform content, PhoneUI ui)
    {
        var doors = Waypoint.HomeMarkers();                // apartment pointer → door transform
        var here = Travel.CurrentArea();

        var owned = new List<(Nivalis.Apartment.Apartment apt, string name, string area, Transform door)>();
        try
        {
            var mgr = S.Get<global::Nivalis.Apartment.ApartmentManager>();
            var all = mgr?._apartments;
            if (all != null) for (int i = 0; i < all.Length; i++)
                {
                    var apt = all[i];
                    if (apt == null) continue;
                    bool yours = false;
                    try { yours = apt.OwnershipType != global::Nivalis.GhostSystem.CustomerLoop.OwnershipType.Rented || apt.PlayerOwned; }
                    catch { }
                    if (!yours) continue;
                    string nm = Apps.Safe(() => apt.GetName(), null) ?? Apps.Safe(() => apt.EntryName, "Apartment");
                    global::Nivalis.WorldLocation loc = null;
                    try { loc = apt.portal?.TargetLocation; } catch { }
                    string area = Apps.Safe(() => loc?.DisplayName, "");
                    doors.TryGetValue(apt.Pointer, out var door);
                    bool inArea = loc != null && here != null && loc.Pointer == here.Pointer;
                    owned.Add((apt, nm, area, door != null || inArea ? door : null));
                }
        }
        catch (Exception e) { Plugin.L.LogWarning("Apartments: " + e.Message); }

        if (owned.Count > 0)
        {
            Label(content, "YOUR APARTMENTS");
            foreach (var o in owned.OrderBy(m => m.door == null ? 1 : 0).ThenBy(m => m.door != null ? Waypoint.Distance(m.door) : 0))
            {
                var (apt, nm, area, door) = o;
                if (door != null)
                    Place(content, ui, door, nm.ToUpper(), "Your place · this area", NavigationMarkerType.Apartment);
                else
                {
                    // Elsewhere: a taxi there, on a double tap.
                    var row = Apps.Row(Apps.Card(content, () => Travel.GoToApartment(apt, nm, ui), false), 8f);
                    var col = UiKit.Rect("Col", row);
                    UiKit.VLayout(col.gameObject, spacing: 1f);
                    UiKit.Size(col.gameObject, -1, -1, 1);
                    UiKit.Text(col, nm.ToUpper(), 15, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
                    UiKit.Text(col, string.IsNullOrEmpty(area) ? "Another area" : area,
                               12, UiKit.TextDim, TextAlignmentOptions.Left);
                    UiKit.Size(UiKit.Text(row, $"TAXI\n<size=75%><color={UiKit.DimHex}>tap twice</color></size>",
                                          14, UiKit.Gold, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 84);
                }
            }
        }

        // Other buildings with somewhere to go in this area, for anything
        // you don't own.
        var others = Waypoint.Homes().Where(h => !h.owned).ToList();
        if (others.Count > 0)
        {
            Label(content, "APARTMENTS HERE");
            foreach (var (door, name, _) in others.OrderBy(h => Waypoint.Distance(h.door)).Take(6))
                Place(content, ui, door, name.ToUpper(), "Not yours", NavigationMarkerType.Apartment);
        }
    }

    private static void Label(RectTransform content, string t)
    {
        var l = UiKit.Text(content, t, 12, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
        l.characterSpacing = 3f; l.margin = new Vector4(4, 6, 0, 0);
    }

    private static void Place(RectTransform content, PhoneUI ui, Transform t, string name, string sub, NavigationMarkerType type)
    {
        bool active = Waypoint.Target != null && t != null && Waypoint.Target.Pointer == t.Pointer;
        var card = Apps.Card(content, () => { if (active) Waypoint.Clear(); else Waypoint.Set(t, name, type); ui.RefreshNow(); }, active);
        var row = Apps.Row(card, 8f);
        var col = UiKit.Rect("Col", row);
        UiKit.VLayout(col.gameObject, spacing: 1f);
        UiKit.Size(col.gameObject, -1, -1, 1);
        UiKit.Text(col, name, 15, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
        if (!string.IsNullOrEmpty(sub))
            UiKit.Text(col, sub, 12, UiKit.TextDim, TextAlignmentOptions.Left);
        float dist = Waypoint.Distance(t);
        UiKit.Size(UiKit.Text(row,
            (dist >= 0 ? $"{dist:0} m" : "") +
            (active ? $"\n<size=75%><color={UiKit.GreenHex}>TRACKING</color></size>" : $"\n<size=75%><color={UiKit.DimHex}>tap to track</color></size>"),
            14, UiKit.Gold, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 84);
    }
}
