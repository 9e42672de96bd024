/*
 * Stores notifications as plain data. Push adds a note to a newest-first history capped at 40,
 * queues it as a toast when the Notifications setting is on, and raises that app's unread count.
 * Toasts is public for the phone to drain; Clear resets one app's count, and ResetAll empties the
 * history, the toasts and every count.
 */
namespace NivalisPhone;

using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;

/// <summary>
/// iOS-style notifications. Every app can push a card (new leaderboard rank, product found,
/// recipe discovered...) which drops down onto the phone's screen for a few seconds AND stays in a
/// Notification Centre you can scroll back through. Apps also get a badge - a red dot with a count
/// in the corner of their icon on the home screen - which clears when you open that app.
///
/// Cards are data, so they keep working whether or not the phone is up.
/// </summary>
internal static class Notify
{
    public class Note
    {
        public string App;     // which app pushed it
        public string Title;
        public string Body;
        public Color Color;    // accent (rarity, or the app's own)
        public string When;    // in-game day + time
        /// <summary>
        /// Compared with the time of later pushes to find repeats within 30 seconds.
        /// </summary>
        public float At;       // unscaled time, for "x ago"
    }

    /// <summary>Everything pushed this session, newest first.</summary>
    public static readonly List<Note> Recent = new();
    /// <summary>
    /// Holds at most six pending toasts, dropping the oldest first.
    /// </summary>
    public static readonly Queue<Note> Toasts = new();

    // per-app unread counts, drawn as badges on the home screen
    private static readonly Dictionary<string, int> _badges = new();

    public static void Push(string app, string title, string body, Color color)
    {
        string when = "";
        try { when = $"{TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}"; } catch { }
        // Title and body pass through UiKit.Fix before the duplicate check, so fixed strings are
        // compared.
        var n = new Note { App = app, Title = UiKit.Fix(title), Body = UiKit.Fix(body), Color = color, When = when, At = Time.unscaledTime };

        // don't stack the same note if it fires repeatedly
        foreach (var r in Recent.Take(4))
            if (r.App == n.App && r.Title == n.Title && r.Body == n.Body && n.At - r.At < 30f) return;

        // Reached only when none of the four newest notes match app, title and body within 30
        // seconds. A repeat is dropped entirely, with no badge and no toast.
        Recent.Insert(0, n);
        // Drops the oldest note once the history passes 40.
        if (Recent.Count > 40) Recent.RemoveAt(Recent.Count - 1);
        _badges[app] = Badge(app) + 1;

        // The setting only stops toasts; history and badges are still updated.
        if (Plugin.Notifications.Value) Toasts.Enqueue(n);
        while (Toasts.Count > 6) Toasts.Dequeue(); // don't let a burst of events spam the screen

        Plugin.L.LogInfo($"[notify] {app}: {title} — {body}");
    }

    /// <summary>
    /// Returns 0 for a null app or one with no unread notes.
    /// </summary>
    public static int Badge(string app) => app != null && _badges.TryGetValue(app, out var n) ? n : 0;

    /// <summary>Clear an app's badge. Opening the app does this, so seeing it counts as seeing it.</summary>
    public static void Clear(string app) { if (app != null) _badges.Remove(app); }

    public static int TotalBadges => _badges.Values.Sum();

    public static void ResetAll() { Recent.Clear(); Toasts.Clear(); _badges.Clear(); }
}
