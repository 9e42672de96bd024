// The host's part for the tests, as example/Program.cs does it: a config folder of its own, Plugin.Load,
// the frame loop and the sample save.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("NivalisPhone.Tests.HacksFirst", "NivalisPhone.Tests")]

namespace NivalisPhone.Tests
{
    /// <summary>The HACKS test runs first: its without-XenoBreach case needs the assembly not yet loaded.</summary>
    public class HacksFirst : ITestCollectionOrderer
    {
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(
            System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections)
            => System.Linq.Enumerable.OrderBy(collections, c => c.DisplayName.Contains(nameof(HackTests)) ? 0 : 1);
    }

    internal static class Host
    {
        public static string ConfigDir;

        /// <summary>The media helper's stand-in goes on PATH before the first Plugin.Load, as the start command puts it.</summary>
        static Host() => Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Here(), "..", "stubs", "bin"))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        static string Here([System.Runtime.CompilerServices.CallerFilePath] string f = "") => Path.GetDirectoryName(f);

        /// <summary>Starts the plug-in as the loader does; with a save, the game counts as ready.</summary>
        public static void Start(bool save = true, string configDir = null)
        {
            StandIn.Reset();
            PhoneUI.IsOpen = false;  // a new process starts with the phone put away
            Nivalis.SampleSave.Unload();
            new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            // A new process: PhotoApp reads the game's filter LUTs afresh (the old ones went with the old engine).
            const System.Reflection.BindingFlags st = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            var filters = (System.Collections.IList)typeof(PhotoApp).GetField("_filters", st).GetValue(null);
            while (filters.Count > 1) filters.RemoveAt(1);
            typeof(PhotoApp).GetField("_filtersLoaded", st).SetValue(null, false);
            ConfigDir = configDir ?? Directory.CreateTempSubdirectory("nivalis-test-").FullName;
            BepInEx.Paths.ConfigPath = ConfigDir;
            new Plugin().Load();
            StandIn.Frame();
            if (save) Nivalis.SampleSave.Load();
            StandIn.Run(1f);   // past PhoneUI's 0.5 s readiness poll, so the session has started
        }

        public static void Key(Key k) { StandIn.Press(k); StandIn.Frame(); }

        public static void Tap(string label)
        {
            Assert.True(StandIn.Tap(label), $"nothing labelled '{label}' on screen:\n{StandIn.Screen()}");
            StandIn.Frame();
            StandIn.Frame();
        }

        public static string Screen() => StandIn.Screen();

        /// <summary>Opens the phone and unlocks it to the home screen.</summary>
        public static void Home()
        {
            Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(0.5f);
            if (Screen().Contains("CLICK TO UNLOCK")) { Tap("CLICK TO UNLOCK"); StandIn.Run(0.5f); }
        }

        public static void Open(string app) { Home(); Tap(app); StandIn.Run(0.3f); }
    }
}
