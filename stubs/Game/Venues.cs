// Stand-in for the game (Nivalis): venues (VenueManager, Venue, runtime data, finances and receipts, staff, level
// data, menus and recipes) and the in-game venue overview panels the plug-in reads and patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<Nivalis.GhostSystem.CustomerLoop.ReceiptBase>;

namespace Nivalis.GhostSystem.CustomerLoop
{
    public enum OwnershipType { None, Rented, Owned }

    /// <summary>A value the game watches for changes.</summary>
    public class ObservableValue<T> : Il2CppSystem.Object
    {
        public T Value;
        public ObservableValue(T v) { Value = v; }
    }

    /// <summary>A list kept by a ghost (runtime data object).</summary>
    public class GhostList<T> : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<T> backingList = new();
        public int Count => backingList.Count;
        public void Add(T item) => backingList.Add(item);
    }

    /// <summary>A reference from one ghost to another by id.</summary>
    public class GhostReference<T> : Il2CppSystem.Object
    {
        public string ReferencedId;
        public T Value;
    }

    /// <summary>A point on the game clock.</summary>
    public struct GameTimestamp
    {
        public int GameplayGameDay, ClockHour, ClockMinute;
        public static GameTimestamp Now => new GameTimestamp
        {
            GameplayGameDay = TimeOfDayManager.GameplayGameDay,
            ClockHour = TimeOfDayManager.ClockHour,
            ClockMinute = TimeOfDayManager.ClockMinute,
        };
    }

    // receipts: every sale and every cost of a venue
    public class IReceiptList : Il2CppSystem.Object { }
    public class BaseReceiptList : IReceiptList
    {
        public Il2List _backingList = new();
    }
    public class ReceiptList : BaseReceiptList { }

    public class ReceiptBase : Il2CppSystem.Object
    {
        /// <summary>In the game's money unit (cents); positive for income, a cost for expenses.</summary>
        public int Amount;
        public GameTimestamp Time;
        public virtual bool IsIncome => true;
    }
    /// <summary>A meal sold.</summary>
    public class RestaurantReceipt : ReceiptBase
    {
        public InventorySystem.ItemType Meal;
        public int Count = 1;
    }
    /// <summary>A cost paid by the venue (wages, rent, ingredients).</summary>
    public class ExpenseReceipt : ReceiptBase
    {
        public string Kind;
        public override bool IsIncome => false;
    }

    public class Review : Il2CppSystem.Object { public float Score; }

    [Flags] public enum StaffTask { None = 0, Cooking = 1, Serving = 2, Cleaning = 4, Managing = 8 }

    public class StaffRuntimeData : Il2CppSystem.Object
    {
        /// <summary>0..1.</summary>
        public ObservableValue<float> WorkSatisfaction = new(1f);
        public ObservableValue<StaffTask> Tasks = new(StaffTask.None);
    }
    public class StaffMemberGhost : Il2CppSystem.Object
    {
        public string Name;
        public StaffRuntimeData RuntimeData = new();
    }

    /// <summary>What a venue needs for its next level; unset goals are null.</summary>
    public class VenueLevelData : Il2CppSystem.Object
    {
        public int? mealsServed;
        public float? avgReviews;
        public int? numTables;
        public int? numStaff;
    }

    /// <summary>An ingredient a venue keeps: what it has and what a day of its menu needs.</summary>
    public class StockData : Il2CppSystem.Object
    {
        public int amount, demand;
    }

    /// <summary>A venue: the data asset, its owner, menu and receipt book.</summary>
    public class Venue : ScriptableObject
    {
        public string DisplayName;
        /// <summary>Owner id: the player's OwnerId or an AI owner's.</summary>
        public string OwnerId;
        public IReceiptList Receipts = new ReceiptList();
        public Il2CppReferenceArray<Locale.MealMenuItem> CurrentMealMenu = new Locale.MealMenuItem[0];
        /// <summary>Level data for levels 1..n: Levels[i] is what reaching level i + 1 needs.</summary>
        public List<VenueLevelData> Levels = new();

        public string GetName() => DisplayName ?? name;
        public bool PlayerOwned => OwnerId != null && OwnerId == Ai.IPropertyOwner.PlayerOwnerId();
        public Ai.IPropertyOwner Owner => Ai.IPropertyOwner.Find(OwnerId);

        List<ReceiptBase> Book() => ((BaseReceiptList)Receipts)._backingList.ToArray().ToList();
        internal IEnumerable<ReceiptBase> OnDay(int day) => Book().Where(r => r.Time.GameplayGameDay == day);

        /// <summary>Host/game: records a meal sold now.</summary>
        public RestaurantReceipt RecordSale(InventorySystem.ItemType meal, int count, int amount)
        {
            var r = new RestaurantReceipt { Meal = meal, Count = count, Amount = amount, Time = GameTimestamp.Now };
            ((BaseReceiptList)Receipts)._backingList.Add(r);
            return r;
        }
        /// <summary>Host/game: records a cost paid now.</summary>
        public ExpenseReceipt RecordExpense(string kind, int amount)
        {
            var r = new ExpenseReceipt { Kind = kind, Amount = amount, Time = GameTimestamp.Now };
            ((BaseReceiptList)Receipts)._backingList.Add(r);
            return r;
        }
    }

    /// <summary>A venue's money, computed from its receipt book (amounts in cents).</summary>
    public class VenueFinances : Il2CppSystem.Object
    {
        public readonly Venue Venue;
        public VenueFinances(Venue v) { Venue = v; }
        public int GetIncomeForDay(int day) => Venue.OnDay(day).Where(r => r.IsIncome).Sum(r => r.Amount);
        public int GetExpensesForDay(int day) => Venue.OnDay(day).Where(r => !r.IsIncome).Sum(r => r.Amount);
        public int CalculateProfitsForDay(int day) => GetIncomeForDay(day) - GetExpensesForDay(day);
        public int GetProfitsForDay(int day) => CalculateProfitsForDay(day);
    }

    /// <summary>A venue's live state.</summary>
    public class VenueAreaGhost : Il2CppSystem.Object
    {
        public readonly Venue Venue;
        public VenueFinances Finances;
        public int CurrentLevel = 1;
        public ObservableValue<bool> IsOpen = new(false);
        public int OpenHour = 8, CloseHour = 22;
        public Il2CppSystem.Collections.Generic.List<Review> Reviews = new();
        public GhostList<StaffMemberGhost> staff = new();
        public int StaffLimit = 4;
        public int Tables;
        /// <summary>Ingredients kept here; below demand makes the venue "low on ingredients".</summary>
        public Dictionary<InventorySystem.ItemType, StockData> Ingredients = new();

        public VenueAreaGhost(Venue v) { Venue = v; Finances = new VenueFinances(v); }

        public float AvgReviewScore() => Reviews.Count == 0 ? 0f : Reviews.ToArray().Average(r => r.Score);
        public int TablesCount() => Tables;
        public int MealsServed => ((BaseReceiptList)Venue.Receipts)._backingList.ToArray().OfType<RestaurantReceipt>().Sum(r => r.Count);
        public float DayIncome(int day) => Finances.GetIncomeForDay(day);
        public float DayCleanIncome(int day) => Finances.CalculateProfitsForDay(day);
        /// <summary>Average work satisfaction of the staff, 0..1 (0 with no staff).</summary>
        public float DayHappiness => staff.Count == 0 ? 0f : staff.backingList.ToArray().Average(s => s.RuntimeData.WorkSatisfaction.Value);
        /// <summary>Null at the top level.</summary>
        public VenueLevelData NextLevelData => CurrentLevel < Venue.Levels.Count ? Venue.Levels[CurrentLevel] : null;

        /// <summary>Host/game: sets how much of an ingredient the venue has (and, if given, needs).</summary>
        public void SetStock(InventorySystem.ItemType it, int amount, int demand = -1)
        {
            if (!Ingredients.TryGetValue(it, out var s)) Ingredients[it] = s = new StockData();
            s.amount = amount;
            if (demand >= 0) s.demand = demand;
        }
    }

    public class VenueManager : Singleton<VenueManager>
    {
        public Il2CppReferenceArray<Venue> _venues = new Venue[0];
        readonly Dictionary<Venue, VenueAreaGhost> _runtime = new();

        public VenueAreaGhost GetRuntimeData(Venue v) => v != null && _runtime.TryGetValue(v, out var rt) ? rt : null;

        /// <summary>Host/game: adds a venue and its runtime data.</summary>
        public VenueAreaGhost Add(Venue v)
        {
            _venues = _venues.ToArray().Append(v).ToArray();
            return _runtime[v] = new VenueAreaGhost(v);
        }

        // opening hours follow the game clock
        void Update()
        {
            int h = TimeOfDayManager.ClockHour;
            foreach (var rt in _runtime.Values) rt.IsOpen.Value = h >= rt.OpenHour && h < rt.CloseHour;
        }
    }
}

namespace Nivalis.CraftingSystem
{
    public class MealRecipeDefinition : ScriptableObject
    {
        public class InputDefinition : Il2CppSystem.Object
        {
            public InventorySystem.ItemType DefaultItem;
            public int Amount = 1;
        }
        public Il2CppReferenceArray<InputDefinition> Inputs = new InputDefinition[0];
    }
}

namespace Nivalis.Locale
{
    /// <summary>A dish on a venue's menu.</summary>
    public class MealMenuItem : Il2CppSystem.Object
    {
        public InventorySystem.ItemType Meal;
        public CraftingSystem.MealRecipeDefinition RecipeDefinition;
        public CraftingSystem.MealRecipeDefinition Recipe => RecipeDefinition;
    }
}

namespace Nivalis.Locale.UI
{
    using Nivalis.GhostSystem.CustomerLoop;

    /// <summary>The staff part of the in-game venue overview: shows the staff's happiness.</summary>
    public class VenueOverviewTabStaffSection : MonoBehaviour
    {
        public TextMeshProUGUI happinessValue;
        public UnityEngine.UI.Slider happinessFill;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(global::Nivalis.GhostSystem.CustomerLoop.Venue v)
        {
            var rt = VenueManager.InstanceExist() ? VenueManager.Instance.GetRuntimeData(v) : null;
            float h = rt?.DayHappiness ?? 0f;
            if (happinessValue != null) happinessValue.text = $"{h * 100f:0}%";
            if (happinessFill != null) happinessFill.value = h;
        }
    }

    /// <summary>The income summary of the in-game venue overview.</summary>
    public class VenueOverviewTabFinancesSectionSummaryIncome : MonoBehaviour
    {
        public global::Nivalis.GhostSystem.CustomerLoop.Venue Shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(global::Nivalis.GhostSystem.CustomerLoop.Venue v) => Shown = v;

        public int GetProfitsForDay(global::Nivalis.GhostSystem.CustomerLoop.Venue v, int day)
        {
            var rt = VenueManager.InstanceExist() ? VenueManager.Instance.GetRuntimeData(v) : null;
            return rt?.Finances?.GetProfitsForDay(day) ?? 0;
        }
    }
}

namespace Nivalis.Locale.UI.InGameMenu.Venue.Overview
{
    using Nivalis.GhostSystem.CustomerLoop;

    /// <summary>The levelling part of the in-game venue overview: one to-do entry per next-level goal.</summary>
    public class VenueOverviewTabLevelingSection : MonoBehaviour
    {
        /// <summary>The entries made by the last Show.</summary>
        public readonly List<(string text, float progress, float goal)> Entries = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(global::Nivalis.GhostSystem.CustomerLoop.Venue v)
        {
            Entries.Clear();
            var rt = VenueManager.InstanceExist() ? VenueManager.Instance.GetRuntimeData(v) : null;
            var next = rt?.NextLevelData;
            if (next == null) return;
            if (next.mealsServed.HasValue) CreateTodoEntry("Serve meals", rt.MealsServed, next.mealsServed.Value);
            if (next.avgReviews.HasValue) CreateTodoEntry("Average review score", rt.AvgReviewScore(), next.avgReviews.Value);
            if (next.numTables.HasValue) CreateTodoEntry("Place tables", rt.TablesCount(), next.numTables.Value);
            if (next.numStaff.HasValue) CreateTodoEntry("Hire staff", rt.staff.Count, next.numStaff.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateTodoEntry(string text, int progress, int goal) => Entries.Add((text, progress, goal));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateTodoEntry(string text, float progress, float goal) => Entries.Add((text, progress, goal));
    }
}

namespace Nivalis.UI.InGameMenu
{
    using Nivalis.GhostSystem.CustomerLoop;
    using Nivalis.Locale.UI;
    using Nivalis.Locale.UI.InGameMenu.Venue.Overview;

    /// <summary>The venues tab's venue list: selecting a venue shows its overview panels.</summary>
    public class VenueSelectionPanel : MonoBehaviour
    {
        public global::Nivalis.GhostSystem.CustomerLoop.Venue SelectedVenue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectVenue(global::Nivalis.GhostSystem.CustomerLoop.Venue v)
        {
            SelectedVenue = v;
            foreach (var p in GetComponentsInChildren<VenueOverviewTabLevelingSection>(true)) p.Show(v);
            foreach (var p in GetComponentsInChildren<VenueOverviewTabStaffSection>(true)) p.Show(v);
            foreach (var p in GetComponentsInChildren<VenueOverviewTabFinancesSectionSummaryIncome>(true)) p.Show(v);
        }

        /// <summary>Game: makes the panel with its three overview sections under a parent (may be null).</summary>
        public static VenueSelectionPanel Create(Transform parent)
        {
            var go = new GameObject("VenueSelectionPanel");
            if (parent != null) go.transform.SetParent(parent, false);
            var panel = go.AddComponent<VenueSelectionPanel>();
            var overview = new GameObject("VenueOverview");
            overview.transform.SetParent(go.transform, false);
            overview.AddComponent<VenueOverviewTabLevelingSection>();
            overview.AddComponent<VenueOverviewTabFinancesSectionSummaryIncome>();
            var staff = overview.AddComponent<VenueOverviewTabStaffSection>();
            var label = new GameObject("HappinessValue");
            label.transform.SetParent(overview.transform, false);
            staff.happinessValue = label.AddComponent<TextMeshProUGUI>();
            var fill = new GameObject("HappinessFill");
            fill.transform.SetParent(overview.transform, false);
            staff.happinessFill = fill.AddComponent<UnityEngine.UI.Slider>();
            return panel;
        }
    }
}
