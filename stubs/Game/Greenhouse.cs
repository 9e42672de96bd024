// Stand-in for the game (Nivalis): greenhouses, their planter modules and crop growth driven by the game clock.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using UnityEngine;

namespace Nivalis.GhostSystem
{
    /// <summary>One planter.</summary>
    public class GreenhouseModuleGhost : Il2CppSystem.Object
    {
        public ItemType PlantType;
        /// <summary>0..1.</summary>
        public float Growth;
        public bool AutoHarvest, AutoPlant;

        public bool Planted => PlantType != null;
        public bool ReadyForHarvest => Planted && Growth >= 1f;

        /// <summary>Host/game: plants a crop (null empties the planter) at a growth.</summary>
        public void Plant(ItemType crop, float growth = 0f) { PlantType = crop; Growth = crop == null ? 0f : Mathf.Clamp01(growth); }
        /// <summary>Host: sets the growth (0..1).</summary>
        public void SetGrowth(float growth) => Growth = Planted ? Mathf.Clamp01(growth) : 0f;
        internal void Grow(float minutes)
        {
            if (!Planted || Growth >= 1f) return;
            Growth = Mathf.Clamp01(Growth + minutes / Mathf.Max(1f, PlantType.GrowMinutes));
        }
    }

    /// <summary>A greenhouse's live state.</summary>
    public class GreenhouseAreaGhost : Il2CppSystem.Object
    {
        public float Temperature = 22f, Humidity = 60f;
        public bool hasCompost;
        public GhostList<GhostReference<GreenhouseModuleGhost>> Modules = new();

        public bool IsGrowing => Modules.backingList.ToArray().Any(r => r.Value != null && r.Value.Planted && !r.Value.ReadyForHarvest);

        /// <summary>Host/game: adds a planter.</summary>
        public GreenhouseModuleGhost AddModule(string id)
        {
            var m = new GreenhouseModuleGhost();
            Modules.Add(new GhostReference<GreenhouseModuleGhost> { ReferencedId = id, Value = m });
            return m;
        }
    }
}

namespace Nivalis
{
    public class Greenhouse : ScriptableObject
    {
        public string DisplayName;
        public string OwnerId;
        public GreenhouseAreaGhost RuntimeData = new();

        public string GetName() => DisplayName ?? name;
        public bool PlayerOwned => OwnerId != null && OwnerId == GhostSystem.Ai.IPropertyOwner.PlayerOwnerId();
    }

    public class GreenhouseManager : Singleton<GreenhouseManager>
    {
        public Il2CppReferenceArray<Greenhouse> Greenhouses = new Greenhouse[0];
        /// <summary>Seeds the player can plant.</summary>
        public Il2CppReferenceArray<ItemType> PlantTypes = new ItemType[0];

        float _lastMinutes = -1f;

        // crops grow as the game clock moves on
        void Update()
        {
            float now = (float)TimeOfDayManager.TotalMinutes;
            if (_lastMinutes >= 0f && now > _lastMinutes)
                foreach (var g in Greenhouses)
                    foreach (var r in g.RuntimeData.Modules.backingList.ToArray())
                        r.Value?.Grow(now - _lastMinutes);
            _lastMinutes = now;
        }
    }
}
