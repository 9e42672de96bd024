/*
 * Applies a gold-and-dark theme to the game's HUD and compass markers, and can restore the
 * original look. Tick is driven once per frame. After a six-second settle it re-themes marker
 * categories every 30 seconds and, every 15 seconds, queues the root canvases. It collects one
 * canvas's graphics in one frame, then handles at most 200 per frame in Process. Process sorts
 * each graphic as a gold accent, a dark panel or a white amber-art image and records its original
 * colour and sprite. Restore, Reset and Pause read the shared dictionaries to undo the changes or
 * to drop them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    /// <summary>Optional gold-and-dark skin for the game's HUD canvases and compass markers.</summary>
    internal static class HudSkin
    {
        /// Original (pre-skin) colour per graphic, keyed by native pointer.
        private static readonly Dictionary<nint, (Graphic g, Color orig)> _orig = new();
        /// What we last assigned - lets us tell the game overwriting a colour from us.
        private static readonly Dictionary<nint, Color> _applied = new();
        /// Original image, sprite and colour of every image whose sprite was swapped.
        private static readonly Dictionary<nint, (Image img, Sprite sprite, Color color)> _spriteOrig = new();
        /// Grayscale sprites derived from amber art, keyed by the source sprite's
        /// pointer; null when the art gave no usable signal.
        private static readonly Dictionary<nint, Sprite> _gray = new();
        /// Time of the next canvas scan.
        private static float _next;
        /// First root of the latest scan.
        private static Transform _root;
        /// <summary>
        /// Theme value the HUD was last themed for; it starts null, so the first enabled Tick
        /// counts as a theme change and starts with a cleared state.
        /// </summary>
        private static string _appliedTheme;

        private static readonly List<Transform> _roots = new();
        // Original look of each marker category. noMarker caches the categories
        // that have no display data.
        private static readonly Dictionary<int, (Nivalis.Navigation.NavigationPipDisplayData data, Color orig)> _markerOrig = new();
        private static readonly HashSet<int> _noMarker = new();
        /// <summary>
        /// Root canvases from the latest scan that still wait for their graphics to be collected,
        /// one per frame.
        /// </summary>
        private static readonly Queue<Transform> _rootQueue = new();
        /// <summary>
        /// Graphics of the canvas being processed; _workIdx is the next one to handle, and the list
        /// is spent when the index reaches Count.
        /// </summary>
        private static readonly List<Graphic> _work = new();
        private static int _workIdx;
        /// <summary>
        /// Number of sprites run through MakeGray since the last canvas scan, capped at 25 per scan
        /// because each run reads the whole sprite back from the GPU.
        /// </summary>
        private static int _analysed;
        /// <summary>
        /// _wasOn records that a scan found canvases, so turning the theme off restores only once;
        /// _logged keeps the summary line to a single print.
        /// </summary>
        private static bool _logged, _wasOn;
        /// <summary>
        /// Negative means the settle timer has not started; Tick sets it to the current unscaled
        /// time on its next call.
        /// </summary>
        private static float _readySince = -1f;
        private static float _markersAt;
        /// <summary>
        /// Running totals for the summary log; Reset and Pause leave them as they are.
        /// </summary>
        private static int _cGold, _cDark, _cArt;
        private const int Budget = 200;

        /// <summary>
        /// Amber/gold test in HSV with hue 0.06–0.17. For example, (1, 0.75, 0.2) gives hue
        /// (0.55/0.8)/6 ≈ 0.115, s 0.8 and v 1, so it counts as gold.
        /// </summary>
        private static bool IsGold(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return c.a > 0.05f && h >= 0.06f && h <= 0.17f && s >= 0.35f && v >= 0.45f;
        }
        /// <summary>Near-white, visible colour: the tint of white glyph images.</summary>
        private static bool IsWhite(Color c)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            return s < 0.15f && v > 0.85f && c.a > 0.2f;
        }

        /// <summary>Turns one amber sprite into a grey brightness map that the theme
        /// colour can tint. Returns null when the art is not amber enough.</summary>
        private static Sprite MakeGray(Sprite sp)
        {
            try
            {
                // The sprite may sit inside an atlas, so only its rect is copied. Larger rects are
                // cut down to at most 512 pixels per side.
                Texture2D tex = sp.texture;
                if (tex == null) return null;
                Rect r = sp.rect;
                int w = Mathf.Clamp((int)r.width, 1, 512);
                int h = Mathf.Clamp((int)r.height, 1, 512);
                // Taken before Blit, which makes the temporary the active target.
                RenderTexture prev = RenderTexture.active;
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Scale and offset pick the sprite's rect in UV space. For example, rect (64, 0,
                // 32, 32) on a 256×256 texture gives scale (0.125, 0.125) and offset (0.25, 0).
                Graphics.Blit(tex, rt, new Vector2(r.width / tex.width, r.height / tex.height),
                    new Vector2(r.x / tex.width, r.y / tex.height));
                // The previous active render target is put back before returning, so other
                // rendering is not left reading the temporary texture.
                RenderTexture.active = rt;
                Texture2D copy = new(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                Il2CppStructArray<Color> px = copy.GetPixels();
                // First pass: alpha-weighted average colour; refuse the sprite
                // unless it really is amber.
                double rs = 0, gs = 0, bs = 0, ws = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    if (c.a < 0.2f) continue;
                    rs += c.r * c.a; gs += c.g * c.a; bs += c.b * c.a; ws += c.a;
                }
                // Total alpha weight below one fully opaque pixel means there is too little
                // visible art to judge.
                if (ws < 1) { UnityEngine.Object.Destroy(copy); return null; }
                Color.RGBToHSV(new Color((float)(rs / ws), (float)(gs / ws), (float)(bs / ws)),
                    out float hue, out float sat, out float val);
                // The mean colour must be amber. For example, a mean of (0.9, 0.6, 0.1) gives hue
                // ≈ 0.104, saturation ≈ 0.89 and value 0.9, so the sprite passes.
                if (hue < 0.05f || hue > 0.17f || sat < 0.30f || val < 0.30f)
                {
                    UnityEngine.Object.Destroy(copy); return null;
                }
                // At least 90% of the visible pixels must be grey, dark or amber.
                int total = 0, basis = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    if (c.a < 0.2f) continue;
                    total++;
                    Color.RGBToHSV(c, out float ah, out float aSat, out float aVal);
                    if (aSat < 0.2f || aVal < 0.15f
                        || (ah >= 0.04f && ah <= 0.18f)) basis++;
                }
                // For example, with 100 visible pixels at least 90 must be grey, dark or
                // amber-hued. Otherwise coloured detail would be lost in the grey map.
                if (total == 0 || basis < total * 0.9f)
                {
                    UnityEngine.Object.Destroy(copy); return null;
                }
                // Keep each pixel's brightness as grey; the image colour tints it.
                for (int i = 0; i < px.Length; i++)
                {
                    Color bg = px[i];
                    // HSV value (the highest channel) becomes the grey level. Amber (1, 0.7, 0.1)
                    // turns into white, and the image colour's multiply tint then shows as the
                    // theme gold.
                    float y = Mathf.Max(bg.r, Mathf.Max(bg.g, bg.b));
                    px[i] = new Color(y, y, y, bg.a);
                }
                copy.SetPixels(px);
                copy.Apply();
                copy.filterMode = tex.filterMode;
                copy.wrapMode = TextureWrapMode.Clamp;
                // Keeps the derived texture and sprite from being freed by unused-asset unloading
                // while _gray still holds them.
                copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The pivot is given in pixels but Sprite.Create wants it normalised. A pivot of
                // (16, 16) on a 32×32 rect gives (0.5, 0.5).
                var pivot = new Vector2(sp.pivot.x / r.width, sp.pivot.y / r.height);
                Sprite g = Sprite.Create(copy, new Rect(0, 0, w, h), pivot,
                    sp.pixelsPerUnit * (w / r.width), 0, SpriteMeshType.FullRect, sp.border);
                g.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return g;
            }
            catch (Exception e) { Plugin.L.LogWarning("HUD sprite recolour: " + e.Message); return null; }
        }

        /// <summary>
        /// Per-channel tolerance of 0.01, so rounding on a round-trip through the engine does not
        /// count as the game changing a colour.
        /// </summary>
        private static bool Same(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f
            && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;

        private static void Apply(Graphic g, nint ptr, Color want)
        {
            // Write only on mismatch, so an unchanged graphic is not dirtied again.
            if (!Same(g.color, want)) g.color = want;
            // The applied colour is recorded even when no write happened, because Process compares
            // the live colour against this value.
            _applied[ptr] = want;
        }

        /// <summary>Drops the tracking of one graphic and puts its original sprite back
        /// if it still shows the grey derivative.</summary>
        private static void Forget(nint ptr, Graphic g)
        {
            // The original sprite is reinstated only while the image still shows the grey sprite
            // made from the captured source. Art the game has since set itself stays.
            _applied.Remove(ptr);
            if (_spriteOrig.TryGetValue(ptr, out var so))
            {
                try
                {
                    var img = g.TryCast<Image>();
                    if (img != null && _gray.TryGetValue(so.sprite.Pointer, out var gg)
                        && img.sprite == gg) img.sprite = so.sprite;
                }
                catch { }
                _spriteOrig.Remove(ptr);
            }
        }

        /// <summary>Dark plate or panel art: low value, low saturation, visible.</summary>
        private static bool IsDarkPanel(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // For example, (0.1, 0.1, 0.12, 0.9) has v = 0.12 and s ≈ 0.17, so it counts as a
            // panel.
            return v < 0.30f && s < 0.45f && c.a > 0.25f;
        }

        /// <summary>Root-level canvases only; their children are collected with one
        /// GetComponentsInChildren per canvas.</summary>
        private static void FindRoots()
        {
            _roots.Clear();
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Canvas>()))
                {
                    var c = o.TryCast<Canvas>();
                    // Nested canvases are skipped here because the GetComponentsInChildren call on
                    // their root already reaches them; our own canvases are excluded by name.
                    if (c == null || !c.isRootCanvas || c.name.StartsWith("NivalisPhone")) continue;
                    _roots.Add(c.transform);
                }
            }
            catch { }
        }

        /// <summary>UI the theme must leave alone: our own objects, dialogue, the
        /// in-game menu, windows, sub-panels and item displays.</summary>
        private static bool Skip(Transform t)
        {
            // Walks from the graphic up to the scene root, so an excluded component on any
            // ancestor excludes it. Process runs this only on a graphic's first sighting.
            for (Transform p = t; p != null; p = p.parent)
            {
                string name = p.name;
                if (name.StartsWith("NP_") || name.StartsWith("NivalisPhone")) return true;
                if (p.GetComponent<Nivalis.Dialogue.DialogueUI>() != null) return true;
                if (p.GetComponent<Nivalis.UI.InGameMenu.InGameMenuUi>() != null) return true;
                if (p.GetComponent<Nivalis.UIWindow>() != null || p.GetComponent<Nivalis.UISubPanel>() != null) return true;
                if (p.GetComponent<Nivalis.UI.ItemBaseInfoUI>() != null
                    || p.GetComponent<Nivalis.UI.GenericInventoryItemDisplayUI>() != null
                    || p.GetComponent<Nivalis.UI.InventoryItemDisplayUI>() != null) return true;
            }
            return false;
        }

        /// <summary>Recolours the compass markers through the display data the
        /// NavigationManager holds per marker category. Only categories whose
        /// original colour is gold take the theme gold; all others, and every
        /// category when the theme is off, get their captured colour back.</summary>
        private static void ThemeMarkers(bool on)
        {
            try
            {
                Nivalis.Navigation.NavigationManager nm = S.Get<Nivalis.Navigation.NavigationManager>();
                if (nm == null) return;
                foreach (Nivalis.Navigation.NavigationMarkerType t in
                    Enum.GetValues(typeof(Nivalis.Navigation.NavigationMarkerType)))
                {
                    if (t == Nivalis.Navigation.NavigationMarkerType.None) continue;
                    int k = (int)t;
                    // Categories that gave no data are never asked again. Captured ones reuse the
                    // same display-data object and its first-seen colour.
                    if (_noMarker.Contains(k)) continue;
                    Nivalis.Navigation.NavigationPipDisplayData d = null;
                    if (_markerOrig.TryGetValue(k, out var o)) d = o.data;
                    else { try { d = nm.GetDisplayDataForMarkerType(t); } catch { } }
                    if (d == null) { _noMarker.Add(k); continue; }
                    if (!_markerOrig.ContainsKey(k)) _markerOrig[k] = (d, d.color);
                    Color orig = _markerOrig[k].orig;
                    if (on && IsGold(orig))
                    {
                        // The theme gold keeps the marker's own alpha, so translucent markers stay
                        // translucent.
                        Color gold = UiKit.Gold; gold.a = orig.a;
                        if (d.color != gold) d.color = gold;
                    }
                    else if (d.color != orig) d.color = orig;
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("Compass colours: " + e.Message); }
        }

        /// <summary>
        /// Called every frame. Each call does one step at most: a canvas scan, collecting one
        /// root's graphics, or up to Budget graphics.
        /// </summary>
        public static void Tick()
        {
            if (_readySince < 0) _readySince = Time.unscaledTime;
            // Unscaled time keeps the delay running while the game is paused.
            if (Time.unscaledTime - _readySince < 6f) return;   // let the scene settle first

            if (!Plugin.HudTheme.Value)
            {
                if (_wasOn) { Restore(); ThemeMarkers(false); }
                _wasOn = false;
                return;
            }

            // A theme change undoes everything and empties the queues, so the next pass rescans at
            // once with fresh captures instead of keeping colours from the old theme.
            if (_appliedTheme != Plugin.Theme.Value)
            {
                Restore();
                _appliedTheme = Plugin.Theme.Value;
                _next = 0;
                _markersAt = 0;   // reapply the markers to the new theme now
                _work.Clear();
                _rootQueue.Clear();
            }

            // The compass markers are coloured through NavigationManager, not
            // through the graphic sweep below. Re-applied every 30s.
            if (Time.unscaledTime >= _markersAt)
            {
                _markersAt = Time.unscaledTime + 30f;
                ThemeMarkers(true);
            }

            if (_workIdx >= _work.Count)
            {
                if (_rootQueue.Count == 0)
                {
                    // Scans are at least 15 seconds apart; this also resets the per-scan limit on
                    // sprite analyses.
                    if (Time.unscaledTime < _next) return;
                    _next = Time.unscaledTime + 15f;
                    FindRoots();
                    foreach (var r in _roots) _rootQueue.Enqueue(r);
                    _analysed = 0;
                    // With no canvases yet, _wasOn stays as it was and the next attempt is 15
                    // seconds later.
                    if (_roots.Count == 0) return;   // nothing to theme yet
                    _wasOn = true;
                    _root = _roots[0];
                }
                _work.Clear(); _workIdx = 0;
                Transform root = _rootQueue.Dequeue();
                // A canvas destroyed while queued compares equal to null in Unity and is skipped.
                if (root == null) return;
                try
                {
                    // Passing true includes inactive children, so hidden panels are themed before
                    // they appear.
                    foreach (var g in root.GetComponentsInChildren<Graphic>(true)) _work.Add(g);
                }
                catch { }
                // Collection and processing happen in separate frames to spread the cost.
                return;
            }

            // Alpha is dropped here because callers always copy the original alpha back.
            var tint = new Color(UiKit.Screen.r, UiKit.Screen.g, UiKit.Screen.b);
            // For example, a canvas with 1,000 graphics takes one frame to collect and five frames
            // of 200 to process.
            for (int n = 0; n < Budget && _workIdx < _work.Count; n++) Process(_work[_workIdx++], tint);
            if (_workIdx >= _work.Count && _rootQueue.Count == 0 && !_logged && (_cGold + _cDark + _cArt) > 0)
            {
                _logged = true;
                Plugin.L.LogInfo(
                    $"[hud] themed {_roots.Count} canvases: {_cGold} accents, {_cDark} panels, {_cArt} amber images");
            }
        }

        /// <summary>
        /// Decides what one graphic becomes. Graphics that are excluded or do not qualify are
        /// stored with a null graphic, so they are never re-examined until the dictionaries are
        /// cleared.
        /// </summary>
        private static void Process(Graphic g, Color tint)
        {
            try
            {
                if (g == null) return;
                nint ptr = g.Pointer;
                // Reused UI objects keep the same native pointer while the game
                // rebinds their content. When the colour no longer matches what we
                // applied, forget the capture and sample the graphic afresh.
                if (_orig.TryGetValue(ptr, out var saved) && saved.g != null
                    && _applied.TryGetValue(ptr, out var prev) && !Same(g.color, prev))
                {
                    Forget(ptr, g);
                    // After this, the graphic takes the first-sighting path below and its current
                    // colour becomes the new original.
                    saved = default;
                    _orig.Remove(ptr);
                }
                Color orig;
                if (_orig.TryGetValue(ptr, out saved)) orig = saved.orig;
                else
                {
                    if (Skip(g.transform)) { _orig[ptr] = (null, default); return; }
                    orig = g.color;
                    bool goldAccent = IsGold(orig) || IsDarkPanel(orig);
                    // Near-white images may be glyph art; everything else
                    // near-white stays untouched.
                    bool whiteGlyph = !goldAccent && IsWhite(orig)
                                      && g.TryCast<Image>()?.sprite != null;
                    if (!goldAccent && !whiteGlyph) { _orig[ptr] = (null, default); return; }
                    _orig[ptr] = (g, orig);
                }
                if (_orig[ptr].g == null) return;

                // Gold is checked before dark, so a colour that passes both tests is treated as an
                // accent.
                if (IsGold(orig))
                {
                    // Gold accents take the theme gold, keeping their alpha.
                    Color nu = UiKit.Gold;
                    nu.a = orig.a;
                    Apply(g, ptr, nu);
                    _cGold++;
                    return;
                }

                // Dark panel art is blended towards the theme's screen colour.
                if (IsDarkPanel(orig))
                {
                    // For example, orig (0.1, 0.1, 0.1) with tint (0.2, 0.3, 0.5) gives (0.165,
                    // 0.23, 0.36).
                    Color nu = Color.Lerp(orig, tint, 0.65f);
                    nu.a = orig.a;
                    Apply(g, ptr, nu);
                    _cDark++;
                    return;
                }

                // White glyph images with amber art: swap in the grey brightness
                // map and tint it with the theme gold.
                {
                    var img = g.TryCast<Image>(); if (img == null) return;
                    Sprite src = null;
                    bool captured = _spriteOrig.TryGetValue(ptr, out var so);
                    // Once captured, the recorded source is used, because the image by now shows
                    // the grey sprite and that sprite must not be analysed again.
                    if (captured) src = so.sprite; else src = img.sprite;
                    if (src == null) return;
                    if (!_gray.TryGetValue(src.Pointer, out Sprite gray))
                    {
                        // The graphic stays unthemed but tracked, so a later pass or scan tries it
                        // again once analyses are allowed.
                        if (_analysed >= 25) return;   // next 15s scan resumes
                        _analysed++;
                        gray = MakeGray(src);
                        _gray[src.Pointer] = gray;   // null is cached too (no glyph)
                    }
                    // The art failed the amber tests, so the graphic is marked as not to be
                    // themed.
                    if (gray == null) { _orig[ptr] = (null, default); return; }
                    // Pointer matches alone is not source-content proof; the reused
                    // UI object may have been rebound to unrelated art with the same
                    // native identity. Abandon this capture if the current sprite is
                    // neither the original nor the themed derivative we recorded.
                    if (captured && img.sprite != so.sprite
                        && img.sprite != gray)
                    { _spriteOrig.Remove(ptr); _orig.Remove(ptr); _applied.Remove(ptr); return; }
                    // Captured only once, so the saved sprite and colour stay the pre-theme values
                    // across later passes.
                    if (!_spriteOrig.ContainsKey(ptr))
                        _spriteOrig[ptr] = (img, src, img.color);
                    if (img.sprite != gray) img.sprite = gray;
                    Color nu = UiKit.Gold; nu.a = orig.a;
                    Apply(img, ptr, nu);
                    _cArt++;
                }
            }
            catch { }
        }

        /// <summary>Puts every touched graphic's original sprite and colour back and
        /// forgets what was saved.</summary>
        public static void Restore()
        {
            // Sprites and their colours are restored first; the colour loop after this then writes
            // the captured original colour for every themed graphic.
            foreach (var kv in _spriteOrig)
            {
                var (img, sp, col) = kv.Value;
                try { if (img != null) { img.sprite = sp; img.color = col; } } catch { }
            }
            _spriteOrig.Clear();
            foreach (var kv in _orig)
            {
                var (g, orig) = kv.Value;
                // Entries with a null graphic were never changed, so they have nothing to put
                // back.
                if (g == null) continue;
                try { g.color = orig; } catch { }
            }
            // Clearing both maps means the next pass samples every graphic afresh from its
            // restored look.
            _orig.Clear(); _applied.Clear();
        }

        /// <summary>Restores the UI and the markers, clears the per-scene caches and
        /// lets the next scan wait a few seconds before looking at the canvases.</summary>
        public static void Reset()
        {
            Restore();
            // Marker captures are restored before being cleared, because the cleared cache can no
            // longer undo them.
            ThemeMarkers(false);
            _markerOrig.Clear();
            _work.Clear(); _rootQueue.Clear(); _workIdx = 0;
            _root = null; _logged = false;
            // A zero _next makes the next scan run as soon as the six-second settle has passed
            // again.
            _next = 0; _readySince = -1f;
        }

        /// <summary>Drops pending work and tracking without restoring anything.</summary>
        public static void Pause()
        {
            // Nothing is restored, so graphics keep the colours and sprites already applied; only
            // the tracking of them is dropped.
            _readySince = -1f;   // wait another 6s before touching the UI again
            _work.Clear(); _rootQueue.Clear(); _workIdx = 0;
            _orig.Clear(); _applied.Clear(); _spriteOrig.Clear();
            _roots.Clear(); _root = null;
        }
    }
}
