/*
 * Shows a full-screen ad-break overlay on the phone screen, built from the game's
 * animated-sequence assets or, if none are found, from billboard advertisement textures. Clips()
 * scans the loaded assets and caches the resulting clips for up to 120 seconds. Build creates the
 * overlay, and Tick, called with the phone and call state, starts breaks, advances frames and
 * clips, and ends a break once BreakLength has run down. Tick does nothing until Build has set the
 * overlay root. Preview starts a break regardless of the bill, while StopIfPaid ends only
 * non-preview breaks.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Nivalis.Locale;
using Nivalis;
using System.Runtime.InteropServices;
using Nivalis.Locale.UI.InGameMenu.Venue.Overview;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Collider = UnityEngine.Collider;
using Color = UnityEngine.Color;
using Cursor = UnityEngine.Cursor;
using Debug = UnityEngine.Debug;
using Graphics = UnityEngine.Graphics;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using RectTransform = UnityEngine.RectTransform;

namespace NivalisPhone
{
    // Ad player: while the phone bill is overdue, periodically play a fake "ad break"
    // covering the whole screen, using the game's own animated-sequence ad assets.
    static class Ads
    {
        class Frame
        {
            public Texture Tex;
            /// <summary>
            /// Region of Tex to draw, in normalized UV coordinates where y counts up from the
            /// bottom of the texture.
            /// </summary>
            public Rect Uv;
        }

        class Clip
        {
            public string Name;
            /// <summary>
            /// Playback rate in frames per second; the billboard fallback uses 0.25, so its single
            /// frame lasts four seconds.
            /// </summary>
            public float Fps;
            public System.Collections.Generic.List<Frame> Frames = new System.Collections.Generic.List<Frame>();
        }

        static System.Collections.Generic.List<Clip> _clips;
        /// <summary>
        /// Time of the last scan; the cache is reused only within 120 seconds of it.
        /// </summary>
        static float _scanAt = -999f;
        static readonly System.Random _rng = new System.Random();

        static System.Collections.Generic.List<Clip> Clips()
        {
            // An empty cache never counts as valid, so with no ads found every call rescans, and
            // Tick calls this every frame while a break plays.
            if (_clips != null && _clips.Count > 0 && Time.unscaledTime - _scanAt < 120f) return _clips;
            _scanAt = Time.unscaledTime;
            var list = new System.Collections.Generic.List<Clip>();
            try
            {
                foreach (var a in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AnimatedSequence>()))
                {
                    var seq = a.TryCast<AnimatedSequence>();
                    if (seq == null) continue;
                    // A non-positive FrameRate becomes 12, then the result is clamped to 2–60:
                    // FrameRate 100 gives 60, and 1 gives 2.
                    var clip = new Clip { Name = seq.name, Fps = Mathf.Clamp(seq.FrameRate > 0 ? seq.FrameRate : 12, 2, 60) };
                    var kfs = seq.keyframes;
                    if (kfs == null) continue;
                    var slice = seq.sliceOption;
                    for (int i = 0; i < kfs.Length; i++)
                    {
                        var tex = kfs[i]?.texture; if (tex == null) continue;
                        // A sliced keyframe packs two pages into one texture, so it adds two
                        // frames; the half at y 0.5 is the top half and is shown first.
                        if (slice == KeyframeSliceOption.VerticalSlice)
                        {   // top / bottom page: two frames
                            clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0, 0.5f, 1, 0.5f) });
                            clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0, 0f, 1, 0.5f) });
                        }
                        else if (slice == KeyframeSliceOption.HorizontalSlice)
                        {   // left / right page
                            clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0, 0, 0.5f, 1) });
                            clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0.5f, 0, 0.5f, 1) });
                        }
                        else clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0, 0, 1, 1) });
                    }
                    // Sequences with no usable textures are dropped so Tick never indexes an empty
                    // frame list.
                    if (clip.Frames.Count > 0) list.Add(clip);
                }
                if (list.Count == 0)
                {   // fall back to billboard adverts
                    foreach (var a in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Advertisement>()))
                    {
                        var adv = a.TryCast<Advertisement>();
                        var tex = adv?.material?.mainTexture; if (tex == null) continue;
                        var clip = new Clip { Name = adv.companyName ?? adv.name, Fps = 0.25f };
                        clip.Frames.Add(new Frame { Tex = tex, Uv = new Rect(0, 0, 1, 1) });
                        list.Add(clip);
                    }
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning("Ad scan failed: " + ex.Message); }
            // Logs only when the count changes; the -1 default makes the first scan log even when
            // it finds nothing.
            if (list.Count != (_clips?.Count ?? -1))
                Plugin.L.LogInfo($"[ads] found {list.Count} ads: {string.Join(", ", list.Take(8).Select(c => $"{c.Name}({c.Frames.Count}f@{c.Fps})"))}");
            // If the scan threw partway through, the clips gathered before the exception are still
            // cached.
            _clips = list;
            return list;
        }

        public static bool Playing { get; private set; }
        static float _lastEnd = -999f;
        /// <summary>
        /// _left is the time remaining in the break, and _total is its full length for the progress
        /// bar. _clipTime is the time spent in the current clip, and _openTime is how long the
        /// phone has been open without a break playing.
        /// </summary>
        static float _left, _total, _clipTime, _openTime;
        static int _clipIdx, _clipsLeft;
        const float BreakLength = 15f;   // seconds, like a TV ad break
        const float BetweenBreaks = 150f; // seconds between automatic breaks while overdue

        // ---- overlay UI ----
        static RectTransform _root;
        static RawImage _img;
        static AspectRatioFitter _fit;
        static TextMeshProUGUI _count, _brand;
        static Image _bar;

        public static void Build(RectTransform scr, float w, float h)
        {
            _root = UiKit.Img(scr, "AdBreak", Color.black, true).rectTransform;
            UiKit.Stretch(_root, 4, 4, 4, 4);

            var holder = UiKit.Rect("Holder", _root);
            // Leaves room above and below the ad for the top and bottom bars.
            UiKit.Stretch(holder, 0, 56, 0, 70);
            _img = UiKit.Rect("Ad", holder).gameObject.AddComponent<RawImage>();
            _img.raycastTarget = false;
            UiKit.Stretch(_img.rectTransform, 0, 0, 0, 0);
            _fit = _img.gameObject.AddComponent<AspectRatioFitter>();
            // FitInParent, together with the aspect ratio that Tick sets for each frame,
            // letterboxes the ad inside the holder without stretching it.
            _fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;

            // Top bar: "AD" badge + advertiser
            var top = UiKit.Img(_root, "Top", new Color(0, 0, 0, 0.85f), false);
            UiKit.PlaceTL(top.rectTransform, 0, 0, w, 52);
            var adTag = UiKit.Img(top.transform, "Tag", UiKit.Gold, false);
            UiKit.PlaceTL(adTag.rectTransform, 12, 13, 46, 26);
            UiKit.Stretch(UiKit.Text(adTag.transform, "AD", 15, UiKit.Ink, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            _brand = UiKit.Text(top.transform, "", 14, UiKit.TextMain, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            UiKit.PlaceTL(_brand.rectTransform, 68, 8, w - 80, 38);
            _brand.enableWordWrapping = false; _brand.enableAutoSizing = true;
            _brand.fontSizeMin = 9; _brand.fontSizeMax = 14;

            // Bottom bar: countdown + progress
            var bot = UiKit.Img(_root, "Bottom", new Color(0, 0, 0, 0.85f), false);
            // Anchored to the bottom edge across the full width, 70 units high.
            var bl = bot.rectTransform; bl.anchorMin = new Vector2(0, 0); bl.anchorMax = new Vector2(1, 0); bl.pivot = new Vector2(.5f, 0); bl.sizeDelta = new Vector2(0, 70);
            _count = UiKit.Text(bot.transform, "", 15, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(_count.rectTransform, 10, 10, 10, 16);
            var track = UiKit.Img(bot.transform, "Track", UiKit.Track, false);
            var tr = track.rectTransform; tr.anchorMin = new Vector2(0, 0); tr.anchorMax = new Vector2(1, 0); tr.pivot = new Vector2(.5f, 0);
            // The track spans the bar minus 12 units on each side, is 6 high and sits 10 above the
            // bottom.
            tr.sizeDelta = new Vector2(-24, 6); tr.anchoredPosition = new Vector2(0, 10);
            _bar = UiKit.Img(track.transform, "Fill", UiKit.Gold, false);
            // The fill's right edge is its anchorMax.x, which Tick moves from 0 to 1 as the break
            // progresses.
            var bfr = _bar.rectTransform; bfr.anchorMin = Vector2.zero; bfr.anchorMax = new Vector2(0, 1); bfr.offsetMin = bfr.offsetMax = Vector2.zero;

            _root.gameObject.SetActive(false);
        }

        // Drops the overlay reference so it is rebuilt on the next load.
        public static void Reset() { _root = null; }

        public static void Preview()
        {
            // The flag is set before Start so the log and countdown use the preview wording; it is
            // cleared when the break ends.
            if (!Playing) { _preview = true; Start(); }
        }
        static bool _preview;

        static void Start()
        {
            var clips = Clips();
            Playing = true; _total = _left = BreakLength;
            _clipsLeft = Mathf.Max(1, clips.Count);
            NextClip();
            Plugin.L.LogInfo(_preview ? "[ads] ad preview started" : "[ads] ad break started (bill overdue)");
        }

        static void NextClip()
        {
            var clips = Clips();
            _clipTime = 0f;
            // -1 means there is nothing to show; Tick then blanks the image and shows the fallback
            // branding.
            _clipIdx = clips.Count == 0 ? -1 : _rng.Next(clips.Count);
        }

        public static void Tick(bool phoneOpen, bool inCall)
        {
            if (_root == null) return;
            // Closing the phone hides the overlay but leaves Playing set. The early return skips
            // the countdown, so the break resumes where it stopped, and resetting _openTime makes
            // the next open count as fresh.
            if (!phoneOpen) { _openTime = 0f; if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false); return; }
            if (!Playing)
            {
                if (!Bill.Overdue || inCall) { if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false); return; }
                // A break starts right after the phone is opened, or once
                // enough time has passed since the last one.
                _openTime += Time.unscaledDeltaTime;
                // For example, in the first half second after opening, a break starts if the last
                // one ended more than 40 seconds ago. _openTime keeps growing while the phone
                // stays open, so this triggers only once per open.
                bool freshOpen = _openTime < 0.5f && Time.unscaledTime - _lastEnd > 40f;
                // Otherwise, a break starts 150 seconds after the previous one ended.
                bool periodic = Time.unscaledTime - _lastEnd > BetweenBreaks;
                if (freshOpen || periodic) Start(); else return;
            }
            // During a call the overlay is hidden and the countdown is paused, as when the phone
            // is closed.
            if (inCall) { if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false); return; }
            _root.gameObject.SetActive(true);
            // Moves the overlay to the end of the sibling list so it draws over the rest of the
            // phone screen.
            _root.SetAsLastSibling();

            _left -= Time.unscaledDeltaTime;
            _clipTime += Time.unscaledDeltaTime;
            var clips = Clips();
            // Advance to the next ad when this one's image sequence has played.
            if (_clipIdx >= 0 && _clipIdx < clips.Count)
            {
                var c = clips[_clipIdx];
                // For example, at 12 fps after 0.5 seconds, frame = 6.
                int frame = (int)(_clipTime * c.Fps);
                if (frame >= c.Frames.Count)
                {
                    // Single-picture adverts play for a few seconds too, so show a
                    // different one after that - they should not all look alike.
                    if (_clipTime > 4f) { NextClip(); frame = 0; }
                    else frame %= c.Frames.Count;
                }
                // Checked again because NextClip may have set the index to -1.
                if (_clipIdx >= 0 && _clipIdx < clips.Count)
                {
                    var clip = clips[_clipIdx];
                    var f = clip.Frames[Mathf.Clamp(frame, 0, clip.Frames.Count - 1)];
                    if (_img.texture != f.Tex) _img.texture = f.Tex;
                    _img.uvRect = f.Uv;
                    // Uses the size of the sliced region: a 1024×1024 texture with a half-height
                    // slice gives 1024 / 512 = 2. Max(1) avoids dividing by zero.
                    _fit.aspectRatio = f.Tex.width * f.Uv.width / Mathf.Max(1f, f.Tex.height * f.Uv.height);
                    _img.color = Color.white;
                    _brand.text = $"{Pretty(clip.Name)}  <color={UiKit.DimHex}>· sponsored by XENO</color>";
                }
            }
            else
            {
                _img.texture = null;
                _img.color = new Color(0, 0, 0, 0);
                _brand.text = $"XENO <color={UiKit.DimHex}>· pay your bill to remove ads</color>";
            }
            _count.text = _preview
                ? $"AD PREVIEW  ·  ends in {Mathf.CeilToInt(Mathf.Max(0, _left))}\n<size=80%><color={UiKit.DimHex}>This is what plays when your bill is overdue</color></size>"
                : $"PHONE BILL OVERDUE  ·  ad ends in {Mathf.CeilToInt(Mathf.Max(0, _left))}\n<size=80%><color={UiKit.DimHex}>Pay ${Bill.Owed:N0} in the XENO app to stop ads</color></size>";
            // Progress is the elapsed fraction: with 6 of 15 seconds left, the fill reaches 0.6.
            _bar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(1f - _left / _total), 1f);
            if (_left <= 0f)
            {
                // _lastEnd drives both the 40-second fresh-open gap and the 150-second periodic
                // gap.
                Playing = false; _preview = false; _lastEnd = Time.unscaledTime;
                _root.gameObject.SetActive(false);
                Plugin.L.LogInfo("[ads] ad break over");
            }
        }

        static string Pretty(string n)
        {
            if (string.IsNullOrEmpty(n)) return "ADVERT";
            // For example, "Ad_Cola_AnimatedSequence" becomes "Ad Cola ", then "Cola ", and
            // finally "COLA".
            n = n.Replace("_", " ").Replace("AnimatedSequence", "").Replace("Ad ", "").Trim();
            return n.ToUpper();
        }

        /// <summary>If the bill is paid while an ad is running, end the break.</summary>
        public static void StopIfPaid()
        {
            // Preview breaks are left running, since they do not depend on the bill.
            if (Playing && !_preview && !Bill.Overdue) { Playing = false; _lastEnd = Time.unscaledTime; if (_root != null) _root.gameObject.SetActive(false); }
        }

    }
}
