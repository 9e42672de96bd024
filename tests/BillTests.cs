/*
 * Drives the phone's bill through game days using one hosted game and one wallet, so every step
 * depends on the ones before it. A weekly charge is first taken automatically. The wallet is then
 * drained so a later bill goes unpaid, and one grace day after that the phone shows an overdue
 * banner and ad breaks. Paying from the phone clears the bill, writes it to the save file and
 * stops further breaks.
 */
using System.IO;
using System.Linq;
using Nivalis;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NivalisPhone.Tests
{
    public class BillTests
    {
        static Nivalis.InventorySystem.PlayerInventory Wallet => PlayerManager.Instance.LocalPlayer.Inventory;

        static string AdFrame() =>
            Object.FindObjectsOfType<RawImage>().FirstOrDefault(r => r.name == "Ad" && r.isActiveAndEnabled)?.texture?.name;

        /// <summary>
        /// Sets the clock to 9:00 on the given day, then lets StandIn run the game for two seconds
        /// so the plug-in sees the new day before anything is asserted.
        /// </summary>
        static void Day(int day) { TimeOfDayManager.Instance.SetTime(day, 9, 0); StandIn.Run(2f, 0.25f); }

        [Fact]
        public void WeeklyBillAutoPaysThenOverdueBillPlaysAdsUntilPaid()
        {
            Host.Start();
            Day(19);                                           // a week after the start marker (day 12)
            // Money is in cents, so the $150 bill is 15000, taken from the starting 248000 without
            // any tap.
            Assert.Equal(248000 - 15000, Wallet.Money);

            // 1000 cents is less than the 15000 charge, so the day-26 bill cannot be taken and
            // stays open into the grace day.
            Wallet.Money = 1000;
            Day(26);
            Day(27);                                           // one grace day later
            Host.Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(0.5f);
            string s = Host.Screen();
            Assert.Contains("ADS", s);
            Assert.Contains("PHONE BILL OVERDUE", s);
            Assert.Contains("Pay $150", s);
            // AdFrame gives the texture name of the active "Ad" image, or null when no ad is on
            // screen.
            Assert.StartsWith("Ad_", AdFrame());

            StandIn.Run(16f, 0.5f);                            // the 15 s break runs out
            Assert.Null(AdFrame());
            Wallet.Money = 100000;
            Tap("CLICK TO UNLOCK");
            Tap("XENO");
            Assert.Contains("ADS ON", Host.Screen());
            Tap("PAY $150 NOW");
            Assert.Equal(100000 - 15000, Wallet.Money);
            s = Host.Screen();
            Assert.Contains("All paid up.", s);
            Assert.DoesNotContain("ADS", s);
            // The last line of the bill save holds the bill's day, its status and its amount in
            // dollars, separated by pipes.
            Assert.EndsWith("27|PAID|150", File.ReadAllText(Path.Combine(Host.ConfigDir, "com.zenrobex.nivalisphone.bill.save-alex-01.txt")).Trim());
            StandIn.Run(160f, 1f);                             // past the time between breaks: none comes
            Assert.Null(AdFrame());

            Tap("PREVIEW AN AD BREAK");
            Assert.Contains("AD PREVIEW", Host.Screen());
            Assert.StartsWith("Ad_", AdFrame());
            StandIn.Run(16f, 0.5f);                            // let it end: Ads.Playing outlives the test
        }

        static void Tap(string label) { Host.Tap(label); StandIn.Run(0.5f); }
    }
}
