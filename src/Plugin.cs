/*
 * Sets up the add-on when BepInEx loads it and keeps a colour filter over the whole game view.
 * Load binds every config entry, applies the theme, registers and adds the PhoneUI component, runs
 * a frame pacing tweak and installs the Harmony patch classes. WorldLook holds one persistent
 * post-processing volume with a colour grading effect. That effect uses a lookup texture from
 * PhotoApp's filter list, picked by the WorldFilter setting. Ensure builds the volume lazily once
 * a main camera with a PostProcessLayer exists, Apply pushes the current setting into it, and
 * Cycle steps to the next or previous filter. The patches read PhoneUI.IsOpen to skip the game's
 * cursor and zoom updates and to zero look input while the phone is open.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Net.Sockets;
using Cinemachine;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NivalisPhone
{
    /// <summary>
    /// World look: applies the PhotoApp filter (VIBRANCE 2, many more in the phone camera)
    /// to the whole game. A high-priority PostProcessing volume on the camera's volume layer
    /// does the grading, so scene tweaks can't override it.
    /// </summary>
    internal static class WorldLook
    {
        /// <summary>
        /// The volume and its grading settings are created together in Ensure and kept for the
        /// whole session; Apply does nothing until _cg exists.
        /// </summary>
        private static PostProcessVolume _vol;
        private static ColorGrading _cg;
        /// <summary>
        /// _failedOnce limits the setup warnings, and _warned the missing-filter warning, to one
        /// each per session; neither is ever reset.
        /// </summary>
        private static bool _failedOnce, _warned;
        /// <summary>
        /// Remembers the last filter name logged, so repeated Apply calls from Ensure do not repeat
        /// the same info line.
        /// </summary>
        private static string _lastLogged;

        public static string Current => Plugin.WorldFilter.Value;

        private static System.Collections.Generic.List<(string Name, Texture2D Lut)> Filters
        {
            get
            {
                PhotoApp.LoadFilters();
                // Reads PhotoApp's private static _filters list by reflection after LoadFilters
                // has run; the cast returns that same list object, so callers see PhotoApp's
                // entries in PhotoApp's order.
                return (System.Collections.Generic.List<(string Name, Texture2D Lut)>)
                    typeof(PhotoApp).GetField("_filters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .GetValue(null);
            }
        }

        /// <summary>
        /// Meant to be called again and again: once the volume exists it only re-applies when
        /// something has pulled the weight down, otherwise it builds the volume.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                // Unity's overloaded comparison treats a destroyed volume as null, so a destroyed
                // volume falls through and is rebuilt.
                if (_vol != null && _vol.gameObject != null)
                {
                    // Scene cameras (e.g. Ava's 3D portrait) sometimes fight the overlay. Keep pushing ours in.
                    if (_vol.weight < 0.5f && !string.Equals(Current, "NONE", StringComparison.OrdinalIgnoreCase))
                        Apply();
                    return;
                }
                var cam = Camera.main;
                // With no main camera yet, nothing is stored, so a later call tries again.
                if (cam == null) return;
                var pl = cam.GetComponent<PostProcessLayer>();
                // A camera without a PostProcessLayer warns once and leaves _vol null, so every
                // later call checks again.
                if (pl == null) { if (!_failedOnce) { _failedOnce = true; Plugin.L.LogWarning("World look: no PostProcessLayer on camera."); } return; }
                int mask = pl.volumeLayer.value;
                int layer = 0;
                // Takes the lowest set bit of the layer's volume mask, so the volume sits on a
                // layer this camera reads. For example, a mask with bits 2 and 8 set gives layer
                // 2, and an empty mask leaves layer 0.
                for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }
                // Created through Il2CppType so it is a native Il2Cpp ScriptableObject, then
                // wrapped with Cast for managed access.
                _cg = ScriptableObject.CreateInstance(Il2CppType.Of<ColorGrading>()).Cast<ColorGrading>();
                // Stops the settings asset from being removed when unused assets are unloaded, for
                // example on a scene change.
                _cg.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // QuickVolume makes a global volume with priority 150 on that layer. Where volumes
                // set the same parameter, the higher priority wins.
                _vol = PostProcessManager.instance.QuickVolume(layer, 150f,
                    new Il2CppReferenceArray<PostProcessEffectSettings>(new[] { (PostProcessEffectSettings)_cg }));
                // Kept across scene loads, so it is built once rather than once per scene.
                UnityEngine.Object.DontDestroyOnLoad(_vol.gameObject);
                Apply();
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later calls retry without a message. A throw
                // after _cg is created but before _vol is set means the next call builds both
                // again.
                if (!_failedOnce) { _failedOnce = true; Plugin.L.LogWarning("World look failed: " + ex.Message); }
            }
        }

        public static void Apply()
        {
            if (_cg == null) return;
            var filters = Filters;
            // With no match, FirstOrDefault gives the default tuple (null name, null texture), so
            // NONE and unknown names both go to the else branch.
            var f = filters.FirstOrDefault(x => string.Equals(x.Name, Current, StringComparison.OrdinalIgnoreCase));
            _cg.enabled.Override(true);
            if (f.Lut != null)
            {
                // In this mode the LDR lookup texture is blended in by ldrLutContribution: 0
                // leaves the image unchanged and 1 applies it fully. A strength of 1.4 becomes 1,
                // and -0.2 becomes 0.
                _cg.gradingMode.Override(GradingMode.LowDefinitionRange);
                _cg.ldrLut.Override(f.Lut);
                _cg.ldrLutContribution.Override(Mathf.Clamp01(Plugin.WorldFilterStrength.Value));
                _vol.weight = 1f;
                if (_lastLogged != f.Name) { _lastLogged = f.Name; Plugin.L.LogInfo("World look: " + f.Name); }
            }
            else
            {
                // Weight 0 removes the volume's effect while the grading stays enabled, so
                // choosing a filter again only needs the weight set back to 1.
                _vol.weight = 0f;
                // Warns at most once, only when a name other than NONE was asked for and the list
                // holds more than one entry.
                if (!string.Equals(Current, "NONE", StringComparison.OrdinalIgnoreCase) && filters.Count > 1 && !_warned)
                {
                    _warned = true;
                    Plugin.L.LogWarning($"World look '{Current}' not found. Available: {string.Join(", ", filters.Select(x => x.Name))}");
                }
            }
        }

        /// <summary>
        /// Steps through PhotoApp's filters in list order, wrapping at both ends; dir is the step,
        /// usually +1 or -1.
        /// </summary>
        public static void Cycle(int dir)
        {
            var filters = Filters;
            int idx = filters.FindIndex(x => string.Equals(x.Name, Current, StringComparison.OrdinalIgnoreCase));
            // An unknown current name is treated as index 0, so the step starts from the first
            // entry.
            if (idx < 0) idx = 0;
            // The second modulo keeps the index non-negative when dir is negative. With 5 filters,
            // index 0 and dir -1: (-1 % 5 + 5) % 5 = 4, the last entry.
            idx = ((idx + dir) % filters.Count + filters.Count) % filters.Count;
            // Current reads this entry, so the Apply below picks up the new name.
            Plugin.WorldFilter.Value = filters[idx].Name;
            // Ensure makes sure the volume exists. Apply still has to run after it, because Ensure
            // returns early without applying when the volume exists and its weight is at least
            // 0.5.
            Ensure();
            Apply();
        }
    }

    [BepInPlugin(Guid, "Nivalis Phone", Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "com.zenrobex.nivalisphone";
        public const string Version = "1.1.2";

        /// <summary>
        /// Shared log for the whole add-on, set first in Load so later steps and WorldLook can use
        /// it.
        /// </summary>
        internal static ManualLogSource L;
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<bool> HideQuestHud;
        internal static ConfigEntry<float> MoneyDivisor;
        internal static ConfigEntry<float> PhoneScale;
        internal static ConfigEntry<bool> RestockAlerts;
        internal static ConfigEntry<bool> CallPopup;
        internal static ConfigEntry<string> Theme;
        internal static ConfigEntry<float> GlassStrength;
        internal static ConfigEntry<string> WorldFilter;
        internal static ConfigEntry<float> WorldFilterStrength;
        internal static ConfigEntry<bool> Notifications;
        internal static ConfigEntry<bool> HarvestAlerts;
        internal static ConfigEntry<bool> PinnedOverlay;
        internal static ConfigEntry<string> Wallpaper;
        internal static ConfigEntry<float> WallpaperDim;
        internal static ConfigEntry<string> IconStyle;
        internal static ConfigEntry<bool> BillEnabled;
        internal static ConfigEntry<float> BillWeekly;
        internal static ConfigEntry<int> BillGraceDays;
        internal static ConfigEntry<bool> LockScreen;
        internal static ConfigEntry<bool> TapSounds;
        internal static ConfigEntry<bool> LuxAlwaysOpen;
        internal static ConfigEntry<float> LuxWinPayout;
        internal static ConfigEntry<float> LuxNaturalPayout;
        internal static ConfigEntry<string> CallMode;
        internal static ConfigEntry<string> DialogueStyle;
        internal static ConfigEntry<bool> HudTheme;
        internal static ConfigEntry<bool> RadioSongInfo;
        internal static ConfigEntry<bool> PerfFix;
        internal static ConfigEntry<bool> GamepadEnabled;
        internal static ConfigEntry<float> MediaVolume;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> Lofi;
        internal static ConfigEntry<string> AudioFilter;
        internal static ConfigEntry<string> GamepadToggle;

        /// <summary>
        /// Binds all settings before PhoneUI is added and before the patches go in, since both read
        /// these static entries.
        /// </summary>
        public override void Load()
        {
            L = Log;
            ToggleKey = Config.Bind("General", "ToggleKey", Key.R, "Key that opens and closes the phone.");
            HideQuestHud = Config.Bind("General", "HideQuestHud", true, "Hide the big quest list on the right side of the screen (the phone replaces it).");
            PhoneScale = Config.Bind("General", "PhoneScale", 0.88f,
                "Size of the phone. 1 = full height of a 1080p screen.");
            RestockAlerts = Config.Bind("General", "RestockAlerts", true,
                "Show a restock alert on the phone's lock screen while a venue without a manager is low on ingredients.");
            CallPopup = Config.Bind("General", "CallPopup", true,
                "Slide the phone up on the CALL screen when someone (like Ava) phones you.");
            Theme = Config.Bind("General", "Theme", "PipBoy",
                "Phone look: PipBoy, Amber, Neon, Arctic, Rust or Blackout.");
            IconStyle = Config.Bind("General", "IconStyle", "Color",
                "Home screen icons: Color (every app its own colour) or Theme (all in the theme colour).");
            Wallpaper = Config.Bind("General", "Wallpaper", "DEFAULT",
                "Home screen wallpaper: DEFAULT, NONE, or the full path of one of your photos (set it from the GALLERY app).");
            WallpaperDim = Config.Bind("General", "WallpaperDim", 0.35f,
                "How much the wallpaper is darkened so icons stay readable (0-0.9).");
            BillEnabled = Config.Bind("Phone Bill", "Enabled", true,
                "Weekly phone bill from XENO Incorporated. Unpaid = ads play on the phone until you pay.");
            BillWeekly = Config.Bind("Phone Bill", "WeeklyPrice", 150f, "Price of the phone plan per in-game week.");
            BillGraceDays = Config.Bind("Phone Bill", "GraceDays", 1, "Days you get to pay a bill before ads start.");
            LockScreen = Config.Bind("General", "LockScreen", true,
                "Show a lock screen (clock + notifications) when you take the phone out.");
            TapSounds = Config.Bind("General", "TapSounds", true, "Little click sound when you tap the phone.");
            LuxAlwaysOpen = Config.Bind("LUX Casino", "TestAlwaysOpen", false,
                "Testing only: keep LUX open all day instead of its two random 2-hour windows a day.");
            LuxWinPayout = Config.Bind("LUX Casino", "RedRaceWinPays", 2f,
                "Red Race: a win pays this many times your bet (stake included).");
            LuxNaturalPayout = Config.Bind("LUX Casino", "RedRaceNaturalPays", 5f,
                "Red Race: winning with your first three cards all red pays this many times your bet.");
            CallMode = Config.Bind("General", "CallMode", "Phone",
                "Phone = answer calls on the phone. GameBox = the phone shows the call but you answer in the game's own dialogue box (safest).");
            DialogueStyle = Config.Bind("General", "DialogueStyle", "Calls",
                "Restyle the game's dialogue box in the phone theme: Calls (Ava and phone calls), All (every conversation) or Off.");
            HudTheme = Config.Bind("General", "HudTheme", true,
                "Recolour the game's HUD (gold accents and dark panels) to match the phone theme.");
            PerfFix = Config.Bind("Performance", "FramePacingFix", true,
                "Smoother frame pacing while the game runs: 1ms Windows timer, above-normal game priority, gentler garbage collection. Undone when the game closes.");
            GamepadEnabled = Config.Bind("Controls", "Gamepad", true,
                "Controller support: hold View/Select to open or close the phone, D-pad to move, A to tap, B back, Y home, right stick to scroll.");
            MediaVolume = Config.Bind("Sound", "MediaLevel", 0.4f,
                "YouTube volume in XENO Radio (0-1). Also the phone's side keys, [ ] or LB / RB.");
            Lofi = Config.Bind("Sound", "LofiFilter", false, "Old setting, replaced by AudioFilter.");
            // The default only counts when the config has no AudioFilter value yet. So an older
            // config with LofiFilter true starts on LOFI, and after that the stored value wins.
            AudioFilter = Config.Bind("Sound", "AudioFilter", Lofi.Value ? "LOFI" : "OFF",
                "Filter for YouTube in XENO Radio: OFF, LOFI, SLOWED + REVERB, SPED UP, REVERB, BASS BOOST, UNDERWATER, OLD RADIO, 8D AUDIO, VAPORWAVE.");
            SoundVolume = Config.Bind("Sound", "PhoneSounds", 1f,
                "Volume of phone taps and notification sounds (0-1).");
            GamepadToggle = Config.Bind("Controls", "GamepadOpenButton", "Select",
                "Button you hold to open/close the phone on a controller: Select (View), Start, LeftStick or RightStick.");
            RadioSongInfo = Config.Bind("Music", "ShowSongInfo", true,
                "XENO Radio: read what's playing on your PC (song, artist, cover) from Windows' own media info via a small PowerShell command that runs while the game is open. Off = no background process; the radio buttons still work as media keys.");
            // Runs straight after Theme is bound. GlassStrength, WorldFilter and the entries bound
            // below are still null at this point.
            UiKit.ApplyTheme(Theme.Value);
            GlassStrength = Config.Bind("General", "GlassStrength", 0.55f,
                "How strong the screen glass (scanlines, glare, crack) looks. 0 = off, 1 = full.");
            WorldFilter = Config.Bind("World", "WorldFilter", "VIBRANCE 2",
                "Photo filter applied to the whole game. Use NONE to turn it off. Change it live in the phone camera (WORLD setting).");
            WorldFilterStrength = Config.Bind("World", "WorldFilterStrength", 1f,
                "How strong the world filter is (0-1).");
            Notifications = Config.Bind("General", "Notifications", true, "Pop-up notifications (restock, harvest, quests, messages, rank changes).");
            HarvestAlerts = Config.Bind("General", "HarvestAlerts", true, "Show a harvest-ready alert on the phone's lock screen while crops are ready.");
            PinnedOverlay = Config.Bind("General", "PinnedOverlay", true, "Show pinned quests on screen while the phone is away.");
            MoneyDivisor = Config.Bind("Advanced", "MoneyDivisor", 100f,
                "Venue profits are stored as whole numbers; this converts them to the in-game money format.");

            // The managed type has to be injected into Il2Cpp before AddComponent can create an
            // instance of it.
            ClassInjector.RegisterTypeInIl2Cpp<PhoneUI>();
            AddComponent<PhoneUI>();

            var harmony = new Harmony(Guid);
            // Its failure is caught on its own, so the patches below are still installed.
            try { NivalisPhone.PerfFix.Apply(); } catch (Exception e) { Log.LogWarning("Perf fix: " + e.Message); }
            // Each PatchAll applies the attributed patches declared in the given class.
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(CallPatches));
            harmony.PatchAll(typeof(LevelCapture));
            Log.LogInfo($"Nivalis Phone {Version} loaded. Press {ToggleKey.Value} in game.");
        }
    }

    /// <summary>
    /// A prefix that returns false makes Harmony skip the original method; a postfix changes the
    /// value the caller receives.
    /// </summary>
    internal static class Patches
    {
        // Only one thing may own the cursor while the phone is open: the game hides it
        // whenever the player can control the camera, which re-locks the mouse behind the phone.
        [HarmonyPatch(typeof(UIManager), nameof(UIManager.UpdateCursorState))]
        [HarmonyPrefix]
        private static bool UiCursor() => !PhoneUI.IsOpen;

        // Swallow every look input while the phone is open, no matter which code path reads it.
        [HarmonyPatch(typeof(NivalisCinemachineInputProvider), nameof(NivalisCinemachineInputProvider.GetAxisValue))]
        [HarmonyPostfix]
        private static void LookAxis(ref float __result)
        {
            // Zeroes the axis while the phone is open unless PhoneUI.LookHeld is set, so look
            // input gets through only in that case.
            if (PhoneUI.IsOpen && !PhoneUI.LookHeld) __result = 0f;
        }

        // Same, for any camera rig (third person, and future ones) that reads input via the Cinemachine provider.
        [HarmonyPatch(typeof(CinemachineInputProvider), nameof(CinemachineInputProvider.GetAxisValue))]
        [HarmonyPostfix]
        private static void LookAxisBase(ref float __result)
        {
            // Same rule as above, for the base Cinemachine provider, which covers rigs that do not
            // use the game's own provider.
            if (PhoneUI.IsOpen && !PhoneUI.LookHeld) __result = 0f;
        }

        // Scrolling the wheel over the phone must not move the camera in or out.
        [HarmonyPatch(typeof(PlayerCameraController), "UpdateCameraZooming")]
        [HarmonyPrefix]
        private static bool CamZoom() => !PhoneUI.IsOpen;

    }
}
