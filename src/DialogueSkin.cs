/*
 * Themes the game's dialogue box as a phone screen: Tick runs each frame, decides from the mode
 * setting and call state whether the visible box should be skinned, then recolors the game's own
 * images and texts and shows decoration objects it adds to the box (frame, scanlines, stripe,
 * header with tag, speaker, EQ bars and call timer). Each recolored image or text keeps its
 * first-seen values in the pointer-keyed maps until a later tick puts them back. Restoring happens
 * once, on the first tick after skinning stops being wanted. ResetTheme destroys the decoration so
 * the next skinned tick builds it again.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Nivalis.Dialogue;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone;

/// <summary>
/// Themes the game's own dialogue box (DialogueUI.bubble) so conversations read as part of the phone.
/// Mode setting: Calls (default) / All / Off.
/// </summary>
internal static class DialogueSkin
{
    private class Orig { public Sprite Sprite; public Image.Type Type; public Color Color; }
    private class TextOrig { public Color Color; public float Spacing; }
    // Originals keyed by the game's object POINTER, not the managed wrapper reference: a freshly
    // fetched Il2Cpp wrapper is a new managed object for the same native object.
    private static readonly Dictionary<nint, Orig> _img = new();
    private static readonly Dictionary<nint, TextOrig> _txt = new();
    private static readonly List<RectTransform> _bars = new();
    private static nint _decorFor;
    private static GameObject _frame, _scan, _stripe, _header, _pframe;
    private static TextMeshProUGUI _tag, _who, _timer;
    private static Image _tagBg;
    private static bool _active;
    private static AudioSource _phoneAudio;
    /// <summary>
    /// Starting at -99 makes the first Talking call search for the audio player at once.
    /// </summary>
    private static float _audioScan = -99f;
    private static Sprite _panel, _frameSp, _scanSp;

    private static string Mode => Plugin.DialogueStyle?.Value ?? "Calls";

    /// <summary>
    /// Wraps a cached texture in a new nine-slice sprite with an equal border on all four sides,
    /// pivot at the centre and 100 pixels per unit; it returns null when the texture is not
    /// available.
    /// </summary>
    private static Sprite Sliced(string res, float border)
    {
        var s = UiKit.Cached(res, false);
        if (s == null) return null;
        var t = s.texture;
        var sp = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.Tight, new Vector4(border, border, border, border));
        // Keeps Unity from unloading the sprite while it looks unused, since only these static
        // fields hold it.
        sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sp;
    }

    private static void LoadArt()
    {
        // Runs once per load; a null panel sprite means the art is fetched again on the next call.
        if (_panel != null) return;
        _panel = Sliced("dlg_panel.png", 24f);
        _frameSp = Sliced("dlg_frame.png", 34f);
        _scanSp = UiKit.Cached("dlg_scan.png", true);
    }

    private static bool ShouldSkin(DialogueUI d)
    {
        var m = Mode;
        if (m == "Off") return false;
        if (m == "All") return true;          // everything: calls and NPC conversations alike
        // Under "Calls", and under any value other than "Off" and "All", only an active call or
        // the game's own call flag turns skinning on; a read of that flag that throws counts as
        // false.
        bool call = Call.Active;
        try { call |= d._isInCallDialogue; } catch { }
        return call;
    }

    private static void SetImg(Image i, Sprite sp, Image.Type type, Color c)
    {
        if (i == null) return;
        // Only the first call for a native object records originals, so theming it every frame
        // never overwrites the pre-theme values.
        if (!_img.ContainsKey(i.Pointer)) _img[i.Pointer] = new Orig { Sprite = i.sprite, Type = i.type, Color = i.color };
        // A null sprite leaves the game's sprite and image type in place and changes only the
        // color.
        if (sp != null && i.sprite != sp) { i.sprite = sp; i.type = type; }
        if (i.color != c) i.color = c;
    }

    /// <summary>
    /// NaN is the sentinel meaning "leave spacing alone"; the original spacing is still recorded,
    /// so a restore writes it back unchanged.
    /// </summary>
    private static void SetTxt(TMP_Text t, Color c, float spacing = float.NaN)
    {
        if (t == null) return;
        if (!_txt.ContainsKey(t.Pointer)) _txt[t.Pointer] = new TextOrig { Color = t.color, Spacing = t.characterSpacing };
        if (t.color != c) t.color = c;
        // Spacing is only held when one is given.
        if (!float.IsNaN(spacing) && !Mathf.Approximately(t.characterSpacing, spacing)) t.characterSpacing = spacing;
    }

    private static void RestoreImg(Image i)
    {
        // An image that was never themed, or was already restored, is left as it is; removing the
        // entry lets the next theming record fresh originals.
        if (i == null || !_img.TryGetValue(i.Pointer, out var o)) return;
        i.sprite = o.Sprite; i.type = o.Type; i.color = o.Color;
        _img.Remove(i.Pointer);
    }

    private static void RestoreTxt(TMP_Text t)
    {
        if (t == null || !_txt.TryGetValue(t.Pointer, out var o)) return;
        t.color = o.Color; t.characterSpacing = o.Spacing;
        _txt.Remove(t.Pointer);
    }

    private static Image Deco(Transform parent, string name, Sprite sp, Color c, Image.Type type = Image.Type.Simple)
    {
        var im = UiKit.Img(parent, name, c);
        im.sprite = sp; im.type = type;
        // ignoreLayout keeps any layout group on the parent from moving or resizing these added
        // pieces.
        var le = im.gameObject.AddComponent<LayoutElement>(); le.ignoreLayout = true;
        return im;
    }

    private static void BuildDecor(DialogueUI d)
    {
        // Decoration is built once per dialogue UI instance and built again only when that native
        // object changes or the frame object has been destroyed.
        if (_decorFor == d.Pointer && _frame != null) return;
        LoadArt();
        _decorFor = d.Pointer;
        _bars.Clear();
        var bubble = d.bubble;
        // Leaving here creates no frame, so the next Tick tries the build again.
        if (bubble == null) return;
        var t = bubble.transform;

        // Scanlines behind everything.
        _scan = Deco(t, "NP_Scan", _scanSp, new Color(1, 1, 1, 0.045f), Image.Type.Tiled).gameObject;
        UiKit.Stretch(_scan.GetComponent<RectTransform>(), 3, 3, 3, 3);
        // As first child it renders before the game's other children of the bubble.
        _scan.transform.SetAsFirstSibling();

        // Gold bracket frame, drawn on top of the panel.
        var fr = Deco(t, "NP_Frame", _frameSp, UiKit.Gold, Image.Type.Sliced);
        // Negative insets push the frame 5 units past each edge of the box.
        UiKit.Stretch(fr.rectTransform, -5f, -5f, -5f, -5f);
        _frame = fr.gameObject;

        // Accent stripe down the left edge.
        var st = Deco(t, "NP_Stripe", null, UiKit.Accent);
        var srt = st.rectTransform;
        srt.anchorMin = new Vector2(0f, 0.18f); srt.anchorMax = new Vector2(0f, 0.82f);
        srt.pivot = new Vector2(0f, 0.5f); srt.sizeDelta = new Vector2(4f, 0f);
        srt.anchoredPosition = new Vector2(6f, 0f);
        _stripe = st.gameObject;

        // Header strip above the box: bottom edge anchored to the box top, grows upward. Tag + speaker
        // name live here.
        var hd = Deco(t, "NP_Header", _panel, new Color(UiKit.Screen.r, UiKit.Screen.g, UiKit.Screen.b, 0.96f), Image.Type.Sliced);
        var hr = hd.rectTransform;
        hr.anchorMin = new Vector2(0.5f, 1f); hr.anchorMax = new Vector2(0.5f, 1f);
        hr.pivot = new Vector2(0.5f, 0f);
        // A 340 by 32 strip whose bottom edge sits 44 units above the box top.
        hr.sizeDelta = new Vector2(340f, 32f); hr.anchoredPosition = new Vector2(0f, 44f);
        _header = hd.gameObject;
        var hf = Deco(hd.transform, "Frame", _frameSp, UiKit.GoldDim, Image.Type.Sliced);
        UiKit.Stretch(hf.rectTransform, -3, -3, -3, -3);

        _tagBg = Deco(hd.transform, "Tag", null, UiKit.Gold);
        UiKit.PlaceTL(_tagBg.rectTransform, 10, 6, 52, 20);
        _tag = UiKit.Text(_tagBg.transform, "CALL", 12, UiKit.Ink, TextAlignmentOptions.Center, FontStyles.Bold);
        UiKit.Stretch(_tag.rectTransform, 0, 0, 0, 0);
        _tag.characterSpacing = 3f;
        _who = UiKit.Text(hd.transform, "", 14, UiKit.Gold, TextAlignmentOptions.Left, FontStyles.Bold);
        UiKit.PlaceTL(_who.rectTransform, 70, 5, 130, 22);
        _who.characterSpacing = 3f;
        _who.enableWordWrapping = false;

        // 13 pulsing EQ bars.
        var eqRoot = UiKit.Rect("EQ", hd.transform);
        UiKit.PlaceTL(eqRoot, 200, 4, 90, 24);
        // Bar color runs from accent at the ends to gold in the middle: i = 0 gives |0 - 0.5| * 2
        // = 1, i = 6 gives 0, i = 12 gives 1 again. At a 6.8 step the last bar sits at x = 4 + 12
        // * 6.8 = 85.6, inside the 90-wide root.
        for (int i = 0; i < 13; i++)
        {
            float f = i / 12f;
            var b = Deco(eqRoot, "Bar", null, Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(f - 0.5f) * 2f));
            var rt = b.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(4f, 3f);
            rt.anchoredPosition = new Vector2(4f + i * 6.8f, 0f);
            _bars.Add(rt);
        }

        _timer = UiKit.Text(hd.transform, "", 12, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Bold);
        UiKit.PlaceTL(_timer.rectTransform, 290, 7, 42, 20);
        _timer.enableWordWrapping = false;

        // Bracket frame around the caller portrait.
        var portrait = d.portraitImage;
        if (portrait != null)
        {
            var phc = Deco(portrait.transform, "NP_PFrame", _frameSp, UiKit.Gold, Image.Type.Sliced);
            UiKit.Stretch(phc.rectTransform, -6, -6, -6, -6);
            _pframe = phc.gameObject;
        }

        Plugin.L.LogInfo("[dialogue] themed decoration added to the game's dialogue box");
    }

    private static void ShowDecor(bool on)
    {
        // Entries that were never built are null and are skipped.
        foreach (var g in new[] { _frame, _scan, _stripe, _header, _pframe })
            if (g != null && g.activeSelf != on) g.SetActive(on);
    }

    /// Themes each dialogue choice (background + text) and gives it a gold left stripe;
    /// with on == false the originals are restored and the stripes hidden.
    private static void StyleChoices(DialogueUI d, bool on)
    {
        Il2CppSystem.Collections.Generic.List<DialogueChoiceUI> cs = null;
        try { cs = d._choiceInstances; } catch { }
        if (cs == null) return;
        for (int i = 0; i < cs.Count; i++)
        {
            var c = cs[i];
            if (c == null) continue;
            Image bg = null; TMP_Text txt = null;
            try { bg = c.backgroundImage; txt = c.choiceText; } catch { }
            // The stripe is found by name, so each choice gets at most one and it is reused on
            // later ticks.
            var stripe = c.transform.Find("NP_ChoiceStripe");

            if (on)
            {
                SetImg(bg, _panel, Image.Type.Sliced, UiKit.ChoiceBg);
                SetTxt(txt, UiKit.TextMain);
                // No stripe is added when the choice's background could not be read.
                if (stripe == null && bg != null)
                {
                    var s = Deco(c.transform, "NP_ChoiceStripe", null, UiKit.Gold);
                    var r = s.rectTransform;
                    r.anchorMin = new Vector2(0f, 0.15f); r.anchorMax = new Vector2(0f, 0.85f);
                    r.pivot = new Vector2(0f, 0.5f); r.sizeDelta = new Vector2(4f, 0f);
                    r.anchoredPosition = new Vector2(4f, 0f);
                    stripe = s.transform;
                }
                if (stripe != null && !stripe.gameObject.activeSelf) stripe.gameObject.SetActive(true);
            }
            else
            {
                RestoreImg(bg); RestoreTxt(txt);
                if (stripe != null && stripe.gameObject.activeSelf) stripe.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The found AudioSource is cached. While none is cached, the scene is searched at most once
    /// every 5 seconds of unscaled time, and any exception drops the cache so a later call searches
    /// again.
    /// </summary>
    private static bool Talking()
    {
        // The game's own DialoguePhoneAudioPlayer sound playing counts as talking; otherwise fall back
        // to the call's own talking state.
        try
        {
            if (_phoneAudio == null && Time.unscaledTime - _audioScan > 5f)
            {
                _audioScan = Time.unscaledTime;
                var player = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<DialoguePhoneAudioPlayer>())?.TryCast<DialoguePhoneAudioPlayer>();
                if (player != null)
                    _phoneAudio = player.GetComponent<AudioSource>()
                                  ?? player.GetComponentInChildren<AudioSource>();
            }
            if (_phoneAudio != null && _phoneAudio.isPlaying) return true;
        }
        catch { _phoneAudio = null; }
        return Call.Talking;
    }

    public static void Tick()
    {
        DialogueUI d = null;
        // Reading the instance can throw during scene changes; contain it.
        try { d = DialogueUI.Instance; } catch { }
        if (d == null) return;

        bool visible = false;
        // A hidden canvas group (alpha 0.01 or lower) counts as not visible even while the
        // component is enabled.
        try { visible = d.isActiveAndEnabled && d.childCanvasGroup != null && d.childCanvasGroup.alpha > 0.01f; }
        catch { }
        bool want = visible && ShouldSkin(d);

        if (want)
        {
            // A failed build is only logged, so the recoloring below still runs.
            try { BuildDecor(d); }
            catch (Exception e) { Plugin.L.LogWarning("Dialogue decor: " + e.Message); }

            // The box stays dark for calls and every themed conversation; the box owns its colors directly.
            SetImg(d.bubble, _panel, Image.Type.Sliced, new Color(UiKit.Screen.r, UiKit.Screen.g, UiKit.Screen.b, 0.95f));
            SetTxt(d.speakerName, UiKit.Gold, 3f);
            SetTxt(d.contentText, UiKit.TextMain);   // spacing stays the game's own value
            SetTxt(d.skipHint, UiKit.TextDim);
            StyleChoices(d, true);
            ShowDecor(true);

            // When the header's parent is mirrored (negative x scale), flip the header back so it
            // reads normally.
            try
            {
                if (_header != null && _header.transform.parent != null)
                {
                    // lossyScale includes every ancestor. A negative value gives the header a
                    // local x scale of -1, so the two flips cancel; otherwise the scale is 1.
                    float ps = _header.transform.parent.lossyScale.x;
                    var ls = _header.transform.localScale;
                    float sx = ps < 0f ? -1f : 1f;
                    if (!Mathf.Approximately(ls.x, sx)) _header.transform.localScale = new Vector3(sx, 1f, 1f);
                }
            }
            catch { }

            bool call = Call.Active;
            try { call |= d._isInCallDialogue; } catch { }
            if (_tag != null)
            {
                _tag.text = call ? "CALL" : "TALK";
                string who = "";
                try { who = d.speakerName != null ? d.speakerName.text : ""; } catch { }
                // When the game shows no speaker text during a call, the header uses
                // Call.CallerName.
                if (string.IsNullOrWhiteSpace(who) && call) who = Call.CallerName;   // nameless caller
                _who.text = (who ?? "").ToUpper();
                float t = call ? Time.unscaledTime - Call.StartedAt : 0;
                // Elapsed whole seconds as minutes and zero-padded seconds: t = 125 gives "2:05".
                // Outside calls the timer is blank.
                _timer.text = call ? $"{(int)t / 60}:{(int)t % 60:00}" : "";
            }

            bool talk = Talking();
            float now = Time.unscaledTime;
            for (int i = 0; i < _bars.Count; i++)
            {
                var b = _bars[i];
                if (b == null) continue;
                // While talking, the target height lies between 3 and 22: noise weighted 0.8 plus
                // a sine term weighted 0.3, clamped to 0..1 because the sum can reach 1.1. When
                // idle, bars idle between heights 2 and 4.
                float target = talk
                    ? Mathf.Lerp(3f, 22f, Mathf.Clamp01(Mathf.PerlinNoise(i * 0.7f, now * 8f) * 0.8f
                                                       + (0.5f + 0.5f * Mathf.Sin(now * 12f + i)) * 0.3f))
                    : 3f + Mathf.Sin(now * 2f + i * 0.6f);
                // Each tick moves the height 35% of the way to its target, which smooths the jumps
                // in the noise.
                b.sizeDelta = new Vector2(4f, Mathf.Lerp(b.sizeDelta.y, target, 0.35f));
            }
        }
        else if (_active)
        {
            // Runs only on the first tick after skinning stops being wanted, because _active then
            // takes the new false value.
            RestoreImg(d.bubble);
            RestoreTxt(d.speakerName);
            RestoreTxt(d.contentText);
            RestoreTxt(d.skipHint);
            StyleChoices(d, false);
            ShowDecor(false);
        }
        _active = want;
    }

    /// <summary>Rebuild decor from scratch on the next Tick (theme change).</summary>
    public static void ResetTheme()
    {
        // Unity's overloaded null check makes already destroyed objects fail the test and get
        // skipped.
        foreach (var g in new[] { _frame, _scan, _stripe, _header, _pframe })
            if (g != null) UnityEngine.Object.Destroy(g);
        _pframe = _header = _stripe = _scan = _frame = null;
        // Clearing the owner pointer makes BuildDecor's first check fail, so the next skinned tick
        // builds everything again.
        _decorFor = IntPtr.Zero;
        _bars.Clear();
        _active = true;                        // force a restore pass under the current mode
    }
}
