// Stand-in for the game (Nivalis): the business half of the sample save (venues, owners, economy, greenhouses),
// read from SampleSave/business.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using Nivalis.UI.InGameMenu;
using UnityEngine;

namespace Nivalis
{
    public static partial class SampleSave
    {
        static readonly List<UnityEngine.Object> _businessObjects = new();

        static partial void LoadBusiness(string folder)
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "business.json")));
            int today = TimeOfDayManager.GameplayGameDay;
            string player = IPropertyOwner.PlayerOwnerId();
            string Owner(JsonNode n) => (string)n == "@player" ? player : (string)n;
            T Keep<T>(T o) where T : UnityEngine.Object { _businessObjects.Add(o); return o; }

            var items = new Dictionary<string, ItemType>();
            foreach (var n in root["items"].AsArray())
            {
                var id = (string)n["id"];
                items[id] = Keep(new ItemType
                {
                    name = id, Name = (string)n["name"], ShortName = (string)n["name"],
                    isIngredient = (bool?)n["ingredient"] ?? false, IsPlant = (bool?)n["plant"] ?? false,
                    basePrice = (float?)n["basePrice"] ?? 0f, GrowMinutes = (float?)n["growMinutes"] ?? 1440f,
                    Icon = Keep(Sprite.Create(Keep(new Texture2D(8, 8) { name = id }), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f))),
                });
            }
            ItemType Item(JsonNode n) => items[(string)n];

            var ai = AiOwnerManager.Create();
            foreach (var n in root["owners"].AsArray())
                ai.Owners.Add(new IPropertyOwner { OwnerId = (string)n["id"], Name = (string)n["name"], RankingPoints = (float)n["points"] });

            var vm = VenueManager.Create();
            foreach (var n in root["venues"].AsArray())
            {
                var v = Keep(new Venue { name = (string)n["id"], DisplayName = (string)n["name"], OwnerId = Owner(n["owner"]) });
                foreach (var l in n["levels"]?.AsArray() ?? new JsonArray())
                    v.Levels.Add(new VenueLevelData
                    {
                        mealsServed = (int?)l["mealsServed"], avgReviews = (float?)l["avgReviews"],
                        numTables = (int?)l["numTables"], numStaff = (int?)l["numStaff"],
                    });
                v.CurrentMealMenu = (n["menu"]?.AsArray() ?? new JsonArray()).Select(m => new MealMenuItem
                {
                    Meal = Item(m["meal"]),
                    RecipeDefinition = Keep(new MealRecipeDefinition
                    {
                        name = (string)m["meal"],
                        Inputs = m["inputs"].AsArray().Select(i => new MealRecipeDefinition.InputDefinition { DefaultItem = Item(i[0]), Amount = (int)i[1] }).ToArray(),
                    }),
                }).ToArray();
                var book = ((BaseReceiptList)v.Receipts)._backingList;
                foreach (var s in n["sales"]?.AsArray() ?? new JsonArray())
                    if (today - (int)s[0] >= 1) book.Add(new RestaurantReceipt
                    {
                        Time = new GameTimestamp { GameplayGameDay = today - (int)s[0], ClockHour = (int)s[1] },
                        Meal = Item(s[2]), Count = (int)s[3], Amount = (int)s[4],
                    });
                foreach (var s in n["expenses"]?.AsArray() ?? new JsonArray())
                    if (today - (int)s[0] >= 1) book.Add(new ExpenseReceipt
                    {
                        Time = new GameTimestamp { GameplayGameDay = today - (int)s[0], ClockHour = (int)s[1] },
                        Kind = (string)s[2], Amount = (int)s[3],
                    });

                var rt = vm.Add(v);
                rt.CurrentLevel = (int?)n["level"] ?? 1;
                rt.Tables = (int?)n["tables"] ?? 0;
                rt.StaffLimit = (int?)n["staffLimit"] ?? 4;
                if (n["open"] is JsonArray open) { rt.OpenHour = (int)open[0]; rt.CloseHour = (int)open[1]; }
                rt.IsOpen.Value = TimeOfDayManager.ClockHour >= rt.OpenHour && TimeOfDayManager.ClockHour < rt.CloseHour;
                foreach (var r in n["reviews"]?.AsArray() ?? new JsonArray()) rt.Reviews.Add(new Review { Score = (float)r });
                foreach (var s in n["staff"]?.AsArray() ?? new JsonArray())
                {
                    var m = new StaffMemberGhost { Name = (string)s["name"] };
                    m.RuntimeData.WorkSatisfaction.Value = (float)s["satisfaction"];
                    m.RuntimeData.Tasks.Value = Enum.Parse<StaffTask>((string)s["tasks"] ?? "None");
                    rt.staff.Add(m);
                }
                foreach (var s in n["stock"]?.AsArray() ?? new JsonArray()) rt.SetStock(Item(s[0]), (int)s[1], (int)s[2]);
            }

            var locations = Resources.FindObjectsOfTypeAll<WorldLocation>();
            var eco = EconomyManager.Create();
            eco.itemTypes = items.Values.ToArray();
            eco.UnlockedTier = (int?)root["unlockedTier"] ?? 1;
            eco.Vendors = root["vendors"].AsArray().Select(n =>
            {
                var loc = (string)n["location"];
                var v = Keep(new Vendor
                {
                    name = (string)n["name"], VendorName = (string)n["name"], Tier = (int?)n["tier"] ?? 1,
                    Type = Enum.Parse<VendorType>((string)n["type"] ?? "General"),
                    Location = new VendorLocation { Location = locations.FirstOrDefault(l => l.name == loc || l.DisplayName == loc) },
                });
                foreach (var p in n["prices"].AsObject()) v.Prices[items[p.Key]] = (int)p.Value;
                foreach (var p in n["stock"]?.AsObject() ?? new JsonObject()) v.Stock[items[p.Key]] = (int)p.Value;
                if (n["deal"] is JsonArray d) v.dailyDeal = new DailyDeal { itemType = Item(d[0]), bonus = (int)d[1] };
                return v;
            }).ToArray();
            MarketEvent Event(JsonNode n) => n == null ? null : new MarketEvent
            {
                DisplayName = (string)n["name"], lastDay = today + (int)n["days"],
                Items = n["items"].AsArray().Select(Item).ToList(), PriceFactor = (float)n["factor"],
            };
            eco.Abundance = Event(root["abundance"]);
            eco.Shortage = Event(root["shortage"]);

            var slm = ShoppingListManager.Create();
            foreach (var p in root["shoppingList"]?.AsObject() ?? new JsonObject()) slm.ShoppingList[items[p.Key]] = (int)p.Value;

            var gm = GreenhouseManager.Create();
            gm.PlantTypes = root["plantTypes"].AsArray().Select(Item).ToArray();
            gm.Greenhouses = root["greenhouses"].AsArray().Select(n =>
            {
                var g = Keep(new Greenhouse { name = (string)n["name"], DisplayName = (string)n["name"], OwnerId = Owner(n["owner"]) });
                g.RuntimeData.Temperature = (float?)n["temperature"] ?? 22f;
                g.RuntimeData.Humidity = (float?)n["humidity"] ?? 60f;
                g.RuntimeData.hasCompost = (bool?)n["compost"] ?? false;
                foreach (var p in n["planters"].AsArray())
                {
                    var m = g.RuntimeData.AddModule((string)p["id"]);
                    if (p["crop"] != null) m.Plant(Item(p["crop"]), (float?)p["growth"] ?? 0f);
                    m.AutoHarvest = (bool?)p["autoHarvest"] ?? false;
                    m.AutoPlant = (bool?)p["autoPlant"] ?? false;
                }
                return g;
            }).ToArray();

            // the venues tab's panel with its overview sections
            var panel = VenueSelectionPanel.Create(null).gameObject;
            UnityEngine.Object.DontDestroyOnLoad(panel);
            _businessObjects.Add(panel);
        }

        static partial void UnloadBusiness()
        {
            VenueManager.DestroyInstance();
            AiOwnerManager.DestroyInstance();
            EconomyManager.DestroyInstance();
            ShoppingListManager.DestroyInstance();
            GreenhouseManager.DestroyInstance();
            foreach (var o in _businessObjects) UnityEngine.Object.Destroy(o);
            _businessObjects.Clear();
        }
    }
}
