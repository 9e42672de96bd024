/*
 * Keeps a per-save log of call and text transcripts, both in memory and in a line-based text file,
 * and draws it as the phone's message screen. The All property parses the current owner's file
 * into a cached list the first time it is read. Save and the two Incoming methods add to that
 * list, append only the new entry to the file and push a notification. OnSaveLoaded clears the
 * cache, switches owner and trims entries that lie after the loaded time, rewriting the file when
 * it does. Build reads the same list, plus the shared OpenCaller state, to draw either one card
 * per caller or one caller's transcripts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;

namespace NivalisPhone
{
    // Call and text transcripts saved to the phone so they are readable later. Kept in a plain text
    // file in the BepInEx config folder, one per save; new conversations are appended as they
    // happen, and the file is rewritten when a loaded save drops entries from after its point in time.
    internal static class Messages
    {
        // caller -> portrait sprite, cached from calls that had one, so the list can show it
        private static readonly Dictionary<string, Sprite> _portraits = new Dictionary<string, Sprite>();

        // One saved call: who it was from, the in-game day and time, and the transcript
        // (mine = true with my words, mine = false with theirs).
        public class Convo
        {
            public string Caller;
            public int Day;
            /// <summary>
            /// Holds "HH:MM" text from the game clock; Minutes reads digits 0-1 and 3-4, and Save
            /// leaves it null when the clock can't be read.
            /// </summary>
            public string Time;
            public readonly List<(bool mine, string text)> Lines = new List<(bool mine, string text)>();
        }

        /// <summary>
        /// Cache of the parsed file; null means the next read of All parses the file again, which
        /// is how a newly loaded save gets its own list.
        /// </summary>
        private static List<Convo> _all;

        // The caller whose conversations are open; null shows the list of callers.
        public static string OpenCaller;

        // Owner id of the loaded save; conversations are kept per save.
        private static string _owner;

        // per save generation, so a different save never shows or keeps the last one's list
        private static string FilePath
        {
            get
            {
                // With no owner id (nothing loaded, or the lookup failed) all saves share this one
                // file, the same path OnSaveLoaded copies from.
                string owner = _owner;
                if (string.IsNullOrEmpty(owner))
                    return Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages.txt");
                // Characters not allowed in file names become '_', so any owner id yields a usable
                // path; ids that differ only in such characters share a file.
                foreach (char c in Path.GetInvalidFileNameChars())
                    owner = owner.Replace(c, '_');
                return Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages." + owner + ".txt");
            }
        }

        // total minutes so the day/time ordering works for comparisons
        private static int Minutes(int day, string time)
        {
            int h = 0, m = 0;
            // Short or missing times count as 00:00, and a half that fails to parse stays 0.
            if (!string.IsNullOrEmpty(time) && time.Length >= 5)
            {
                int.TryParse(time.Substring(0, 2), out h);
                int.TryParse(time.Substring(3, 2), out m);
            }
            // Example: day 2 at "13:05" gives 2*1440 + 13*60 + 5 = 3665.
            return day * 1440 + h * 60 + m;
        }

        // A save just loaded: forget anything read from the previous one and drop calls saved after
        // this exact point in time, so the list only shows messages from before "now".
        public static void OnSaveLoaded()
        {
            // Clearing the cache first makes the next read of All load the new save's file, even
            // when the clock read below fails and the method returns early.
            _all = null;
            OpenCaller = null;
            try { _owner = S.Get<PlayerManager>()?.LocalPlayer?.OwnerId; }
            catch { _owner = null; }
            int now;
            // If the game clock can't be read yet, nothing is trimmed.
            try { now = Minutes(TimeOfDayManager.GameplayGameDay, $"{TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}"); }
            catch { return; }

            try
            {
                string legacy = Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages.txt");
                // Copies only when this save has no file of its own, so a later load never
                // overwrites it; a failed copy is ignored and the save starts empty.
                if (!string.IsNullOrEmpty(_owner) && !File.Exists(FilePath) && File.Exists(legacy))
                    File.Copy(legacy, FilePath);     // carry the shared list into this save once
            }
            catch { }

            List<Convo> all = All;
            int before = all.Count;
            // Example: with now at 3665, an entry at 3666 stays and one at 3667 is removed.
            all.RemoveAll(c => Minutes(c.Day, c.Time) > now + 1);    // one minute of allowance
            // Rewrites only when something was dropped; otherwise the file already matches the
            // list.
            if (all.Count != before)
            {
                Plugin.L.LogInfo($"[messages] save loaded: removed {before - all.Count} call(s) from after this point in time");
                Rewrite();
            }
        }

        /// <summary>
        /// Replaces the whole file with every entry of All in list order; removals and replaced
        /// transcripts need this, since appends can only add.
        /// </summary>
        private static void Rewrite()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var c in All) Append(sb, c);
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogWarning("Rewriting messages failed: " + e.Message); }
        }

        private static void Append(StringBuilder sb, Convo c)
        {
            // '|' in the caller becomes '/', so the reader's Split finds day and time at fixed
            // positions.
            sb.AppendLine($"#|{c.Caller.Replace("|", "/")}|{c.Day}|{c.Time}");
            // Each line is tagged "M|" for mine or "A|" for theirs; CR is dropped and LF written
            // as a literal backslash-n so one message stays on one file line.
            foreach (var l in c.Lines)
                sb.AppendLine((l.mine ? "M|" : "A|") + l.text.Replace("\r", "").Replace("\n", "\\n"));
        }

        private static List<Convo> All
        {
            get
            {
                // Parsed once per save; afterwards the cached list is what everything reads, and
                // the file is only written.
                if (_all != null) return _all;
                _all = new List<Convo>();
                try
                {
                    // A missing file is an empty history, cached like any other.
                    if (!File.Exists(FilePath)) return _all;
                    Convo current = null;
                    // Lines before the first header, shorter than two characters or without '|'
                    // second are skipped; only the first two characters form the tag, so '|'
                    // inside a message survives.
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        // A header starts a new conversation; a missing caller reads as "?" and a
                        // missing or unparsable day as 0.
                        if (line.StartsWith("#|"))
                        {
                            string[] p = line.Split('|');
                            current = new Convo
                            {
                                Caller = p.Length > 1 ? p[1] : "?",
                                Day = p.Length > 2 && int.TryParse(p[2], out int d) ? d : 0,
                                Time = p.Length > 3 ? p[3] : ""
                            };
                            _all.Add(current);
                        }
                        else if (current != null && line.Length >= 2 && line[1] == '|')
                            current.Lines.Add((line[0] == 'M', line.Substring(2).Replace("\\n", "\n")));
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning("Loading messages failed: " + e.Message); }
                // If reading fails midway, whatever parsed so far is kept and cached.
                return _all;
            }
        }

        // A finished call. A second report of the same call is never added as a second entry;
        // it only replaces the earlier transcript when it holds more lines.
        public static void Save(string caller, Sprite portrait, List<(bool mine, string lang, string text)> lines)
        {
            // Empty transcripts are never stored or announced.
            if (lines == null || lines.Count == 0) return;
            // Blank callers and the generic incoming-call label are filed under "UNKNOWN" so they
            // group together in the list.
            caller = string.IsNullOrWhiteSpace(caller) || caller == "INCOMING CALL" ? "UNKNOWN" : caller;
            // The portrait is keyed by the normalized name and kept in memory only; it is never
            // written to the file or cleared here.
            if (portrait != null) _portraits[caller] = portrait;

            var convo = new Convo { Caller = caller };
            // If the clock can't be read the call is still saved, with day 0 from the helper and
            // no time.
            try
            {
                convo.Day = GameDay();
                convo.Time = $"{TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}";
            }
            catch { }
            // The language field is dropped; only who spoke and the text are kept.
            foreach (var l in lines) convo.Lines.Add((l.mine, l.text));

            // the last call with this person on the same day, within ten in-game minutes, that
            // starts or ends with the same line is a copy
            Convo last = All.LastOrDefault(x => x.Caller == caller);
            // Example: an entry at day 3 "10:02" and a new report at "10:09" are 7 minutes apart,
            // so a matching first or last line makes them one call.
            if (last != null && last.Day == convo.Day
                && Math.Abs(Minutes(last.Day, last.Time) - Minutes(convo.Day, convo.Time)) <= 10
                && last.Lines.Count > 0 && convo.Lines.Count > 0
                && (last.Lines.Last().text == convo.Lines.Last().text ||
                    last.Lines[0].text == convo.Lines[0].text))
            {
                // The longer transcript wins; the earlier entry is changed in place, possibly
                // mid-file, so the whole file is rewritten.
                if (convo.Lines.Count > last.Lines.Count)
                {
                    last.Lines.Clear();
                    last.Lines.AddRange(convo.Lines);
                    Rewrite();
                }
                Plugin.L.LogInfo("[messages] same call reported twice, kept one copy");
                // A repeat never adds an entry or a second notification.
                return;
            }

            // New calls go to the end of the list and only their own lines are appended to the
            // file, so file order and list order stay the same.
            All.Add(convo);
            try
            {
                var sb = new StringBuilder();
                Append(sb, convo);
                File.AppendAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogWarning("Saving messages failed: " + e.Message); }

            string lastLine = lines.Last().text;
            // The notification previews the last line, cut to 70 characters plus "...".
            Notify.Push("MSG", caller, lastLine.Length > 70 ? lastLine.Substring(0, 70) + "..." : lastLine, UiKit.Gold);
        }

        // A texted reply saved as its own one-line conversation.
        public static void Incoming(string from, string text)
        {
            // Unlike Save, the sender isn't normalized and no duplicate check runs; every text
            // becomes its own entry.
            if (string.IsNullOrEmpty(text)) return;
            var convo = new Convo { Caller = from };
            try
            {
                convo.Day = GameDay();
                convo.Time = $"{TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}";
            }
            catch { }
            // Stored as their line, never mine.
            convo.Lines.Add((false, text));
            All.Add(convo);
            try
            {
                var sb = new StringBuilder();
                Append(sb, convo);
                File.AppendAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogWarning("Saving text failed: " + e.Message); }
            Notify.Push("MSG", from, text.Length > 70 ? text.Substring(0, 70) + "..." : text, UiKit.Gold);
        }

        // A whole reply that arrived at once, saved (and announced) as one notification.
        public static void Incoming(string from, string[] lines)
        {
            if (lines == null || lines.Length == 0) return;
            var convo = new Convo { Caller = from };
            try
            {
                convo.Day = GameDay();
                convo.Time = $"{TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}";
            }
            catch { }
            // Blank lines are left out of the transcript, while the notification below takes the
            // first array element as given.
            foreach (var l in lines)
                if (!string.IsNullOrWhiteSpace(l)) convo.Lines.Add((false, l));
            All.Add(convo);
            try
            {
                var sb = new StringBuilder();
                Append(sb, convo);
                File.AppendAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogWarning("Saving text failed: " + e.Message); }
            string first = lines[0];
            Notify.Push("MSG", from, first.Length > 70 ? first.Substring(0, 70) + "..." : first, UiKit.Gold);
        }

        /// <summary>
        /// Returns day 0 when the game day can't be read, so a saved entry always has a day.
        /// </summary>
        private static int GameDay()
        {
            try { return TimeOfDayManager.GameplayGameDay; }
            catch { return 0; }
        }

        // ---------------- UI ----------------
        public static void Build(RectTransform content, PhoneUI ui)
        {
            // Taps only change OpenCaller and ask ui for a forced refresh; the next build then
            // draws the other view.
            List<Convo> all = All;

            if (OpenCaller == null)
            {
                if (all.Count == 0)
                {
                    Apps.Note(content, $"<color={UiKit.DimHex}>No messages yet.</color>\n<size=85%><color={UiKit.DimHex}>Calls from Ava and others are saved here.</color></size>");
                    return;
                }
                // One card per caller, most recent conversation first; tapping opens it
                foreach (var group in all.GroupBy(c => c.Caller).OrderByDescending(g => all.LastIndexOf(g.Last())))
                {
                    Convo last = group.Last();
                    string who = group.Key;
                    RectTransform card = Apps.Card(content, () => { OpenCaller = who; ui.RefreshNow(true); }, who == "LUX" ? Apps.SecPink : Apps.SecCyan);
                    RectTransform row = Apps.Row(card, 10f);
                    // Callers with a cached portrait show it with the icon tint; others get the
                    // off tint with no sprite.
                    Image port = UiKit.Img(row, "Pic", _portraits.ContainsKey(who) ? UiKit.IconTint : UiKit.PillOff, false);
                    if (_portraits.TryGetValue(who, out Sprite sp)) { port.sprite = sp; port.preserveAspect = true; }
                    UiKit.Size(port.gameObject, 46, 46);
                    RectTransform col = UiKit.Rect("Col", row);
                    UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 2);
                    UiKit.Size(col.gameObject, flex: 1);
                    UiKit.Text(col, $"<color={UiKit.GoldHex}><b>{who}</b></color>  <color={UiKit.DimHex}>{group.Count()} call{(group.Count() == 1 ? "" : "s")}</color>", 16f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
                    string preview = last.Lines.Count > 0 ? last.Lines.Last().text : "";
                    // The preview is the newest entry's last line, cut to 80 characters plus
                    // "...".
                    if (preview.Length > 80) preview = preview.Substring(0, 80) + "...";
                    UiKit.Text(col, preview, 13f, UiKit.TextDim, TextAlignmentOptions.TopLeft);
                    UiKit.Size(UiKit.Text(row, $"DAY {last.Day}\n{last.Time}", 11f, UiKit.TextDim, TextAlignmentOptions.Right).gameObject, 52);
                }
                return;
            }

            RectTransform back = Apps.Card(content, () => { OpenCaller = null; ui.RefreshNow(true); }, false);
            UiKit.Text(back, $"<color={UiKit.GoldHex}>< BACK</color>   <b>{OpenCaller}</b>", 15f, UiKit.TextMain, TextAlignmentOptions.TopLeft);
            List<Convo> mine = all.Where(c => c.Caller == OpenCaller).ToList();
            // Only the newest ten entries are drawn, oldest first; e.g. with 14 entries the first
            // 4 are skipped.
            const int shown = 10;
            if (mine.Count > shown)
                UiKit.Text(content, $"<color={UiKit.DimHex}>Showing the last {shown} of {mine.Count} calls</color>", 12f, UiKit.TextMain, TextAlignmentOptions.Center);
            foreach (Convo c in mine.Skip(Math.Max(0, mine.Count - shown)))
            {
                UiKit.Text(content, $"DAY {c.Day} · {c.Time}", 11f, UiKit.TextDim, TextAlignmentOptions.Center, TMPro.FontStyles.Bold).characterSpacing = 2f;
                foreach (var (isMine, text) in c.Lines)
                    Call.BubblePublic(content, isMine, text);
            }
        }
    }
}
