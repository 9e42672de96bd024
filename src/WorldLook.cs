using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using PP = UnityEngine.Rendering.PostProcessing;

namespace NivalisPhone
{
    // World-wide photo look: the PhotoApp filters applied to the whole game
    // through one PostProcessVolume on the main camera's volume layer.
    // Filter NONE switches the volume off.
    internal static class WorldLook
    {
        private static PP.PostProcessVolume _vol;
        private static PP.ColorGrading _cg;
        private static bool _failedOnce;
        private static bool _warned;
        private static string _lastLogged;

        public static string Current => Plugin.WorldFilter.Value;

        private static List<(string, Texture2D)> Filters
        {
            get
            {
                PhotoApp.LoadFilters();
                var f = typeof(PhotoApp).GetField("_filters", BindingFlags.Static | BindingFlags.NonPublic);
                return (List<(string, Texture2D)>)f.GetValue(null);
            }
        }

        public static void Ensure()
        {
            try
            {
                // Recreate if the volume was destroyed (scene change) — a stale
                // non-null reference would otherwise leave the game un-graded.
                if (_vol != null && _vol.gameObject != null)
                {
                    if (_vol.weight < 0.5f && !string.Equals(Current, "NONE", StringComparison.OrdinalIgnoreCase))
                        Apply();
                    return;
                }
                var cam = Camera.main;
                if (cam == null) return; // no camera yet — keep retrying
                var layer = cam.GetComponent<PP.PostProcessLayer>();
                if (layer == null)
                {
                    if (!_failedOnce) { _failedOnce = true; Plugin.L.LogWarning("World look: no PostProcessLayer on camera."); }
                    return;
                }
                int mask = layer.volumeLayer.value;
                int pick = 0;
                for (int i = 0; i < 32; i++) { if ((mask & (1 << i)) != 0) { pick = i; break; } }

                _cg = ScriptableObject.CreateInstance(Il2CppType.Of<PP.ColorGrading>()).Cast<PP.ColorGrading>();
                _cg.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _vol = PP.PostProcessManager.instance.QuickVolume(pick, 150f,
                    new Il2CppReferenceArray<PP.PostProcessEffectSettings>(new PP.PostProcessEffectSettings[] { _cg }));
                UnityEngine.Object.DontDestroyOnLoad(_vol.gameObject);
                Apply();
            }
            catch (Exception e)
            {
                if (!_failedOnce) { _failedOnce = true; Plugin.L.LogWarning("World look failed: " + e.Message); }
            }
        }

        public static void Apply()
        {
            if (_cg == null) return;
            var list = Filters;
            var pick = list.FirstOrDefault(x => string.Equals(x.Item1, Current, StringComparison.OrdinalIgnoreCase));
            _cg.enabled.Override(true);
            if (pick.Item2 != null) // any real filter: LDR LUT
            {
                _cg.gradingMode.Override(PP.GradingMode.LowDefinitionRange);
                _cg.ldrLut.Override(pick.Item2);
                _cg.ldrLutContribution.Override(Mathf.Clamp01(Plugin.WorldFilterStrength.Value));
                _vol.weight = 1f;
                if (_lastLogged != pick.Item1) { _lastLogged = pick.Item1; Plugin.L.LogInfo("World look: " + pick.Item1); }
            }
            else // NONE — filter off
            {
                _vol.weight = 0f;
                if (!string.Equals(Current, "NONE", StringComparison.OrdinalIgnoreCase) && list.Count > 1 && !_warned)
                {
                    _warned = true;
                    Plugin.L.LogWarning($"World look '{Current}' not found. Available: " +
                        string.Join(", ", list.Select(x => x.Item1)));
                }
            }
        }

        public static void Cycle(int dir)
        {
            var list = Filters;
            int idx = list.FindIndex(x => string.Equals(x.Item1, Current, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = 0;
            idx = ((idx + dir) % list.Count + list.Count) % list.Count;
            Plugin.WorldFilter.Value = list[idx].Item1;
            Ensure();
            Apply();
        }
    }
}
