// Stand-in for the game (Nivalis): world locations, portals, travel, unlocks, navigation/compass markers, apartments
// and the in-world interactions (vendors, venue signs, apartment doors and markers) the map reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nivalis
{
    /// <summary>An area of the world (one scene).</summary>
    public class WorldLocation : ScriptableObject
    {
        public int SceneIndex = -1;
        public string DisplayName;
        /// <summary>The arrival point used for travel to this area.</summary>
        public PortalKey DefaultLocation;
        public bool SceneIsLoaded => GameSceneManager.InstanceExist() && GameSceneManager.Instance.CurrentWorldLocation == this;
    }

    /// <summary>A point of arrival in an area: travel lands the player at Position in TargetLocation.</summary>
    public class PortalKey : ScriptableObject
    {
        public int SceneIndex = -1;
        public WorldLocation TargetLocation;
        public Vector3 Position;
    }

    /// <summary>Which area the player is in; loading an area replaces the scene's objects with that area's.</summary>
    public class GameSceneManager : Singleton<GameSceneManager>
    {
        public WorldLocation CurrentWorldLocation;
        /// <summary>Raised after an area's scene has loaded, to fill it (the save's world does this).</summary>
        public event Action<WorldLocation> AreaLoaded;

        public void LoadArea(WorldLocation loc)
        {
            SceneManager.LoadScene(loc.name);
            CurrentWorldLocation = loc;
            if (TravelUnlockManager.InstanceExist()) TravelUnlockManager.Instance.MarkVisited(loc);
            AreaLoaded?.Invoke(loc);
        }
    }

    public class TravelManager : Singleton<TravelManager>
    {
        /// <summary>The last travel asked for (for a host to read back).</summary>
        public PortalKey LastRequest;
        public int Travels;

        /// <summary>Takes the player to a portal: loads its area when it is another one and puts the character there.</summary>
        public void RequestTravel(PortalKey portal, bool withFade, bool instant)
        {
            if (portal == null) return;
            LastRequest = portal;
            Travels++;
            var scenes = GameSceneManager.Instance;
            var loc = portal.TargetLocation ?? scenes.CurrentWorldLocation;
            if (loc != scenes.CurrentWorldLocation) scenes.LoadArea(loc);
            var ch = PlayerManager.InstanceExist() ? PlayerManager.Instance.LocalPlayer?.Character : null;
            if (ch != null) ch.transform.position = portal.Position;
        }
    }

    /// <summary>Which areas fast travel may take the player to (unlocked) and which the player has been to (visited).</summary>
    public class TravelUnlockManager : Singleton<TravelUnlockManager>
    {
        public readonly HashSet<WorldLocation> _unlockedLocations = new(), _visitedLocations = new();
        public bool IsLocationUnlocked(WorldLocation loc) => loc != null && _unlockedLocations.Contains(loc);
        public bool IsLocationVisited(WorldLocation loc) => loc != null && _visitedLocations.Contains(loc);
        /// <summary>Game/host: the player has been to an area (which also unlocks it).</summary>
        public void MarkVisited(WorldLocation loc) { if (loc == null) return; _visitedLocations.Add(loc); _unlockedLocations.Add(loc); }
    }

    /// <summary>A vendor's stall in the world: interacting opens its shop.</summary>
    public class VendorInteraction : MonoBehaviour
    {
        public Nivalis.Economy.Vendor Definition;
        public VendorInteraction() { }
        public VendorInteraction(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A venue's sign in the world.</summary>
    public class VenueSignInteraction : MonoBehaviour
    {
        public Nivalis.GhostSystem.CustomerLoop.Venue venue;
        public VenueSignInteraction() { }
        public VenueSignInteraction(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The key marker at an apartment's entrance.</summary>
    public class ApartmentKeyMarkerController : MonoBehaviour
    {
        public Nivalis.Apartment.Apartment apartment;
        public ApartmentKeyMarkerController() { }
        public ApartmentKeyMarkerController(IntPtr pointer) : base(pointer) { }
    }
}

namespace Nivalis.Apartment
{
    using Nivalis.GhostSystem.CustomerLoop;

    /// <summary>An apartment: where its door leads and who holds it.</summary>
    public class Apartment : ScriptableObject
    {
        public string EntryName;
        public PortalKey portal;
        public OwnershipType OwnershipType;
        public string OwnerId;
        public bool PlayerOwned => OwnerId != null && PlayerManager.InstanceExist() && PlayerManager.Instance.LocalPlayer?.OwnerId == OwnerId;
        public string GetName() => EntryName;
    }

    public class ApartmentDoor : MonoBehaviour
    {
        public Apartment apartment;
        public ApartmentDoor() { }
        public ApartmentDoor(IntPtr pointer) : base(pointer) { }
    }

    public class ApartmentManager : Singleton<ApartmentManager>
    {
        public Il2CppReferenceArray<Apartment> _apartments = new Apartment[0];
    }
}

namespace Nivalis.Navigation
{
    public enum NavigationMarkerType { None, Quest, Vendor, Store, Client, Apartment, Custom }

    /// <summary>How the compass draws one kind of marker.</summary>
    public class NavigationPipDisplayData : Il2CppSystem.Object
    {
        public Color color = Color.white;
    }

    /// <summary>The compass: the markers on it and how each kind is drawn.</summary>
    public class NavigationManager : Singleton<NavigationManager>
    {
        public Il2CppSystem.Collections.Generic.List<Nivalis.UI.CompassMarkerData> Markers = new();
        readonly Dictionary<NavigationMarkerType, NavigationPipDisplayData> _display = new();

        public void RegisterCompassMarker(Nivalis.UI.CompassMarkerData m) { if (m != null && !Markers.Contains(m)) Markers.Add(m); }
        public void UnregisterCompassMarker(Nivalis.UI.CompassMarkerData m) { if (m != null) Markers.Remove(m); }

        public NavigationPipDisplayData GetDisplayDataForMarkerType(NavigationMarkerType t)
        {
            if (t == NavigationMarkerType.None) return null;
            if (!_display.TryGetValue(t, out var d))
                _display[t] = d = new NavigationPipDisplayData
                {
                    color = t switch
                    {
                        NavigationMarkerType.Quest => new Color(1f, 0.78f, 0.25f, 1f),
                        NavigationMarkerType.Vendor => new Color(0.4f, 0.85f, 0.5f, 1f),
                        NavigationMarkerType.Store => new Color(1f, 0.78f, 0.25f, 1f),
                        NavigationMarkerType.Apartment => new Color(0.5f, 0.7f, 1f, 1f),
                        _ => Color.white,
                    },
                };
            return d;
        }
    }
}

namespace Nivalis.UI
{
    using Nivalis.Navigation;

    /// <summary>One marker on the compass: a target transform (or a fixed position), its kind and the quest it is for.</summary>
    public class CompassMarkerData : Il2CppSystem.Object
    {
        public Transform Target;
        public Vector3 Position;
        public NavigationMarkerType Type;
        public Nivalis.Quest Quest;

        public CompassMarkerData(Transform target, NavigationMarkerType type, Nivalis.Quest quest)
        {
            Target = target; Type = type; Quest = quest;
            if (target != null) Position = target.position;
        }
    }
}
