/*
 * Follows one note through the NOTEPAD app. It is typed while movement input is off, saved to the
 * notes file in the config folder, and reread from that file after a fresh load. It is then edited
 * with backspace and Esc, deleted with a confirm tap, and held to the 2000-character cap. Forget
 * clears the app's static note cache before each Start, so the notes come from the file.
 */
using System.IO;
using System.Reflection;
using Nivalis;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class NotepadTests
    {
        static string NotesFile => Path.Combine(Host.ConfigDir, "NivalisPhone_notepad.txt");

        /// <summary>A new process: the notes read into memory by an earlier load are gone.</summary>
        static void Forget() =>
            typeof(Plugin).Assembly.GetType("NivalisPhone.NotepadApp").GetField("_notes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void TypedNoteIsListedSavedReloadedAndDeleted()
        {
            Forget();
            Host.Start();
            string dir = Host.ConfigDir;
            // Typing must turn gameplay movement off so keys don't walk the player; DONE and Esc
            // turn it back on.
            var move = PlayerInputManager.Instance.Input.m_GameplayControls_Move;
            Host.Open("NOTEPAD");
            Assert.True(move.enabled);
            Host.Tap("NEW NOTE");
            Assert.False(move.enabled);
            StandIn.Type("Buy Eggs!\nand flour 2");
            StandIn.Run(1f);
            Assert.Contains("Buy Eggs!\nand flour 2", Host.Screen());
            Host.Tap("DONE");
            Assert.True(move.enabled);
            string screen = Host.Screen();
            var clock = TimeOfDayManager.Instance;
            Assert.Contains("Buy Eggs!", screen);
            Assert.Contains("and flour 2", screen);
            Assert.Contains($"DAY {clock.Day} · {TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}", screen);
            Assert.Contains("Buy Eggs!\nand flour 2", File.ReadAllText(NotesFile));

            // A new load of the plug-in lists it from the file, with a long note added to the file meanwhile.
            Forget();
            // Adds a 1995-character record in the file's own layout while the notes are forgotten,
            // so the next load must parse it.
            File.AppendAllText(NotesFile, "1|DAY 3 · 08:15\n" + new string('a', 1995) + "\n␞\n");
            Host.Start(configDir: dir);
            Host.Open("NOTEPAD");
            Assert.Contains("Buy Eggs!", Host.Screen());

            // Backspace and Esc: Esc saves and closes.
            Host.Tap("Buy Eggs!");
            // Two backspaces remove "2" and the space, so "and flour 2" becomes "and flour3".
            StandIn.Type("\b\b3");
            StandIn.Run(0.2f);
            Host.Key(UnityEngine.InputSystem.Key.Escape);
            StandIn.Run(0.2f);
            Assert.Contains("and flour3", Host.Screen());
            Assert.True(PhoneUI.IsOpen);

            // DELETE takes two taps.
            Host.Tap("Buy Eggs!");
            Host.Tap("DELETE");
            Assert.Contains("Buy Eggs!", Host.Screen());
            Host.Tap("SURE?");
            Assert.DoesNotContain("Buy Eggs!", Host.Screen());
            Assert.DoesNotContain("Buy Eggs!", File.ReadAllText(NotesFile));
            Assert.True(move.enabled);

            // Text stops at 2000 characters.
            Host.Tap(new string('a', 40) + "...");
            StandIn.Type("bbbbbbbbbb");
            StandIn.Run(0.4f, 1f / 60f);
            Host.Tap("DONE");
            Assert.Contains(new string('a', 1995) + "bbbbb\n", File.ReadAllText(NotesFile));
        }
    }
}
