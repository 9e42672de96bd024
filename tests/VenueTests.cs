/*
 * Checks the VENUES app against game data: the owned venues listed by lifetime profit, a banner
 * and a raid band from outside hooks, then one venue's page of level goals and seven-day receipt
 * stats, and its button that switches the game's own menu to that venue.
 */
using System.Linq;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI.InGameMenu;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class VenueTests
    {
        [Fact]
        public void VenuesListOwnedProfitsAndThePageShowsGoalsStatsAndOpensTheGame()
        {
            System.Reflection.Assembly.Load("XenoBreach");   // the second plug-in, as the example host loads it
            HackTests.LookAgain();
            Host.Start();
            var vm = VenueManager.Instance;
            int today = Nivalis.TimeOfDayManager.GameplayGameDay;
            // Lifetime profit sums each day's profits from day 0 through today inclusive, so today
            // = 3 adds four days, then divides by 100 to match the N2 figure shown.
            float Life(Venue v) => Enumerable.Range(0, today + 1).Sum(d => vm.GetRuntimeData(v).Finances.GetProfitsForDay(d)) / 100f;
            PhoneApi.VenueBanner = "HEALTH INSPECTION TODAY";
            try
            {
                Host.Open("VENUES");
                string list = Host.Screen();
                Assert.Contains("HEALTH INSPECTION TODAY", list);
                var owned = vm._venues.ToArray().Where(v => v.PlayerOwned).OrderByDescending(Life).ToList();
                int at = 0;
                foreach (var v in owned)
                {
                    // Each name is searched from the previous match onward and must sit after it,
                    // so the screen order matches the profit order.
                    int i = list.IndexOf(v.GetName().ToUpper(), at);
                    Assert.True(i > at, v.GetName() + " missing or out of order:\n" + list);
                    at = i;
                    Assert.Contains(Life(v).ToString("N2"), list.Substring(i));
                }
                Assert.DoesNotContain("GOLDEN DRAGON", list);   // a rival's venue
                // the second plug-in's raid on a venue, as a band on its card
                Assert.Matches("SUNSET PIZZERIA\n(.*\n){0,2}RAIDED TODAY", list);
                // Exactly one card carries the raid band, not every venue.
                Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(list, "RAIDED TODAY").Count);
            }
            finally { PhoneApi.VenueBanner = null; }

            var nook = vm._venues.ToArray().First(v => v.GetName() == "Noodle Nook");
            var rt = vm.GetRuntimeData(nook);
            Host.Tap("NOODLE NOOK");
            string page = Host.Screen();
            // next-level goals as the game's levelling panel made them (its wording, not the fallback's)
            Assert.Contains("Serve meals", page);
            Assert.Contains($"{rt.MealsServed}/{rt.NextLevelData.mealsServed}", page);
            Assert.Contains("Hire staff", page);
            Assert.Contains($"Staff {rt.staff.Count}/{rt.StaffLimit}", page);
            // stats from the receipts: the week's meals and money, the busiest hour
            var sales = ((BaseReceiptList)nook.Receipts)._backingList.ToArray().OfType<RestaurantReceipt>()
                .Where(r => r.Time.GameplayGameDay > today - 7).ToList();
            // Only receipts with a day above today - 7 count, so today 10 keeps days 4 to 10,
            // seven days.
            Assert.Contains("MEALS · 7D\n" + sales.Sum(s => s.Count), page);
            Assert.Contains("SALES · 7D\n" + (sales.Sum(s => s.Amount) / 100f).ToString("N0"), page);
            // Counts are summed per clock hour and the largest wins; on a tie the stable sort
            // keeps the hour met first in the receipt list.
            int busiest = sales.GroupBy(s => s.Time.ClockHour).OrderByDescending(g => g.Sum(s => s.Count)).First().Key;
            Assert.Contains($"Busiest hour {busiest:00}:00", page);
            Assert.Contains("Spicy Ramen", page);
            Assert.Contains("WASHED $54 OF DIRTY MONEY TODAY", page);

            Host.Tap("<  ALL VENUES");
            Assert.Contains("YOUR VENUES", Host.Screen());
            Host.Tap("NOODLE NOOK");
            Host.Tap("OPEN IN GAME");
            StandIn.Run(1f);
            var menu = InGameMenuUi.Instance;
            // The tap opens the game's menu on its venues tab with the same Venue object selected.
            Assert.Equal(InGameMenuTab.VenuesTab, menu.CurrentTab);
            Assert.Same(nook, menu.venueSelectionPanel.SelectedVenue);
            Assert.DoesNotContain("OPEN IN GAME", Host.Screen());
        }
    }
}
