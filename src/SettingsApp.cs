/*
 * Builds the settings screen as a top-to-bottom list of section titles, arrow rows and on/off rows
 * inside the given content panel. Each row's shown value is read from the plugin's config entries
 * only when the row is built. Every arrow and toggle writes its config entry and then calls
 * ui.RefreshNow so the rows show the new values. Some handlers also push the change straight away
 * through PhoneUI or WorldLook (theme, scale, glass, filter). A system-check card lists the stored
 * check results and any app whose Guard status is not OK, with a button that reruns the check.
 */
namespace NivalisPhone;

/// <summary>
/// Settings. Changing the theme rebuilds the phone screens in place.
/// </summary>
internal static class SettingsApp
{
    public static void Build(UnityEngine.RectTransform content, PhoneUI ui)
    {
        Label(content, "PHONE");
        Cycle(content, ui, "Open / close key", Plugin.ToggleKey.Value.ToString(), d =>
        {
            // IndexOf gives -1 when the saved key is not in Keys, and that is treated as index 0.
            // Adding Keys.Length before the modulo keeps the index non-negative when d is -1: from
            // F6, (0 - 1 + 6) % 6 = 5 gives L.
            var i = System.Array.IndexOf(Keys, Plugin.ToggleKey.Value);
            Plugin.ToggleKey.Value = Keys[((i < 0 ? 0 : i) + d + Keys.Length) % Keys.Length];
        });
        Cycle(content, ui, "Theme", UiKit.NormalizeTheme(Plugin.Theme.Value).ToUpper(), d =>
        {
            // Uses the same wrap-around stepping over the normalized theme name, and then rebuilds
            // the screens so the new theme shows at once.
            var i = System.Array.IndexOf(UiKit.ThemeNames, UiKit.NormalizeTheme(Plugin.Theme.Value));
            Plugin.Theme.Value = UiKit.ThemeNames[((i < 0 ? 0 : i) + d + UiKit.ThemeNames.Length) % UiKit.ThemeNames.Length];
            ui.RebuildForTheme();
        });
        // The direction is ignored. Any stored value other than "Theme" shows COLOR, and a press
        // on either arrow sets it to "Theme".
        Cycle(content, ui, "App icons", Plugin.IconStyle.Value == "Theme" ? "THEME" : "COLOR",
            _ => { Plugin.IconStyle.Value = Plugin.IconStyle.Value == "Theme" ? "Color" : "Theme"; });
        Cycle(content, ui, "Home wallpaper", Wallpaper.Label(), d => Wallpaper.Cycle(d));
        Cycle(content, ui, "Darken wallpaper", $"{Plugin.WallpaperDim.Value * 100f:0}%",
            d => Plugin.WallpaperDim.Value = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.Round((Plugin.WallpaperDim.Value + d * 0.1f) * 10f) / 10f, 0f, 0.9f));
        Toggle(content, ui, "Lock screen", Plugin.LockScreen);
        Toggle(content, ui, "Tap sounds", Plugin.TapSounds);
        Toggle(content, ui, "Theme the game's HUD", Plugin.HudTheme);
        Toggle(content, ui, "XENO Radio song info", Plugin.RadioSongInfo);
        // A null value displays as CALLS.
        Cycle(content, ui, "Themed dialogue box", (Plugin.DialogueStyle.Value ?? "Calls").ToUpper(), d =>
        {
            string[] opts = { "Calls", "All", "Off" };
            // A null or unknown value counts as index 0 ("Calls"), so ">" moves it to "All" and
            // "<" to "Off".
            var i = System.Array.IndexOf(opts, Plugin.DialogueStyle.Value);
            Plugin.DialogueStyle.Value = opts[((i < 0 ? 0 : i) + d + opts.Length) % opts.Length];
        });

        Label(content, "PHONE BILL");
        Toggle(content, ui, "Weekly phone bill", Plugin.BillEnabled);
        Cycle(content, ui, "Price per week", $"${Plugin.BillWeekly.Value:N0}",
            d => Plugin.BillWeekly.Value = UnityEngine.Mathf.Clamp(Plugin.BillWeekly.Value + d * 25f, 0f, 5000f));
        Cycle(content, ui, "Days to pay", $"{Plugin.BillGraceDays.Value}",
            d => Plugin.BillGraceDays.Value = UnityEngine.Mathf.Clamp(Plugin.BillGraceDays.Value + d, 0, 7));

        Cycle(content, ui, "Phone size", $"{Plugin.PhoneScale.Value * 100f:0}%",
            d =>
            {
                // Moves in 5% steps, rounded to hundredths and held at 60%–110%. For example, 1.1
                // + 0.05 = 1.15 clamps to 1.1.
                Plugin.PhoneScale.Value = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.Round((Plugin.PhoneScale.Value + d * 0.05f) * 100f) / 100f, 0.6f, 1.1f);
                ui.ApplyScale();
            });
        Cycle(content, ui, "Screen glass", $"{Plugin.GlassStrength.Value * 100f:0}%",
            d =>
            {
                // Moves in 10% steps, rounded to tenths and kept in 0–1.
                Plugin.GlassStrength.Value = UnityEngine.Mathf.Clamp01(
                    UnityEngine.Mathf.Round((Plugin.GlassStrength.Value + d * 0.1f) * 10f) / 10f);
                ui.ApplyGlass();
            });

        Label(content, "WORLD LOOK");
        Cycle(content, ui, "Filter on whole game", WorldLook.Current, d => WorldLook.Cycle(d));
        Cycle(content, ui, "Filter strength", $"{Plugin.WorldFilterStrength.Value * 100f:0}%",
            d => { Plugin.WorldFilterStrength.Value = UnityEngine.Mathf.Clamp01(
                UnityEngine.Mathf.Round((Plugin.WorldFilterStrength.Value + d * 0.1f) * 10f) / 10f); WorldLook.Apply(); });

        Label(content, "ON-SCREEN & ALERTS");
        Toggle(content, ui, "Notifications (pop-ups)", Plugin.Notifications);
        Toggle(content, ui, "Restock alert on lock screen", Plugin.RestockAlerts);
        Toggle(content, ui, "Harvest alert on lock screen", Plugin.HarvestAlerts);
        Toggle(content, ui, "Pinned quests on screen", Plugin.PinnedOverlay);
        Toggle(content, ui, "Hide the game's quest list", Plugin.HideQuestHud);

        Label(content, "SYSTEM CHECK");
        var box = Apps.Card(content, null, Apps.SecPink);
        // Until the check has run, this hint takes the place of results.
        if (!SystemCheck.Ran)
            UiKit.Text(box, $"<color={UiKit.DimHex}>Runs once you're in game.</color>", 13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
        foreach (var (name, ok, detail) in SystemCheck.Results)
            UiKit.Text(box, $"{(ok ? $"<color={UiKit.GreenHex}>OK</color>" : $"<color={UiKit.RedHex}>FAIL</color>")}  {name}  <color={UiKit.DimHex}>{detail}</color>",
                13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
        // Only apps whose Guard status is not "OK" add a line, so a healthy app adds nothing to
        // the card.
        foreach (var app in new[] { "HOME", "QUESTS", "VENUES",
            "STATS", "FARMS", "SHOP", "MARKET",
            "RANK", "CALL", "MESSAGES", "MAP",
            "GALLERY", "SETTINGS" })
        {
            var g = Guard.Status(app);
            if (g != "OK")
                UiKit.Text(box, $"<color={UiKit.RedHex}>{g}</color>  {app} app", 13f, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
        }
        var run = UiKit.Img(box, "Rerun", UiKit.Cell, true);
        UiKit.Size(run.gameObject, -1f, 30f);
        UiKit.Stretch(UiKit.Text(run.transform, "RUN CHECK AGAIN", 12f, UiKit.Gold, TMPro.TextAlignmentOptions.Center,
            TMPro.FontStyles.Bold).rectTransform);
        // Reruns the check and refreshes so the card lists the new results.
        UiKit.MakeButton(run.gameObject, run, () => { SystemCheck.Run(); ui.RefreshNow(); });

        UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Nivalis Phone 1.1.2 · settings save automatically</color></size>",
            12f, UiKit.TextMain, TMPro.TextAlignmentOptions.Center);
    }

    /// <summary>
    /// The array order sets the cycle order. A key set to something outside this list still
    /// displays its own name, but the first press jumps from F6's slot: "&gt;" gives F7 and "&lt;"
    /// gives L.
    /// </summary>
    private static readonly UnityEngine.InputSystem.Key[] Keys = {
        UnityEngine.InputSystem.Key.F6, UnityEngine.InputSystem.Key.F7, UnityEngine.InputSystem.Key.F8,
        UnityEngine.InputSystem.Key.F9, UnityEngine.InputSystem.Key.F10, UnityEngine.InputSystem.Key.L,
    };

    /// <summary>Section title, full width.</summary>
    private static void Label(UnityEngine.RectTransform content, string t)
    {
        // The colour is chosen by the title text. Any other title, such as "SYSTEM CHECK", falls
        // through to pink.
        var c = t == "PHONE" ? Apps.SecGold : t == "PHONE BILL" ? Apps.SecGreen
            : t == "WORLD LOOK" ? Apps.SecPurple : t.StartsWith("ON-SCREEN") ? Apps.SecCyan : Apps.SecPink;
        Apps.Section(content, t, c);
    }

    /// <summary>A row with a label and left / right arrows.</summary>
    private static void Cycle(UnityEngine.RectTransform content, PhoneUI ui, string label, string value,
        System.Action<int> change)
    {
        var row = UiKit.Img(content, "Set", UiKit.Card).rectTransform;
        var h = UiKit.HLayout(row.gameObject, 6f, false); h.padding = new UnityEngine.RectOffset(12, 8, 6, 6);
        h.childAlignment = UnityEngine.TextAnchor.MiddleLeft;
        UiKit.Size(UiKit.Text(row, label, 15f, UiKit.TextMain, TMPro.TextAlignmentOptions.Left).gameObject,
            -1f, -1f, 1f);
        // Each arrow passes -1 or +1 to the row's change handler, then refreshes so the value text
        // is read again.
        Arrow(row, "<", () => { change(-1); ui.RefreshNow(); });
        var v = UiKit.Text(row, value, 14f, UiKit.Gold, TMPro.TextAlignmentOptions.Center,
            TMPro.FontStyles.Bold);
        // Word wrap is off and auto-sizing runs from 14 down to 9, so long values shrink to fit
        // instead of wrapping onto a second line.
        v.enableWordWrapping = false; v.enableAutoSizing = true; v.fontSizeMin = 9f; v.fontSizeMax = 14f;
        UiKit.Size(v.gameObject, 110f);
        Arrow(row, ">", () => { change(1); ui.RefreshNow(); });
    }

    private static void Arrow(UnityEngine.Transform row, string s, System.Action a)
    {
        var b = UiKit.Img(row, "Arrow", UiKit.Cell, true);
        UiKit.Size(b.gameObject, 34f, 30f);
        UiKit.Stretch(UiKit.Text(b.transform, s, 16f, UiKit.Gold, TMPro.TextAlignmentOptions.Center,
            TMPro.FontStyles.Bold).rectTransform);
        UiKit.MakeButton(b.gameObject, b, a);
    }

    /// <summary>One on/off option. Refreshes so the pill flips at once.</summary>
    private static void Toggle(UnityEngine.RectTransform content, PhoneUI ui, string label,
        BepInEx.Configuration.ConfigEntry<bool> entry)
    {
        // This is read once at build time. The pill's colour and ON/OFF text only change when the
        // row is built again.
        var on = entry.Value;
        var img = UiKit.Img(content, "Toggle", UiKit.Card, true);
        var row = img.rectTransform;
        var h = UiKit.HLayout(row.gameObject, 6f, false); h.padding = new UnityEngine.RectOffset(12, 10, 8, 8);
        h.childAlignment = UnityEngine.TextAnchor.MiddleLeft;
        UiKit.Size(UiKit.Text(row, label, 15f, UiKit.TextMain, TMPro.TextAlignmentOptions.Left).gameObject,
            -1f, -1f, 1f);
        var pill = UiKit.Img(row, "Pill", on ? UiKit.Gold : UiKit.Cell);
        UiKit.Size(pill.gameObject, 56f, 24f);
        UiKit.Stretch(UiKit.Text(pill.transform, on ? "ON" : "OFF", 12f, on ? UiKit.Ink : UiKit.TextDim,
            TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform);
        // The whole row is the button, and it flips the stored bool.
        UiKit.MakeButton(img.gameObject, img, () => { entry.Value = !entry.Value; ui.RefreshNow(); });
    }
}
