// Stand-in for the game (Nivalis): the economy (item types, vendors with prices and stock, market events, prices)
// and the shopping list with the venues low on ingredients.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using UnityEngine;

namespace Nivalis.InventorySystem
{
    public enum FoodFreshness { Fresh, Stale, Spoiled }

    /// <summary>A kind of item (ingredient, meal, seed...).</summary>
    public class ItemType : ScriptableObject
    {
        public string Name, ShortName;
        public Sprite Icon;
        public bool isIngredient, IsPlant;
        /// <summary>Standard price in the game's money unit (cents).</summary>
        public float basePrice;
        /// <summary>Game minutes a plant of this kind needs to grow.</summary>
        public float GrowMinutes = 1440f;
    }
}

namespace Nivalis.Economy
{
    /// <summary>Where a vendor stands.</summary>
    public class VendorLocation : Il2CppSystem.Object
    {
        public WorldLocation Location;
    }

    public class DailyDeal : Il2CppSystem.Object
    {
        public ItemType itemType;
        /// <summary>Percent off.</summary>
        public int bonus;
    }

    /// <summary>An abundance or shortage: prices of some items move until lastDay.</summary>
    public class MarketEvent : Il2CppSystem.Object
    {
        public string DisplayName;
        public int lastDay;
        public List<ItemType> Items = new();
        /// <summary>Price factor while it lasts (e.g. 0.7 for an abundance, 1.5 for a shortage).</summary>
        public float PriceFactor = 1f;
    }

    public enum VendorType { General, Grocer, Fishmonger, Deli, Gourmet }

    /// <summary>A shop: what it offers, at what price and how many are left.</summary>
    public class Vendor : ScriptableObject
    {
        public string VendorName;
        public int Tier;
        public VendorType Type;
        public VendorLocation Location;
        public DailyDeal dailyDeal;
        /// <summary>Base price per item at this vendor (cents).</summary>
        public Dictionary<ItemType, int> Prices = new();
        public Dictionary<ItemType, int> Stock = new();

        public bool IsOffered(ItemType it) => it != null && Prices.ContainsKey(it);
        public int GetItemAvailability(ItemType it) => it != null && Stock.TryGetValue(it, out var n) ? n : 0;
        /// <summary>This vendor's own price before market events and deals.</summary>
        public int GetItemBuyCost(ItemType it, FoodFreshness f) =>
            it != null && Prices.TryGetValue(it, out var p) ? (int)Math.Round(p * EconomyManager.FreshnessFactor(f)) : 0;
    }

    public class EconomyManager : Singleton<EconomyManager>
    {
        public enum PriceType { Living, Gold }

        public struct Price
        {
            public int basePrice, finalPrice;
        }

        public Il2CppReferenceArray<Vendor> Vendors = new Vendor[0];
        public Il2CppReferenceArray<ItemType> itemTypes = new ItemType[0];
        public MarketEvent Abundance, Shortage;
        /// <summary>Vendor tiers up to this one are open to the player.</summary>
        public int UnlockedTier = 1;

        public int Day => TimeOfDayManager.GameplayGameDay;
        public bool IsVendorTierUnlocked(int tier) => tier <= UnlockedTier;

        internal static float FreshnessFactor(FoodFreshness f) => f == FoodFreshness.Fresh ? 1f : f == FoodFreshness.Stale ? 0.6f : 0.2f;

        float EventFactor(ItemType it)
        {
            float k = 1f;
            foreach (var e in new[] { Abundance, Shortage })
                if (e != null && e.lastDay >= Day && e.Items.Contains(it)) k *= e.PriceFactor;
            return k;
        }

        /// <summary>A vendor's price: its own price, moved by market events; Living prices also take its daily deal.</summary>
        public Price GetPrice(ItemType it, Vendor v, PriceType type, FoodFreshness f)
        {
            int own = v.GetItemBuyCost(it, f);
            float k = EventFactor(it);
            if (type == PriceType.Living && v.dailyDeal != null && v.dailyDeal.itemType == it) k *= 1f - v.dailyDeal.bonus / 100f;
            return new Price { basePrice = own, finalPrice = (int)Math.Round(own * k) };
        }

        /// <summary>The city price: the item's standard price, moved by market events.</summary>
        public int GetMarketPrice(ItemType it, PriceType type, FoodFreshness f) =>
            (int)Math.Round(it.basePrice * FreshnessFactor(f) * EventFactor(it));
    }
}

namespace Nivalis
{
    public class LowIngredientsData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<ItemType, StockData> LowIngredients = new();
    }

    public class ShoppingListManager : Singleton<ShoppingListManager>
    {
        /// <summary>The player's shopping list: item and amount.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<ItemType, int> ShoppingList = new();

        /// <summary>Every venue holding less of an ingredient than it needs, with those ingredients.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<Venue, LowIngredientsData> VenuesLowOnIngredientsMap
        {
            get
            {
                var map = new Il2CppSystem.Collections.Generic.Dictionary<Venue, LowIngredientsData>();
                var vm = VenueManager.InstanceExist() ? VenueManager.Instance : null;
                if (vm == null) return map;
                foreach (var v in vm._venues)
                {
                    var rt = vm.GetRuntimeData(v);
                    if (rt == null) continue;
                    LowIngredientsData low = null;
                    foreach (var kv in rt.Ingredients.Where(kv => kv.Value.amount < kv.Value.demand))
                        (low ??= new LowIngredientsData()).LowIngredients.Add(kv.Key, kv.Value);
                    if (low != null) map.Add(v, low);
                }
                return map;
            }
        }
    }
}
