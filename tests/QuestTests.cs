/*
 * Exercises the QUESTS page and its pins. Each save owner gets up to three phone pins, stored one
 * quest id per line in a file named after the owner. Pinned quests are listed ahead of game-pinned
 * ones and shown as step cards in the overlay once the phone is away. Completing a quest drops it
 * from the pins, and loading a save with another owner id switches to that owner's file.
 */
using System.IO;
using System.Linq;
using Nivalis;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class QuestTests
    {
        static string PinsFile(string owner) => Path.Combine(Host.ConfigDir, "com.zenrobex.nivalisphone.pins." + owner + ".txt");

        // The PIN chip beside a quest's title on the quests page.
        static void Pin(string title)
        {
            // The title's grandparent is the quest's header row, which holds the Pin chip.
            var head = StandIn.FindVisible(title).transform.parent.parent;
            Assert.True(StandIn.Tap(head.Find("Pin").gameObject));
            StandIn.Frame(); StandIn.Frame(); StandIn.Run(0.3f);
        }

        /// <summary>
        /// Cuts the screen text from the last QUESTS, so the home grid's QUESTS label and anything
        /// before it don't count.
        /// </summary>
        static string Page() { var s = Host.Screen(); return s.Substring(s.LastIndexOf("QUESTS")); }

        [Fact]
        public void QuestsListPinUpToThreePerOwnerAndShowOnScreen()
        {
            Host.Start();
            Host.Open("QUESTS");
            string page = Page();
            Assert.Contains("Grand Opening", page);
            Assert.Contains("Serve meals at Noodle Nook", page);
            Assert.Contains("3/10", page);
            Assert.Contains("Meet Rosa at the Old Town Deli", page);
            Assert.DoesNotContain("City Permit", page);                // hidden by the game

            Pin("Fresh Catch");
            Pin("Old Friends");
            page = Page();
            // phone pins lead, ahead of the game-pinned Grand Opening
            Assert.True(page.IndexOf("Fresh Catch") < page.IndexOf("Old Friends") && page.IndexOf("Old Friends") < page.IndexOf("Grand Opening"), page);
            Assert.Contains("PIN 2", page);
            // The file keeps the pins in the order they were made.
            Assert.Equal(new[] { "q-fresh-catch", "q-old-friends" }, File.ReadAllLines(PinsFile("save-alex-01")));

            Pin("Grand Opening");
            // A fourth quest shown after three pins can't be pinned: the page shows FULL, the tap
            // shows PIN LIMIT, and the file stays at three lines.
            QuestManager.Instance.Find("q-city-permit").Hidden = false;   // a fourth quest shows up
            StandIn.Run(2f);
            Assert.Contains("FULL", Page());
            Pin("City Permit");
            StandIn.Run(0.3f);
            Assert.Contains("PIN LIMIT", Host.Screen());
            Assert.Equal(3, File.ReadAllLines(PinsFile("save-alex-01")).Length);

            // phone away: the pinned quests' cards in the overlay
            Host.Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(2f);
            string s = Host.Screen();
            Assert.Contains("> Buy egg noodles at the harbor", s);
            Assert.Contains("> Meet Rosa at the Old Town Deli", s);
            Assert.Contains("> Serve meals at Noodle Nook", s);
            // City Permit was refused a pin, so its step gets no card.
            Assert.DoesNotContain("> Wait for the permit", s);
            Assert.Contains("RESTOCK NEEDED\nNOODLE NOOK  2 items low", s);   // the stack's restock card

            // a finished quest drops out of the pins
            QuestManager.Instance.Complete(QuestManager.Instance.Find("q-fresh-catch").Quest);
            StandIn.Run(2f);
            Assert.Equal(new[] { "q-old-friends", "q-grand-opening" }, File.ReadAllLines(PinsFile("save-alex-01")));
            Assert.DoesNotContain("> Buy egg noodles at the harbor", Host.Screen());

            // another save owner: that owner's pins
            string save = Path.Combine(Path.GetDirectoryName(typeof(SampleSave).Assembly.Location), "SampleSave");
            string other = Directory.CreateTempSubdirectory("nivalis-save-").FullName;
            File.Copy(Path.Combine(save, "business.json"), Path.Combine(other, "business.json"));
            // A copy of the sample save whose world.json carries another owner id, with that
            // owner's pin file written beforehand, so the load shows only its one pin.
            File.WriteAllText(Path.Combine(other, "world.json"), File.ReadAllText(Path.Combine(save, "world.json")).Replace("save-alex-01", "save-bo-02"));
            File.WriteAllLines(PinsFile("save-bo-02"), new[] { "q-fresh-catch" });
            SampleSave.Unload();
            StandIn.Run(1f);
            SampleSave.Load(other);
            StandIn.Run(2f);
            s = Host.Screen();
            Assert.Contains("> Buy egg noodles at the harbor", s);
            Assert.DoesNotContain("> Meet Rosa at the Old Town Deli", s);
            Assert.DoesNotContain("> Serve meals at Noodle Nook", s);
            Directory.Delete(other, true);
        }
    }
}
