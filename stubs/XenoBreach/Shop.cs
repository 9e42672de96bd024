// Stands in for the second plug-in XenoBreach: its upgrade shop (a small skill tree bought with the
// player's money), and its dirty-money bank (which a host fills; nothing is washed here), as the phone reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.InventorySystem;

namespace XenoBreach
{
    public static class Shop
    {
        // id|section|name|desc|price|needs|needs2|x|y|branch (price in dollars; x is the lane, y the rank)
        private static readonly string[] Tree =
        {
            "scan|SCAN|Scan Mode|Hold right mouse to see cameras, drones and people through walls.|500|||1.5|0|0",
            "scan2|SCAN|Deep Scan|Scan tags show what each target carries.|1500|scan||1.5|1|0",
            "worm|VIRUS|Camera Worm|Plant a virus that kills a camera for the night.|800|||3.5|0|1",
            "ghost|VIRUS|Ghost Protocol|Getting caught seizes 10% of the stash instead of 25%.|2000|worm||3.5|1|1",
            "wire|WIRING|Vending Rewire|Reroute a vending machine's power to its payment port.|600|||5.5|0|3",
            "mule|WIRING|Money Mule|The cleaners keep 8% instead of 15%.|1800|wire||5.5|1|3",
            "root|CAPSTONE|Root Access|Every breach runs twice as long before the trace.|5000|scan2|ghost|3.5|2|4",
        };
        private const int Cents = 100;

        private static readonly HashSet<string> Owned = new();

        /// <summary>Dirty money in cents; a host adds what the player stole.</summary>
        public static int Dirty;
        /// <summary>Dollars stolen today, cameras killed: set by a host.</summary>
        public static int StolenToday, CamsKilled;

        private static string[] Row(string id) => Tree.Select(r => r.Split('|')).FirstOrDefault(p => p[0] == id);
        private static bool Has(string id) => string.IsNullOrEmpty(id) || Owned.Contains(id);

        private static string StateOf(string[] p) => Owned.Contains(p[0]) ? "owned" : Has(p[5]) && Has(p[6]) ? "buy" : "locked";

        public static string[] Catalog() => Tree.Select(r => r.Split('|'))
            .Select(p => string.Join("|", p.Take(5).Append(StateOf(p)).Concat(p.Skip(5)))).ToArray();

        /// <summary>owned|total|stolen|dirty|camsKilled|keyBurned|skimUsed|skimCap</summary>
        public static string StatsLine() => string.Join("|", Owned.Count, Tree.Length, StolenToday, Dirty, CamsKilled, 0, StolenToday, 600);

        /// <summary>[0] dirty bank|washed today|clean today (cents), then the log: this stand-in washes nothing.</summary>
        public static string[] WashInfo() => new[] { $"{Dirty}|0|0" };

        /// <summary>No venue is raided or washing here: nothing to report for any venue.</summary>
        public static string VenueStatus(string venueKey) => null;

        public static string VenueWash(string venueKey) => null;

        /// <summary>Answers OK|message, or code|message when the buy is refused.</summary>
        public static string Buy(string id)
        {
            var p = Row(id);
            if (p == null) return "UNKNOWN|No upgrade called " + id + ".";
            if (Owned.Contains(id)) return "OWNED|" + p[2] + " is already installed.";
            foreach (var need in new[] { p[5], p[6] })
                if (!Has(need)) return "LOCKED|Install " + Row(need)[2] + " first.";
            var inv = Inventory();
            if (inv == null) return "NOSAVE|Load a save first.";
            int cost = int.Parse(p[4]) * Cents;
            if (inv.Money < cost || !inv.TakeMoney(cost)) return $"FUNDS|{p[2]} costs ${cost / Cents:N0}; you have ${inv.Money / (float)Cents:N0}.";
            Owned.Add(id);
            return "OK|" + p[2] + " installed.";
        }

        private static PlayerInventory Inventory()
            => Singleton<PlayerManager>.InstanceExist() ? Singleton<PlayerManager>.Instance.LocalPlayer?.Inventory : null;
    }
}
