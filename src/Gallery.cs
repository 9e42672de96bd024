/*
 * Finds the most recent png and jpg files in the photo-mode folder, or in a Photos folder under
 * persistentDataPath, and shows them either as a three-column grid of cropped thumbnails or as a
 * single-photo viewer. The static field Open chooses between the two views. Each tap changes Open
 * and calls RefreshNow, which leads back into Build with the new state. Thumbnails are cached by
 * path across builds. The viewer keeps a single full-size texture, which it replaces only when the
 * shown path changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;
using Nivalis.PhotoMode;

namespace NivalisPhone;

// Your photos: thumbnails from the game's own photo folder, tap to view full size,
// then set it as the wallpaper; the grid can open the folder. Thumbnail decoding is
// capped at two per build so a single refresh stays short.
internal static class Gallery
{
    /// <summary>
    /// Files returns at most the newest 24 photos. Open is an index into that list, so a newly
    /// saved photo moves every existing index up by one.
    /// </summary>
    private const int MaxPhotos = 24;
    /// <summary>
    /// Maps a file path to its thumbnail. A stored null marks a failed decode, so that file is not
    /// tried again and does not count as still loading.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _thumbs = new();
    /// <summary>
    /// -1 shows the grid. Any index inside the file list shows the viewer for that photo.
    /// </summary>
    public static int Open = -1;
    /// <summary>
    /// _fullPath is the path that _full was loaded from, and Viewer compares against it to avoid
    /// decoding again on every rebuild. _full stays null if that load failed.
    /// </summary>
    private static string _fullPath;
    private static Texture2D _full;
    public static bool StillLoading;

    private static string Dir()
    {
        string dir = null;
        // Any exception from the photo-mode manager is swallowed, so the fallback folder below is
        // used instead.
        try { dir = S.Get<PhotoModeManager>()?.GetDirectoryPath(); } catch { }
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Application.persistentDataPath, "Photos");
        return dir;
    }

    internal static List<string> Files()
    {
        try
        {
            string dir = Dir();
            if (!Directory.Exists(dir)) return new List<string>();
            // Sorting is newest first by last write time. Index 0 is therefore the newest photo,
            // which is why "< NEWER" decrements Open.
            return Directory.GetFiles(dir)
                .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .Take(MaxPhotos).ToList();
        }
        catch { return new List<string>(); }
    }

    // Decode an image file and downscale it to at most `maxSide` px.
    internal static Texture2D LoadScaled(string path, int maxSide)
    {
        var bytes = File.ReadAllBytes(path);
        var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(src, bytes);
        // Example: a 1920x1080 image with maxSide 256 gives s = 256/1920 ≈ 0.133 and a 256x144
        // result. A 200x100 image gives s = 1, so the decoded source is returned without scaling.
        float s = Mathf.Min(1f, maxSide / (float)Mathf.Max(src.width, src.height));
        if (s >= 0.999f) { src.hideFlags = HideFlags.DontUnloadUnusedAsset; return src; }
        // The result is never smaller than 8 px on a side, even for very elongated images.
        int w = Mathf.Max(8, Mathf.RoundToInt(src.width * s));
        int h = Mathf.Max(8, Mathf.RoundToInt(src.height * s));
        var prev = RenderTexture.active;   // before Blit makes the temporary active
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        // ReadPixels copies from the active RenderTexture, so rt must be active here. The previous
        // target is restored afterwards.
        RenderTexture.active = rt;
        var scaled = new Texture2D(w, h, TextureFormat.RGB24, false);
        scaled.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        scaled.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        UnityEngine.Object.Destroy(src);
        scaled.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return scaled;
    }

    public static void Build(RectTransform content, PhoneUI ui)
    {
        var files = Files();
        // This is cleared on every build and raised again only if some cell is still waiting for
        // its first decode.
        StillLoading = false;

        if (files.Count == 0)
        {
            Apps.Note(content, $"<color={UiKit.DimHex}>No photos yet.</color>\n" +
                               $"<size=85%><color={UiKit.DimHex}>Shots from the CAM app land here.</color></size>");
            return;
        }

        // If Open falls outside the list, for example because files were deleted, the code drops
        // back to the grid.
        if (Open >= 0 && Open < files.Count) { Viewer(content, ui, files); return; }
        Open = -1;

        var top = Apps.Row(Apps.Card(content, null, true), 8);
        var count = UiKit.Text(top, files.Count + " PHOTO" + (files.Count == 1 ? "" : "S"), 13, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
        count.characterSpacing = 2f;
        UiKit.Size(count.gameObject, flex: 1);
        var folder = UiKit.Img(top, "Folder", UiKit.Cell, true);
        UiKit.Size(folder.gameObject, 110, 28);
        UiKit.Stretch(UiKit.Text(folder.transform, "OPEN FOLDER", 11, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        UiKit.MakeButton(folder.gameObject, folder, () =>
        {
            try { S.Get<PhotoModeManager>()?.OpenScreenshotFolder(); } catch { }
        });

        // This counts decode attempts in this build, failures included, so at most two files are
        // read per call.
        int budget = 0;
        for (int i = 0; i < files.Count; i += 3)
        {
            var row = UiKit.Rect("Row", content);
            UiKit.HLayout(row.gameObject, spacing: 6, expand: true);
            UiKit.Size(row.gameObject, height: 128);
            for (int c = i; c < i + 3; c++)
            {
                var cell = UiKit.Img(row, "Cell", UiKit.Cell, c < files.Count);
                UiKit.Size(cell.gameObject, height: 128, flex: 1);
                // Slots after the last file are made transparent. For example, 7 files give a
                // third row with one photo and two empty cells.
                if (c >= files.Count) { cell.color = new Color(0, 0, 0, 0); continue; }
                string path = files[c];

                // A file is decoded only if it has no cache entry and this build's budget is not
                // used up.
                if (!_thumbs.TryGetValue(path, out var tex) && budget < 2)
                {
                    try { tex = LoadScaled(path, 256); _thumbs[path] = tex; }
                    catch (Exception e) { Plugin.L.LogWarning("Thumb failed: " + e.Message); tex = null; _thumbs[path] = null; }
                    budget++;
                }
                if (tex == null)
                {
                    // No cache entry means the budget ran out before this file was tried. A failed
                    // decode has a null entry, so it shows "..." without setting StillLoading.
                    if (!_thumbs.ContainsKey(path)) StillLoading = true;
                    UiKit.Stretch(UiKit.Text(cell.transform, "...", 18, UiKit.TextDim, TextAlignmentOptions.Center).rectTransform);
                }
                else
                {
                    var rawI = UiKit.Rect("Pic", cell.transform).gameObject.AddComponent<RawImage>();
                    rawI.texture = tex;
                    rawI.raycastTarget = false;
                    UiKit.Stretch(rawI.rectTransform, 2, 2, 2, 2);
                    // Aspect-fill crop: shows the middle of the shot.
                    float a = tex.width / (float)tex.height;
                    // Example: a 16:9 thumbnail has a ≈ 1.778, so the visible width is 0.5625 of
                    // the texture, starting at 0.21875.
                    rawI.uvRect = a > 1f
                        ? new Rect((1f - 1f / a) / 2f, 0, 1f / a, 1)
                        : new Rect(0, (1f - a) / 2f, 1, a);
                }
                // Copies the loop index so that each click handler keeps its own cell's value
                // rather than the final value of c.
                int idx = c;
                UiKit.MakeButton(cell.gameObject, cell, () => { Open = idx; ui.RefreshNow(true); });
            }
        }
    }

    private static void NavBtn(Transform row, string label, bool enabled, Action a)
    {
        var b = UiKit.Img(row, "Nav" + label, enabled ? UiKit.Cell : new Color(0, 0, 0, 0.2f), enabled);
        UiKit.Size(b.gameObject, flex: 1, height: 34);
        UiKit.Stretch(UiKit.Text(b.transform, label, 13, enabled ? UiKit.Gold : UiKit.TextDim,
            TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        // A disabled button gets no click handler, so it only looks dimmed and does nothing.
        if (enabled) UiKit.MakeButton(b.gameObject, b, a);
    }

    private static void Viewer(RectTransform content, PhoneUI ui, List<string> files)
    {
        string path = files[Open];
        // The full-size image is decoded only when the photo changes. The previous texture is
        // destroyed first, so only one full-size texture is held.
        if (_fullPath != path)
        {
            if (_full != null) UnityEngine.Object.Destroy(_full);
            _full = null;
            _fullPath = path;
            try { _full = LoadScaled(path, 1100); }
            catch (Exception e) { Plugin.L.LogWarning("Photo load failed: " + e.Message); }
        }

        // Newer / grid / older bar.
        var nav = UiKit.Rect("Nav", content);
        UiKit.HLayout(nav.gameObject, spacing: 4, expand: true);
        UiKit.Size(nav.gameObject, height: 34);
        NavBtn(nav, "< NEWER", Open > 0, () => { Open--; ui.RefreshNow(true); });
        NavBtn(nav, "GRID", true, () => { Open = -1; ui.RefreshNow(true); });
        NavBtn(nav, "OLDER >", Open < files.Count - 1, () => { Open++; ui.RefreshNow(true); });

        // Wallpaper button.
        string name = Path.GetFileNameWithoutExtension(path);
        // The comparison ignores case. When this photo is already the wallpaper, the button is
        // dimmed and gets no handler.
        bool isWall = string.Equals(Plugin.Wallpaper.Value, path, StringComparison.OrdinalIgnoreCase);
        var setBtn = UiKit.Img(content, "SetWall", isWall ? UiKit.CardHi : UiKit.Cell, !isWall);
        UiKit.Size(setBtn.gameObject, height: 34);
        UiKit.Stretch(UiKit.Text(setBtn.transform, isWall ? "THIS IS YOUR WALLPAPER" : "SET AS WALLPAPER", 14,
            isWall ? UiKit.TextDim : UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        if (!isWall) UiKit.MakeButton(setBtn.gameObject, setBtn, () =>
        {
            Plugin.Wallpaper.Value = path;
            Notify.Push("GAL", "WALLPAPER SET", name, UiKit.Gold);
            ui.RefreshNow(false);
        });

        // The photo itself.
        var frame = UiKit.Img(content, "Frame", Color.black);
        float maxW = 402f;
        // The frame's height follows the photo's shape at a width of 402. For example, 1100x619
        // gives about 226, portrait shots are capped at 430, and a failed load uses 300.
        float showH = _full != null ? Mathf.Min(430, maxW * _full.height / _full.width) : 300;
        UiKit.Size(frame.gameObject, height: showH);
        if (_full != null)
        {
            var rawI = UiKit.Rect("Photo", frame.transform).gameObject.AddComponent<RawImage>();
            rawI.texture = _full;
            rawI.raycastTarget = false;
            UiKit.Stretch(rawI.rectTransform);
            var fitter = rawI.gameObject.AddComponent<AspectRatioFitter>();
            // FitInParent keeps the whole photo visible inside the black frame, letterboxing it
            // where the proportions differ.
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = _full.width / (float)_full.height;
        }
        else
        {
            UiKit.Stretch(UiKit.Text(frame.transform, "Couldn't open this photo", 14, UiKit.TextDim, TextAlignmentOptions.Center).rectTransform);
        }

        string date = "";
        // If reading the file time fails, the date part of the caption is left empty.
        try { date = File.GetLastWriteTime(path).ToString("MMM d, h:mm tt"); } catch { }
        UiKit.Text(content,
            $"<color={UiKit.GoldHex}>{name}</color>   <color={UiKit.DimHex}>{date}  ·  {Open + 1}/{files.Count}</color>",
            13, UiKit.TextMain, TextAlignmentOptions.Center);
    }
}
