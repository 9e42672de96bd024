// Stand-in for the game (Nivalis): quests (QuestManager, RuntimeQuest, Quest, SubQuest), the quest tracker on the
// HUD (ActiveJournalEntriesUi and its items) and the in-game menu (InGameMenuUi: journal, tabs, venues).
using System;
using System.Linq;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppSystem.Collections.Generic;

namespace Nivalis
{
    /// <summary>A quest's data asset.</summary>
    public class Quest : ScriptableObject
    {
        public string Guid;
        public string Title;
        public string Description;
        public Nivalis.Dialogue.Person Owner;
    }

    /// <summary>One objective of a quest.</summary>
    public class SubQuest : ScriptableObject
    {
        public string Title;
        public string ProgressText;
        public string GetTitleText() => Title;
    }

    /// <summary>A progress value (e.g. "3/10") of an objective's tracker.</summary>
    public class QuestProgress : Il2CppSystem.Object
    {
        public Il2CppSystem.Object Value;
    }

    public class SubQuestTracker : Il2CppSystem.Object
    {
        public int Current, Goal;
        public bool IsCompleted => Goal > 0 && Current >= Goal;
        public QuestProgress CurrentProgress => Goal > 0 ? new QuestProgress { Value = $"{Current}/{Goal}" } : null;
    }

    /// <summary>An active objective and its tracker.</summary>
    public class ActiveSubQuest : Il2CppSystem.Object
    {
        public SubQuest SubQuest;
        public SubQuestTracker Tracker = new();
    }

    /// <summary>A scene a quest points at (may be empty).</summary>
    public class QuestTargetLocation : Il2CppSystem.Object
    {
        public bool HasValue;
        public int sceneIndex;
    }

    /// <summary>A quest the player has taken on: its number, pin, objectives and target scenes.</summary>
    public class RuntimeQuest : Il2CppSystem.Object
    {
        public Quest Quest;
        public int QuestNumber;
        public bool Pinned;
        public bool Hidden;
        public int LastUpdateTime;
        public List<ActiveSubQuest> ActiveSubQuests = new();
        public List<QuestTargetLocation> TargetLocations = new();
        public List<QuestTargetLocation> DebugTargetLocations = new();

        /// <summary>Game/host: moves an objective's progress on; a finished objective leaves the active list.
        /// Returns false once the quest has no objectives left.</summary>
        public bool Progress(int objective, int by = 1)
        {
            if (objective < 0 || objective >= ActiveSubQuests.Count) return ActiveSubQuests.Count > 0;
            var a = ActiveSubQuests[objective];
            a.Tracker.Current = Math.Min(a.Tracker.Goal, a.Tracker.Current + by);
            if (a.Tracker.IsCompleted) ActiveSubQuests.RemoveAt(objective);
            LastUpdateTime = (int)(TimeOfDayManager.InstanceExist() ? TimeOfDayManager.TotalMinutes : 0);
            return ActiveSubQuests.Count > 0;
        }
    }

    public class QuestManager : Singleton<QuestManager>
    {
        public Dictionary<Quest, RuntimeQuest> _activeQuests = new();

        public static bool IsQuestDisplayed(RuntimeQuest rq) => rq != null && !rq.Hidden;

        /// <summary>Game/host: takes on a quest.</summary>
        public RuntimeQuest Add(RuntimeQuest rq) { _activeQuests[rq.Quest] = rq; return rq; }

        /// <summary>Game/host: finishes a quest: it leaves the active list and its compass markers go.</summary>
        public void Complete(Quest q)
        {
            _activeQuests.Remove(q);
            if (Navigation.NavigationManager.InstanceExist())
            {
                var marks = Navigation.NavigationManager.Instance.Markers;
                for (int i = marks.Count - 1; i >= 0; i--) if (marks[i].Quest == q) marks.RemoveAt(i);
            }
        }

        /// <summary>Game/host: progresses an objective; the quest completes when none are left.</summary>
        public void Progress(Quest q, int objective, int by = 1)
        {
            if (_activeQuests.TryGetValue(q, out var rq) && !rq.Progress(objective, by)) Complete(q);
        }

        public RuntimeQuest Find(string guid) => _activeQuests.Values.FirstOrDefault(r => r.Quest?.Guid == guid);
    }
}

namespace Nivalis.UI
{
    /// <summary>One line of a quest entry on the HUD.</summary>
    public class JournalEntryLine : Il2CppSystem.Object
    {
        public string Label, Description;
        public Il2CppSystem.Object Value;
        public bool IsCompleted;
    }

    /// <summary>A quest's entry in the HUD's quest tracker.</summary>
    public class ActiveJournalEntryItem : MonoBehaviour
    {
        public RuntimeQuest _quest;
        public TextMeshProUGUI TitleText, DescriptionText, StepsCount, distance;
        public List<JournalEntryLine> _lines = new();
        static readonly TMP_FontAsset Font = new() { name = "GameFont SDF" };
        public ActiveJournalEntryItem() { }
        public ActiveJournalEntryItem(IntPtr pointer) : base(pointer) { }

        internal void Build()
        {
            TextMeshProUGUI T(string n)
            {
                var g = new GameObject(n); g.transform.SetParent(transform, false);
                var t = g.AddComponent<TextMeshProUGUI>(); t.font = Font; return t;
            }
            TitleText = T("Title"); DescriptionText = T("Description"); StepsCount = T("Steps"); distance = T("Distance");
        }

        /// <summary>Shows the quest's title, objectives and the distance to its nearest marker.</summary>
        internal void Refresh()
        {
            TitleText.text = _quest.Quest.Title;
            DescriptionText.text = _quest.Quest.Description ?? "";
            _lines.Clear();
            foreach (var a in _quest.ActiveSubQuests)
                _lines.Add(new JournalEntryLine
                {
                    Label = a.SubQuest.ProgressText ?? a.SubQuest.Title, IsCompleted = a.Tracker.IsCompleted,
                    Value = a.Tracker.Goal > 0 ? $"{a.Tracker.Current}/{a.Tracker.Goal}" : null,
                });
            StepsCount.text = _lines.Count.ToString();
            float best = -1f;
            var ch = PlayerManager.InstanceExist() ? PlayerManager.Instance.LocalPlayer?.Character : null;
            if (ch != null && Navigation.NavigationManager.InstanceExist())
                foreach (var m in Navigation.NavigationManager.Instance.Markers)
                    if (m.Quest == _quest.Quest)
                    {
                        var p = m.Target != null ? m.Target.position : m.Position;
                        float d = Vector3.Distance(p, ch.transform.position);
                        if (best < 0 || d < best) best = d;
                    }
            distance.text = best < 0 ? "-" : $"{best:0}m";
        }
    }

    /// <summary>The HUD's quest tracker: one item per displayed quest, kept in step with the quest manager.</summary>
    public class ActiveJournalEntriesUi : MonoBehaviour
    {
        public CanvasGroup outerWrapper;
        /// <summary>The tracker's texts (each item's).</summary>
        public List<TMP_Text> childrenTexts = new();
        public ActiveJournalEntriesUi() { }
        public ActiveJournalEntriesUi(IntPtr pointer) : base(pointer) { }

        void Update()
        {
            if (outerWrapper == null || !QuestManager.InstanceExist()) return;
            var live = QuestManager.Instance._activeQuests.Values.Where(QuestManager.IsQuestDisplayed).ToList();
            var items = outerWrapper.GetComponentsInChildren<ActiveJournalEntryItem>(true);
            foreach (var it in items) if (!live.Contains(it._quest)) Destroy(it.gameObject);
            foreach (var rq in live)
            {
                var it = items.FirstOrDefault(i => i._quest == rq);
                if (it == null)
                {
                    var go = new GameObject("Quest " + rq.QuestNumber);
                    go.transform.SetParent(outerWrapper.transform, false);
                    it = go.AddComponent<ActiveJournalEntryItem>();
                    it._quest = rq;
                    it.Build();
                }
                it.Refresh();
            }
            childrenTexts.Clear();
            foreach (var t in GetComponentsInChildren<TMP_Text>(true)) childrenTexts.Add(t);
        }

        /// <summary>Game: makes the HUD tracker (a canvas with the wrapper the items go in).</summary>
        public static ActiveJournalEntriesUi Create()
        {
            var go = new GameObject("QuestTrackerHUD");
            go.AddComponent<Canvas>();
            var wrap = new GameObject("OuterWrapper");
            wrap.transform.SetParent(go.transform, false);
            var ui = go.AddComponent<ActiveJournalEntriesUi>();
            ui.outerWrapper = wrap.AddComponent<CanvasGroup>();
            var accent = new GameObject("AccentBar");   // the tracker's amber accent
            accent.transform.SetParent(go.transform, false);
            accent.AddComponent<Image>().color = new Color(0.95f, 0.65f, 0.1f, 0.9f);
            return ui;
        }
    }
}

namespace Nivalis.UI.InGameMenu
{
    public enum InGameMenuTab { None, JournalTab, MapTab, InventoryTab, VenuesTab, SettingsTab }

    /// <summary>The game's full-screen menu: journal, map, venues... Opening it records which tab and what is shown.</summary>
    public class InGameMenuUi : Singleton<InGameMenuUi>
    {
        public bool IsVisible;
        public InGameMenuTab CurrentTab;
        public Quest JournalQuest;
        public VenueSelectionPanel venueSelectionPanel;

        public void OpenOnTab(InGameMenuTab tab)
        {
            IsVisible = true;
            CurrentTab = tab;
            if (UIManager.InstanceExist()) UIManager.Instance.IsPointerRequired = true;
        }

        public void OpenJournalOnQuest(Quest q)
        {
            OpenOnTab(InGameMenuTab.JournalTab);
            JournalQuest = q;
        }

        public void Close()
        {
            IsVisible = false;
            CurrentTab = InGameMenuTab.None;
            if (UIManager.InstanceExist()) UIManager.Instance.IsPointerRequired = false;
        }
    }
}
