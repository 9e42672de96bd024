using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NivalisPhone
{
    // In-game messages log:
    //   BepInEx/config/com.zenrobex.nivalisphone.messages.<owner>.txt   (one file per character)
    //   #|Ava|18|08:36        <- day 18, in-game time 08:36
    //   M|hello                <- M = you, A = the caller, one per line
    // Each complete call is saved, so you can scroll back through the
    // whole exchange. Calls are grouped by caller in the list; tap one
    // for its history.
    internal static class Messages
    {
        public class Convo { public string Caller; public int Day; public string Time; public readonly List<(bool me, string text)> Lines = new(); }

        private static List<Convo> _all;
        private static readonly Dictionary<string, Sprite> _portraits = new();
        public static string OpenCaller;
        private static string _owner;

        private static string FilePath
        {
            get
            {
                string n = _owner;
                if (string.IsNullOrEmpty(n)) return Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages.txt");
                foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
                return Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages." + n + ".txt");
            }
        }

        private static int Minutes(int day, string time)
        {
            int h = 0, m = 0;
            if (!string.IsNullOrEmpty(time) && time.Length >= 5) { int.TryParse(time.Substring(0, 2), out h); int.TryParse(time.Substring(3, 2), out m); }
            return day * 1440 + h * 60 + m;
        }

        // Called when a save is loaded or a new game starts.
        // Drops any call from a day and time that come after the
        // character's current point in time, and rewrites the file
        // without them.
        public static void OnSaveLoaded()
        {
            _all = null;
            OpenCaller = null;
            try { _owner = S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.OwnerId; } catch { _owner = null; }
            int now;
            try { now = Minutes(Nivalis.TimeOfDayManager.GameplayGameDay, $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}"); }
            catch { return; }
            try
            {
                string old = Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.messages.txt");
                if (!string.IsNullOrEmpty(_owner) && !File.Exists(FilePath) && File.Exists(old)) File.Copy(old, FilePath); // first time for this character
            }
            catch { }
            var list = All;
            int before = list.Count;
            list.RemoveAll(c => Minutes(c.Day, c.Time) > now + 1);
            if (list.Count != before)
            {
                Plugin.L.LogInfo($"[messages] save loaded: removed {before - list.Count} call(s) from after this point in time");
                Rewrite();
            }
        }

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
            sb.AppendLine($"#|{c.Caller.Replace("|", "/")}|{c.Day}|{c.Time}");
            foreach (var (me, text) in c.Lines) sb.AppendLine((me ? "M|" : "A|") + text.Replace("\r", "").Replace("\n", "\\n"));
        }

        private static List<Convo> All
        {
            get
            {
                if (_all != null) return _all;
                _all = new List<Convo>();
                try
                {
                    if (!File.Exists(FilePath)) return _all;
                    Convo cur = null;
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        if (line.StartsWith("#|"))
                        {
                            var p = line.Split('|');
                            cur = new Convo { Caller = p.Length > 1 ? p[1] : "?", Day = p.Length > 2 && int.TryParse(p[2], out int d) ? d : 0, Time = p.Length > 3 ? p[3] : "" };
                            _all.Add(cur);
                        }
                        else if (cur != null && line.Length >= 2 && line[1] == '|')
                            cur.Lines.Add((line[0] == 'M', line.Substring(2).Replace("\\n", "\n")));
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning("Loading messages failed: " + e.Message); }
                return _all;
            }
        }

        public static void Save(string caller, Sprite portrait, List<(bool me, string sol, string eng)> lines)
        {
            if (lines == null || lines.Count == 0) return;
            caller = string.IsNullOrWhiteSpace(caller) || caller == "INCOMING CALL" ? "UNKNOWN" : caller;
            if (portrait != null) _portraits[caller] = portrait;
            var c = new Convo { Caller = caller };
            try
            {
                c.Day = TimeOfDayManagerDay();
                c.Time = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
            }
            catch { }
            foreach (var l in lines) c.Lines.Add((l.me, l.eng));

            // Game time barely pauses, so time alone can't decide: a call from the same caller within ten minutes on the same day is the same call when its first or last line matches.
            var prev = All.LastOrDefault(x => x.Caller == caller);
            if (prev != null && prev.Day == c.Day && Math.Abs(Minutes(prev.Day, prev.Time) - Minutes(c.Day, c.Time)) <= 10 && prev.Lines.Count > 0 && c.Lines.Count > 0
                && (prev.Lines.Last().text == c.Lines.Last().text || prev.Lines[0].text == c.Lines[0].text))
            {
                if (c.Lines.Count > prev.Lines.Count)
                {
                    // Same call reported twice, the second time with more lines - keep the most complete copy instead of just dropping it.
                    prev.Lines.Clear();
                    prev.Lines.AddRange(c.Lines);
                    Rewrite();
                }
                Plugin.L.LogInfo("[messages] same call reported twice, kept one copy");
                return;
            }
            All.Add(c);
            try
            {
                var sb = new StringBuilder(); Append(sb, c);
                File.AppendAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogWarning("Saving messages failed: " + e.Message); }
            Notify.Push("MSG", caller, lines.Last().eng.Length > 70 ? lines.Last().eng.Substring(0, 70) + "..." : lines.Last().eng, UiKit.Gold);
        }

        private static int TimeOfDayManagerDay()
        {
            try { return Nivalis.TimeOfDayManager.GameplayGameDay; }
            catch { return 0; }
        }

        public static void Build(RectTransform content, PhoneUI ui)
        {
            var list = All;
            if (OpenCaller == null)
            {
                if (list.Count == 0) { Apps.Note(content, $"<color={UiKit.DimHex}>No messages yet.</color>\n<size=85%><color={UiKit.DimHex}>Calls from Ava and others are saved here.</color></size>"); return; }
                var groups = list.GroupBy(c => c.Caller).OrderByDescending(g => list.LastIndexOf(g.Last()));
                foreach (var g in groups)
                {
                    string caller = g.Key; var last = g.Last();
                    var row = Apps.Row(Apps.Card(content, () => { OpenCaller = caller; ui.RefreshNow(true); }, false), 10);
                    var img = UiKit.Img(row, "Pic", _portraits.ContainsKey(caller) ? UiKit.IconTint : UiKit.PillOff, false);
                    if (_portraits.TryGetValue(caller, out var sp)) { img.sprite = sp; img.preserveAspect = true; }
                    UiKit.Size(img.gameObject, 46, 46, -1);
                    var col = UiKit.Rect("Col", row); UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 2); UiKit.Size(col.gameObject, -1, -1, 1);
                    UiKit.Text(col, $"<color={UiKit.GoldHex}><b>{caller}</b></color>  <color={UiKit.DimHex}>{g.Count()} call{(g.Count() == 1 ? "" : "s")}</color>", 16, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                    string prev = last.Lines.Count > 0 ? last.Lines.Last().text : "";
                    if (prev.Length > 80) prev = prev.Substring(0, 80) + "...";
                    UiKit.Text(col, prev, 13, UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                    UiKit.Size(UiKit.Text(row, $"DAY {last.Day}\n{last.Time}", 11, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Normal).gameObject, 52, -1, -1);
                }
            }
            else
            {
                var back = Apps.Card(content, () => { OpenCaller = null; ui.RefreshNow(true); }, false);
                UiKit.Text(back, $"<color={UiKit.GoldHex}>< BACK</color>   <b>{OpenCaller}</b>", 15, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                var calls = list.Where(c => c.Caller == OpenCaller).ToList();
                // Only the most recent calls are shown, with a note saying how many of how many.
                if (calls.Count > 10) UiKit.Text(content, $"<color={UiKit.DimHex}>Showing the last 10 of {calls.Count} calls</color>", 12, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
                foreach (var c in calls.Skip(Math.Max(0, calls.Count - 10)))
                {
                    var lab = UiKit.Text(content, $"DAY {c.Day} · {c.Time}", 11, UiKit.TextDim, TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
                    lab.characterSpacing = 2;
                    foreach (var (me, eng) in c.Lines) Call.BubblePublic(content, me, eng);
                }
            }
        }
    }
}
