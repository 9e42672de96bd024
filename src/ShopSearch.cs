/*
 * Runs a phone screen for searching items across shops. Build draws a search box, an optional
 * on-screen keyboard and, once the trimmed query has at least two characters, a ranked list of
 * matching items with their best in-stock shop. Tick reads the physical keyboard while the box is
 * focused and turns typing off when the screen is hidden. Both edit the shared query through Type
 * and Back and bump Version, a change counter. Slider is a separate draggable 0–1 control: Make
 * builds it, Tick must be called every frame to follow the mouse, and Set moves it from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Economy;
using Nivalis.InventorySystem;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NivalisPhone;

/// <summary>
/// Shop search: type an item, see every shop that stocks it and what it costs there — so
/// instead of wandering you pick the cheapest shop that has it and head straight to it.
///
/// Only vendors whose tier is unlocked and whose area the player has already visited are listed.
/// </summary>
internal static class ShopSearch
{
    /// <summary>
    /// True while the search box has focus. While it is true, the gameplay actions listed in
    /// StartTyping stay disabled.
    /// </summary>
    public static bool Typing;
    /// <summary>
    /// Change counter bumped on every edit, typing toggle or key press, so a caller can compare it
    /// to notice that the screen content is stale.
    /// </summary>
    public static int Version;
    private static string _query = "";
    /// <summary>
    /// Trimmed query and time of the last Search run. Together they let a repeated Build reuse the
    /// previous result list for up to 10 seconds.
    /// </summary>
    private static string _cachedQ;
    private static float _cachedAt;
    /// <summary>
    /// One-shot shift for the on-screen keyboard only. It is cleared after the next letter key and
    /// does not affect the physical keyboard.
    /// </summary>
    private static bool _shift;
    private static List<Hit> _hits = new List<Hit>();
    /// <summary>
    /// Holds only the actions this code itself disabled, so leaving typing mode re-enables exactly
    /// those and leaves actions disabled elsewhere untouched.
    /// </summary>
    private static readonly List<InputAction> _blocked = new List<InputAction>();

    private class Offer
    {
        public string Vendor;
        public string Area;
        public WorldLocation Loc;
        public float Price;
        public int Stock;
    }

    private class Hit
    {
        public ItemType Item;
        public string Name;
        public List<Offer> Offers = new List<Offer>();
    }

    private static void StartTyping(bool on)
    {
        // Repeated calls with the same state are ignored. This keeps actions from being added to
        // _blocked twice.
        if (Typing == on) return;
        Typing = on;
        if (on)
        {
            try
            {
                var input = S.Get<Nivalis.PlayerInputManager>()?.Input;
                if (input != null)
                {
                    var actions = new InputAction[]
                    {
                        input.m_GameplayControls_Move, input.m_GameplayControls_Sprint, input.m_GameplayControls_Interact,
                        input.m_GameplayControls_Inventory, input.m_GameplayControls_Journal, input.m_GameplayControls_Map,
                        input.m_GameplayControls_ShoppingList, input.m_GameplayControls_PickUp
                    };
                    foreach (var action in actions)
                    {
                        // Already-disabled actions are skipped, so leaving typing mode never turns
                        // on an action that was off before typing started.
                        if (action != null && action.enabled)
                        {
                            action.Disable();
                            _blocked.Add(action);
                        }
                    }
                }
            }
            catch { }
        }
        else
        {
            foreach (var action in _blocked)
            {
                try { action.Enable(); } catch { }
            }
            _blocked.Clear();
        }
        Version++;
    }

    private static void Type(string s)
    {
        // The query is capped at 32 characters, and extra keystrokes are dropped without bumping
        // Version.
        if (_query.Length < 32)
        {
            _query += s;
            Version++;
        }
    }

    private static void Back()
    {
        if (_query.Length > 0)
        {
            _query = _query.Substring(0, _query.Length - 1);
            Version++;
        }
    }

    public static void Tick(bool visible)
    {
        // When the screen is hidden, typing is turned off so the blocked gameplay actions are
        // re-enabled even if Build never runs again.
        if (!visible)
        {
            if (Typing) StartTyping(false);
            return;
        }
        if (!Typing) return;
        var kb = Keyboard.current;
        if (kb == null) return;

        bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
        // Relies on Key.A..Key.Z being consecutive. For example, Key.C gives 'a' + 2 = 'c', or 'C'
        // while either shift is held.
        for (var k = Key.A; k <= Key.Z; k++)
        {
            if (kb[k].wasPressedThisFrame)
            {
                char c = (char)('a' + (k - Key.A));
                Type((shift ? char.ToUpper(c) : c).ToString());
            }
        }
        // Key.Digit1..Digit9 are followed by Key.Digit0 in the enum, so the offset gives '1'..'9'
        // and Digit0, which comes last, is mapped to "0" explicitly.
        for (var k = Key.Digit1; k <= Key.Digit0; k++)
        {
            if (kb[k].wasPressedThisFrame)
                Type(k == Key.Digit0 ? "0" : ((char)('1' + (k - Key.Digit1))).ToString());
        }
        if (kb[Key.Space].wasPressedThisFrame) Type(" ");
        if (kb[Key.Minus].wasPressedThisFrame) Type("-");
        if (kb[Key.Quote].wasPressedThisFrame) Type("'");
        if (kb[Key.Backspace].wasPressedThisFrame) Back();
        // Enter, numpad Enter and Escape all just leave typing mode; the query is kept.
        if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame || kb[Key.Escape].wasPressedThisFrame)
            StartTyping(false);
    }

    private static void Search()
    {
        string q = _query.Trim();
        // The cache is keyed on the trimmed query, so typing a trailing space does not trigger a
        // new search.
        if (q == _cachedQ && Time.unscaledTime - _cachedAt < 10f) return;
        _cachedQ = q;
        _cachedAt = Time.unscaledTime;
        _hits = new List<Hit>();
        // Queries shorter than two characters leave an empty result list, and that empty result is
        // cached like any other.
        if (q.Length < 2) return;

        var eco = S.Get<EconomyManager>();
        if (eco == null) return;

        var vendors = new List<(Vendor vendor, string area, WorldLocation loc)>();
        var all = eco.Vendors;
        for (int i = 0; all != null && i < all.Length; i++)
        {
            var vendor = all[i];
            if (vendor == null) continue;
            bool open = true;
            // If the tier check throws, the vendor counts as unlocked. A vendor whose location
            // cannot be read is then kept without the visited-area check.
            try { open = eco.IsVendorTierUnlocked(vendor.Tier); } catch { }
            WorldLocation loc = null;
            try { loc = vendor.Location?.Location; } catch { }
            if (open && loc != null) open = Travel.Known(loc);
            if (open) vendors.Add((vendor, Apps.Safe<string>(() => loc?.DisplayName, "") ?? "", loc));
        }

        var types = eco.itemTypes;
        for (int i = 0; types != null && i < types.Length; i++)
        {
            var item = types[i];
            if (item == null) continue;
            string name = Shop.ItemName(item);
            // Matching is a case-insensitive substring test on the display name, so "ore" matches
            // both "Ore Chunk" and "Iron Ore".
            if (string.IsNullOrEmpty(name) || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;

            var hit = new Hit { Item = item, Name = name };
            foreach (var (vendor, area, loc) in vendors)
            {
                bool offered = false;
                try { offered = vendor.IsOffered(item); } catch { }
                if (!offered) continue;
                int stock = 0;
                try { stock = vendor.GetItemAvailability(item); } catch { }
                float price = Travel.Price(eco, item, vendor);
                // Offers whose price is zero or negative are dropped, while offers with zero stock
                // are kept. Those still count toward the "out of stock everywhere" message.
                if (price <= 0f) continue;
                hit.Offers.Add(new Offer
                {
                    Vendor = Apps.Safe<string>(() => vendor.VendorName, "Vendor"),
                    Area = area,
                    Loc = loc,
                    Price = price,
                    Stock = stock
                });
            }
            // Sorting on the bool puts in-stock offers (false) first, then orders by price. For
            // example, A(stock 0, 5), B(stock 3, 9), C(stock 1, 7) becomes C, B, A, and Build
            // treats C as the best offer.
            hit.Offers = hit.Offers.OrderBy(o => o.Stock <= 0).ThenBy(o => o.Price).ToList();
            _hits.Add(hit);
        }

        // Ranks name prefix matches first, then items with any in-stock offer, then
        // alphabetically, and keeps at most 12 items. Items with no offers at all can still
        // appear.
        _hits = _hits
            .OrderByDescending(h => h.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(h => h.Offers.Any(o => o.Stock > 0))
            .ThenBy(h => h.Name)
            .Take(12)
            .ToList();
    }

    public static void Build(RectTransform content, PhoneUI ui)
    {
        // The box tints toward cyan while typing and acts as a button that toggles typing on and
        // off.
        var box = UiKit.Img(content, "Search", Typing ? Color.Lerp(UiKit.Card, Apps.SecCyan, 0.18f) : UiKit.Card, raycast: true);
        UiKit.Size(box.gameObject, height: 40);

        var edge = UiKit.Img(box.transform, "Edge", Typing ? Apps.SecCyan : UiKit.PillOff).rectTransform;
        edge.anchorMin = new Vector2(0, 0); edge.anchorMax = new Vector2(1, 0);
        edge.pivot = new Vector2(0.5f, 0); edge.sizeDelta = new Vector2(0, 2);

        // (int)(t*2) changes every half second, so the caret blinks on for 0.5 s and off for 0.5
        // s.
        string caret = Typing && (int)(Time.unscaledTime * 2f) % 2 == 0 ? "<color=#ffffff>|</color>" : "";
        var label = UiKit.Text(box.transform,
            _query.Length == 0 && !Typing ? "<color=" + UiKit.DimHex + ">SEARCH ANY ITEM...</color>" : Esc(_query) + caret,
            14, UiKit.TextMain, TextAlignmentOptions.MidlineLeft, FontStyles.Normal).rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.offsetMin = new Vector2(12, 0);
        // The larger right inset leaves room for the 32-wide clear button placed 6 units from the
        // right edge.
        label.offsetMax = new Vector2(_query.Length > 0 ? -44 : -12, 0);
        UiKit.MakeButton(box.gameObject, box, () => StartTyping(!Typing));

        if (_query.Length > 0)
        {
            var clear = UiKit.Img(box.transform, "Clear", UiKit.PillOff, raycast: true);
            var cr = clear.rectTransform;
            cr.anchorMin = cr.anchorMax = new Vector2(1, 0.5f);
            cr.pivot = new Vector2(1, 0.5f);
            cr.sizeDelta = new Vector2(32, 28);
            cr.anchoredPosition = new Vector2(-6, 0);
            UiKit.Stretch(UiKit.Text(clear.transform, "X", 13, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.MakeButton(clear.gameObject, clear, () =>
            {
                // Clearing the query also ends typing, which restores the blocked gameplay
                // actions.
                _query = "";
                StartTyping(false);
                Version++;
            });
        }

        if (Typing)
        {
            Keys(content);
            UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Type on your keyboard too · Enter or Esc when done.</color></size>",
                11, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
        }

        // Results are drawn only for a trimmed query of two or more characters, the same threshold
        // Search uses.
        if (_query.Trim().Length < 2) return;
        Search();

        Apps.Section(content, "SEARCH", Apps.SecCyan,
            _hits.Count != 0 ? $"{_hits.Count} item{(_hits.Count == 1 ? "" : "s")} · areas you've visited" : "no matches");
        if (_hits.Count == 0)
        {
            Apps.Note(content, $"<color={UiKit.DimHex}>Nothing called \"{Esc(_query.Trim())}\".</color>");
            return;
        }

        foreach (var h in _hits)
        {
            // Offers are sorted in-stock-first by price, so the first in-stock offer is also the
            // cheapest in-stock one. When there is none, the card gets no tap action.
            var best = h.Offers.FirstOrDefault(o => o.Stock > 0);
            var card = Apps.Card(content, best == null ? null : new Action(() => Travel.GoToVendor(best.Vendor, best.Loc, ui)), Apps.SecCyan);
            var row = Apps.Row(card, 8);

            var icon = UiKit.Img(row, "Icon", UiKit.IconTint);
            UiKit.Size(icon.gameObject, 30, 30);
            try
            {
                icon.sprite = h.Item.Icon;
                icon.preserveAspect = true;
            }
            catch { }
            // A missing or unreadable icon leaves a plain grey square instead of an empty tinted
            // image.
            if (icon.sprite == null) icon.color = UiKit.PillOff;

            UiKit.Size(UiKit.Text(row, "<b>" + Esc(h.Name) + "</b>", 15, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).gameObject, flex: 1);

            if (best != null)
            {
                UiKit.Size(UiKit.Text(row, $"<color={UiKit.GoldHex}>{best.Price:N2}</color>", 15, UiKit.TextMain,
                    TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 80);
                UiKit.Text(card, $"<size=90%>{best.Vendor} · {best.Area}  <color={UiKit.DimHex}>({best.Stock} left)</color></size>",
                    12, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

                // Lists up to two further in-stock shops, which come out in ascending price order
                // because of the earlier sort.
                var others = h.Offers.Where(o => o != best && o.Stock > 0).Take(2).ToList();
                if (others.Count > 0)
                {
                    UiKit.Text(card,
                        $"<size=85%><color={UiKit.DimHex}>also: {string.Join("  ·  ", others.Select(o => $"{o.Vendor} {o.Price:N2}"))}</color></size>",
                        11, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                }
            }
            else
            {
                // Separates "no shop sells it" (no offers) from "shops sell it but all are empty"
                // (only zero-stock offers).
                string why = h.Offers.Count <= 0
                    ? "No shop in an area you've visited sells this."
                    : $"Out of stock everywhere you've been ({h.Offers.Count} shop{(h.Offers.Count == 1 ? "" : "s")} carry it).";
                UiKit.Text(card, $"<size=90%><color={UiKit.DimHex}>{why}</color></size>",
                    12, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
        }

        UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Tap an item for a waypoint · tap twice to fast travel.</color></size>",
            11, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
    }

    private static void Keys(RectTransform content)
    {
        var card = Apps.Card(content, null, Apps.SecCyan);
        foreach (string line in new[] { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" })
        {
            var row = Apps.Row(card, 3);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            foreach (char ch in line)
            {
                string s = ch.ToString();
                // Key labels are fixed when Build runs. Toggling shift bumps Version through
                // KeyBtn so the keyboard can be redrawn with upper-case labels.
                KeyBtn(row, _shift ? s.ToUpper() : s, 32, () =>
                {
                    Type(_shift ? s.ToUpper() : s);
                    _shift = false;
                });
            }
        }

        var bottom = Apps.Row(card, 4);
        // SHIFT is drawn highlighted while it is active. DONE is always highlighted.
        KeyBtn(bottom, "SHIFT", 58, () => _shift = !_shift, _shift);
        KeyBtn(bottom, "SPACE", -1, () => Type(" "));
        KeyBtn(bottom, "DEL", 50, Back);
        KeyBtn(bottom, "DONE", 58, () => StartTyping(false), true);
    }

    /// <summary>
    /// A negative width makes the key flexible, so SPACE takes whatever row space the fixed-width
    /// keys leave. Multi-character labels use a smaller font.
    /// </summary>
    private static void KeyBtn(Transform parent, string label, float w, Action a, bool hot = false)
    {
        var key = UiKit.Img(parent, "Key", hot ? UiKit.Gold : UiKit.PillOn, raycast: true);
        UiKit.Size(key.gameObject, w, 32, w < 0f ? 1 : -1);
        UiKit.Stretch(UiKit.Text(key.transform, label, label.Length > 1 ? 11 : 13, hot ? UiKit.Ink : UiKit.TextMain,
            TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        UiKit.MakeButton(key.gameObject, key, () =>
        {
            // Version is bumped after every key action, including a DEL that did nothing.
            a();
            Version++;
        });
    }

    /// <summary>
    /// Putting a zero-width space after each '&lt;' keeps typed text such as "&lt;b&gt;" from being
    /// read as a TextMeshPro rich-text tag.
    /// </summary>
    private static string Esc(string s) => s.Replace("<", "<\u200B");
}

/// <summary>
/// Draggable 0–1 value with a fill bar and a round knob, laid out either horizontally or
/// vertically.
/// </summary>
internal class Slider
{
    public RectTransform Root;
    private Image _fill, _knob;
    private Action<float> _changed;
    private bool _vertical, _drag;
    public float Value;

    public static Slider Make(Transform parent, float value, Color color, Action<float> changed, bool vertical = false,
        RectTransform existing = null)
    {
        // The starting value is clamped to 0–1. The changed callback fires only on user drags,
        // never from Make or Set.
        var s = new Slider { Value = Mathf.Clamp01(value), _changed = changed, _vertical = vertical };
        // When an existing rect is passed, it is reused as the root and keeps its own size.
        // Otherwise a new rect is created and given a height of 26 and flexible width.
        s.Root = existing ?? UiKit.Rect("Slider", parent);
        if (existing == null) UiKit.Size(s.Root.gameObject, height: 26, flex: 1);

        var hit = UiKit.Img(s.Root, "Hit", new Color(0, 0, 0, 0.001f), raycast: true); // whole slider is a target
        UiKit.Stretch(hit.rectTransform);

        var track = UiKit.Img(s.Root, "Track", new Color(1, 1, 1, 0.14f));
        var tr = track.rectTransform;
        if (vertical)
        {
            tr.anchorMin = new Vector2(0.5f, 0); tr.anchorMax = new Vector2(0.5f, 1); tr.sizeDelta = new Vector2(10, -8);
        }
        else
        {
            // The negative width insets the track 6 units at each end, matching the 6-unit margin
            // Tick uses when turning the mouse position into a value.
            tr.anchorMin = new Vector2(0, 0.5f); tr.anchorMax = new Vector2(1, 0.5f); tr.sizeDelta = new Vector2(-12, 8);
        }

        s._fill = UiKit.Img(track.transform, "Fill", color);
        var fr = s._fill.rectTransform;
        // The fill is anchored at the track's start, and Layout moves its far anchor to Value, so
        // it covers exactly the selected fraction.
        fr.anchorMin = Vector2.zero;
        fr.offsetMin = fr.offsetMax = Vector2.zero;

        s._knob = UiKit.Img(track.transform, "Knob", Color.white);
        s._knob.sprite = UiKit.Circle();
        s._knob.rectTransform.sizeDelta = new Vector2(18, 18);

        s.Layout();
        return s;
    }

    private void Layout()
    {
        var fr = _fill.rectTransform;
        var kr = _knob.rectTransform;
        if (_vertical)
        {
            fr.anchorMax = new Vector2(1, Value);
            kr.anchorMin = kr.anchorMax = new Vector2(0.5f, Value);
        }
        else
        {
            fr.anchorMax = new Vector2(Value, 1);
            kr.anchorMin = kr.anchorMax = new Vector2(Value, 0.5f);
        }
        // The knob is placed purely by its anchors, so its offset is zeroed to put its centre
        // exactly on the Value point of the track.
        kr.anchoredPosition = Vector2.zero;
    }

    public void Tick()
    {
        if (Root == null || !Root.gameObject.activeInHierarchy) return;
        var mouse = Mouse.current;
        if (mouse == null) return;
        Vector2 mp = mouse.position.ReadValue();
        // A drag starts only when the left button goes down inside the root. After that it follows
        // the mouse even outside the slider until the button is released.
        if (mouse.leftButton.wasPressedThisFrame && RectTransformUtility.RectangleContainsScreenPoint(Root, mp, null))
            _drag = true;
        if (!mouse.leftButton.isPressed) { _drag = false; return; }
        if (!_drag) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Root, mp, null, out var lp)) return;
        var r = Root.rect;
        float v = _vertical
            ? Mathf.InverseLerp(r.yMin + 6, r.yMax - 6, lp.y)
            : Mathf.InverseLerp(r.xMin + 6, r.xMax - 6, lp.x);
        // Values are rounded to hundredths. For example, a pointer at 45.67% of the usable width
        // gives 0.46.
        v = Mathf.Round(Mathf.Clamp01(v) * 100f) / 100f;
        // Moves smaller than half a step do not re-layout the slider or call the callback, so the
        // callback fires at most once per new hundredth.
        if (Mathf.Abs(v - Value) < 0.005f) return;
        Value = v;
        Layout();
        // Exceptions thrown by the callback are swallowed so a failing handler cannot break the
        // slider's per-frame update.
        try { _changed?.Invoke(v); } catch { }
    }

    /// <summary>
    /// Moves the slider from code without calling the changed callback.
    /// </summary>
    public void Set(float v) { Value = Mathf.Clamp01(v); Layout(); }

    public bool Dragging => _drag;
}
