/*
 * Keeps each app's menu build from breaking the whole menu, and probes the game systems the apps
 * read. Guard.Run wraps a build callback and keeps a failure count per app name; failures draw a
 * notice card in the app's content area. After three failures in a row the app is paused for sixty
 * seconds of unscaled time. Status reports that per-app state as OK, ERRORS or PAUSED.
 * SystemCheck.Run runs a fixed list of probes, collects each result in Results and logs a summary
 * line.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Ai;
using Nivalis.Navigation;
using Nivalis.PhotoMode;
using Nivalis.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NivalisPhone;

// crash isolation: an app that throws gets a friendly card instead of killing the menu. After three
// failures in a row it waits a minute before trying again.
internal static class Guard
{
    /// <summary>
    /// Fails counts consecutive failures, RetryAt is the unscaled time when a paused app may build
    /// again, and Error holds the last exception's type and message for the card.
    /// </summary>
    sealed class State { public int Fails; public float RetryAt; public string Error; }
    /// <summary>
    /// Keyed by app name and never pruned, so two apps that pass the same name share one failure
    /// count.
    /// </summary>
    static readonly Dictionary<string, State> _states = new Dictionary<string, State>();

    // returns true when build() succeeded
    public static bool Run(string app, RectTransform content, Action build)
    {
        State st;
        if (!_states.TryGetValue(app, out st)) _states[app] = st = new State();

        // Fails is not reset when the pause ends, so the next build runs with Fails still at 3 or
        // more. One more failure then raises it to 4 and pauses the app for another 60 seconds
        // straight away.
        if (st.Fails >= 3 && Time.unscaledTime < st.RetryAt)
        {
            Broken(content, app, st.Error, retrying: false);
            return false;
        }
        try
        {
            build();
            if (st.Fails > 0) Plugin.L.LogInfo($"[guard] {app} recovered.");
            // Any success clears the streak, so failures only count when they come one after
            // another.
            st.Fails = 0;
            return true;
        }
        catch (Exception ex)
        {
            st.Fails++;
            st.Error = ex.GetType().Name + ": " + ex.Message;
            if (st.Fails >= 3)
            {
                // Unscaled time keeps the pause running even while the game's time scale is zero.
                st.RetryAt = Time.unscaledTime + 60f;
                Plugin.L.LogError($"[guard] {app} paused for 60s after repeated errors: {ex}");
            }
            else Plugin.L.LogWarning($"[guard] {app} failed ({st.Fails}/3): {ex}");
            // Passes retrying as true only on the first two failures, so the card says it is
            // retrying; the third failure switches to the pause wording.
            Broken(content, app, st.Error, retrying: st.Fails < 3);
            return false;
        }
    }

    public static string Status(string app)
    {
        State st;
        // An app that has never run has no state and reports OK.
        if (!_states.TryGetValue(app, out st) || st.Fails == 0) return "OK";
        return st.Fails >= 3 ? "PAUSED" : "ERRORS";
    }

    static void Broken(RectTransform content, string app, string err, bool retrying)
    {
        // Any exception is swallowed, because Broken is called from Run's catch block and a second
        // throw there would escape Run.
        try
        {
            var c = Apps.Card(content);
            UiKit.Text(c, $"<color={UiKit.RedHex}><b>{app} NEEDS AN UPDATE</b></color>", 16, UiKit.TextMain, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Text(c, retrying ? "Something in the game changed. Retrying..." :
                "A game patch probably changed something this app reads. It will retry in a minute; the other apps still work.",
                13, UiKit.TextDim, TMPro.TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(err))
                UiKit.Text(c, $"<size=80%><color={UiKit.MutedHex}>{Trim(err, 140)}</color></size>", 12, UiKit.TextDim, TMPro.TextAlignmentOptions.TopLeft);
        }
        catch {}
    }
    /// <summary>
    /// For example, a 200-character error keeps its first 140 characters plus "...".
    /// </summary>
    static string Trim(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "...";
}

// --- self-test: probes every reader and logs the results
internal static class SystemCheck
{
    public static bool Ran;
    public static readonly List<(string Name, bool Ok, string Detail)> Results = new List<(string, bool, string)>();
    public static void Run()
    {
        // Each run replaces the previous results.
        Results.Clear();
        Probe("Quests", () => $"{S.Get<QuestManager>()._activeQuests.Count} active");
        Probe("Quest HUD", () => { if (Object.FindObjectOfType(Il2CppType.Of<ActiveJournalEntriesUi>()) == null) throw new Exception("not found"); return "found"; });
        Probe("Venues", () => $"{S.Get<VenueManager>()._venues.Length} venues");
        Probe("Shopping list", () => $"{S.Get<ShoppingListManager>().ShoppingList.Count} items");
        Probe("Market", () => $"{S.Get<EconomyManager>().Vendors.Length} vendors");
        Probe("Travel", () => $"{S.Get<TravelUnlockManager>()._unlockedLocations.Count} areas unlocked");
        Probe("Leaderboard", () => $"{S.Get<AiOwnerManager>().GetOwnersRank().Count} owners");
        Probe("Greenhouses", () => $"{S.Get<GreenhouseManager>().Greenhouses.Length} greenhouses");
        Probe("Camera", () => { if (Camera.main == null || Camera.main.GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>() == null) throw new Exception("no camera fx"); return "post-processing ok"; });
        Probe("Navigation", () => { if (S.Get<NavigationManager>() == null) throw new Exception("missing"); return "compass ok"; });
        Probe("Photos", () => S.Get<PhotoModeManager>().GetDirectoryPath());
        Ran = true;
        int bad = Results.FindAll(r => !r.Ok).Count;
        Plugin.L.LogInfo($"[selfcheck] {Results.Count - bad}/{Results.Count} systems OK" +
            (bad > 0 ? " — failing: " + string.Join(", ", Results.FindAll(r => !r.Ok).ConvertAll(r => r.Name + " (" + r.Detail + ")")) : ""));
    }
    static void Probe(string name, Func<string> probe)
    {
        // A probe that returns null is recorded as "ok". A NullReferenceException anywhere in the
        // probe's chain is shown as "not available" rather than as its message.
        try { Results.Add((name, true, probe() ?? "ok")); }
        catch (Exception ex) { Results.Add((name, false, ex.GetType().Name == "NullReferenceException" ? "not available" : ex.Message)); }
    }
}
