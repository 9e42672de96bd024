using System.IO;
using System.Linq;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NivalisPhone.Tests
{
    public class SettingsTests
    {
        // Each arrow row: its label, the key it writes in the settings file, and the arrow pressed.
        static readonly (string label, string key, int dir)[] Cycles =
        {
            ("Open / close key", "ToggleKey", 1), ("Theme", "Theme", 1), ("App icons", "IconStyle", 1),
            ("Home wallpaper", "Wallpaper", 1), ("Darken wallpaper", "WallpaperDim", 1), ("Themed dialogue box", "DialogueStyle", 1),
            ("Price per week", "WeeklyPrice", 1), ("Days to pay", "GraceDays", 1), ("Phone size", "PhoneScale", 1),
            ("Screen glass", "GlassStrength", 1), ("Filter on whole game", "WorldFilter", 1), ("Filter strength", "WorldFilterStrength", -1),
        };
        static readonly (string label, string key)[] Toggles =
        {
            ("Lock screen", "LockScreen"), ("Tap sounds", "TapSounds"), ("Theme the game's HUD", "HudTheme"),
            ("XENO Radio song info", "ShowSongInfo"), ("Weekly phone bill", "Enabled"), ("Notifications (pop-ups)", "Notifications"),
            ("Restock alert on lock screen", "RestockAlerts"), ("Harvest alert on lock screen", "HarvestAlerts"),
            ("Pinned quests on screen", "PinnedOverlay"), ("Hide the game's quest list", "HideQuestHud"),
        };

        static GameObject Row(string label) =>
            Object.FindObjectsOfType<TMPro.TMP_Text>().Last(t => t.text == label).transform.parent.gameObject;

        static string Shown(string label) =>
            string.Join(" ", Row(label).GetComponentsInChildren<TMPro.TMP_Text>().Skip(1).Select(t => t.text));

        static string FileValue(string key) =>
            File.ReadAllLines(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg")).Single(l => l.StartsWith(key + " = "));

        static void Click(GameObject go) { Assert.True(StandIn.Tap(go)); StandIn.Frame(); StandIn.Frame(); }

        [Fact]
        public void RowsPersistAcrossLoadsAndTheCheckAndGuardReport()
        {
            Host.Start();
            string dir = Host.ConfigDir;
            Host.Open("SETTINGS");
            var shown = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var (label, key, dir1) in Cycles)
            {
                string before = Shown(label), inFile = FileValue(key);
                Color gold = Row(label).GetComponentsInChildren<TMPro.TMP_Text>()[2].color;
                Click(Row(label).GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.name == "Arrow").ElementAt(dir1 > 0 ? 1 : 0).gameObject);
                shown[label] = Shown(label);
                Assert.NotEqual(before, shown[label]);
                Assert.NotEqual(inFile, FileValue(key));
                // The theme row rebuilds the screens in the new theme's colours.
                if (key == "Theme") Assert.NotEqual(gold, Row(label).GetComponentsInChildren<TMPro.TMP_Text>()[2].color);
            }
            foreach (var (label, key) in Toggles)
            {
                string before = Shown(label), inFile = FileValue(key);
                Click(Row(label));
                shown[label] = Shown(label);
                Assert.NotEqual(before, shown[label]);
                Assert.NotEqual(inFile, FileValue(key));
            }
            Assert.Equal(Key.F7, Plugin.ToggleKey.Value);

            // The system check: each probe with its detail from the game state; a missing system fails.
            string screen = Host.Screen();
            Assert.Contains($"OK  Venues  {VenueManager.Instance._venues.Length} venues", screen);
            Assert.Contains($"OK  Greenhouses  {GreenhouseManager.Instance.Greenhouses.Length} greenhouses", screen);
            VenueManager.DestroyInstance();
            Host.Tap("RUN CHECK AGAIN");
            Assert.Contains("FAIL  Venues  not available", Host.Screen());
            Assert.DoesNotContain("VENUES app", Host.Screen());

            // An app whose build throws shows the card; after three throws in a row it is paused.
            Click(GameObject.Find("HomeKey"));
            Host.Tap("VENUES");
            Assert.Contains("VENUES NEEDS AN UPDATE", Host.Screen());
            Assert.Contains("Retrying", Host.Screen());
            StandIn.Run(7f, 0.5f);
            Assert.Contains("retry in a minute", Host.Screen());
            Click(GameObject.Find("HomeKey"));
            Host.Tap("SETTINGS");
            Assert.Contains("PAUSED  VENUES app", Host.Screen());

            // A new load of the plug-in reads the changed values (the key is now F7, no lock screen).
            Host.Start(configDir: dir);
            Host.Key(Key.F7);
            StandIn.Run(0.5f);
            Host.Tap("SETTINGS");
            foreach (var label in shown.Keys) Assert.Equal(shown[label], Shown(label));

            // With the venues back, the paused app builds again once its minute is up (the clock restarted with the new load).
            Click(GameObject.Find("HomeKey"));
            StandIn.Run(80f, 2f);
            Host.Tap("VENUES");
            Assert.DoesNotContain("NEEDS AN UPDATE", Host.Screen());
            Assert.Equal("OK", Guard.Status("VENUES"));
        }
    }
}
