using Nivalis;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class ShoppingTests
    {
        [Fact]
        public void RestockListSearchAndTwoTapTravel()
        {
            Host.Start();
            Host.Open("SHOPPING");
            string s = Host.Screen();
            // Noodle Nook (no manager) is short 9 noodles and 7 eggs; Sunset Pizzeria has a manager
            Assert.Contains("NOODLE NOOK  2 ingredients low", s);
            Assert.Contains("1 managed venue hidden", s);
            Assert.DoesNotContain("SUNSET PIZZERIA", s);
            // cheapest reachable: eggs at the grocer with its 20% deal, noodles at the harbor (the deli's area is unvisited)
            Assert.Contains("Egg  Corner Grocer · 0.36\nx7", s);
            Assert.Contains("Egg Noodles  Harbor Fish & Noodle · 1.40\nx9", s);
            Assert.Contains("2 items · ~$15", s);

            // search: one letter from the keyboard lists nothing, a second from the on-screen keys does
            Host.Tap("SEARCH ANY ITEM...");
            Host.Key(UnityEngine.InputSystem.Key.E);
            StandIn.Run(0.2f);
            Assert.DoesNotContain("\nSEARCH  ", Host.Screen());
            Host.Tap("g");
            StandIn.Run(0.2f);
            s = Host.Screen();
            Assert.Contains("SEARCH  2 items", s);
            Assert.Contains("Egg\n0.36\nCorner Grocer · Downtown  (60 left)", s);
            Host.Key(UnityEngine.InputSystem.Key.Enter);        // done typing: the keys go, the query stays
            StandIn.Run(0.2f);
            Assert.Contains("SEARCH  2 items", Host.Screen());
            Host.Tap("X");
            StandIn.Run(0.2f);
            s = Host.Screen();
            Assert.Contains("SEARCH ANY ITEM...", s);            // cleared
            Assert.DoesNotContain("\nSEARCH  ", s);

            // the noodles' shop is in another area: first tap asks, second travels
            Host.Tap("Egg Noodles  Harbor Fish & Noodle · 1.40");
            StandIn.Run(0.3f);
            Assert.Contains("TAP AGAIN TO FAST TRAVEL", Host.Screen());
            Assert.Null(TravelManager.Instance.LastRequest);
            Host.Tap("Egg Noodles  Harbor Fish & Noodle · 1.40");
            StandIn.Run(2f);
            Assert.Equal("harbor-arrival", TravelManager.Instance.LastRequest?.name);
            Assert.False(PhoneUI.IsOpen);
            s = Host.Screen();
            Assert.Contains("WAYPOINT SET", s);                  // laid at the stall once the harbor loaded
            Assert.Contains("Harbor Fish & Noodle", s);
        }
    }
}
