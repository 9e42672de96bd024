/*
 * Drives the LUX app from closed to its first opening and through every game. It reads the app's
 * private fields by reflection to recompute each payout and compare it with the wallet, which
 * counts cents. Each game is entered from the lobby, bet on, and waited out with Until until its
 * spin or phase field settles. A bet the wallet can't cover and the opening text in MESSAGES are
 * checked last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nivalis;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class LuxTests
    {
        /// <summary>
        /// Looked up by name; F reads a static field of it, and G reads any field of any object.
        /// </summary>
        static readonly Type Lux = typeof(Plugin).Assembly.GetType("NivalisPhone.LuxApp");
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static object F(string name) => Lux.GetField(name, Flags).GetValue(null);
        static object G(object o, string name) => o.GetType().GetField(name, Flags).GetValue(o);
        static int Money => PlayerManager.Instance.LocalPlayer.Inventory.Money;

        static void Until(Func<bool> done, float max = 30f)
        {
            for (float t = 0; t < max && !done(); t += 0.1f) StandIn.Frame(0.1f);
            Assert.True(done());
        }

        // Blackjack points: ace 11 (or 1 while over 21), tens and faces 10.
        static int Points(List<int> cards)
        {
            int v = 0, aces = 0;
            // A card's value mod 13 is its rank: 0 is an ace (11), 9 to 12 count 10, the rest rank
            // plus one. Cards 0, 13, 8 give 11+11+9=31, and one ace dropping to 1 makes 21.
            foreach (int c in cards) { int r = c % 13; v += r == 0 ? 11 : r >= 9 ? 10 : r + 1; if (r == 0) aces++; }
            while (v > 21 && aces > 0) { v -= 10; aces--; }
            return v;
        }

        [Fact]
        public void OpensOnScheduleAndEveryGameTakesAndPaysFromTheWallet()
        {
            Host.Start();
            var clock = TimeOfDayManager.Instance;
            clock.SetTime(clock.Day, 6, 0);
            Host.Open("LUX");
            Assert.Contains("CLOSED", Host.Screen());
            Assert.DoesNotContain("BLACKJACK", Host.Screen());

            // At the opening of the day's first window the lobby shows and a text arrives.
            int s1 = (int)F("_s1");
            // The split treats the field as minutes after midnight, giving hours and then minutes.
            clock.SetTime(clock.Day, s1 / 60, s1 % 60);
            StandIn.Run(1.5f);
            string lobby = Host.Screen();
            foreach (var game in new[] { "BLACKJACK", "ROULETTE", "FRIDGE SLOTS", "PRODUCE CRATE", "BET" }) Assert.Contains(game, lobby);
            Assert.DoesNotContain("RACE", lobby.ToUpper());

            // Slots: the $10 bet leaves the wallet (money in cents), the draw's multiplier comes back.
            Host.Tap("FRIDGE SLOTS");
            int before = Money;
            Host.Tap("PULL");
            Assert.Equal(before - 1000, Money);
            Until(() => !(bool)F("_spinning"));
            var f = (int[])F("_final");
            var three = (float[])F("Three"); var two = (float[])F("Two");
            // Three alike pay three[symbol]; a pair that includes the first reel pays two[first];
            // a pair on reels 2 and 3 pays two[second]; otherwise 0. A multiplier of 2 on the $10
            // bet returns 2000 cents.
            float m = f[0] == f[1] && f[1] == f[2] ? three[f[0]] : f[0] == f[1] || f[0] == f[2] ? two[f[0]] : f[1] == f[2] ? two[f[1]] : 0f;
            Assert.Equal(before - 1000 + Mathf.RoundToInt(10 * m * 100), Money);

            // Roulette: $ on RED pays double on a red number.
            Host.Tap("LOBBY");
            Host.Tap("ROULETTE");
            Host.Tap("RED");
            int stake = (int)F("_chip");
            before = Money;
            Host.Tap("SPIN");
            Assert.Equal(before - stake * 100, Money);
            Until(() => !(bool)F("_rouSpin"));
            int n = (int)F("_rouResult");
            bool red = new[] { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 }.Contains(n);
            Assert.Equal(before - stake * 100 + (red ? 2 * stake * 100 : 0), Money);

            // Produce crate: the item drawn pays its multiple of the crate price.
            Host.Tap("LOBBY");
            Host.Tap("PRODUCE CRATE");
            before = Money;
            Host.Tap("OPEN CRATE");
            Assert.Equal(before - 1000, Money);
            Until(() => !(bool)F("_crateSpin"));
            float mult = (float)G(F("_crateWin"), "Mult");
            // The win is rounded to whole cents before it is turned back into cents: mult 1.234
            // gives 12.34 dollars, so 1234.
            Assert.Equal(before - 1000 + Mathf.RoundToInt(Mathf.Round(10 * mult * 100f) / 100f * 100), Money);

            // Blackjack: a $5 hand dealt, stood and settled against the dealer.
            Host.Tap("LOBBY");
            Host.Tap("BLACKJACK");
            Host.Tap("$5");
            before = Money;
            Host.Tap("DEAL  ·  $5");
            Assert.Equal(before - 500, Money);
            Until(() => F("_bp").ToString() is "You" or "Done");
            if (F("_bp").ToString() == "You") Host.Tap("STAND");
            Until(() => F("_bp").ToString() == "Done");
            var you = ((IEnumerable)F("_seats")).Cast<object>().Single(s => (bool)G(s, "IsYou"));
            var hand = ((IEnumerable)G(you, "Hands")).Cast<object>().Single();
            var mine = (List<int>)G(hand, "Cards");
            var dealer = (List<int>)F("_dealer");
            int v = Points(mine), dv = Points(dealer);
            bool bj = mine.Count == 2 && v == 21, dbj = dealer.Count == 2 && dv == 21;
            // A natural 21 pays 2.5 unless the dealer has one too, and a bust pays 0. Against a
            // dealer natural only a player natural pushes. Otherwise a dealer bust or a higher
            // total pays 2 and a tie pays 1. A 2.5 payout on $5 is 1250 cents.
            float pay = bj && !dbj ? 2.5f : v > 21 ? 0 : dbj ? (bj ? 1 : 0) : dv > 21 || v > dv ? 2 : v == dv ? 1 : 0;
            Assert.Equal(before - 500 + Mathf.RoundToInt(5 * pay * 100), Money);

            // A bet the wallet can't cover is refused with a notice, and nothing is taken.
            Host.Tap("LOBBY");
            Host.Tap("FRIDGE SLOTS");
            PlayerManager.Instance.LocalPlayer.Inventory.Money = 300;
            Host.Tap("PULL");
            Assert.Equal(300, Money);
            Assert.Contains("You need $10 on you. You have $3.", Host.Screen());

            // The opening text is in MESSAGES.
            Assert.True(StandIn.Tap(GameObject.Find("HomeKey"))); StandIn.Frame(); StandIn.Frame();
            Host.Tap("MESSAGES");
            Assert.Contains("LUX", Host.Screen());
            Assert.Contains(" open", Host.Screen());
        }
    }
}
