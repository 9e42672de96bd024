using System.Linq;
using System.Reflection;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class NotifyTests
    {
        static RuntimeQuest AddQuest(string id, string title) =>
            QuestManager.Instance.Add(new RuntimeQuest { Quest = new Quest { name = id, Guid = id, Title = title }, QuestNumber = 9 });

        [Fact]
        public void WatcherAndRecapPostNotesBadgesAndToasts()
        {
            Host.Start();
            // the watchers' cadence timers and cooldowns are static and outlive a save in the process: start them as a new process would
            const BindingFlags st = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(Watcher).GetField("_next", st).SetValue(null, 0f);
            typeof(Extras).GetField("_staffNext", st).SetValue(null, 0f);
            ((System.Collections.IDictionary)typeof(Watcher).GetField("_cooldown", st).GetValue(null)).Clear();
            StandIn.Run(2f, 0.1f);      // the first reading only records
            Assert.Empty(Notify.Recent);

            var vm = VenueManager.Instance;
            var cafe = vm._venues.ToArray().First(v => v.GetName() == "Bean There Cafe");
            var beans = Nivalis.Economy.EconomyManager.Instance.itemTypes.ToArray().First(i => i.Name == "Coffee Beans");
            vm.GetRuntimeData(cafe).SetStock(beans, 2);
            var basil = GreenhouseManager.Instance.Greenhouses[0].RuntimeData.Modules.backingList.ToArray().Select(r => r.Value).First(m => m.PlantType?.Name == "Basil");
            basil.SetGrowth(1f);
            AddQuest("q-delivery", "Lost Delivery");
            StandIn.Run(7f, 0.1f);     // the watcher looks every 5 s
            Assert.Contains(Notify.Recent, n => n.Title == "RESTOCK NEEDED" && n.Body == "BEAN THERE CAFE is running low");
            Assert.Contains(Notify.Recent, n => n.Title == "HARVEST READY" && n.Body == "2 crops ready to pick");
            Assert.Contains(Notify.Recent, n => n.Title == "NEW QUEST" && n.Body == "Lost Delivery");
            Assert.Equal(1, Notify.Badge("QST"));

            // a toast while the phone is away, the notes on the lock screen, the badge on the grid
            Assert.Contains("RESTOCK NEEDED\nBEAN THERE CAFE is running low", Host.Screen());
            Host.Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(0.5f);
            Assert.Contains("NEW QUEST  14:30\nLost Delivery", Host.Screen());
            Host.Tap("CLICK TO UNLOCK");
            StandIn.Run(0.5f);
            Assert.Contains("1\nQUESTS", Host.Screen());

            // the day moves on: the recap of the day that ended
            int day = TimeOfDayManager.GameplayGameDay;
            float profit = vm._venues.ToArray().Where(v => v.PlayerOwned).Sum(v => vm.GetRuntimeData(v).Finances.GetProfitsForDay(day)) / 100f;
            TimeOfDayManager.Instance.Advance(600f);
            StandIn.Run(2f, 0.1f);
            Assert.Contains(Notify.Recent, n => n.Title == $"DAY {day} RECAP" && n.Body.StartsWith($"+${profit:N0} profit across your venues"));

            // Notifications off: the note is kept, but no toast is queued (phone away: toasts leave the queue a frame later)
            Host.Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(1f);
            Plugin.Notifications.Value = false;
            AddQuest("q-parts", "Spare Parts");
            for (int f = 0; f < 300 && Notify.Recent[0].Body != "Spare Parts"; f++) StandIn.Frame(0.05f);
            Assert.Equal("NEW QUEST", Notify.Recent[0].Title);
            Assert.DoesNotContain(Notify.Recent[0], Notify.Toasts);
            Assert.Equal(2, Notify.Badge("QST"));

            // staff happiness dropping below 30; a rival passing the player (seen twice before it counts)
            var sol = vm.GetRuntimeData(cafe).staff.backingList[0];
            sol.RuntimeData.WorkSatisfaction.Value = 0.2f;
            var milo = Nivalis.GhostSystem.Ai.AiOwnerManager.Instance.Owners.First(o => o.Name == "Milo Kress");
            milo.RankingPoints += 200f;
            StandIn.Run(22f, 0.25f);
            Assert.Contains(Notify.Recent, n => n.Title == "STAFF UNHAPPY" && n.Body.StartsWith("BEAN THERE CAFE: 20% happy"));
            Assert.Contains(Notify.Recent, n => n.Title == "DROPPED TO #3" && n.Body == "Milo Kress passed you");
        }
    }
}
