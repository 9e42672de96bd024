/*
 * The home and lock screen wallpaper from the Wallpaper setting: DEFAULT (wallpaper.png beside the
 * plug-in, or the plain theme screen without it), NONE (the plain theme screen), or the full path
 * of a photo. WallpaperDim darkens it so the icons stay readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    internal static class Wallpaper
    {
        static string _path;
        static Texture2D _photo;

        public static void Apply(RawImage wall, Image dim)
        {
            string v = Plugin.Wallpaper.Value ?? "DEFAULT";
            Texture tex = null;
            if (v.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase)) tex = UiKit.Cached("wallpaper.png")?.texture;
            else if (!v.Equals("NONE", StringComparison.OrdinalIgnoreCase)) tex = Photo(v) ?? UiKit.Cached("wallpaper.png")?.texture;
            wall.texture = tex;
            wall.color = tex != null ? Color.white : UiKit.Screen;
            dim.color = new Color(0f, 0f, 0f, tex != null ? Mathf.Clamp(Plugin.WallpaperDim.Value, 0f, 0.9f) : 0f);
        }

        /// <summary>The photo at path, loaded once while it stays the wallpaper; null when it can't be read.</summary>
        static Texture2D Photo(string path)
        {
            if (path == _path) return _photo;
            _path = path;
            _photo = null;
            try { if (File.Exists(path)) _photo = Gallery.LoadScaled(path, 1024); }
            catch (Exception e) { Plugin.L.LogWarning("Wallpaper: " + e.Message); }
            return _photo;
        }

        public static string Label()
        {
            string v = Plugin.Wallpaper.Value ?? "DEFAULT";
            if (v.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) || v.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                return v.ToUpper();
            return Path.GetFileNameWithoutExtension(v).ToUpper();
        }

        /// <summary>Steps through DEFAULT, NONE and the gallery's photos, newest first.</summary>
        public static void Cycle(int d)
        {
            var opts = new List<string> { "DEFAULT", "NONE" };
            opts.AddRange(Gallery.Files());
            int i = opts.FindIndex(o => string.Equals(o, Plugin.Wallpaper.Value, StringComparison.OrdinalIgnoreCase));
            Plugin.Wallpaper.Value = opts[((i < 0 ? 0 : i) + d + opts.Count * 2) % opts.Count];
        }
    }
}
