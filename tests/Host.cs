// The host's part for the tests, as example/Program.cs does it: a config folder of its own, Plugin.Load,
// the frame loop and the sample save.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NivalisPhone.Tests
{
    internal static class Host
    {
        public static string ConfigDir;

        /// <summary>Starts the plug-in as the loader does; with a save, the game counts as ready.</summary>
        public static void Start(bool save = true, string configDir = null)
        {
            StandIn.Reset();
            PhoneUI.IsOpen = false;  // a new process starts with the phone put away
            Nivalis.SampleSave.Unload();
            new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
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
