/*
 * Keeps notes in a list held in memory, read once from a text file in the BepInEx config folder
 * and written back in full after each close or delete. Build draws one page each time it runs: the
 * editor when a valid note is open, the read-me guide when _viewGuide is set, otherwise the note
 * list. Open disables a fixed set of gameplay input actions and records them in _blocked, and
 * Close re-enables exactly those, so every Open must end in a Close. Tick runs every frame and
 * turns physical keystrokes into Type and Back calls, closing the note when the phone is hidden.
 * Every state change increments Version.
 */
namespace NivalisPhone;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Nivalis;

/// <summary>
/// A real notepad: type your own notes on the phone, colour-code them, and they're saved
/// between sessions. Keyboard types for real while you're here, and the game's movement
/// keys get switched off until you flip back out of it.
/// </summary>
internal static class NotepadApp
{
    /// <summary>
    /// Null until Load first runs, and Load returns at once when this is non-null, so the file is
    /// read at most once per session.
    /// </summary>
    private static List<Note> _notes;
    private static int _open = -1; // -1 = list, otherwise editing that index
    private static bool _viewGuide;
    private const string GuideTitle = "NIVALIS PHONE 1.1.2 - READ ME";
    private static bool _shift;
    /// <summary>
    /// Delete takes two taps: the first sets _confirmDelete and records _confirmAt in unscaled
    /// seconds, and only a second tap within three seconds removes the note.
    /// </summary>
    private static bool _confirmDelete;
    private static float _confirmAt;
    /// <summary>
    /// Public counter that goes up on every change to the notes, the open index, the shift state or
    /// the page shown, so readers can compare it to notice a change.
    /// </summary>
    public static int Version;
    /// <summary>
    /// True whenever an index is held in _open, which is also the span during which the actions in
    /// _blocked stay disabled.
    /// </summary>
    public static bool Typing => _open >= 0;

    /// <summary>
    /// Builds a new six-entry array on every access. A note's Color is an index into it, clamped
    /// where it is drawn, so a value from the file such as 9 shows as the last colour and -1 as the
    /// first.
    /// </summary>
    private static Color[] Cols => new[] { Apps.SecGold, Apps.SecCyan, Apps.SecGreen, Apps.SecPink, Apps.SecPurple, Apps.SecRed };
    private static string FilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "NivalisPhone_notepad.txt");

    private class Note
    {
        /// <summary>
        /// Index into Cols, not a colour value.
        /// </summary>
        public int Color;
        public string Text = "";
        /// <summary>
        /// Shown at the bottom right of the note's card, and replaced with a fresh stamp by every
        /// Close that keeps the note.
        /// </summary>
        public string When = "";
    }

    /// <summary>
    /// Parses the file as blocks split on a line holding only the ␞ character. Each block's first
    /// line is "colour|stamp" and everything after the first newline is the note text, so "2|DAY 3
    /// · 08:15\nbuy eggs" becomes colour 2, stamp "DAY 3 · 08:15", text "buy eggs". Any error is
    /// logged and keeps the notes read so far.
    /// </summary>
    private static void Load()
    {
        if (_notes != null) return;
        _notes = new List<Note>();
        try
        {
            if (!System.IO.File.Exists(FilePath)) return;
            foreach (string block in System.IO.File.ReadAllText(FilePath).Split(new[] { "\n␞\n" }, StringSplitOptions.None))
            {
                // The trailing separator that Save writes after the last note leaves an empty
                // final block, which is skipped here.
                if (string.IsNullOrWhiteSpace(block)) continue;
                // Only the first newline ends the header, so a body containing line breaks is kept
                // whole.
                int nl = block.IndexOf('\n');
                string head = nl >= 0 ? block[..nl] : block;
                string body = nl >= 0 ? block[(nl + 1)..] : "";
                var fields = head.Split('|');
                _notes.Add(new Note
                {
                    Color = fields.Length > 0 && int.TryParse(fields[0], out int c) ? c : 0,
                    When = fields.Length > 1 ? fields[1] : "",
                    Text = body
                });
            }
        }
        catch (Exception ex) { Plugin.L.LogWarning("Notepad load: " + ex.Message); }
    }

    /// <summary>
    /// Writes every note in the layout Load reads, overwriting the whole file. Failures are logged,
    /// and the notes in memory are kept.
    /// </summary>
    private static void Save()
    {
        try
        {
            var sb = new StringBuilder();
            foreach (var n in _notes) sb.Append($"{n.Color}|{n.When}\n{n.Text}\n␞\n");
            System.IO.File.WriteAllText(FilePath, sb.ToString());
        }
        catch (Exception ex) { Plugin.L.LogWarning("Notepad save: " + ex.Message); }
    }

    /// <summary>In-game day and clock, for stamping notes with when they were written.</summary>
    private static string Stamp()
    {
        // Hours and minutes are zero-padded, giving for example "DAY 4 · 09:05". If the game clock
        // throws, the result is an empty stamp, and the list then draws no stamp line for that
        // note.
        try { return $"DAY {TimeOfDayManager.GameplayGameDay} · {TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}"; }
        catch { return ""; }
    }

    // Keyboard typing. Game movement keys get disabled while we edit, so WASD and the
    // rest type into the note instead of moving the player.
    private static readonly List<UnityEngine.InputSystem.InputAction> _blocked = new List<UnityEngine.InputSystem.InputAction>();
    /// <summary>
    /// Non-letter keys, each with its unshifted and shifted output, following a US keyboard layout.
    /// Letters are handled separately in Tick.
    /// </summary>
    private static readonly (Key k, string plain, string shift)[] Extra =
    {
        (Key.Space, " ", " "), (Key.Period, ".", ">"), (Key.Comma, ",", "<"), (Key.Slash, "/", "?"),
        (Key.Semicolon, ";", ":"), (Key.Quote, "'", "\""), (Key.Minus, "-", "_"), (Key.Equals, "=", "+"),
        (Key.Digit1, "1", "!"), (Key.Digit2, "2", "@"), (Key.Digit3, "3", "#"), (Key.Digit4, "4", "$"),
        (Key.Digit5, "5", "%"), (Key.Digit6, "6", "^"), (Key.Digit7, "7", "&"), (Key.Digit8, "8", "*"),
        (Key.Digit9, "9", "("), (Key.Digit0, "0", ")"),
    };

    /// <summary>
    /// Points the editor at index i and clears any pending delete confirmation. Each listed
    /// gameplay action that is currently enabled is disabled and added to _blocked, so Close turns
    /// back on only what this turned off. Actions that were already disabled are left alone. An
    /// exception during the lookup is swallowed, so the note still opens, just without movement
    /// blocked.
    /// </summary>
    private static void Open(int i)
    {
        _open = i;
        _confirmDelete = false;
        try
        {
            var ic = S.Get<PlayerInputManager>()?.Input;
            if (ic != null)
            {
                foreach (var a in new[] { ic.m_GameplayControls_Move, ic.m_GameplayControls_Sprint, ic.m_GameplayControls_Interact,
                                          ic.m_GameplayControls_Inventory, ic.m_GameplayControls_Journal, ic.m_GameplayControls_Map,
                                          ic.m_GameplayControls_ShoppingList, ic.m_GameplayControls_PickUp })
                {
                    if (a != null && a.enabled) { a.Disable(); _blocked.Add(a); }
                }
            }
        }
        catch { }
        Version++;
    }

    /// <summary>
    /// Leaves the editor. A note whose text is empty or only whitespace is removed, which is how a
    /// NEW NOTE left blank disappears; any other note gets a new stamp. The list is then saved.
    /// Blocked actions are re-enabled and _blocked is emptied even when no note was open, so
    /// calling this from the list only restores input.
    /// </summary>
    public static void Close()
    {
        if (_open >= 0 && _open < _notes.Count)
        {
            var note = _notes[_open];
            if (string.IsNullOrWhiteSpace(note.Text)) _notes.RemoveAt(_open); else note.When = Stamp();
            Save();
        }
        _open = -1;
        foreach (var a in _blocked) { try { a.Enable(); } catch { } }
        _blocked.Clear();
        Version++;
    }

    /// <summary>
    /// Null on the list page and when _open points past the end of _notes.
    /// </summary>
    private static Note Cur => (_open >= 0 && _open < _notes.Count) ? _notes[_open] : null;

    private static void Type(string s)
    {
        var n = Cur;
        if (n == null) return;
        // Text is capped at 2000 characters: input past that is dropped, but Version still goes
        // up.
        if (n.Text.Length < 2000) n.Text += s;
        Version++;
    }

    private static void Back()
    {
        var n = Cur;
        if (n == null || n.Text.Length == 0) return;
        // Removes one character, so a single DEL undoes a newline from Enter.
        n.Text = n.Text[..^1];
        Version++;
    }

    /// <summary>Reads real keystrokes while a note is open. Called every frame from the phone.</summary>
    public static void Tick(bool visible)
    {
        // Hiding the phone closes any open note, which saves it and restores movement, and leaves
        // the guide, so the next view starts on the list.
        if (!visible) { if (_open >= 0) Close(); _viewGuide = false; return; }
        if (_open < 0) return;
        var kb = Keyboard.current;
        if (kb == null) return;
        // Physical Shift or the on-screen SHIFT toggle both give shifted output. The value is read
        // once per frame, so every key pressed in that frame shares it.
        bool shifted = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed || _shift;
        for (Key k = Key.A; k <= Key.Z; k++)
        {
            // Relies on Key.A through Key.Z being consecutive in the Input System enum: Key.C is
            // offset 2 and types 'c', or 'C' when shifted. A letter clears the on-screen shift
            // toggle; symbols from Extra do not.
            if (kb[k].wasPressedThisFrame) { char ch = (char)('a' + ((int)k - (int)Key.A)); Type((shifted ? char.ToUpper(ch) : ch).ToString()); if (_shift) _shift = false; }
        }
        foreach (var x in Extra)
        {
            // Keys pressed in the same frame are typed in a fixed order, letters first and then
            // Extra's order, not in the order they were pressed.
            if (kb[x.k].wasPressedThisFrame) Type(shifted ? x.shift : x.plain);
        }
        if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame) Type("\n");
        if (kb[Key.Backspace].wasPressedThisFrame) Back();
        // Checked last, so text typed in the same frame is kept and saved with the note.
        if (kb[Key.Escape].wasPressedThisFrame) Close();
    }

    /// <summary>
    /// With a null action the image is drawn without a click handler, as with the PINNED tag.
    /// Otherwise a click runs the action and then increments Version, so actions such as the SHIFT
    /// toggle don't have to.
    /// </summary>
    private static void Btn(Transform parent, string label, Color bg, Action a, float w = -1, float h = 34, float flex = -1, Color? fg = null, float size = 13f)
    {
        var textCol = fg ?? UiKit.TextMain;
        var img = UiKit.Img(parent, "Btn", bg, a != null);
        UiKit.Size(img.gameObject, w, h, flex);
        UiKit.Stretch(UiKit.Text(img.transform, label, size, textCol, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        if (a != null) UiKit.MakeButton(img.gameObject, img, () => { a(); Version++; });
    }

    // ---------------------------------------------------------------- UI

    public static void Build(RectTransform content, PhoneUI ui)
    {
        // Called on every build but reads the file only once, because Load returns early after the
        // first call.
        Load();
        // An open note takes priority over the guide, so the editor is drawn even when _viewGuide
        // is still set.
        if (Cur != null) { Editor(content); return; }
        if (_viewGuide) { GuidePage(content); return; }
        Apps.Section(content, "NOTEPAD", Apps.SecGold, _notes.Count == 0 ? "empty" : $"{_notes.Count} note{(_notes.Count == 1 ? "" : "s")}");
        // New notes go to the top and open at index 0 with a stamp already set. Closing one
        // without typing removes it again.
        Btn(Apps.Row(content), "+  NEW NOTE", UiKit.Gold, () => { _notes.Insert(0, new Note { Color = 0, When = Stamp() }); Open(0); }, -1, 40, 1, UiKit.Ink, 15f);

        // Pinned: the read-me. Always first, one tap opens the whole guide.
        var readme = Apps.Card(content, () => { _viewGuide = true; Version++; }, Apps.SecCyan);
        // The pinned read-me card is always drawn, above the notes and even when there are none.
        UiKit.Text(readme, "<b>" + GuideTitle + "</b>", 15, Apps.SecCyan, TextAlignmentOptions.Left, FontStyles.Normal);
        UiKit.Text(readme, "Everything the phone does, controls and patch notes.", 12, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        UiKit.Text(readme, "<size=85%><color=" + UiKit.DimHex + ">PINNED</color></size>", 10, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Normal);

        if (_notes.Count == 0)
        {
            var hint = Apps.Card(content, null, Apps.SecGold);
            UiKit.Text(hint, "<color=" + UiKit.DimHex + ">Shopping runs, recipe ideas, which venue to fix next. Write it down here; it's saved between sessions.</color>", 13, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            return;
        }

        for (int i = 0; i < _notes.Count; i++)
        {
            var n = _notes[i];
            int idx = i;
            // Clamped because the colour read from the file is not range-checked.
            Color col = Cols[Mathf.Clamp(n.Color, 0, Cols.Length - 1)];
            var card = Apps.Card(content, () => Open(idx), col);
            var parts = n.Text.Split('\n');
            // The title is the first line, trimmed and cut to 40 characters plus "...", so a
            // 50-character first line shows its first 40 characters.
            string title = parts[0].Trim();
            if (title.Length > 40) title = title[..40] + "...";
            // User text passes through Esc so it can't be read as a TextMeshPro tag.
            UiKit.Text(card, "<b>" + Esc(title) + "</b>", 15, col, TextAlignmentOptions.Left, FontStyles.Normal);
            // The remaining lines are joined with spaces into a one-paragraph preview, cut at 90
            // characters.
            string rest = string.Join(" ", parts.Skip(1)).Trim();
            if (rest.Length > 0)
            {
                if (rest.Length > 90) rest = rest[..90] + "...";
                UiKit.Text(card, Esc(rest), 12, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
            if (n.When.Length > 0) { UiKit.Text(card, $"<size=85%><color={UiKit.DimHex}>{n.When}</color></size>", 10, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Normal); }
        }
    }

    // ---------------------------------------------------------------- the read-me

    private static readonly string[] Guide =
    {
        "#WHAT'S ON THE PHONE",
        "<b>XENO RADIO</b> - in-game stations plus YouTube. Search or paste a link, audio only with cover art. Filters (lofi, slowed + reverb, sped up, 8D audio, vaporwave, bass boost and more) and a volume slider. Keeps playing with the phone put away. PC AUDIO plays whatever your PC is playing.",
        "<b>SHOPPING</b> - search any item to see who sells it cheapest in areas you've visited. Restock alerts first, then a shopping list for venues that don't have a manager. MARKET is underneath: news, best deals, cheapest areas.",
        "<b>VENUES</b> - every venue at a glance. Red card = raid or needs restocking. Tap one for its page: profit chart, this week, best sellers, customers.",
        "<b>FARMS</b> - greenhouse overview, then what to grow for your menus.",
        "<b>LEADERBOARD</b> - your standing and the gap to the next rank, top 3 podium, the whole city.",
        "<b>LUX CASINO</b> - open twice a day. Blackjack, roulette, slots and the Produce Crate. If LUX closes while you're playing it's last call: keep going until you leave the app.",
        "<b>NOTEPAD</b> - write your own notes. Saved between sessions.",
        "<b>NIVALIS HACKS</b> - the skill tree and dirty-money stash for the Nivalis Hacks add-on mod. Without it installed, the app shows what it does and where to get it.",
        "#CONTROLS",
        "<b>Volume</b> - keys on the side of the phone, [ and ] on keyboard, or LB / RB. Tap the pill's label to switch MEDIA / SOUND.",
        "<b>Controller</b> - hold Select to open or close the phone. D-pad moves, A taps, B goes back, Y goes home, right stick scrolls.",
        "<b>Typing</b> - keyboard or on-screen keys. Movement is paused while you type. Enter = new line, Esc = done.",
        "#1.1.2 PATCH NOTES",
        "+ Nivalis Hacks app: animated skill tree, stats header, dirty-money wash card, rainbow unlock effect",
        "+ Shopping: search any item, cheapest seller first, tap for a waypoint",
        "+ Radio filters: 8D audio and vaporwave",
        "* Farming: grow-for-your-menus list moved above the greenhouses",
        "* LUX: bets charge exactly what's shown",
        "* Cleanup and small fixes",
        "#1.1.1 PATCH NOTES",
        "* Fix: finishing a pinned quest now frees its pin slot",
        "+ Radio filters: lofi, slowed + reverb, sped up, reverb, bass boost, underwater, old radio",
        "#1.1.0 PATCH NOTES",
        "+ YouTube in XENO Radio (search, paste a link, lofi, volume)",
        "+ LUX Casino: blackjack table with the city's shop owners, roulette, slots, Produce Crate",
        "+ Notepad app",
        "+ Controller support",
        "+ Volume keys and volume pill, synced with the radio",
        "* Shopping and Market merged, restock alerts on top",
        "* Venues and Stats merged, tap a venue for its page",
        "* Leaderboard overhaul",
        "* Farms: grow-for-your-menus moved under the greenhouses",
        "* Colour-coded sections in every app",
        "* Rarity outlines, scan boxes removed",
        "- Old standalone Stats, Market and BrewTube icons removed (they live inside other apps now)",
    };

    // One card per topic header: a section title, then a card holding that topic's lines.
    private static void GuidePage(RectTransform content)
    {
        // Header colours rotate through gold, purple and green by topic number, so WHAT'S ON THE
        // PHONE is gold, CONTROLS purple, 1.1.2 green, 1.1.1 gold again and 1.1.0 purple.
        var top = Apps.Row(content);
        // The back action only clears the flag; the Version increment comes from Btn.
        Btn(top, "<  NOTES", UiKit.Gold, () => _viewGuide = false, 90, 32, -1, UiKit.Ink, 13f);
        UiKit.Size(UiKit.Rect("Sp", top).gameObject, -1, -1, 1);
        // Built with a null action, so it is a tag that can't be clicked.
        Btn(top, "PINNED", UiKit.PillOff, null, 70, 32, -1, UiKit.TextDim, 11f);
        UiKit.Text(content, "<b>" + GuideTitle + "</b>", 16, Apps.SecCyan, TextAlignmentOptions.Left, FontStyles.Normal);
        var accent = new[] { Apps.SecGold, Apps.SecPurple, Apps.SecGreen };
        RectTransform card = null; int topic = -1;
        foreach (var line in Guide)
        {
            if (line.StartsWith("#"))
            {
                topic++;
                var col = accent[topic % accent.Length];
                Apps.Section(content, line.Substring(1), col, null);
                card = Apps.Card(content, null, col);
            }
            else UiKit.Text(card ?? content, line, 13f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal).enableWordWrapping = true;
        }
    }

    /// <summary>
    /// Puts a zero-width space after every '&lt;' so TextMeshPro can't parse user text as a tag,
    /// while it looks the same on screen. Only the displayed copy changes; the stored text is
    /// untouched.
    /// </summary>
    private static string Esc(string s) => s.Replace("<", "<\u200B");

    /// <summary>
    /// Only reached through Build when Cur is non-null, so note is never null here.
    /// </summary>
    private static void Editor(RectTransform content)
    {
        var note = Cur;
        var col = Cols[Mathf.Clamp(note.Color, 0, Cols.Length - 1)];
        var bar = Apps.Row(content);
        Btn(bar, "DONE", UiKit.Gold, Close, 70, 32, -1, UiKit.Ink, 13f);
        UiKit.Size(UiKit.Rect("Sp", bar).gameObject, -1, -1, 1);
        for (int i = 0; i < Cols.Length; i++)
        {
            int ci = i;
            var sw = UiKit.Img(bar, "Col", Cols[i], true);
            sw.sprite = UiKit.Circle();
            // The selected colour is drawn larger, 26 instead of 20.
            UiKit.Size(sw.gameObject, note.Color == i ? 26 : 20, note.Color == i ? 26 : 20, -1);
            // Changes the note in memory only; it reaches the file on the next Close.
            UiKit.MakeButton(sw.gameObject, sw, () => { note.Color = ci; Version++; });
        }
        // Evaluated when the editor is built, and the button's action captures it. A first tap at
        // 10 seconds shows SURE? until 13; a build after that shows DELETE again, and the next tap
        // starts the confirmation over.
        bool confirming = _confirmDelete && Time.unscaledTime - _confirmAt < 3f;
        Btn(bar, confirming ? "SURE?" : "DELETE", confirming ? UiKit.Red : UiKit.PillOff, () =>
        {
            if (!confirming) { _confirmDelete = true; _confirmAt = Time.unscaledTime; return; }
            // _open is set to -1 before Close, so Close skips its stamp-or-remove step for a note
            // already gone and only restores input; that is why Save is called here directly.
            _notes.RemoveAt(_open); _open = -1; Save(); Close();
        }, 70, 32, -1, UiKit.TextMain, 11f);

        var noteCard = Apps.Card(content, null, col);
        // Alternates every half second of unscaled time, but only changes when the editor is built
        // again.
        string cursor = (((int)(Time.unscaledTime * 2f)) % 2 == 0) ? "<color=#ffffff>|</color>" : " ";
        var txt = UiKit.Text(noteCard, (note.Text.Length == 0 ? "<color=" + UiKit.DimHex + ">Start typing...</color>" : Esc(note.Text)) + cursor, 15, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        txt.enableWordWrapping = true;
        UiKit.Size(txt.gameObject, -1, 160, -1);

        // On-screen keyboard. Tapping a key types it, same as the real thing.
        var kb = Apps.Card(content, null, col);
        string[] rows = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm.,?" };
        foreach (var r in rows)
        {
            var row = Apps.Row(kb, 3f);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            foreach (var ch in r)
            {
                string s = ch.ToString();
                // Any on-screen key clears the shift toggle after typing, unlike physical symbol
                // keys.
                Btn(row, _shift ? s.ToUpper() : s, UiKit.PillOn, () => { Type(_shift ? s.ToUpper() : s); _shift = false; }, 32, 32, -1, UiKit.TextMain, 13f);
            }
        }
        var act = Apps.Row(kb, 4f);
        Btn(act, "SHIFT", _shift ? UiKit.Gold : UiKit.PillOn, () => _shift = !_shift, 58, 32, -1, _shift ? UiKit.Ink : UiKit.TextMain, 11f);
        Btn(act, "SPACE", UiKit.PillOn, () => Type(" "), -1, 32, 1, UiKit.TextMain, 11f);
        Btn(act, "ENTER", UiKit.PillOn, () => Type("\n"), 58, 32, -1, UiKit.TextMain, 11f);
        Btn(act, "DEL", UiKit.PillOn, Back, 50, 32, -1, UiKit.TextMain, 11f);
        UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Type on your keyboard too: Enter = new line, Esc = done.</color></size>", 11f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
    }
}
