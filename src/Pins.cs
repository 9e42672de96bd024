using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NivalisPhone
{
    /// <summary>
    /// Tracked quests, up to three at once.
    ///
    /// Stored one guid per line in a file under the config folder, one file per
    /// save owner.
    /// </summary>
    internal static class Pins
    {
        static string _owner;

        public const int Max = 3;

        // The marker colours, one per pin slot: cyan, amber, green.
        public static readonly Color[] Colors =
        {
            new Color(0.24f, 0.94f, 1f),
            new Color(1f, 0.72f, 0.15f),
            new Color(0.49f, 1f, 0.31f),
        };

        // The single shared file used before pins were kept per owner.
        static string Legacy => Path.Combine(BepInEx.Paths.ConfigPath, "com.zenrobex.nivalisphone.pins.txt");

        static string FilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_owner)) return Legacy;
                var safe = _owner;
                foreach (var ch in Path.GetInvalidFileNameChars())
                    safe = safe.Replace(ch, '_');
                return Path.Combine(BepInEx.Paths.ConfigPath, "com.zenrobex.nivalisphone.pins." + safe + ".txt");
            }
        }

        static List<string> _list;

        /// <summary>Switches to the loaded save's owner and reloads the pins.</summary>
        public static void OnSaveLoaded()
        {
            try { _owner = S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.OwnerId; }
            catch { _owner = null; }

            // First load under an owner: carry the shared file over.
            try
            {
                if (!string.IsNullOrEmpty(_owner) && !File.Exists(FilePath) && File.Exists(Legacy))
                    File.Copy(Legacy, FilePath);
            }
            catch { }

            _list = null;
        }

        static List<string> List
        {
            get
            {
                if (_list != null) return _list;
                _list = new List<string>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var l in File.ReadAllLines(FilePath))
                        {
                            var g = l.Trim();
                            // Drop duplicate lines: a pin is a quest identity.
                            if (g.Length > 0 && !_list.Contains(g))
                                _list.Add(g);
                        }
                }
                catch { }
                // A hand-edited file can hold more than the limit. Keep the
                // first ones rather than fail.
                if (_list.Count > Max)
                    _list.RemoveRange(Max, _list.Count - Max);
                return _list;
            }
        }

        public static int Count => List.Count;
        public static bool Has(string guid) => !string.IsNullOrEmpty(guid) && List.Contains(guid);
        public static int Index(string guid) => string.IsNullOrEmpty(guid) ? -1 : List.IndexOf(guid);

        /// <summary>The marker colour for a guid. Gold for anything not pinned.</summary>
        public static Color ColorOf(string guid)
        {
            var i = Index(guid);
            return i < 0 ? UiKit.Gold : Colors[i % Colors.Length];
        }

        /// <summary>The hex form, for the few places that build rich text instead.</summary>
        public static string HexOf(string guid) => UiKit.Hex(ColorOf(guid));

        public static IReadOnlyList<string> All => List;

        public static void Toggle(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return;
            if (!List.Remove(guid))
            {
                // Refuse past the limit rather than evict the oldest.
                if (List.Count >= Max) { Notify.Push("QST", "PIN LIMIT", $"You can pin {Max} quests. Unpin one first.", UiKit.Red); return; }
                List.Add(guid);
            }

            try { File.WriteAllLines(FilePath, List); }
            catch (System.Exception e) { Plugin.L.LogWarning("Saving pins failed: " + e.Message); }
        }

        /// <summary>Drops pins whose quest is no longer active, and saves when any went.</summary>
        public static void Prune(ICollection<string> live)
        {
            if (List.RemoveAll(g => !live.Contains(g)) == 0) return;
            try { File.WriteAllLines(FilePath, List); }
            catch (System.Exception e) { Plugin.L.LogWarning("Saving pins failed: " + e.Message); }
        }
    }
}
