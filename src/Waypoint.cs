/*
 * Tracks a single waypoint and builds lists of possible destinations. Set clears any previous
 * waypoint, stores the target transform and label, and registers a compass marker with the
 * navigation manager. Clear unregisters that marker and resets the state. Tick drops the waypoint
 * when its target is destroyed, and ends it with an arrival notice once the player is within 5 m
 * horizontally. Distance and Direction turn player, camera and target positions into a flat
 * distance and a text cue. Vendors, Homes, HomeMarkers and Venues scan loaded objects and skip
 * near-duplicates or repeated identities; TryVendor picks the nearest vendor with a given name and
 * sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Navigation;
using Nivalis.UI;
using UnityEngine;

namespace NivalisPhone;

/// <summary>
/// In-app waypoint tracking. Sets the game's own compass marker to a world
/// position (the compass renders it + ground ring + in-world icon) and reports
/// distance to the player. No travel occurs; this only points.
/// </summary>
internal static class Waypoint
{
    /// <summary>
    /// Null whenever no compass marker is registered, including after marker creation failed while
    /// Target is still set, which is why Active checks Target only.
    /// </summary>
    private static Nivalis.UI.CompassMarkerData? _marker;
    public static Transform? Target;
    public static string? Label;
    /// <summary>
    /// Uses unscaled time, so the arrival grace period in Tick is not affected by the game's time
    /// scale.
    /// </summary>
    private static float _setAt;

    public static bool Active => Target != null;

    public static void Set(Transform t, string label, NavigationMarkerType type)
    {
        // Clearing first unregisters the old compass marker; replacing _marker without this would
        // leave the old one registered and unreachable.
        Clear();
        // A null target still wipes the previous waypoint, but sets nothing new and sends no
        // notification.
        if (t == null) return;
        Target = t;
        Label = label;
        _setAt = Time.unscaledTime;
        try
        {
            // If building or registering the marker throws, Target and Label stay set, so distance
            // tracking and arrival still work, just without the compass display.
            _marker = new CompassMarkerData(t, type, null);
            S.Get<NavigationManager>()?.RegisterCompassMarker(_marker);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("Compass marker failed (tracker still works): " + e.Message);
            _marker = null;
        }
        Notify.Push("MAP", "WAYPOINT SET", label, UiKit.Gold);
    }

    public static void Clear()
    {
        if (_marker != null)
        {
            // Unregister errors are swallowed so the fields below are always reset.
            try { S.Get<NavigationManager>()?.UnregisterCompassMarker(_marker); } catch { }
        }
        _marker = null;
        Target = null;
        Label = null;
    }

    private static Transform? Player()
    {
        try { return S.Get<PlayerManager>()?.LocalPlayer?.Character?.transform; } catch { return null; }
    }

    /// <summary>
    /// Returns -1 when the player or target is unavailable, and callers test for d &gt;= 0. Height
    /// is ignored: an offset of (3, 10, 4) gives 5.
    /// </summary>
    public static float Distance(Transform? t)
    {
        var p = Player();
        if (p == null || t == null) return -1;
        var d = t.position - p.position;
        d.y = 0;
        return d.magnitude;
    }

    /// <summary>Drop the waypoint if its target marker/transform got destroyed.</summary>
    public static void CheckGone()
    {
        if (_marker == null && Target == null) return;
        bool gone;
        // Touching a destroyed object can throw here, and that also counts as gone.
        try { gone = Target == null || Target.gameObject == null; }
        catch { gone = true; }
        if (gone) Clear();
    }

    /// <summary>A compass arrow + optional vertical cue toward the target: one line.</summary>
    public static string Direction()
    {
        try
        {
            var cam = Camera.main;
            var p = Player();
            if (cam == null || p == null || Target == null) return "";
            var to = Target.position - p.position;
            float dy = to.y;
            to.y = 0;
            // Only height gaps beyond 2.5 m get a cue, rounded to whole metres: dy = 6.4 gives "
            // UP 6m" and dy = -3 gives "  DOWN 3m".
            string vert = dy > 2.5f ? $"  UP {dy:0}m" : dy < -2.5f ? $"  DOWN {-dy:0}m" : "";
            // Within 4 m horizontally there is no arrow, only the trimmed vertical cue such as "UP
            // 6m", or "HERE".
            if (to.magnitude < 4f) return vert.Length > 0 ? vert.Trim() : "HERE";
            return Arrow(cam, to) + vert;
        }
        catch { return ""; }
    }

    private static string Arrow(Camera cam, Vector3 to)
    {
        var fwd = cam.transform.forward;
        fwd.y = 0;
        // The camera forward is flattened so that pitch does not skew the angle. A positive angle
        // means the target is to the right. Bands: beyond 150 degrees either way is BEHIND, beyond
        // 60 is a double arrow, beyond 20 a single arrow, and anything else is straight ahead. For
        // example, 45 gives ">".
        float ang = Vector3.SignedAngle(fwd, to, Vector3.up);
        if (Mathf.Abs(ang) > 150) return "BEHIND";
        if (ang < -60) return "<<";
        if (ang < -20) return "<";
        if (ang > 60) return ">>";
        if (ang > 20) return ">";
        return "^";
    }

    public static bool HasVendorHere(string name) =>
        Vendors().Any(v => string.Equals(v.name, name, StringComparison.OrdinalIgnoreCase));

    public static void Tick()
    {
        if (_marker == null && Target == null) return;
        bool gone = false;
        try { gone = Target == null || Target.gameObject == null; } catch { gone = true; }
        if (gone)
        {
            Clear();
            return;
        }

        float d = Distance(Target);
        // The 3 s minimum stops a waypoint set while standing at the spot from completing at once.
        // Label is copied before Clear nulls it.
        if (d >= 0 && d < 5f && Time.unscaledTime - _setAt > 3f)
        {
            string? lbl = Label;
            Clear();
            Notify.Push("MAP", "ARRIVED", lbl, UiKit.Green);
        }
    }

    public static bool TryVendor(string vendorName)
    {
        // Names match case-insensitively. If the player is missing, every distance is -1, so the
        // first match in scan order wins.
        var cands = Vendors().Where(v => string.Equals(v.name, vendorName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(v => Distance(v.vi.transform));
        var best = cands.FirstOrDefault();
        // With no candidates, FirstOrDefault yields a default tuple whose vi is null.
        if (best.vi == null) return false;
        Set(best.vi.transform, best.name, NavigationMarkerType.Vendor);
        return true;
    }

    public static List<(VendorInteraction vi, string name, string where)> Vendors()
    {
        var result = new List<(VendorInteraction vi, string name, string where)>();
        try
        {
            // FindObjectsOfTypeAll also returns objects outside loaded scenes, so each one is
            // filtered by scene.isLoaded.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VendorInteraction>()))
            {
                var vi = o.TryCast<VendorInteraction>();
                if (vi == null) continue;
                bool inScene;
                try { inScene = vi.gameObject.scene.isLoaded; } catch { inScene = false; }
                if (!inScene) continue;
                var def = Apps.Safe(() => vi.Definition, null!);
                if (def == null) continue;
                string vn = Apps.Safe(() => def.VendorName, "Vendor");
                // dedupe identical vendor objects
                if (result.Any(x => x.name == vn && Vector3.Distance(x.vi.transform.position, vi.transform.position) < 3f)) continue;
                // The location name defaults to an empty string when any link in the chain is
                // missing.
                result.Add((vi, vn, Apps.Safe(() => def.Location?.Location?.DisplayName, "")));
            }
        }
        catch { }
        return result;
    }

    /// <summary>Apartment entrances in the loaded scene, with their names and whether the player owns them.</summary>
    public static List<(Transform door, string name, bool owned)> Homes()
    {
        var result = new List<(Transform door, string name, bool owned)>();
        try
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ApartmentKeyMarkerController>()))
            {
                var m = o.TryCast<ApartmentKeyMarkerController>();
                if (m == null) continue;
                bool inScene;
                try { inScene = m.gameObject.scene.isLoaded; } catch { inScene = false; }
                if (!inScene) continue;
                var ap = m.apartment;
                bool owned = false;
                // Any nonzero ownership value counts as owned. A failed read leaves it false.
                try { owned = ap != null && (int)ap.OwnershipType != 0; } catch { }
                // The name comes from GetName, then EntryName, and finally the literal
                // "APARTMENT".
                string nm = Apps.Safe(() => ap?.GetName(), null) ?? Apps.Safe(() => ap?.EntryName, null);
                if (string.IsNullOrWhiteSpace(nm)) nm = "APARTMENT";
                // Entrances within 4 m of one already listed are skipped, so the first one found
                // is kept.
                if (result.Any(x => Vector3.Distance(x.door.position, m.transform.position) < 4f)) continue;
                result.Add((m.transform, nm, owned));
            }
            // This runs only when no marker controllers were found. Every door found this way is
            // reported as owned.
            if (result.Count == 0)
            {
                // fallback: any apartment entrance door in the scene
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Nivalis.Apartment.ApartmentDoor>()))
                {
                    var d = o.TryCast<Nivalis.Apartment.ApartmentDoor>();
                    if (d == null) continue;
                    if (result.Any(x => Vector3.Distance(x.door.position, d.transform.position) < 4f)) continue;
                    result.Add((d.transform, "APARTMENT ENTRANCE", true));
                }
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Apartment lookup: " + e.Message); }
        return result;
    }

    /// <summary>Apartment identity pointer to its real marker transform (exact door per apartment).</summary>
    public static Dictionary<IntPtr, Transform> HomeMarkers()
    {
        var d = new Dictionary<IntPtr, Transform>();
        try
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ApartmentKeyMarkerController>()))
            {
                var m = o.TryCast<ApartmentKeyMarkerController>();
                if (m == null || m.apartment == null) continue;
                bool inScene;
                try { inScene = m.gameObject.scene.isLoaded; } catch { inScene = false; }
                // Keyed by the apartment's native pointer; a later controller for the same
                // apartment overwrites the earlier one.
                if (inScene) d[m.apartment.Pointer] = m.transform;
            }
        }
        catch { }
        return d;
    }

    /// <summary>Venue signs in the scene, one per venue, with its name and whether the player owns it.</summary>
    public static List<(VenueSignInteraction vs, string name, bool owned)> Venues()
    {
        var l = new List<(VenueSignInteraction vs, string name, bool owned)>();
        try
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<VenueSignInteraction>()))
            {
                var vs = o.TryCast<VenueSignInteraction>();
                if (vs == null || vs.venue == null) continue;
                // Signs that share a venue pointer are collapsed, keeping the first one found.
                if (l.Any(x => x.vs.venue != null && x.vs.venue.Pointer == vs.venue.Pointer)) continue;
                // Defaults to "Venue" and not owned when reading the venue fails.
                l.Add((vs, Apps.Safe(() => vs.venue.GetName(), "Venue"), Apps.Safe(() => vs.venue.PlayerOwned, false)));
            }
        }
        catch { }
        return l;
    }
}
