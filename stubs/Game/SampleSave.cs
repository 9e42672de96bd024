// Stand-in for the game (Nivalis): loading a save. The host's way in: SampleSave.Load fills every singleton from the
// sample save's JSON (world.json here; business.json in SampleSave.Business.cs) and loads the player's area, after
// which the game counts as ready (quest and time managers exist and the local player has a character).
// Unload goes back to the main menu: no save, no singletons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.Apartment;
using Nivalis.Dialogue;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Navigation;
using Nivalis.PhotoMode;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Nivalis
{
    public static partial class SampleSave
    {
        public static bool Loaded { get; private set; }
        /// <summary>The loaded save's folder, where other plug-ins keep their own save data.</summary>
        public static string Folder { get; private set; }
        /// <summary>The save's phone dialogues by id (world.json "calls").</summary>
        public static readonly Dictionary<string, DialogueData> Calls = new();

        static readonly List<Object> _worldObjects = new();
        static readonly List<Action> _destroy = new();
        static JsonNode _world;
        static string _tempSave;

        static partial void LoadBusiness(string folder);
        static partial void UnloadBusiness();

        /// <summary>Loads a save folder (default: the SampleSave folder beside Game.dll).</summary>
        public static void Load(string folder = null)
        {
            folder ??= Path.Combine(Path.GetDirectoryName(typeof(SampleSave).Assembly.Location), "SampleSave");
            if (Loaded) Unload();
            Folder = folder;
            var w = _world = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "world.json")));
            T Keep<T>(T o) where T : Object { _worldObjects.Add(o); return o; }
            T Make<T>() where T : Singleton<T> { _destroy.Add(Singleton<T>.DestroyInstance); return Singleton<T>.Create(); }

            // the clock
            var clock = Make<TimeOfDayManager>();
            clock.SetTime((int)w["clock"]["day"], (int)w["clock"]["hour"], (int)w["clock"]["minute"]);

            // the player, the camera that follows them
            var pj = w["player"];
            var body = new GameObject("Player");
            Object.DontDestroyOnLoad(body);
            _worldObjects.Add(body);
            Make<PlayerManager>().LocalPlayer = new LocalPlayerData
            {
                OwnerId = (string)pj["ownerId"], DisplayName = (string)pj["name"],
                Inventory = new Nivalis.InventorySystem.PlayerInventory { Money = (int)pj["money"] },
                Character = body.AddComponent<PlayerCharacter>(),
            };
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(body.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.7f, -4f);
            cam.AddComponent<Camera>();
            cam.AddComponent<PostProcessLayer>();
            cam.AddComponent<PlayerCameraController>();
            cam.AddComponent<NivalisCinemachineInputProvider>();

            // the game's managers and UI
            Make<PlayerInputManager>();
            Make<UIManager>();
            Make<NavigationManager>();
            var scenes = Make<GameSceneManager>();
            Make<TravelManager>();
            var unlocks = Make<TravelUnlockManager>();
            Make<StartDialoguePhone>();
            var menu = Make<InGameMenuUi>();
            foreach (var go in new[] { DialogueUI.Create().gameObject, ActiveJournalEntriesUi.Create().gameObject })
            { Object.DontDestroyOnLoad(go); _worldObjects.Add(go); }

            // people
            var people = new Dictionary<string, Person>();
            foreach (var n in w["people"].AsArray())
                people[(string)n["id"]] = Keep(new Person { name = (string)n["id"], DisplayedName = (string)n["name"] });

            // areas and travel
            var areas = new Dictionary<string, WorldLocation>();
            foreach (var n in w["areas"].AsArray())
            {
                var loc = Keep(new WorldLocation { name = (string)n["id"], DisplayName = (string)n["name"], SceneIndex = (int)n["scene"] });
                loc.DefaultLocation = Keep(new PortalKey { name = loc.name + "-arrival", SceneIndex = loc.SceneIndex, TargetLocation = loc, Position = V(n["arrival"]) });
                areas[loc.name] = loc;
                if ((bool?)n["unlocked"] == true) unlocks._unlockedLocations.Add(loc);
                if ((bool?)n["visited"] == true) unlocks._visitedLocations.Add(loc);
            }

            // apartments: those the apartment system lists, and the plain buildings with a door
            var apartments = new List<Apartment.Apartment>();
            foreach (var n in w["apartments"].AsArray())
            {
                var loc = areas[(string)n["area"]];
                var a = Keep(new Apartment.Apartment
                {
                    name = (string)n["id"], EntryName = (string)n["name"],
                    OwnershipType = Enum.Parse<OwnershipType>((string)n["ownership"] ?? "None"),
                    OwnerId = (string)n["owner"] == "@player" ? (string)pj["ownerId"] : (string)n["owner"],
                });
                a.portal = Keep(new PortalKey { name = a.name + "-door", SceneIndex = loc.SceneIndex, TargetLocation = loc, Position = V(n["door"]) + new Vector3(0f, 0f, 1.5f) });
                if ((bool?)n["listed"] == true) apartments.Add(a);
            }
            Make<ApartmentManager>()._apartments = apartments.ToArray();

            // quests, with their compass markers
            var quests = Make<QuestManager>();
            var nav = NavigationManager.Instance;
            foreach (var n in w["quests"].AsArray())
            {
                var q = Keep(new Quest
                {
                    name = (string)n["guid"], Guid = (string)n["guid"], Title = (string)n["title"],
                    Description = (string)n["description"], Owner = n["owner"] != null ? people[(string)n["owner"]] : null,
                });
                var rq = new RuntimeQuest
                {
                    Quest = q, QuestNumber = (int)n["number"], Pinned = (bool?)n["pinned"] ?? false,
                    Hidden = (bool?)n["hidden"] ?? false, LastUpdateTime = (int?)n["updated"] ?? 0,
                };
                foreach (var o in n["objectives"].AsArray())
                {
                    var a = new ActiveSubQuest { SubQuest = Keep(new SubQuest { name = (string)o["title"], Title = (string)o["title"], ProgressText = (string)o["title"] }) };
                    a.Tracker.Goal = (int?)o["goal"] ?? 0;
                    a.Tracker.Current = (int?)o["done"] ?? 0;
                    rq.ActiveSubQuests.Add(a);
                }
                if (n["area"] != null) rq.TargetLocations.Add(new QuestTargetLocation { HasValue = true, sceneIndex = areas[(string)n["area"]].SceneIndex });
                quests.Add(rq);
                if (n["marker"] != null)
                    nav.RegisterCompassMarker(new CompassMarkerData(null, NavigationMarkerType.Quest, q) { Position = V(n["marker"]) });
            }

            // phone calls
            Calls.Clear();
            foreach (var n in w["calls"].AsArray())
            {
                var d = Keep(new DialogueData { name = (string)n["id"], Character = people[(string)n["character"]] });
                foreach (var s in n["steps"].AsArray())
                {
                    var step = new DialogueStepData
                    {
                        Speaker = s["speaker"] != null ? people[(string)s["speaker"]] : null,
                        Text = (string)s["text"], VoiceSeconds = (float?)s["voice"] ?? 0f, Next = (int?)s["next"] ?? -1,
                    };
                    foreach (var c in s["choices"]?.AsArray() ?? new JsonArray())
                        step.Choices.Add(c is JsonObject co
                            ? new DialogueChoiceData { Text = (string)co["text"], Next = (int?)co["next"] ?? -1, Enabled = (bool?)co["enabled"] ?? true }
                            : new DialogueChoiceData { Text = (string)c });
                    d.Steps.Add(step);
                }
                Calls[d.name] = d;
            }

            // photo mode: the photos folder (relative: a fresh folder under the temp folder), its filters
            var photos = Make<PhotoModeManager>();
            string pf = (string)w["photos"]["folder"];
            _tempSave = Path.IsPathRooted(pf) ? null : Path.Combine(Path.GetTempPath(), "NivalisSave-" + Guid.NewGuid().ToString("N")[..8]);
            photos.PhotoFolder = _tempSave == null ? pf : Path.Combine(_tempSave, pf);
            Directory.CreateDirectory(photos.PhotoFolder);
            if (w["photos"]["seed"] is JsonNode seed)
                File.WriteAllBytes(Path.Combine(photos.PhotoFolder, (string)seed), ImageConversion.EncodeToPNG(Poster(new Color(0.3f, 0.55f, 0.8f), 32, 18)));
            photos.ReloadPhotos();
            var pmui = new GameObject("PhotoModeUI");
            Object.DontDestroyOnLoad(pmui);
            _worldObjects.Add(pmui);
            pmui.AddComponent<PhotoModeUI>().LUTsData = w["filters"].AsArray().Select(n =>
            {
                var tint = V(n["tint"]);
                float sat = (float?)n["saturation"] ?? 1f;
                var lut = PhotoModeLUTData.Make((string)n["name"], c =>
                {
                    float g = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    return new Color(Mathf.Clamp01((g + (c.r - g) * sat) * tint.x), Mathf.Clamp01((g + (c.g - g) * sat) * tint.y), Mathf.Clamp01((g + (c.b - g) * sat) * tint.z), 1f);
                });
                Keep(lut.LUT);
                return Keep(lut);
            }).ToArray();

            // ad art
            foreach (var n in w["ads"].AsArray())
            {
                var frames = n["frames"].AsArray().Select((f, i) => new SequenceKeyframe { texture = Keep(Poster(C(f), 64, 64, n["name"] + "_" + i)) }).ToArray();
                Keep(new AnimatedSequence
                {
                    name = (string)n["name"], FrameRate = (int)n["fps"], keyframes = frames,
                    sliceOption = Enum.Parse<KeyframeSliceOption>((string)n["slice"] ?? "None"),
                });
            }

            LoadBusiness(folder);
            menu.venueSelectionPanel = Object.FindObjectOfType<VenueSelectionPanel>(true);

            // into the world: the player's area
            scenes.AreaLoaded += BuildArea;
            scenes.LoadArea(areas[(string)pj["area"]]);
            body.transform.position = V(pj["position"]);
            Loaded = true;
        }

        /// <summary>Back to the main menu: the save's objects and every singleton go.</summary>
        public static void Unload()
        {
            UnloadBusiness();
            if (DialogueUI.Instance != null) DialogueUI.Instance.Close();
            foreach (var d in _destroy) d();
            _destroy.Clear();
            foreach (var o in _worldObjects) if (o != null) Object.Destroy(o);
            _worldObjects.Clear();
            Calls.Clear();
            _world = null;
            if (_tempSave != null && Directory.Exists(_tempSave)) Directory.Delete(_tempSave, true);
            _tempSave = null;
            if (Loaded) SceneManager.LoadScene("MainMenu");
            Loaded = false;
        }

        /// <summary>Host: someone from the save phones the player (default: the save's first call). It rings once the player is free.</summary>
        public static void PhoneCall(string id = null)
        {
            var d = id != null ? Calls[id] : Calls.Values.First();
            StartDialoguePhone.Instance.QueueCall(d);
        }

        /// <summary>Fills a freshly loaded area: vendor stalls, venue signs, apartment doors and billboards.</summary>
        static void BuildArea(WorldLocation loc)
        {
            var area = _world["areas"].AsArray().First(a => (string)a["id"] == loc.name);
            var places = area["places"]?.AsObject() ?? new JsonObject();
            T Spawn<T>(string name, Vector3 at) where T : Component
            {
                var go = new GameObject(name);
                go.transform.position = at;
                return go.AddComponent<T>();
            }

            var vendors = Economy.EconomyManager.InstanceExist() ? Economy.EconomyManager.Instance.Vendors.ToArray() : new Economy.Vendor[0];
            int spare = 0;
            foreach (var v in vendors.Where(v => v.Location?.Location == loc))
                Spawn<VendorInteraction>(v.VendorName, places[v.VendorName] is JsonNode p ? V(p) : loc.DefaultLocation.Position + new Vector3(10f + 6f * spare++, 0f, 10f)).Definition = v;

            var venues = VenueManager.InstanceExist() ? VenueManager.Instance._venues.ToArray() : new Venue[0];
            foreach (var kv in places)
            {
                var venue = venues.FirstOrDefault(v => v.name == kv.Key || v.DisplayName == kv.Key);
                if (venue != null) Spawn<VenueSignInteraction>(venue.GetName() + " Sign", V(kv.Value)).venue = venue;
            }

            foreach (var a in Resources.FindObjectsOfTypeAll<Apartment.Apartment>().Where(a => a.portal?.TargetLocation == loc))
            {
                var door = Spawn<ApartmentDoor>(a.EntryName + " Door", a.portal.Position - new Vector3(0f, 0f, 1.5f));
                door.apartment = a;
                door.gameObject.AddComponent<ApartmentKeyMarkerController>().apartment = a;
            }

            foreach (var b in area["billboards"]?.AsArray() ?? new JsonArray())
            {
                var ad = Spawn<Advertisement>((string)b["company"] + " Billboard", V(b["at"]));
                ad.companyName = (string)b["company"];
                ad.material = new Material(Shader.Find("Standard")) { mainTexture = Poster(C(b["color"]), 64, 32, ad.companyName) };
            }
        }

        static Vector3 V(JsonNode n) => n == null ? Vector3.zero : new Vector3((float)n[0], (float)n[1], (float)n[2]);
        static Color C(JsonNode n) => new((float)n[0], (float)n[1], (float)n[2], 1f);

        /// <summary>A small poster texture: the colour with a lighter diagonal band.</summary>
        static Texture2D Poster(Color c, int w, int h, string name = "Poster")
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, Mathf.Abs(x - y) < w / 8 ? Color.Lerp(c, Color.white, 0.5f) : c);
            t.Apply();
            return t;
        }
    }
}
