using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Nivalis.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static NivalisPhone.UiKit;
using Screen = UnityEngine.Screen;

namespace NivalisPhone;

internal class Overlay
{
    static readonly Color Pink = new(1f, 0.31f, 0.85f);
    static string _lastBusy = "";   // logs hide-condition transitions
    GameObject _canvasGo;
    bool _hiddenByBusy;

    // Quest-pin screen markers: a pinned quest is placed at the live navigation markers that belong to it.
    readonly Marker[] _pinMarks = new Marker[Pins.Max];
    readonly Dictionary<string, int> _questNums = new();
    readonly Dictionary<string, List<CompassMarkerData>> _navByQuest = new();
    float _navScan;
    int _lastPinnedShown = -1;
    Marker _wp;

    // Waypoint + pinned-quest screen markers: small diamond with a live distance under it; pinned to the screen
    // edge (pulsing) when the target is off-screen or behind you.
    class Marker { public RectTransform Root; public Image Dot; public TextMeshProUGUI Text; }

    RectTransform _stack;                  // top-right activity stack (restock, waypoint, pinned quests)
    RectTransform _toast;
    TextMeshProUGUI _toastTitle, _toastBody;
    Image _toastStripe;
    float _toastStart = -100f;
    Image _restockStripe;                  // pulsed by Tick()

    public void Update(bool phoneOpen, Dictionary<nint, ActiveJournalEntryItem> hud)
    {
        if (_canvasGo == null) Build();

        string busy = phoneOpen ? "phone" : BusyReason();
        if ((busy ?? "") != _lastBusy)
        {
            _lastBusy = busy ?? "";
            Plugin.L.LogInfo($"[overlay] hidden-by='{_lastBusy}' pins={Pins.Count}");
        }
        _hiddenByBusy = busy != null;
        if (busy != null) { _canvasGo.SetActive(false); return; }
        _canvasGo.SetActive(true);

        // Rebuild the stack each scan
        for (int i = _stack.childCount - 1; i >= 0; i--)
        {
            GameObject g = _stack.GetChild(i).gameObject;
            g.SetActive(false);             // Destroy is deferred a frame — hide now so Build doesn't double-stack cards
            UnityEngine.Object.Destroy(g);
        }
        _restockStripe = null;              // old stripe is destroyed; re-set by whichever card spawns
        bool any = false;

        // Restock alert (top of the stack): unmanaged venues low on ingredients
        if (Plugin.RestockAlerts.Value)
        {
            List<Shop.Restock> low = null;
            try { low = Shop.GetRestock(true); } catch { }
            if (low != null && low.Count > 0) { RestockCard(low); any = true; }
        }

        // Waypoint card (right above pinned quests)
        if (Waypoint.Active)
        {
            RectTransform box = Box(Pink, out _);
            float dist = Waypoint.Distance(Waypoint.Target);
            Text(box, $"<color=#FF4FD8>WAYPOINT</color>  <color={GoldHex}><b>{Waypoint.Label}</b></color>", 14f, TextMain,
                TextAlignmentOptions.TopLeft, FontStyles.Normal);
            Text(box, $"<size=120%><b>{Waypoint.Direction()}</b></size>   " + (dist >= 0 ? $"{dist:0} m" : ""), 15f,
                Pink, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            any = true;
        }
        // Pinned quests — what you actually asked to see on screen
        if (Pins.Count > 0 && Plugin.PinnedOverlay.Value)
        {
            List<Apps.QuestInfo> qs = null;
            try { qs = Apps.GatherQuests(hud); }
            catch (Exception e) { Plugin.L.LogWarning($"Pinned quests failed: {e.Message}"); }
            if (qs != null)
            {
                foreach (var q in qs) if (!string.IsNullOrEmpty(q.Guid)) _questNums[q.Guid] = q.Num;
                var pinned = qs.Where(q => Pins.Has(q.Guid)).OrderBy(q => Pins.Index(q.Guid)).Take(Pins.Max).ToList();
                if (pinned.Count != _lastPinnedShown)
                {
                    _lastPinnedShown = pinned.Count;     // log on change, not every scan
                    Plugin.L.LogInfo($"[overlay] pinned quests shown: {pinned.Count} of {Pins.Count} pins, {qs.Count} active");
                }
                foreach (var q in pinned) { QuestCard(q); any = true; }
            }
        }

        _stack.gameObject.SetActive(any);
    }

    // Toast animation, screen markers and the restock pulse.
    public void Tick(bool phoneOpen)
    {
        if (_canvasGo != null && !phoneOpen && !_hiddenByBusy)
        {
            float age = Time.unscaledTime - _toastStart;
            const float total = 4.6f, inAnim = 0.25f, outAnim = 0.4f;
            if (age > total && Notify.Toasts.Count > 0)
            {
                var t = Notify.Toasts.Dequeue();
                _toastTitle.text = t.Title; _toastTitle.color = t.Color;
                _toastBody.text = t.Body ?? "";
                _toastStripe.color = t.Color;
                _toastStart = Time.unscaledTime; age = 0f;
                _canvasGo.SetActive(true);
            }
            bool show = age <= total;
            _toast.gameObject.SetActive(show);
            if (show)
            {
                // slide in from right (380 → -26) with ease-out, fade last 0.4s
                float k = Mathf.Clamp01(age / inAnim);
                float fadeOut = Mathf.Clamp01((total - age) / outAnim);
                float alpha = Mathf.Min(1f - Mathf.Pow(1f - k, 3f), fadeOut);
                _toast.anchoredPosition = new Vector2(Mathf.Lerp(380f, -26f, alpha), -40f);
            }
        }
        else if (_toast != null) _toast.gameObject.SetActive(false);

        UpdateMarker(phoneOpen);
        // pulse the restock stripe (cheap: only while a restock card is up)
        if (_restockStripe != null && _canvasGo != null && _canvasGo.activeSelf)
        {
            float p = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
            _restockStripe.color = new Color(Red.r, Red.g, Red.b, p);
        }
    }

    Marker MakeMarker(string name, Color c)
    {
        var m = new Marker { Root = Rect(name, _canvasGo.transform) };
        m.Root.anchorMin = m.Root.anchorMax = Vector2.zero;
        m.Root.pivot = new Vector2(0.5f, 0.5f);
        m.Root.sizeDelta = new Vector2(28f, 28f);
        m.Dot = Img(m.Root, "Dot", c);
        Stretch(m.Dot.rectTransform, 0, 0, 0, 0);
        m.Dot.rectTransform.localEulerAngles = new Vector3(0, 0, 45f);           // diamond
        var inner = Img(m.Dot.transform, "Inner", new Color(0.05f, 0.03f, 0.06f, 0.85f));
        Stretch(inner.rectTransform, 7f, 7f, 7f, 7f);
        m.Text = Text(m.Root, "", 15f, c, TextAlignmentOptions.Top, FontStyles.Bold);
        var tr = m.Text.rectTransform;
        tr.anchorMin = new Vector2(0.5f, 0f); tr.anchorMax = new Vector2(0.5f, 0f);
        tr.pivot = new Vector2(0.5f, 1f);
        tr.sizeDelta = new Vector2(160f, 44f);
        tr.anchoredPosition = new Vector2(0f, -4f);
        m.Text.enableWordWrapping = false;
        m.Text.outlineWidth = 0.25f; m.Text.outlineColor = new Color32(0, 0, 0, 255);
        m.Root.gameObject.SetActive(false);
        return m;
    }

    static bool Place(Marker m, Camera cam, Vector3 world, Color c, string label)
    {
        // Reference-resolution space: the canvas matches height, so scale screen pixels by 1080 / Screen.height
        // (do NOT assume a 1080-pixel screen).
        float scale = 1080f / Mathf.Max(1, Screen.height);
        Vector3 sp = cam.WorldToScreenPoint(world);
        bool behind = sp.z < 0f;
        if (behind) { sp.x = Screen.width - sp.x; sp.y = Screen.height - sp.y; }
        float refW = Screen.width * scale, refH = 1080f;
        Vector2 p = new(sp.x * scale, sp.y * scale);
        bool edge = behind || p.x < 50f || p.x > refW - 50f || p.y < 50f || p.y > refH - 50f;
        if (behind) p.y = 50f;
        p.x = Mathf.Clamp(p.x, 50f, refW - 50f); p.y = Mathf.Clamp(p.y, 50f, refH - 50f);
        m.Root.anchoredPosition = p;
        m.Text.text = label;
        float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f);
        m.Dot.color = new Color(c.r, c.g, c.b, edge ? pulse : 1f);
        m.Text.color = c;
        if (!m.Root.gameObject.activeSelf) m.Root.gameObject.SetActive(true);
        return true;
    }

    static void Hide(Marker m) { if (m != null && m.Root.gameObject.activeSelf) m.Root.gameObject.SetActive(false); }

    static string DistLabel(Vector3 target)   // metres + a climb/drop so the pin tells you where to LOOK ("50 m  UP 7m")
    {
        try
        {
            var ch = S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.Character;
            if (ch is null) return "";
            var tf = ch.transform; if (tf == null) return "";
            Vector3 d = target - tf.position;
            float dy = d.y; d.y = 0f;
            string h = dy > 2.5f ? $"\nUP {dy:0}m" : dy < -2.5f ? $"\nDOWN {-dy:0}m" : "";
            return $"{d.magnitude:0} m{h}";
        }
        catch { return ""; }
    }

    /// Re-scan the navigation manager's markers at most twice a second and group them by their quest's Guid.
    void ScanQuestMarkers()
    {
        if (Time.unscaledTime < _navScan) return;
        _navScan = Time.unscaledTime + 0.5f;
        _navByQuest.Clear();
        try
        {
            var list = S.Get<Nivalis.Navigation.NavigationManager>()?.Markers;
            if (list is null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                var q = m?.Quest;
                if (q == null) continue;
                string guid = null; try { guid = q.Guid; } catch { }
                if (string.IsNullOrEmpty(guid)) continue;
                if (!_navByQuest.TryGetValue(guid, out var l)) _navByQuest[guid] = l = new List<CompassMarkerData>();
                l.Add(m);
            }
        }
        catch { }
    }

    void UpdateMarker(bool phoneOpen)
    {
        if (_canvasGo == null || _wp == null) return;
        var cam = !_hiddenByBusy && _canvasGo.activeSelf ? Camera.main : null;
        if (cam == null) { Hide(_wp); foreach (var m in _pinMarks) Hide(m); return; }

        // Waypoint pin
        if (Waypoint.Active) { try { Place(_wp, cam, Waypoint.Target.position + Vector3.up * 1.6f, Pink, DistLabel(Waypoint.Target.position)); } catch { Hide(_wp); } } else Hide(_wp);

        // Pinned-quest markers: match each pinned quest to a navigation marker by its own Guid. A quest with linked
        // sub-goals yields several markers — keep all of them and pin the NEAREST so the marker points at the spot
        // you're actually closest to.
        ScanQuestMarkers();       // throttled to twice a second
        Vector3 pp = Vector3.zero; bool havePos = false;
        try { var tf = S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.Character?.transform; if (tf != null) { pp = tf.position; havePos = true; } } catch { }
        var pins = Pins.All;
        for (int i = 0; i < _pinMarks.Length; i++)
        {
            var m = _pinMarks[i];
            if (!Plugin.PinnedOverlay.Value || i >= pins.Count || !_navByQuest.TryGetValue(pins[i], out var navs) || navs.Count == 0) { Hide(m); continue; }

            Vector3 best = Vector3.zero; float bestSq = float.MaxValue; bool found = false;
            foreach (var nav in navs)
            {
                Vector3 pos; try { pos = nav.Target != null ? nav.Target.position : nav.Position; } catch { continue; }
                float sq = havePos ? (pos - pp).sqrMagnitude : 0f;
                if (sq < bestSq) { bestSq = sq; best = pos; found = true; }
            }
            if (!found) { Hide(m); continue; }
            Color c = Pins.Colors[i % Pins.Colors.Length];
            string num = _questNums.TryGetValue(pins[i], out int qn) && qn > 0 ? $"#{qn}  " : ""; // same number as the list/HUD diamond
            try { Place(m, cam, best + Vector3.up * 1.6f, c, num + DistLabel(best)); } catch { Hide(m); }
        }
    }

    static string BusyReason()
    {
        // Screens that look wrong with the overlay on top: the game's own menus, the photo camera.
        try { var m = Nivalis.UI.InGameMenu.InGameMenuUi.Instance; if (m != null && m.IsVisible) return "menu"; } catch { }
        try { var p = S.Get<Nivalis.PhotoMode.PhotoModeManager>(); if (p != null && p.Opened) return "photo"; } catch { }
        return null;
    }

    void Build()
    {
        _canvasGo = new GameObject("NivalisPhoneOverlay");
        UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
        var canvas = _canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 400;
        var scaler = _canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f; // match HEIGHT, not width: pins use a height-based scale, and matching width
                                        // put pins near the screen bottom off-screen on wide displays.

        // Top-right stack: restock alert, waypoint, pinned quests (column grows down, right edge anchored).
        _stack = Rect("Stack", _canvasGo.transform);
        _stack.anchorMin = _stack.anchorMax = new Vector2(1f, 1f);
        _stack.pivot = new Vector2(1f, 1f);
        _stack.anchoredPosition = new Vector2(-26f, -170f);
        _stack.sizeDelta = new Vector2(340f, 0f);
        VLayout(_stack.gameObject, 0, 0, 0, 0, 8f);
        _stack.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Toast (directly on the canvas, slides in; stripe is EXTERNAL to the box's content padding so the
        // accent hugs the card's left edge)
        _toast = Img(_canvasGo.transform, "Toast", HudBox).rectTransform;
        _toast.anchorMin = _toast.anchorMax = new Vector2(1f, 1f);
        _toast.pivot = new Vector2(1f, 1f);
        _toast.sizeDelta = new Vector2(340f, 0f);
        VLayout(_toast.gameObject, 14, 10, 8, 9, 2f);
        _toast.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _toastStripe = Img(_toast, "Stripe", Gold);
        var ts = _toastStripe.rectTransform;
        ts.anchorMin = new Vector2(0, 0); ts.anchorMax = new Vector2(0, 1);
        ts.pivot = new Vector2(0, 0.5f);
        ts.sizeDelta = new Vector2(4f, 0f);
        _toastStripe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        _toastTitle = Text(_toast, "", 14f, Gold, TextAlignmentOptions.Left, FontStyles.Bold);
        _toastTitle.characterSpacing = 2f;
        _toastBody = Text(_toast, "", 14f, TextMain, TextAlignmentOptions.Left);
        _toast.gameObject.SetActive(false);

        // Screen markers: waypoint + a marker per pinned quest (its pin color)
        _wp = MakeMarker("WaypointMarker", Pink);
        for (int i = 0; i < _pinMarks.Length; i++) _pinMarks[i] = MakeMarker("PinMarker" + i, Pins.Colors[i]);

        _canvasGo.SetActive(false); // activated from Update once there is something to show
    }

    // Drop the canvas and our references so the next Update() rebuilds from scratch.
    public void Reset()
    {
        if (_canvasGo != null) UnityEngine.Object.Destroy(_canvasGo);
        _canvasGo = null; _restockStripe = null; _wp = null;
        for (int i = 0; i < _pinMarks.Length; i++) _pinMarks[i] = null;
    }

    // Shared slim card: stripe down the left, left-aligned children.
    RectTransform Box(Color stripe, out Image stripeImg)
    {
        var box = Img(_stack, "Box", HudBox).rectTransform;
        VLayout(box.gameObject, 14, 10, 8, 9, 3f);
        stripeImg = Img(box, "Stripe", stripe);
        var rt = stripeImg.rectTransform;
        rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 0.5f);
        rt.sizeDelta = new Vector2(3f, 0f);
        rt.anchoredPosition = Vector2.zero;
        stripeImg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        return box;
    }

    // Restock alert: up to four stores with low items, plus a hint to open the phone's shop list.
    void RestockCard(List<Shop.Restock> list)
    {
        var box = Box(Red, out _restockStripe);   // red stripe, Tick() pulses it
        var head = Text(box, "RESTOCK NEEDED", 13f, Red, TextAlignmentOptions.Left, FontStyles.Bold);
        head.characterSpacing = 2f;
        foreach (var r in list.Take(4))
        {
            Text(box, $"<color={GoldHex}><b>{r.Name}</b></color>  <color={DimHex}>{r.Items.Count} item{(r.Items.Count == 1 ? "" : "s")} low</color>",
                15f, TextMain, TextAlignmentOptions.TopLeft);
        }
        Text(box, $"<size=85%><color={DimHex}>No manager here · phone ({Plugin.ToggleKey.Value}) > SHOP for the list</color></size>",
            12f, TextMain, TextAlignmentOptions.TopLeft);
    }

    // Pinned quest as a sticky-note: pin color stripe (matches the ground marker), diamond number,
    // then the current steps with their progress.
    void QuestCard(Apps.QuestInfo q)
    {
        Color c = Pins.ColorOf(q.Guid);
        var box = Box(c, out var st);
        st.rectTransform.sizeDelta = new Vector2(5f, 0f);
        var head = Apps.Row(box, 6f);
        Apps.Diamond(head, q.Num > 0 ? q.Num.ToString() : "", 24f);
        Size(Text(head, q.Title, 16f, c, TextAlignmentOptions.Left, FontStyles.Bold).gameObject, -1f, -1f, 1f);
        if (q.Dist != null) Size(Text(head, q.Dist, 13f, TextDim, TextAlignmentOptions.Right).gameObject, 56f, -1f, -1f);
        int n = 0;
        foreach (var (label, value, _) in q.Lines) { if (n++ >= 2) break;   // this card shows the current steps
            string prog = Apps.Progress(value), suffix = string.IsNullOrEmpty(prog) ? "" : $"  <color={GoldHex}>{prog}</color>";
            Text(box, $"<color={GoldHex}>></color> {label}{suffix}", 14f, TextMain, TextAlignmentOptions.TopLeft); }
        if (q.Lines.Count == 0) Text(box, "Check the journal for the next step", 13f, TextDim, TextAlignmentOptions.TopLeft);
    }
}
