// Stand-in for the game (Nivalis): dialogue (people, dialogue data, the dialogue box DialogueUI with its choice
// buttons, the step data it shows) and the phone's call queue (StartDialoguePhone).
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SG = System.Collections.Generic;

namespace Nivalis.Dialogue
{
    /// <summary>Someone who talks: a name and a portrait.</summary>
    public class Person : ScriptableObject
    {
        public string DisplayedName;
        public Sprite Portrait;
    }

    /// <summary>A reply the player can pick; Next is the step it leads to (-1: the step's own Next).</summary>
    public class DialogueChoiceData : Il2CppSystem.Object
    {
        public string Text;
        public bool Enabled = true;
        public int Next = -1;
    }

    /// <summary>One line of a dialogue. Speaker null: the player speaks. Next -1: the following step; past the end: the dialogue ends.</summary>
    public class DialogueStepData : Il2CppSystem.Object
    {
        public Person Speaker;
        public string Text;
        public float VoiceSeconds;
        public int Next = -1;
        public SG.List<DialogueChoiceData> Choices = new();
    }

    /// <summary>A conversation with a character.</summary>
    public class DialogueData : ScriptableObject
    {
        public Person Character;
        public SG.List<DialogueStepData> Steps = new();
    }

    /// <summary>What the dialogue box shows for one step: who speaks, the line and the replies on offer.</summary>
    public class DialogueStepDisplayData : Il2CppSystem.Object
    {
        public Person Speaker, Character;
        public string Text;
        public Il2CppSystem.Collections.Generic.List<DialogueChoiceData> Choices = new();
        internal DialogueUI Owner;
        internal int StepIndex;

        /// <summary>Reports a reply as picked (as the choice buttons do).</summary>
        public void ReportChoicePicked(int index) => Owner?.Pick(this, index);
    }

    /// <summary>A reply button in the dialogue box.</summary>
    public class DialogueChoiceUI : MonoBehaviour
    {
        public Button button;
        public Image backgroundImage;
        public TextMeshProUGUI choiceText;
        public int _choiceIndex;
        public bool Interactable = true;
        public DialogueChoiceUI() { }
        public DialogueChoiceUI(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Plays the caller's voice during a phone call.</summary>
    public class DialoguePhoneAudioPlayer : MonoBehaviour
    {
        public AudioSource source;
        public DialoguePhoneAudioPlayer() { }
        public DialoguePhoneAudioPlayer(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A voice line being loaded.</summary>
    public class VoiceLineRequest : Il2CppSystem.Object
    {
        public bool isDone;
        public AudioClip asset;
    }

    /// <summary>
    /// The game's dialogue box. Play runs a dialogue: OnDialogueStart, then OnDialogueStep for each line shown, then
    /// OnDialogueEnd. A line with replies waits for a reply button; a line without waits for a click on the box
    /// (fullScreenButton).
    /// </summary>
    public class DialogueUI : MonoBehaviour
    {
        public static DialogueUI Instance { get; private set; }

        public Image bubble, portraitImage;
        public TextMeshProUGUI speakerName, contentText, skipHint;
        public CanvasGroup childCanvasGroup;
        public Button fullScreenButton;
        public RectTransform choicesRoot;
        public Il2CppSystem.Collections.Generic.List<DialogueChoiceUI> _choiceInstances = new();
        public bool _isInCallDialogue;
        public AudioClip currentVoClip;
        public DialoguePhoneAudioPlayer phoneAudio;
        public Il2CppSystem.Collections.Generic.Dictionary<string, VoiceLineRequest> voPrefetch = new();
        public Il2CppSystem.Collections.Generic.List<string> voPrefetchNext = new(), voPrefetchStale = new();

        public DialogueData Current { get; private set; }
        public DialogueStepDisplayData CurrentStep { get; private set; }
        public bool IsRunning => Current != null;

        public DialogueUI() { }
        public DialogueUI(IntPtr pointer) : base(pointer) { }

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Game: makes the dialogue box (a canvas with the box, its texts, the reply list and the click-to-continue button).</summary>
        public static DialogueUI Create()
        {
            var root = new GameObject("DialogueUI");
            root.AddComponent<Canvas>();
            var ui = root.AddComponent<DialogueUI>();
            var box = new GameObject("Box");
            box.transform.SetParent(root.transform, false);
            ui.childCanvasGroup = box.AddComponent<CanvasGroup>();
            ui.childCanvasGroup.alpha = 0f;
            T Part<T>(string name) where T : Component { var g = new GameObject(name); g.transform.SetParent(box.transform, false); return g.AddComponent<T>(); }
            ui.fullScreenButton = Part<Button>("FullScreenButton");
            ui.fullScreenButton.onClick.AddListener(ui._HandleNoChoices_b__64_0);
            ui.bubble = Part<Image>("Bubble");
            ui.portraitImage = Part<Image>("Portrait");
            ui.speakerName = Part<TextMeshProUGUI>("SpeakerName");
            ui.contentText = Part<TextMeshProUGUI>("Content");
            ui.skipHint = Part<TextMeshProUGUI>("SkipHint");
            ui.choicesRoot = Part<RectTransform>("Choices");
            ui.phoneAudio = root.AddComponent<DialoguePhoneAudioPlayer>();
            ui.phoneAudio.source = root.AddComponent<AudioSource>();
            return ui;
        }

        /// <summary>Game/host: plays a dialogue in the box; phoneMessage marks a phone call.</summary>
        public void Play(DialogueData dialogue, bool phoneMessage)
        {
            if (dialogue == null || dialogue.Steps.Count == 0) return;
            if (IsRunning) Close();
            Current = dialogue;
            childCanvasGroup.alpha = 1f;
            portraitImage.sprite = dialogue.Character?.Portrait;
            OnDialogueStart(phoneMessage);
            Show(0);
        }

        /// <summary>Host: clicks the reply button that shows reply <paramref name="index"/>, as the player would.</summary>
        public bool ClickChoice(int index)
        {
            foreach (var c in _choiceInstances)
                if (c != null && c._choiceIndex == index && c.button.interactable && c.button.isActiveAndEnabled)
                {
                    c.button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                    return true;
                }
            return false;
        }

        /// <summary>Host: clicks the box to go on, as the player would.</summary>
        public void ClickContinue() =>
            fullScreenButton.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        /// <summary>Ends the running dialogue.</summary>
        public void Close()
        {
            if (!IsRunning) return;
            ClearChoices();
            Current = null;
            CurrentStep = null;
            currentVoClip = null;
            childCanvasGroup.alpha = 0f;
            speakerName.text = contentText.text = "";
            OnDialogueEnd();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDialogueStart(bool phoneMessage) => _isInCallDialogue = phoneMessage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDialogueStep(DialogueStepDisplayData stepDisplayData) => CurrentStep = stepDisplayData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDialogueEnd() => _isInCallDialogue = false;

        /// <summary>The box's click handler: a line without replies goes on to the next step.</summary>
        public void _HandleNoChoices_b__64_0()
        {
            if (CurrentStep == null || CurrentStep.Choices.Count > 0) return;
            GoTo(Current.Steps[CurrentStep.StepIndex].Next, CurrentStep.StepIndex);
        }

        internal void Pick(DialogueStepDisplayData step, int index)
        {
            if (step != CurrentStep || index < 0 || index >= step.Choices.Count || !step.Choices[index].Enabled) return;
            int next = step.Choices[index].Next;
            GoTo(next >= 0 ? next : Current.Steps[step.StepIndex].Next, step.StepIndex);
        }

        void GoTo(int next, int from)
        {
            if (next < 0) next = from + 1;
            if (next >= Current.Steps.Count) Close(); else Show(next);
        }

        void Show(int index)
        {
            var s = Current.Steps[index];
            var d = new DialogueStepDisplayData { Speaker = s.Speaker, Character = Current.Character, Text = s.Text, Owner = this, StepIndex = index };
            foreach (var c in s.Choices) d.Choices.Add(c);
            speakerName.text = s.Speaker != null ? s.Speaker.DisplayedName : "You";
            contentText.text = s.Text;
            currentVoClip = s.VoiceSeconds > 0 ? AudioClip.Create("vo_" + index, (int)(s.VoiceSeconds * 8000), 1, 8000, false) : null;
            if (_isInCallDialogue && currentVoClip != null) { phoneAudio.source.clip = currentVoClip; phoneAudio.source.Play(); }
            ClearChoices();
            for (int i = 0; i < d.Choices.Count; i++)
            {
                var go = new GameObject("Choice " + (i + 1));
                go.transform.SetParent(choicesRoot.transform, false);
                var c = go.AddComponent<DialogueChoiceUI>();
                c.backgroundImage = go.AddComponent<Image>();
                c.button = go.AddComponent<Button>();
                var label = new GameObject("Text");
                label.transform.SetParent(go.transform, false);
                c.choiceText = label.AddComponent<TextMeshProUGUI>();
                c.choiceText.text = d.Choices[i].Text;
                c._choiceIndex = i;
                c.Interactable = c.button.interactable = d.Choices[i].Enabled;
                int pick = i;
                c.button.onClick.AddListener(() => Pick(d, pick));
                _choiceInstances.Add(c);
            }
            OnDialogueStep(d);
        }

        void ClearChoices()
        {
            foreach (var c in _choiceInstances) if (c != null) Destroy(c.gameObject);
            _choiceInstances.Clear();
        }
    }

    /// <summary>
    /// Phone calls: a call waits in callsQueue until the player is free (gameplay input enabled and no dialogue on),
    /// then rings as a phone dialogue in the dialogue box.
    /// </summary>
    public class StartDialoguePhone : Singleton<StartDialoguePhone>
    {
        public class CallQueueItem : Il2CppSystem.Object
        {
            public DialogueData Dialogue;
        }

        public Il2CppSystem.Collections.Generic.List<CallQueueItem> callsQueue = new();

        /// <summary>Game/host: someone phones the player.</summary>
        public void QueueCall(DialogueData dialogue) => callsQueue.Add(new CallQueueItem { Dialogue = dialogue });

        void Update()
        {
            if (callsQueue.Count == 0) return;
            var ui = DialogueUI.Instance;
            if (ui == null || ui.IsRunning) return;
            var input = PlayerInputManager.InstanceExist() ? PlayerInputManager.Instance.Input : null;
            if (input != null && !input.m_GameplayControls_Interact.enabled) return;   // the player is busy
            var call = callsQueue[0];
            callsQueue.RemoveAt(0);
            ui.Play(call.Dialogue, true);
        }
    }
}
