using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyX = HarmonyLib.Harmony;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisPhone
{
    [BepInPlugin(Guid, "Nivalis Phone", Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "com.zenrobex.nivalisphone";
        public const string Version = "1.0.1";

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
        internal static ConfigEntry<string> CallMode;
        internal static ConfigEntry<string> DialogueStyle;
        internal static ConfigEntry<bool> HudTheme;
        internal static ConfigEntry<bool> RadioSongInfo;

        public override void Load()
        {
            L = Log;
            ToggleKey = Config.Bind("General", "ToggleKey", Key.R,
                "Key that opens and closes the phone.");
            HideQuestHud = Config.Bind("General", "HideQuestHud", true,
                "Hide the big quest list on the right side of the screen (the phone replaces it).");
            PhoneScale = Config.Bind("General", "PhoneScale", 0.88f,
                "Size of the phone. 1 = full height of a 1080p screen.");
            RestockAlerts = Config.Bind("General", "RestockAlerts", true,
                "Show a restock alert on the phone's lock screen while a venue without a manager is low on ingredients.");
            CallPopup = Config.Bind("General", "CallPopup", true,
                "Slide the phone up on the CALL screen when someone (like Ava) phones you.");
            Theme = Config.Bind("General", "Theme", "PipBoy", "Phone look: PipBoy, Amber, Neon, Arctic, Rust or Blackout.");
            IconStyle = Config.Bind("General", "IconStyle", "Color",
                "Home screen icons: Color (every app its own colour) or Theme (all in the theme colour).");
            Wallpaper = Config.Bind("General", "Wallpaper", "DEFAULT",
                "Home screen wallpaper: DEFAULT, NONE, or the full path of one of your photos (set it from the GALLERY app).");
            WallpaperDim = Config.Bind("General", "WallpaperDim", 0.35f,
                "How much the wallpaper is darkened so icons stay readable (0-0.9).");
            BillEnabled = Config.Bind("Phone Bill", "Enabled", true,
                "Weekly phone bill from XENO Incorporated. Unpaid = ads play on the phone until you pay.");
            BillWeekly = Config.Bind("Phone Bill", "WeeklyPrice", 150f, "Price of the phone plan per in-game week.");
            BillGraceDays = Config.Bind("Phone Bill", "GraceDays", 1,
                "Days you get to pay a bill before ads start.");
            LockScreen = Config.Bind("General", "LockScreen", true, "Show a lock screen (clock + notifications) when you take the phone out.");
            TapSounds = Config.Bind("General", "TapSounds", true, "Little click sound when you tap the phone.");
            CallMode = Config.Bind("General", "CallMode", "Phone",
                "Phone = answer calls on the phone. GameBox = the phone shows the call but you answer in the game's own dialogue box (safest).");
            DialogueStyle = Config.Bind("General", "DialogueStyle", "Calls",
                "Restyle the game's dialogue box in the phone theme: Calls (Ava and phone calls), All (every conversation) or Off.");
            HudTheme = Config.Bind("General", "HudTheme", true,
                "Recolour the game's HUD (gold accents and dark panels) to match the phone theme.");
            RadioSongInfo = Config.Bind("Music", "ShowSongInfo", true,
                "XENO Radio: read what's playing on your PC (song, artist, cover) from Windows' own media info via a small PowerShell command that runs while the game is open. Off = no background process; the radio buttons still work as media keys.");
            UiKit.ApplyTheme(Theme.Value);
            GlassStrength = Config.Bind("General", "GlassStrength", 0.55f,
                "How strong the screen glass (scanlines, glare, crack) looks. 0 = off, 1 = full.");
            WorldFilter = Config.Bind("World", "WorldFilter", "VIBRANCE 2",
                "Photo filter applied to the whole game. Use NONE to turn it off. Change it live in the phone camera (WORLD setting).");
            WorldFilterStrength = Config.Bind("World", "WorldFilterStrength", 1f, "How strong the world filter is (0-1).");
            Notifications = Config.Bind("General", "Notifications", true, "Pop-up notifications (restock, harvest, quests, messages, rank changes).");
            HarvestAlerts = Config.Bind("General", "HarvestAlerts", true,
                "Show a harvest-ready alert on the phone's lock screen while crops are ready.");
            PinnedOverlay = Config.Bind("General", "PinnedOverlay", true,
                "Show pinned quests on screen while the phone is away.");
            MoneyDivisor = Config.Bind("Advanced", "MoneyDivisor", 100f,
                "Venue profits are stored as whole numbers; this converts them to the in-game money format.");

            ClassInjector.RegisterTypeInIl2Cpp<PhoneUI>();
            AddComponent<PhoneUI>();

            var harmony = new HarmonyX(Guid);
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(CallPatches));
            harmony.PatchAll(typeof(LevelCapture));
            L.LogInfo($"Nivalis Phone {Version} loaded. Press {ToggleKey.Value} in game.");
        }
    }

    internal static class Patches
    {
        // The game's cursor handling is skipped while the phone is open.
        [HarmonyLib.HarmonyPatch(typeof(Nivalis.UIManager), "UpdateCursorState")]
        [HarmonyLib.HarmonyPrefix]
        static bool UiCursor() => !PhoneUI.IsOpen;

        // Camera look: zero the look axes while the phone is open (unless look is held)
        // so the camera stays still.
        [HarmonyLib.HarmonyPatch(typeof(NivalisCinemachineInputProvider), "GetAxisValue")]
        [HarmonyLib.HarmonyPostfix]
        static void LookAxis(ref float __result)
        {
            if (PhoneUI.IsOpen && !PhoneUI.LookHeld) __result = 0f;
        }

        // Same for the Cinemachine base provider.
        [HarmonyLib.HarmonyPatch(typeof(Cinemachine.CinemachineInputProvider), "GetAxisValue")]
        [HarmonyLib.HarmonyPostfix]
        static void LookAxisBase(ref float __result)
        {
            if (PhoneUI.IsOpen && !PhoneUI.LookHeld) __result = 0f;
        }

        // No camera zooming while the phone is open.
        [HarmonyLib.HarmonyPatch(typeof(Nivalis.PlayerCameraController), "UpdateCameraZooming")]
        [HarmonyLib.HarmonyPrefix]
        static bool CamZoom() => !PhoneUI.IsOpen;
    }

    internal static class SettingsApp
    {
        private static readonly Key[] Keys =
        {
            Key.P, Key.Tab, Key.F1, Key.F2, Key.F3, Key.F4, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12,
            Key.Insert, Key.Home, Key.PageUp, Key.PageDown, Key.Delete, Key.Backquote, Key.N, Key.J, Key.O
        };

        public static void Build(RectTransform content, PhoneUI ui)
        {
            Label(content, "PHONE");
            Cycle(content, ui, "Open / close key", Plugin.ToggleKey.Value.ToString(),
                d => { int i = System.Array.IndexOf(Keys, Plugin.ToggleKey.Value); Plugin.ToggleKey.Value = Keys[((i < 0 ? 0 : i) + d + Keys.Length) % Keys.Length]; });
            Cycle(content, ui, "Theme", UiKit.NormalizeTheme(Plugin.Theme.Value).ToUpper(),
                d => {
                    int i = System.Array.IndexOf(UiKit.ThemeNames, UiKit.NormalizeTheme(Plugin.Theme.Value));
                    Plugin.Theme.Value = UiKit.ThemeNames[((i < 0 ? 0 : i) + d + UiKit.ThemeNames.Length) % UiKit.ThemeNames.Length];
                    ui.RebuildForTheme();
                });
            Cycle(content, ui, "App icons", Plugin.IconStyle.Value == "Theme" ? "THEME" : "COLOR",
                d => { Plugin.IconStyle.Value = Plugin.IconStyle.Value == "Theme" ? "Color" : "Theme"; });
            Cycle(content, ui, "Home wallpaper", Wallpaper.Label(), d => Wallpaper.Cycle(d));
            Cycle(content, ui, "Darken wallpaper", $"{Plugin.WallpaperDim.Value * 100f:0}%", d =>
            {
                Plugin.WallpaperDim.Value = Mathf.Clamp(Mathf.Round((Plugin.WallpaperDim.Value + d * 0.1f) * 10f) / 10f, 0f, 0.9f);
            });
            Toggle(content, ui, "Lock screen", Plugin.LockScreen);
            Toggle(content, ui, "Tap sounds", Plugin.TapSounds);
            Toggle(content, ui, "Theme the game's HUD", Plugin.HudTheme);
            Toggle(content, ui, "XENO Radio song info", Plugin.RadioSongInfo);
            Cycle(content, ui, "Themed dialogue box", (Plugin.DialogueStyle.Value ?? "Calls").ToUpper(), d =>
            {
                string[] m = { "Calls", "All", "Off" };
                int i = System.Array.IndexOf(m, Plugin.DialogueStyle.Value);
                Plugin.DialogueStyle.Value = m[((i < 0 ? 0 : i) + d + m.Length) % m.Length];
            });
            Label(content, "PHONE BILL");
            Toggle(content, ui, "Weekly phone bill", Plugin.BillEnabled);
            Cycle(content, ui, "Price per week", $"${Plugin.BillWeekly.Value:N0}", d => Plugin.BillWeekly.Value = Mathf.Clamp(Plugin.BillWeekly.Value + d * 25f, 0f, 5000f));
            Cycle(content, ui, "Days to pay", $"{Plugin.BillGraceDays.Value}", d => Plugin.BillGraceDays.Value = Mathf.Clamp(Plugin.BillGraceDays.Value + d, 0, 7));
            Cycle(content, ui, "Phone size", $"{Plugin.PhoneScale.Value * 100f:0}%", d =>
            {
                Plugin.PhoneScale.Value = Mathf.Clamp(Mathf.Round((Plugin.PhoneScale.Value + d * 0.05f) * 100f) / 100f, 0.6f, 1.1f);
                ui.ApplyScale();
            });
            Cycle(content, ui, "Screen glass", $"{Plugin.GlassStrength.Value * 100f:0}%", d =>
            {
                Plugin.GlassStrength.Value = Mathf.Clamp01(Mathf.Round((Plugin.GlassStrength.Value + d * 0.1f) * 10f) / 10f);
                ui.ApplyGlass();
            });
            Label(content, "WORLD LOOK");
            Cycle(content, ui, "Filter on whole game", WorldLook.Current, d => WorldLook.Cycle(d));
            Cycle(content, ui, "Filter strength", $"{Plugin.WorldFilterStrength.Value * 100f:0}%",
                d =>
                {
                    Plugin.WorldFilterStrength.Value = Mathf.Clamp01(Mathf.Round((Plugin.WorldFilterStrength.Value + d * 0.1f) * 10f) / 10f);
                    WorldLook.Apply();
                });
            Label(content, "ON-SCREEN & ALERTS");
            Toggle(content, ui, "Notifications (pop-ups)", Plugin.Notifications);
            Toggle(content, ui, "Restock alert on lock screen", Plugin.RestockAlerts);
            Toggle(content, ui, "Harvest alert on lock screen", Plugin.HarvestAlerts);
            Toggle(content, ui, "Pinned quests on screen", Plugin.PinnedOverlay);
            Toggle(content, ui, "Hide the game's quest list", Plugin.HideQuestHud);
            Label(content, "SYSTEM CHECK");
            var rows = Apps.Card(content, null, false);
            if (!SystemCheck.Ran)
                UiKit.Text(rows, $"<color={UiKit.DimHex}>Runs once you're in game.</color>", 13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
            foreach (var (label, ok, detail) in SystemCheck.Results)
                UiKit.Text(rows, (ok ? $"<color={UiKit.GreenHex}>OK</color>" : $"<color={UiKit.RedHex}>FAIL</color>") +
                    $"  {label}  <color={UiKit.DimHex}>{detail}</color>",
                    13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
            foreach (var name in new[] { "HOME", "QUESTS", "VENUES", "STATS", "FARMS", "SHOP", "MARKET", "RANK", "CALL", "MESSAGES", "MAP", "GALLERY", "SETTINGS" })
            {
                string s = Guard.Status(name);
                if (s != "OK") UiKit.Text(rows, $"<color={UiKit.RedHex}>{s}</color>  {name} app", 13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
            }
            var run = UiKit.Img(rows, "Rerun", UiKit.Cell, true);
            UiKit.Size(run.gameObject, -1f, 30f, -1f);
            UiKit.Stretch(UiKit.Text(run.transform, "RUN CHECK AGAIN", 12f, UiKit.Gold, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform);
            UiKit.MakeButton(run.gameObject, run, () => { SystemCheck.Run(); ui.RefreshNow(); });
            UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Nivalis Phone {Plugin.Version} · settings save automatically</color></size>",
                12f, UiKit.TextMain, TMPro.TextAlignmentOptions.Center);
        }

        private static void Label(RectTransform content, string t)
        {
            var l = UiKit.Text(content, t, 12f, UiKit.TextDim, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
            l.characterSpacing = 3;
            l.margin = new Vector4(4, 6, 0, 0);
        }

        // Arrow cycle row: "LABEL  <  VALUE  >"
        private static void Cycle(RectTransform content, PhoneUI ui, string label, string value, System.Action<int> change)
        {
            var rows = UiKit.Img(content, "Set", UiKit.Card, false).rectTransform;
            var row = UiKit.HLayout(rows.gameObject, 6, false);
            row.padding = new RectOffset(12, 8, 6, 6);
            row.childAlignment = TextAnchor.MiddleLeft;
            UiKit.Size(UiKit.Text(rows, label, 15f, UiKit.TextMain, TMPro.TextAlignmentOptions.Left).gameObject, -1f, -1f, 1f);
            Arrow(rows, "<", () => { change(-1); ui.RefreshNow(); });
            var v = UiKit.Text(rows, value, 14f, UiKit.Gold, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
            // Long box names (XENO O NICTO...) would otherwise wrap or spill onto
            // the row above: on one line, shrinking to fit, centred.
            v.enableWordWrapping = false;
            v.enableAutoSizing = true;
            v.fontSizeMin = 9;
            v.fontSizeMax = 14;
            UiKit.Size(v.gameObject, 110f, -1f, -1f);
            Arrow(rows, ">", () => { change(1); ui.RefreshNow(); });
        }

        private static void Arrow(Transform row, string s, System.Action a)
        {
            var b = UiKit.Img(row, "Arrow", UiKit.Cell, true);
            UiKit.Size(b.gameObject, 34f, 30f, -1f);
            UiKit.Stretch(UiKit.Text(b.transform, s, 16f, UiKit.Gold, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform);
            UiKit.MakeButton(b.gameObject, b, a);
        }

        private static void Toggle(RectTransform content, PhoneUI ui, string label, ConfigEntry<bool> entry)
        {
            bool v = entry.Value;
            var card = UiKit.Img(content, "Toggle", UiKit.Card, true);
            var rows = card.rectTransform;
            var row = UiKit.HLayout(rows.gameObject, 6, false);
            row.padding = new RectOffset(12, 10, 8, 8);
            row.childAlignment = TextAnchor.MiddleLeft;
            UiKit.Size(UiKit.Text(rows, label, 15f, UiKit.TextMain, TMPro.TextAlignmentOptions.Left).gameObject, -1f, -1f, 1f);
            var pill = UiKit.Img(rows, "Pill", v ? UiKit.Gold : UiKit.Cell, false);
            UiKit.Size(pill.gameObject, 56f, 24f, -1f);
            UiKit.Stretch(UiKit.Text(pill.transform, v ? "ON" : "OFF", 12f, v ? UiKit.Ink : UiKit.TextDim, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform);
            UiKit.MakeButton(card.gameObject, card, () => { entry.Value = !entry.Value; ui.RefreshNow(); });
        }
    }
}
