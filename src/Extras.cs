/*
 * Posts phone notices from the game's venue data. Tick watches the gameplay day: when it moves
 * forward by exactly one, it pushes a recap of the finished day's profit summed over player-owned
 * venues, with the leaderboard rank when one is given. Every 20 seconds it also checks staff
 * happiness at each owned venue that has staff. A drop below 30 flags the venue, which clears only
 * above 40, and each drop can notify once, limited by a 20-minute cooldown per venue name.
 * TodayProfit serves the same profit sum cached for 5 seconds, and Reset returns everything to the
 * startup state.
 */
using System;
using System.Collections.Generic;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace NivalisPhone;

/// <summary>Day-recap and staff-happiness notices.</summary>
internal static class Extras
{
    // Evening recap: fires once when the game clock crosses to a new day.
    private static int _day = -1;
    // Staff happiness: notify on the dip, not on every read.
    private static readonly Dictionary<string, float> _staffCool = new();
    private static readonly HashSet<string> _staffLow = new();
    private static float _staffNext, _today, _todayAt = -10f;

    /// <summary>
    /// A zero or negative divisor setting falls back to 1, so profits are never divided by zero.
    /// </summary>
    private static float Div => Plugin.MoneyDivisor.Value > 0f ? Plugin.MoneyDivisor.Value : 1f;

    public static void Reset() { _day = -1; _staffLow.Clear(); _staffCool.Clear(); _todayAt = -10f; }

    /// <summary>
    /// Venues that are null, not owned, or whose ownership or runtime-data lookup throws are
    /// skipped.
    /// </summary>
    private static IEnumerable<(Venue v, VenueAreaGhost vag)> Owned()
    {
        var vm = S.Get<VenueManager>();
        var venues = vm?._venues;
        if (venues == null) yield break;
        for (int i = 0; i < venues.Length; i++)
        {
            var v = venues[i];
            if (v == null) continue;
            bool own = false; try { own = v.PlayerOwned; } catch { }
            if (!own) continue;
            VenueAreaGhost vag = null;
            try { vag = vm.GetRuntimeData(v); } catch { }
            if (vag != null) yield return (v, vag);
        }
    }

    public static float ProfitOn(int day)
    {
        float p = 0f;
        foreach (var (v, vag) in Owned())
            try { if (vag.Finances != null) p += Apps.ProfitPublic(v, vag.Finances, day) / Div; } catch { }
        return p;
    }

    public static float TodayProfit()
    {
        // With _todayAt starting at -10, the first call always computes; later calls within 5
        // seconds return the stored value.
        if (Time.unscaledTime - _todayAt < 5f) return _today;
        _todayAt = Time.unscaledTime;
        try { _today = ProfitOn(TimeOfDayManager.GameplayGameDay); } catch { _today = 0f; }
        return _today;
    }

    public static void Tick()
    {
        int day;
        try { day = TimeOfDayManager.GameplayGameDay; } catch { return; }
        // With _day at -1, the first tick only records the day. A jump of more than one day, or a
        // step backwards, also gives no recap.
        if (_day >= 0 && day == _day + 1 && Plugin.Notifications.Value)
        {
            try
            {
                float net = ProfitOn(_day);
                int rk = Apps.PlayerPlace(out _);
                string where = rk > 0 ? $"  ·  rank #{rk}" : "";
                // The sign is written before the dollar sign: net = -1234.4 shows "-$1,234".
                Notify.Push("VEN", $"DAY {_day} RECAP",
                    $"{(net >= 0 ? "+" : "-")}${Mathf.Abs(net):N0} profit across your venues{where}",
                    net >= 0 ? UiKit.Green : UiKit.Red);
            }
            catch (Exception e) { Plugin.L.LogWarning("Recap failed: " + e.Message); }
        }
        _day = day;

        if (Time.unscaledTime < _staffNext) return;
        _staffNext = Time.unscaledTime + 20f;
        foreach (var (v, vag) in Owned())
        {
            var name = Apps.Safe(() => v.GetName(), "Venue");
            float happy = Apps.StaffHappiness(v, vag);
            if (happy < 0f) continue;                  // nobody on the payroll here
            int staff = 0; try { staff = vag.staff?.Count ?? 0; } catch { }
            if (staff == 0) continue;
            if (happy < 30f)
            {
                // A venue already flagged low stays quiet until it recovers above 40. Values from
                // 30 to 40 keep the current flag. The flag is set even when the cooldown blocks
                // the notice.
                if (!_staffLow.Contains(name) && (!_staffCool.TryGetValue(name, out var nx) || Time.unscaledTime > nx))
                {
                    Notify.Push("VEN", "STAFF UNHAPPY", $"{name.ToUpper()}: {happy:0}% happy. Check shifts and breaks.", UiKit.Red);
                    _staffCool[name] = Time.unscaledTime + 1200f;   // at most one nudge per venue per 20 min
                }
                _staffLow.Add(name);
            }
            else if (happy > 40f) _staffLow.Remove(name);
        }
    }
}
