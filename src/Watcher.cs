/*
 * Polls game state at most once every five seconds and turns changes since the previous poll into
 * phone notifications. Tick takes fresh snapshots of shop restock names, the ready crop count,
 * active quests and the player's rank, and compares each with the static fields from the last call
 * before storing the new one. The first Tick after Reset only records a baseline, because _init
 * stays false until the end of that call. Each section has its own catch, so one failing source
 * does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Nivalis;
using Nivalis.UI;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using static NivalisPhone.UiKit;

namespace NivalisPhone;

/// <summary>
/// Toast the player about things that happen while they're not in an app:
/// a new, updated or finished quest, the shop running out of a restockable,
/// harvest ready, and rank changes. Each thing has a cooldown so it never spams.
/// </summary>
static class Watcher
{
    static bool _init;
    static float _next;
    static HashSet<string> _restock = new();
    /// <summary>
    /// A value of -1 means no baseline has been recorded yet.
    /// </summary>
    static int _ready = -1, _place = -1, _pendingPlace = -1;
    static Dictionary<string, (string Title, string Progress)> _quests = new();
    /// <summary>
    /// Counts how many passes in a row a quest id has been absent.
    /// </summary>
    static Dictionary<string, int> _missing = new();
    /// <summary>
    /// Reset does not clear this, so cooldowns carry across character and world switches.
    /// </summary>
    static readonly Dictionary<string, float> _cooldown = new();

    /// <summary>Forget everything — called on character/world switch.</summary>
    public static void Reset()
    {
        _init = false;
        _restock.Clear();
        _ready = -1;
        _quests.Clear(); _missing.Clear();
        _place = -1; _pendingPlace = -1;
    }

    /// <summary>
    /// A key that is unseen or expired returns true and is armed for the given number of seconds. A
    /// key that is still active returns false and keeps its expiry. For example, Cool("rank", 90)
    /// at t=10 stores 100; at t=50 it fails; at t=100 it passes again.
    /// </summary>
    static bool Cool(string key, float seconds)
    {
        if (_cooldown.TryGetValue(key, out var t) && Time.unscaledTime < t) return false;
        _cooldown[key] = Time.unscaledTime + seconds;
        return true;
    }

    /// <summary>
    /// Removes every bracketed span and trims the result; null becomes an empty string.
    /// </summary>
    static string Clean(string s) => Regex.Replace(s ?? "", @"\[[^\]]*\]", "").Trim();

    public static void Tick(Dictionary<nint, ActiveJournalEntryItem> hud)
    {
        // Uses unscaled time, so the five-second interval holds while game time is paused or
        // scaled.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;

        // shop restock out
        try
        {
            var now = new HashSet<string>(Shop.GetRestock(true).Select(r => r.Name));
            // Only names that are new to the set notify. A name that stays in the set does not
            // repeat until it leaves the set and comes back.
            if (_init)
                foreach (var n in now.Where(n2 => !_restock.Contains(n2)))
                    if (Cool("restock:" + n, 300)) Notify.Push("SHOP", "RESTOCK NEEDED", n + " is running low", Red);
            _restock = now;
        }
        catch { }

        // harvest ready
        try
        {
            int total = Farm.GatherCached().Sum(h => h.Plots.Count(p => p.Ready));
            // Only a rise notifies. For example, going from 3 to 5 pushes "5 crops ready", while
            // going from 5 to 4 stays silent.
            if (_init && _ready >= 0 && total > _ready && Cool("harvest", 120))
                Notify.Push("FARM", "HARVEST READY", $"{total} crop{(total == 1 ? "" : "s")} ready to pick", Green);
            _ready = total;
        }
        catch { }

        // quests new / done
        try
        {
            var dict = S.Get<QuestManager>()?._activeQuests;
            var now = new Dictionary<string, (string Title, string Progress)>();
            if (dict != null)
                foreach (var kv in dict)
                {
                    var rq = kv.Value;
                    if (rq == null || rq.Quest == null) continue;
                    string id = Apps.Safe<string>(() => rq.Quest.Guid, null!);
                    if (string.IsNullOrEmpty(id)) continue;
                    string title = Apps.Safe<string>(() => rq.Quest.Title, "Quest");
                    string prog = "";
                    // Progress text comes from the first active subquest only.
                    try { var subs = rq.ActiveSubQuests; if (subs != null && subs.Count > 0 && subs[0].SubQuest != null) prog = Apps.Safe<string>(() => subs![0].SubQuest.ProgressText, "") ?? ""; } catch { }
                    now[id] = (title, prog);
                    // Seeing the quest again resets its absence count.
                    _missing.Remove(id);
                    if (!_init) continue;
                    // An update needs both the old and new progress to be non-empty and to differ,
                    // so a quest's first progress text does not toast.
                    if (!_quests.TryGetValue(id, out var old))
                    { if (Cool("new:" + id, 600)) Notify.Push("QST", "NEW QUEST", title, Gold); }
                    else if (!string.IsNullOrEmpty(prog) && prog != old.Progress && !string.IsNullOrEmpty(old.Progress) && Cool("upd:" + id, 60))
                        Notify.Push("QST", "QUEST UPDATED", title, Gold);
                }
            // Missing for a pass: toast a finish only if it stays gone (guards
            // against brief empty frames while the dict rebuilds).
            foreach (var kv in _quests.Where(kv => !now.ContainsKey(kv.Key)).ToList())
            {
                // On the first absence the quest is copied into now, so it stays tracked. A second
                // absence in a row reaches 2 and reports the quest finished.
                int n = _missing.TryGetValue(kv.Key, out var m) ? m + 1 : 1;
                if (n >= 2)
                {
                    _missing.Remove(kv.Key);
                    if (_init && Cool("done:" + kv.Key, 600)) Notify.Push("QST", "QUEST FINISHED", kv.Value.Title, Green);
                }
                else { _missing[kv.Key] = n; now[kv.Key] = kv.Value; }
            }
            _quests = now;
        }
        catch { }

        // rank change — debounce: only act once the same place is seen twice in a row
        try
        {
            var rows = Apps.Ranking();
            // If the player is not listed, FindIndex returns -1, so place becomes 0.
            int place = rows.FindIndex(r => r.Me) + 1;
            bool stable = place == _pendingPlace;
            _pendingPlace = place;
            if (_init && _place > 0 && place > 0 && place != _place && stable && Cool("rank", 90))
            {
                if (place < _place)
                {
                    // The index place is the zero-based index of the row just below the player,
                    // the one they passed.
                    string who = place < rows.Count ? rows[place].Name : "someone";
                    Notify.Push("RNK", $"RANK UP #{place}", "You passed " + who, Green);
                }
                else
                {
                    // The index place-2 is the row just above the player.
                    string who = place >= 2 ? rows[place - 2].Name : "someone";
                    Notify.Push("RNK", $"DROPPED TO #{place}", who + " passed you", Red);
                }
            }
            // An unconfirmed reading replaces the stored place only when none has been accepted
            // yet.
            if (place > 0 && (stable || _place <= 0)) _place = place;
        }
        catch { }

        _init = true;
    }
}
