using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class HackTests
    {
        /// <summary>
        /// BreachApp looks the shop up once per process; a test process starts the plug-in many times, so the
        /// lookup is made fresh as in a new process.
        /// </summary>
        internal static void LookAgain() => typeof(BreachApp).GetField("_looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        /// <summary>Taps the tree node whose price (or OWNED) label is label: its rim sits at the label's x.</summary>
        static void TapNode(string label)
        {
            var l = StandIn.FindVisible(label).GetComponent<RectTransform>();
            var rim = Enumerable.Range(0, l.parent.childCount).Select(i => l.parent.GetChild(i).gameObject)
                .Single(g => g.name == "Rim" && g.GetComponent<RectTransform>().anchoredPosition.x == l.anchoredPosition.x
                             && g.GetComponent<RectTransform>().anchoredPosition.y > l.anchoredPosition.y
                             && g.GetComponent<RectTransform>().anchoredPosition.y < l.anchoredPosition.y + 60);
            Assert.True(StandIn.Tap(rim));
            StandIn.Frame(); StandIn.Frame();
        }

        static int Dollars => Nivalis.Singleton<Nivalis.PlayerManager>.Instance.LocalPlayer.Inventory.Money / 100;

        [Fact]
        public void HacksShopBuysThroughTheSecondPlugin()
        {
            // Without the second plug-in (it can't be unloaded, so this holds only until something loads it).
            Assert.False(AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "XenoBreach"),
                "XenoBreach is already loaded in this test process; the without-case needs it absent");
            LookAgain();
            Host.Start();
            RadioTests.Open("HACKS");
            string screen = Host.Screen();
            Assert.Contains("NOT INSTALLED", screen);
            Assert.Contains("SKILL TREE", screen);

            // With it loaded, as the loader loads it beside this one.
            Assembly.Load("XenoBreach");
            LookAgain();
            Host.Start();
            RadioTests.Open("HACKS");
            screen = Host.Screen();
            Assert.DoesNotContain("NOT INSTALLED", screen);
            Assert.Contains("0/7 INSTALLED", screen);
            foreach (var price in new[] { "$500", "$1,500", "$800", "$2,000", "$600", "$1,800", "$5,000" }) Assert.Contains(price, screen);
            // The second plug-in's save data: dirty bank, today's wash and its log, the burned key.
            Assert.Contains("DIRTY  $1,843", screen);
            Assert.Contains("Washed today $54  ->  $46 clean", screen);
            Assert.Contains("Raid at Sunset Pizzeria: $610 seized", screen);
            Assert.Contains("ACCESS KEY BURNED", screen);

            // NEW KEY, tapped twice, pays for the key and the card goes.
            int before = Dollars;
            Host.Tap("NEW KEY  $1,000");
            Assert.Equal(before, Dollars);
            Host.Tap("TAP TO PAY $1,000");
            Assert.Equal(before - 1000, Dollars);
            Assert.DoesNotContain("ACCESS KEY BURNED", Host.Screen());

            // Two taps on the selected affordable node (Scan Mode, $500) buy it.
            before = Dollars;
            TapNode("$500");
            Assert.Contains("Scan Mode", Host.Screen());
            Host.Tap("UNLOCK  $500");
            Assert.Equal(before, Dollars);
            Host.Tap("TAP TO PAY $500");
            Assert.Equal(before - 500, Dollars);
            Assert.True(BreachApp.Celebrating);
            StandIn.Run(0.3f);
            screen = Host.Screen();
            Assert.Contains("UNLOCKED!", screen);
            Assert.Contains("OWNED", screen);
            Assert.Contains("1/7 INSTALLED", screen);
            Assert.Contains(Notify.Recent, n => n.Title == "NIVALIS HACKS" && n.Body == "Scan Mode installed.");

            // A node whose prerequisite is missing is locked: no buy button.
            TapNode("$2,000");
            Assert.Contains("Ghost Protocol", Host.Screen());
            Host.Tap("LOCKED");
            Host.Tap("LOCKED");
            Assert.Equal(before - 500, Dollars);

            // Short of money: the shop refuses and the phone shows its answer.
            Nivalis.Singleton<Nivalis.PlayerManager>.Instance.LocalPlayer.Inventory.Money = 100_00;
            StandIn.Run(3f, 0.5f);
            TapNode("$600");
            Host.Tap("UNLOCK  $600");
            Host.Tap("TAP TO PAY $600");
            Assert.Equal(100, Dollars);
            Assert.Contains(Notify.Recent, n => n.Title == "PURCHASE FAILED" && n.Body == "Vending Rewire costs $600; you have $100.");
            Assert.Contains("UNLOCK  $600", Host.Screen());
        }
    }
}
