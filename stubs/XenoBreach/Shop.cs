// Stands in for the second plug-in XenoBreach: its upgrade shop (a small skill tree bought with the
// player's money, and a new access key once the old one burned), and its state for the save as the phone reads it:
// the dirty-money bank, today's theft, the raided and washing venues and the wash log. That state is its own save
// data, xenobreach.json in the game's save folder, read when a save is loaded; nothing is washed or raided here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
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
        private const int Cents = 100, SkimCap = 600, KeyPrice = 1000;

        private static readonly HashSet<string> Owned = new();

        /// <summary>Dirty money in cents.</summary>
        public static int Dirty;
        /// <summary>Dollars stolen today, cameras killed.</summary>
        public static int StolenToday, CamsKilled;
        private static int _skimUsed, _day;
        private static bool _keyBurned;
        /// <summary>Per venue key: raided today, cents washed today.</summary>
        private static readonly Dictionary<string, (bool raided, int washed)> Venues = new();
        private static readonly List<string> Log = new();
        private static PlayerManager _save;

        /// <summary>Reads this plug-in's data for the save the game has loaded, once per load.</summary>
        private static void Sync()
        {
            var save = Singleton<PlayerManager>.InstanceExist() ? Singleton<PlayerManager>.Instance : null;
            if (save == _save) return;
            _save = save;
            Dirty = StolenToday = CamsKilled = _skimUsed = _day = 0;
            _keyBurned = false;
            Venues.Clear();
            Log.Clear();
            string file = SampleSave.Folder == null ? null : Path.Combine(SampleSave.Folder, "xenobreach.json");
            if (save == null || !File.Exists(file)) return;
            var j = JsonNode.Parse(File.ReadAllText(file));
            Dirty = (int)j["dirty"]; StolenToday = (int)j["stolenToday"]; CamsKilled = (int)j["camsKilled"];
            _skimUsed = (int)j["skimUsed"]; _day = (int)j["day"]; _keyBurned = (bool)j["keyBurned"];
            foreach (var v in j["venues"].AsObject())
                Venues[v.Key] = ((bool?)v.Value["raided"] ?? false, (int?)v.Value["washed"] ?? 0);
            Log.AddRange(j["log"].AsArray().Select(l => (string)l));
        }

        /// <summary>Today's figures count only on the day they were saved.</summary>
        private static bool Today => TimeOfDayManager.InstanceExist() && TimeOfDayManager.GameplayGameDay == _day;
        private static (bool raided, int washed) VenueToday(string key)
            => Today && Venues.TryGetValue(key, out var v) ? (v.raided, v.raided ? 0 : v.washed) : (false, 0);

        private static string[] Row(string id) => Tree.Select(r => r.Split('|')).FirstOrDefault(p => p[0] == id);
        private static bool Has(string id) => string.IsNullOrEmpty(id) || Owned.Contains(id);

        private static string StateOf(string[] p) => Owned.Contains(p[0]) ? "owned" : Has(p[5]) && Has(p[6]) ? "buy" : "locked";

        /// <summary>The tree's rows, and a key row while the access key is burned.</summary>
        public static string[] Catalog()
        {
            Sync();
            var rows = Tree.Select(r => r.Split('|')).Select(p => string.Join("|", p.Take(5).Append(StateOf(p)).Concat(p.Skip(5))));
            return (_keyBurned ? rows.Append($"key|KEY|Access Key|Your access key burned when a hack failed: no breach runs until you buy a new one.|{KeyPrice}|buy") : rows).ToArray();
        }

        /// <summary>owned|total|stolen|dirty|camsKilled|keyBurned|skimUsed|skimCap</summary>
        public static string StatsLine()
        {
            Sync();
            return string.Join("|", Owned.Count, Tree.Length, Today ? StolenToday : 0, Dirty, CamsKilled, _keyBurned ? 1 : 0, Today ? _skimUsed : 0, SkimCap);
        }

        /// <summary>[0] dirty bank|washed today|clean today (cents), then the log, newest first.</summary>
        public static string[] WashInfo()
        {
            Sync();
            int washed = Venues.Keys.Sum(k => VenueToday(k).washed);
            int clean = (int)Math.Round(washed * (Owned.Contains("mule") ? 0.92 : 0.85));
            return Log.Prepend($"{Dirty}|{washed}|{clean}").ToArray();
        }

        /// <summary>The raid on a venue today, or null.</summary>
        public static string VenueStatus(string venueKey)
        {
            Sync();
            return VenueToday(venueKey).raided ? "RAIDED TODAY  ·  no washing until tomorrow" : null;
        }

        /// <summary>What a venue washed today, or null.</summary>
        public static string VenueWash(string venueKey)
        {
            Sync();
            int washed = VenueToday(venueKey).washed;
            return washed > 0 ? $"WASHED ${washed / (float)Cents:N0} OF DIRTY MONEY TODAY" : null;
        }

        /// <summary>Answers OK|message, or code|message when the buy is refused.</summary>
        public static string Buy(string id)
        {
            Sync();
            if (id == "key" && _keyBurned)
            {
                string refused = Pay("A new access key", KeyPrice);
                if (refused != null) return refused;
                _keyBurned = false;
                return "OK|New access key installed.";
            }
            var p = Row(id);
            if (p == null) return "UNKNOWN|No upgrade called " + id + ".";
            if (Owned.Contains(id)) return "OWNED|" + p[2] + " is already installed.";
            foreach (var need in new[] { p[5], p[6] })
                if (!Has(need)) return "LOCKED|Install " + Row(need)[2] + " first.";
            string unpaid = Pay(p[2], int.Parse(p[4]));
            if (unpaid != null) return unpaid;
            Owned.Add(id);
            return "OK|" + p[2] + " installed.";
        }

        /// <summary>Takes the price (dollars) from the player's money: null when paid, else the refusal.</summary>
        private static string Pay(string what, int dollars)
        {
            var inv = Inventory();
            if (inv == null) return "NOSAVE|Load a save first.";
            int cost = dollars * Cents;
            return inv.Money < cost || !inv.TakeMoney(cost) ? $"FUNDS|{what} costs ${dollars:N0}; you have ${inv.Money / (float)Cents:N0}." : null;
        }

        private static PlayerInventory Inventory()
            => Singleton<PlayerManager>.InstanceExist() ? Singleton<PlayerManager>.Instance.LocalPlayer?.Inventory : null;
    }
}
