/*
 * Builds a phone camera screen whose viewfinder shows the main game camera re-rendered into an
 * owned RenderTexture, and saves shots of that same render as PNG files. Build lays out the
 * viewfinder, grid, shutter and one settings row, while Show turns the app on or off. When turned
 * on, Show resolves the camera, loads filter LUTs and pushes the settings into a shared
 * post-processing volume. Tick must be called each frame while active: it fades the flash, expires
 * toasts and re-renders on alternate calls. The arrow buttons and the wheel edit values, after
 * which ApplyFx and RefreshLabels keep the effects and labels in step, and the volume and effect
 * objects are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Path = System.IO.Path;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Nivalis;
using Nivalis.PhotoMode;

namespace NivalisPhone;

/// <summary>
/// Camera app for the phone. The main camera is rendered into a private RenderTexture for the
/// viewfinder, and captures of that render are saved into the game's photo folder.
/// </summary>
internal class PhotoApp
{
    private readonly PhoneUI _ui;
    private RectTransform _root, _vfArea, _vfFrame;
    private RawImage _vf;
    private Image _flash, _modeBg;
    private TextMeshProUGUI _setName, _setValue, _hint, _modeText;
    /// <summary>
    /// _flashT counts seconds since the last shot for the flash fade, and _hintUntil is the
    /// unscaled time a toast expires, with 0 meaning none is pending.
    /// </summary>
    private float _flashT, _hintUntil;
    private Camera _mainRef;
    /// <summary>
    /// Only the low bit of this counter matters, since Tick uses it to skip alternate calls.
    /// </summary>
    private int _renderTick;
    private RenderTexture _rt;
    /// <summary>
    /// Frame values index FrameNames, so both must keep the same order and length.
    /// </summary>
    private enum Frame { Portrait, Landscape, Square }
    private static readonly string[] FrameNames = { "PORTRAIT", "LANDSCAPE", "SQUARE" };
    /// <summary>
    /// BlurNames and BlurDist share the _blur index; index 0 turns depth of field off and the
    /// others set its focus distance.
    /// </summary>
    private static readonly string[] BlurNames = { "OFF", "NEAR", "MID", "FAR" };
    private static readonly float[] BlurDist = { 0f, 1.2f, 3f, 8f };
    /// <summary>
    /// Change and RefreshLabels switch on these exact strings, so renaming an entry needs both
    /// cases renamed; tapping the setting name cycles in this order.
    /// </summary>
    private static readonly string[] Settings = {
        "FILTER", "WORLD", "ZOOM", "EXPOSURE", "CONTRAST", "SATURATION", "GRAIN", "VIGNETTE", "BLUR", "FRAME"
    };

    /// <summary>
    /// EnsureVolume creates these once and ApplyFx writes into them; being static, they are shared
    /// and outlive any single instance.
    /// </summary>
    private static PostProcessVolume _vol;
    private static ColorGrading _cg;
    private static Grain _grain;
    private static Vignette _vig;
    private static DepthOfField _dof;

    private bool _selfie;
    private int _setting, _filter;
    /// <summary>
    /// Entry 0 is the no-LUT choice and LoadFilters only appends, so the list is never empty and
    /// _filter always indexes it.
    /// </summary>
    private static readonly List<(string name, Texture2D lut)> _filters = new() { ("NONE", null) };
    private static bool _filtersLoaded;

    /// <summary>
    /// Every value starts at 0, which SetF and the enabled checks in ApplyFx treat as off.
    /// </summary>
    private float _exposure, _contrast, _saturation, _grainAmt, _vignetteAmt;
    private int _blur;
    private Frame _frame;

    private readonly List<GameObject> _gridLines = new();
    private bool _grid = true;
    private bool _active;
    private float _zoom = 1f;

    public RectTransform ViewfinderRect => _vfArea;

    /// <summary>
    /// Releases the viewfinder texture but only zeroes the shared volume's weight, leaving the
    /// static volume and its effects for a later Show to turn back on.
    /// </summary>
    public void Dispose()
    {
        _active = false;
        if (_rt != null) { try { _rt.Release(); Object.Destroy(_rt); } catch { } _rt = null; }
        if (_vol != null) _vol.weight = 0f;
    }

    public PhotoApp(PhoneUI ui) { _ui = ui; }

    public void Build(RectTransform screen, float x, float y, float w, float h)
    {
        // Positions are top-left based inside the given rect: a 462-unit viewfinder, then GRID,
        // shutter and PRO, then the settings row and hint. ApplyFrame runs last because it needs
        // _vf and reads _vfArea's width.
        _root = UiKit.Rect("CameraApp", screen);
        UiKit.PlaceTL(_root, x, y, w, h);

        // Viewfinder
        var area = UiKit.Img(_root, "VFArea", Color.black);
        UiKit.PlaceTL(area.rectTransform, 0, 0, w, 462);
        _vfArea = area.rectTransform;
        _vf = UiKit.Rect("Viewfinder", area.transform).gameObject.AddComponent<RawImage>();
        _vf.raycastTarget = false;
        _vfFrame = _vf.rectTransform;
        // Centred anchors let ApplyFrame size the frame through sizeDelta alone while it stays
        // centred in the black area.
        _vfFrame.anchorMin = _vfFrame.anchorMax = new Vector2(0.5f, 0.5f);
        // Grid + corner ticks live ON the viewfinder frame, so they hug the visible photo area.
        for (int i = 1; i <= 2; i++)
        {
            var v = UiKit.Img(_vfFrame, "GridV", new Color(1, 1, 1, 0.13f));
            _gridLines.Add(v.gameObject);
            // With i of 1 and 2, the lines sit at one and two thirds of the frame; a sizeDelta of
            // 1 makes each line one unit thick across the full span.
            v.rectTransform.anchorMin = new Vector2(i / 3f, 0f); v.rectTransform.anchorMax = new Vector2(i / 3f, 1f);
            v.rectTransform.sizeDelta = new Vector2(1, 0);
            var hs = UiKit.Img(_vfFrame, "GridH", new Color(1, 1, 1, 0.13f));
            _gridLines.Add(hs.gameObject);
            hs.rectTransform.anchorMin = new Vector2(0f, i / 3f); hs.rectTransform.anchorMax = new Vector2(1f, i / 3f);
            hs.rectTransform.sizeDelta = new Vector2(0, 1);
        }
        // Each corner gets an L of two 18-unit ticks. Pivot equals anchor so they extend inward,
        // and the 8-unit offset points toward the centre, e.g. corner (1,1) gets (-8,-8).
        foreach (var (px, py) in new[] { (0f, 0f), (1f, 0f), (0f, 1f), (1f, 1f) })
        {
            var hTick = UiKit.Img(_vfFrame, "TickA", UiKit.Gold);
            var vTick = UiKit.Img(_vfFrame, "TickB", UiKit.Gold);
            foreach (var (img, s) in new[] { (hTick, new Vector2(18, 2)), (vTick, new Vector2(2, 18)) })
            {
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(px, py);
                rt.pivot = new Vector2(px, py);
                rt.sizeDelta = s;
                rt.anchoredPosition = new Vector2(px == 0 ? 8 : -8, py == 0 ? 8 : -8);
            }
        }
        _modeBg = UiKit.Img(_vfFrame, "Mode", new Color(0, 0, 0, 0.55f));
        var ml = _modeBg.rectTransform;
        ml.anchorMin = ml.anchorMax = new Vector2(0, 1);
        ml.pivot = new Vector2(0, 1);
        ml.sizeDelta = new Vector2(150, 22);
        ml.anchoredPosition = new Vector2(10, -10);
        _modeText = UiKit.Text(ml, "", 12, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
        UiKit.Stretch(_modeText.rectTransform, 0, 0, 0, 0);
        _modeText.characterSpacing = 2f;

        // The flash is parented to the area rather than the frame, so it covers the whole black
        // viewfinder; it starts transparent until Shoot sets it white.
        _flash = UiKit.Img(area.transform, "Flash", new Color(1, 1, 1, 0));
        UiKit.Stretch(_flash.rectTransform, 0, 0, 0, 0);

        // Controls
        float cy = 462 + 10;

        SmallButton(_root, 8, cy + 6, 104, 46, "GRID", () =>
        {
            _grid = !_grid;
            foreach (var g in _gridLines) g.SetActive(_grid);
            Toast(_grid ? "GRID ON" : "GRID OFF");
        });
        // Opening the game's photo mode is passed to _ui.CloseAndRun instead of being called
        // directly.
        SmallButton(_root, w - 112, cy + 6, 104, 46, "PRO", () => _ui.CloseAndRun(() => S.Get<PhotoModeManager>().Open()));

        // Shutter
        var shutter = UiKit.Img(_root, "ShutterRing", UiKit.Gold, true);
        UiKit.PlaceTL(shutter.rectTransform, w / 2 - 30, cy, 60, 60);
        // Ring and core share the cached circle sprite, with the smaller core drawn over the ring.
        shutter.sprite = MakeCircle();
        shutter.preserveAspect = true;
        var core = UiKit.Img(shutter.transform, "Core", UiKit.TextMain);
        core.sprite = shutter.sprite;
        core.rectTransform.sizeDelta = new Vector2(46, 46);
        UiKit.MakeButton(shutter.gameObject, core, Shoot);

        // Settings row
        float sy = cy + 70;
        SmallButton(_root, 8, sy, 46, 52, "<", () => Change(-1));
        SmallButton(_root, w - 54, sy, 46, 52, ">", () => Change(1));
        var name = UiKit.Img(_root, "Setting", UiKit.Cell, true);
        UiKit.PlaceTL(name.rectTransform, 60, sy, w - 120, 52);
        _setName = UiKit.Text(name.transform, "", 11, UiKit.TextDim, TextAlignmentOptions.Top, FontStyles.Bold);
        UiKit.Stretch(_setName.rectTransform, 4, 6, 4, 0);
        _setName.characterSpacing = 3f;
        _setValue = UiKit.Text(name.transform, "", 19, UiKit.Gold, TextAlignmentOptions.Bottom, FontStyles.Bold);
        UiKit.Stretch(_setValue.rectTransform, 4, 0, 4, 6);
        // Steps forward and wraps after the last setting, e.g. from FRAME at 10/10 back to FILTER
        // at 1/10.
        UiKit.MakeButton(name.gameObject, name, () => { _setting = (_setting + 1) % Settings.Length; RefreshLabels(); });

        _hint = UiKit.Text(_root, "", 12, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Normal);
        UiKit.PlaceTL(_hint.rectTransform, 0, sy + 58, w, 20);

        _root.gameObject.SetActive(false);
        RefreshLabels();
        ApplyFrame();
    }

    private void SmallButton(Transform parent, float x, float y, float w, float h, string label, Action a)
    {
        // The label doubles as part of the GameObject name, and a 2-unit dim gold strip marks the
        // bottom edge.
        var b = UiKit.Img(parent, "Btn" + label, UiKit.Cell, true);
        UiKit.PlaceTL(b.rectTransform, x, y, w, h);
        var edge = UiKit.Img(b.transform, "Edge", UiKit.GoldDim);
        edge.rectTransform.anchorMin = new Vector2(0, 0); edge.rectTransform.anchorMax = new Vector2(1, 0);
        edge.rectTransform.pivot = new Vector2(0.5f, 0f); edge.rectTransform.sizeDelta = new Vector2(0, 2);
        var t = UiKit.Text(b.transform, label, 16, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
        UiKit.Stretch(t.rectTransform, 0, 0, 0, 0);
        t.characterSpacing = 2f;
        UiKit.MakeButton(b.gameObject, b, a);
    }

    private static Sprite _circle;
    private static Sprite MakeCircle()
    {
        // The disc is built once and cached. Its centre is 63.5 and alpha is 63 minus the
        // distance, clamped, so a pixel at distance 62.5 gets 0.5, giving a one-unit soft edge.
        if (_circle != null) return _circle;
        int s = 128; var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
        float c = (s - 1) / 2f, r = s / 2f - 1f;
        for (int yy = 0; yy < s; yy++) for (int xx = 0; xx < s; xx++)
        {
            float d = Mathf.Sqrt((xx - c) * (xx - c) + (yy - c) * (yy - c));
            t.SetPixel(xx, yy, new Color(1, 1, 1, Mathf.Clamp01(r - d)));
        }
        // Texture and sprite are both kept from unused-asset unloading so the static cache stays
        // valid.
        t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _circle = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        _circle.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _circle;
    }

    private void Change(int dir)
    {
        // dir is -1 or +1. Numeric settings clamp at their ends while list settings wrap, e.g.
        // BLUR at FAR plus one gives OFF; every branch then reaches ApplyFx and RefreshLabels.
        switch (Settings[_setting])
        {
            // LoadFilters runs first so a deferred load can add the game's LUTs before wrapping
            // over the count.
            case "FILTER": LoadFilters(); _filter = Wrap(_filter + dir, _filters.Count); break;
            // WORLD keeps no state here; the toast reads WorldLook.Current after cycling.
            case "WORLD": WorldLook.Cycle(dir); Toast(WorldLook.Current == "NONE" ? "WORLD FILTER OFF" : "WHOLE GAME: " + WorldLook.Current); break;
            // Zoom moves in quarter steps from 1x to 4x, and RenderMainInto divides the field of
            // view by it.
            case "ZOOM": _zoom = Mathf.Clamp(_zoom + dir * 0.25f, 1f, 4f); break;
            case "EXPOSURE": _exposure = Mathf.Clamp(_exposure + dir * 0.25f, -2f, 2f); break;
            case "CONTRAST": _contrast = Mathf.Clamp(_contrast + dir * 10f, -50f, 60f); break;
            case "SATURATION": _saturation = Mathf.Clamp(_saturation + dir * 20f, -100f, 80f); break;
            case "GRAIN": _grainAmt = Mathf.Clamp01(_grainAmt + dir * 0.1f); break;
            case "VIGNETTE": _vignetteAmt = Mathf.Clamp(_vignetteAmt + dir * 0.1f, 0f, 0.6f); break;
            case "BLUR": _blur = Wrap(_blur + dir, BlurNames.Length); break;
            case "FRAME": _frame = (Frame)Wrap((int)_frame + dir, FrameNames.Length); ApplyFrame(); break;
        }
        ApplyFx(); RefreshLabels();
    }

    public void Zoom(float wheel)
    {
        // Only the sign of wheel counts, so any scroll moves one 0.25 step; the label is refreshed
        // only when ZOOM is showing, but the toast always appears.
        _zoom = Mathf.Clamp(_zoom + Mathf.Sign(wheel) * 0.25f, 1f, 4f);
        if (Settings[_setting] == "ZOOM") RefreshLabels();
        Toast($"ZOOM {_zoom:0.00}x");
    }

    /// <summary>
    /// Modulo that stays non-negative, e.g. Wrap(-1, 4) is ((-1 % 4) + 4) % 4 = 3; n must be above
    /// zero.
    /// </summary>
    private static int Wrap(int v, int n) => ((v % n) + n) % n;

    private void RefreshLabels()
    {
        string s = Settings[_setting];
        _setName.text = $"{s}  <color={UiKit.MutedHex}>{_setting + 1}/{Settings.Length}</color>";
        // Signed formats add an explicit plus, so exposure 0.5 shows +0.50 while exact zero shows
        // 0.00; grain 0.3 shows 30%.
        _setValue.text = s switch
        {
            "FILTER" => _filters[_filter].name,
            "WORLD" => WorldLook.Current,
            "ZOOM" => $"{_zoom:0.00}x",
            "EXPOSURE" => $"{_exposure:+0.00;-0.00;0.00}",
            "CONTRAST" => $"{_contrast:+0;-0;0}",
            "SATURATION" => $"{_saturation:+0;-0;0}",
            "GRAIN" => _grainAmt <= 0 ? "OFF" : $"{_grainAmt * 100f:0}%",
            "VIGNETTE" => _vignetteAmt <= 0 ? "OFF" : $"{_vignetteAmt * 100f:0}%",
            "BLUR" => BlurNames[_blur],
            "FRAME" => FrameNames[(int)_frame],
            _ => ""
        };
        // Zoom changes in 0.25 steps, so the 1.01 threshold shows zoom in the badge from 1.25x
        // upward.
        if (_modeText != null) _modeText.text = "LIVE" + (_zoom > 1.01f ? $"  ·  {_zoom:0.0}x" : "");
        // The default hint returns only after any toast has expired, so a refresh during a toast
        // leaves it visible.
        if (Time.unscaledTime > _hintUntil) _hint.text = "wheel: zoom  ·  tap setting: next";
    }

    /// <summary>
    /// Unscaled time lets the 1.6-second toast expire even while timeScale is zero.
    /// </summary>
    private void Toast(string msg) { _hint.text = $"<color={UiKit.GoldHex}>{msg}</color>"; _hintUntil = Time.unscaledTime + 1.6f; }

    // -------- Filters (the game's own photo-filter LUTs) --------
    // The vanilla photo mode keeps its LUTs in LUTsData on PhotoModeUI. Only each filter's name and
    // LUT texture are kept; any failure leaves the list as it is.
    internal static void LoadFilters()
    {
        // The flag is set before trying, so exceptions or a null LUT array are not retried; only
        // the case with no PhotoModeUI clears it again.
        if (_filtersLoaded) return;
        _filtersLoaded = true;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects; only the first match is read.
            var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PhotoModeUI>());
            if (found.Length == 0)
            {
                _filtersLoaded = false; // menu not constructed yet; retry later
                return;
            }
            var luts = found[0].Cast<PhotoModeUI>().LUTsData;
            if (luts == null) return;
            for (int i = 0; i < luts.Length; i++)
            {
                var d = luts[i];
                if (d == null || d.LUT == null) continue;
                string n = null;
                try { n = d.Name?.ToString(); }
                catch { }
                // A blank name, or one containing LocObjRef, falls back to the asset's object
                // name.
                if (string.IsNullOrWhiteSpace(n) || n.Contains("LocObjRef")) n = d.name;
                // Names are cleaned for display, e.g. Warm_LUT becomes WARM; a null name becomes a
                // 1-based FILTER n label.
                n = (n ?? $"FILTER {i + 1}").Replace("LUT", "").Replace("_", " ").Trim().ToUpper();
                _filters.Add((n, d.LUT));
            }
            // The count minus one leaves out the NONE entry.
            Plugin.L.LogInfo($"Camera: loaded {_filters.Count - 1} photo filters.");
        }
        catch (Exception e) { Plugin.L.LogWarning("Filter load failed: " + e.Message); }
    }

    // -------- Viewfinder geometry --------

    private void ApplyFrame()
    {
        // Fits the aspect inside the area with 4-unit margins, width first. Portrait at width 414:
        // fw 406 gives fh about 721.8, above 454, so fh becomes 454 and fw 255.4. Until layout
        // gives the area a width, 414 is assumed.
        float w = _vfArea.rect.width > 1 ? _vfArea.rect.width : 414f, h = 462f;
        float aspect = _frame switch { Frame.Portrait => 9f / 16f, Frame.Landscape => 16f / 9f, _ => 1f };
        float fw = w - 8f, fh = fw / aspect;
        if (fh > h - 8f) { fh = h - 8f; fw = fh * aspect; }
        _vfFrame.sizeDelta = new Vector2(fw, fh);
        // The texture is 1.5 times the frame, e.g. 255.4 by 454 gives 383 by 681, and it is
        // recreated only when that size changes.
        int texW = Mathf.RoundToInt(fw * 1.5f), texH = Mathf.RoundToInt(fh * 1.5f);
        if (_rt != null)
        {
            if (_rt.width != texW || _rt.height != texH)
            {
                _rt.Release(); Object.Destroy(_rt); _rt = null;
            }
        }
        if (_rt == null)
        {
            _rt = new RenderTexture(texW, texH, 24, RenderTextureFormat.ARGB32);
            _rt.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _rt.Create();
        }
        _vf.texture = _rt;
    }

    // -------- Show / render / capture --------

    public void Show(bool on)
    {
        // Volume weight follows visibility at the end, after EnsureCamera may have created the
        // volume.
        _active = on;
        if (_root != null) _root.gameObject.SetActive(on);
        if (on)
        {
            EnsureCamera();
            LoadFilters();
            RefreshLabels();
            ApplyFx();
        }
        if (_vol != null) _vol.weight = on ? 1f : 0f;
    }

    private void EnsureCamera()
    {
        // Re-resolve Camera.main only when it has changed, e.g. after a scene load.
        var main = Camera.main;
        // Returns early with no camera or an unchanged one, so the layer lookup and log happen
        // once per new camera.
        if (main == null || _mainRef == main) return;
        _mainRef = main;
        try
        {
            var layer = main.GetComponent<PostProcessLayer>();
            // The volume goes on a layer from the camera's PostProcessLayer volume mask.
            if (layer != null) EnsureVolume(layer.volumeLayer.value);
            else Plugin.L.LogWarning("Camera: main camera has no PostProcessLayer; filters disabled.");
        }
        catch (Exception e) { Plugin.L.LogWarning("Camera post-processing setup failed: " + e.Message); }
        Plugin.L.LogInfo("Camera: viewfinder ready (main camera).");
    }

    private void RenderMainInto(RenderTexture target)
    {
        // Borrows the main camera for one manual render; callers must have a non-null _mainRef.
        // Field of view is divided by zoom and clamped to 6..100, e.g. 60 at 2x renders at 30,
        // then target and field of view are restored and the aspect reset.
        var cam = _mainRef;
        var prevTarget = cam.targetTexture;
        float prevFov = cam.fieldOfView;
        cam.fieldOfView = Mathf.Clamp(prevFov / _zoom, 6f, 100f);
        cam.targetTexture = target;
        cam.Render();
        cam.targetTexture = prevTarget;
        cam.fieldOfView = prevFov;
        cam.ResetAspect();
    }

    private void EnsureVolume(int mask)
    {
        if (_vol != null) return;
        int layer = 0;
        // Takes the lowest set bit, e.g. mask 8 gives layer 3; a mask of 0 leaves layer 0.
        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }
        _cg = ScriptableObject.CreateInstance(Il2CppType.Of<ColorGrading>()).Cast<ColorGrading>();
        _grain = ScriptableObject.CreateInstance(Il2CppType.Of<Grain>()).Cast<Grain>();
        _vig = ScriptableObject.CreateInstance(Il2CppType.Of<Vignette>()).Cast<Vignette>();
        _dof = ScriptableObject.CreateInstance(Il2CppType.Of<DepthOfField>()).Cast<DepthOfField>();
        foreach (var pe in new PostProcessEffectSettings[] { _cg, _grain, _vig, _dof })
            pe.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var effects = new Il2CppReferenceArray<PostProcessEffectSettings>(new PostProcessEffectSettings[] { _cg, _grain, _vig, _dof });
        // Priority 200 lets these settings take precedence over lower-priority volumes, and the
        // volume survives scene loads.
        _vol = PostProcessManager.instance.QuickVolume(layer, 200, effects);
        Object.DontDestroyOnLoad(_vol.gameObject);
        _vol.weight = _active ? 1f : 0f;
    }

    private void ApplyFx()
    {
        // Does nothing until EnsureVolume has built the effects; Show calls this again afterwards,
        // so earlier changes still apply.
        if (_cg == null) return;
        try
        {
            _cg.enabled.Override(true);
            var lut = _filters[_filter].lut;
            // With a LUT, grading uses the low-definition range mode at full contribution; without
            // one, the three LUT overrides are released.
            if (lut != null)
            {
                _cg.gradingMode.Override(GradingMode.LowDefinitionRange);
                _cg.ldrLut.Override(lut);
                _cg.ldrLutContribution.Override(1f);
            }
            else { _cg.gradingMode.overrideState = false; _cg.ldrLut.overrideState = false; _cg.ldrLutContribution.overrideState = false; }
            SetF(_cg.postExposure, _exposure);
            // Exposure drives post exposure and brightness together, e.g. +0.5 gives brightness
            // 10.
            SetF(_cg.brightness, _exposure * 20f);
            SetF(_cg.contrast, _contrast);
            SetF(_cg.saturation, _saturation);
            _grain.enabled.Override(_grainAmt > 0);
            _grain.intensity.Override(_grainAmt); _grain.size.Override(1.1f);
            _vig.enabled.Override(_vignetteAmt > 0);
            _vig.intensity.Override(_vignetteAmt); _vig.smoothness.Override(0.45f);
            _dof.enabled.Override(_blur > 0);
            // Depth-of-field values are written only while blur is on; turning it off just
            // disables the effect.
            if (_blur > 0) { _dof.focusDistance.Override(BlurDist[_blur]); _dof.aperture.Override(2.2f); _dof.focalLength.Override(55f); }
        }
        catch (Exception e) { Plugin.L.LogWarning("Camera fx failed: " + e.Message); }
    }

    private static void SetF(FloatParameter p, float v)
    {
        // Values within 0.0001 of zero release the override instead of writing zero.
        if (Mathf.Abs(v) < 0.0001f) { p.overrideState = false; return; }
        p.Override(v);
    }

    public void Tick()
    {
        if (!_active) return;
        // Alpha falls linearly over 0.35 seconds, e.g. 0.7 after 0.105 seconds; once it reaches 0
        // this branch stops.
        if (_flash.color.a > 0f) { _flashT += Time.unscaledDeltaTime; _flash.color = new Color(1, 1, 1, Mathf.Clamp01(1f - _flashT / 0.35f)); }
        // Resetting _hintUntil to 0 makes this fire once per toast, bringing back the default
        // hint.
        if (Time.unscaledTime > _hintUntil && _hintUntil > 0f) { _hintUntil = 0f; RefreshLabels(); }
        EnsureCamera();
        if (_mainRef == null || _rt == null) return;
        // Throttle: re-render on every other tick.
        if ((++_renderTick & 1) != 0) return;
        // The pre-increment makes odd counts return early, so rendering happens on even calls.
        RenderMainInto(_rt);
    }

    // -------- Capture --------
    // Saves exactly what the viewfinder is producing: texture -> readable PNG -> the game's
    // own Photos folder, then asks the vanilla PhotoModeManager to reload its photos.

    private void Shoot()
    {
        if (_mainRef == null) { Toast("CAMERA NOT READY"); return; }
        try
        {
            // The long side is the screen height clamped to 720..2160, e.g. 1080 gives landscape
            // 1920 by 1080 and portrait 608 by 1080.
            int longSide = Mathf.Clamp(Screen.height, 720, 2160);
            var (w, h) = _frame switch
            {
                Frame.Portrait => (Mathf.RoundToInt(longSide * 9f / 16f), longSide),
                Frame.Landscape => (Mathf.RoundToInt(longSide * 16f / 9f), longSide),
                _ => (longSide, longSide)
            };
            // A temporary full-size target keeps captures apart from the smaller viewfinder
            // texture.
            var rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            RenderMainInto(rt);
            // ReadPixels copies from the active render texture, so rt is made active and the
            // previous one restored.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var bytes = ImageConversion.EncodeToPNG(tex);
            Object.Destroy(tex);
            string path = SavePath();
            File.WriteAllBytes(path, bytes);
            Plugin.L.LogInfo("Photo saved: " + path);
            // A failed reload is ignored; the file is already written and the flash and toast
            // still run.
            try { S.Get<PhotoModeManager>().ReloadPhotos(); } catch { }
            // Resetting _flashT with full alpha restarts Tick's fade.
            _flashT = 0f; _flash.color = Color.white;
            Toast("SAVED TO PHOTOS");
        }
        catch (Exception e) { Plugin.L.LogError("Photo failed: " + e); Toast("PHOTO FAILED"); }
    }

    /// The game's own Photos folder (same one its photo mode uses), or a Photos folder under persistent data.
    private static string SavePath()
    {
        string dir = null;
        // The Photos folder under persistent data is used when the game returns none or the call
        // throws.
        try { dir = S.Get<PhotoModeManager>().GetDirectoryPath(); } catch { }
        if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Application.persistentDataPath, "Photos");
        Directory.CreateDirectory(dir);
        string name = null;
        try { name = S.Get<PhotoModeManager>().GenerateName(); } catch { }
        // Fall back to a timestamped name when the game's name is empty or not a valid file name.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            name = "NivalisPhone_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // The extension check ignores case, so NAME.PNG is not given a second one.
        if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name += ".png";
        string path = Path.Combine(dir, name);
        // Taken names get a numeric suffix on the base name, e.g. shot.png, then shot_2.png, then
        // shot_3.png.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_" + n + ".png");
        return path;
    }
}
