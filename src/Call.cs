using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Nivalis.Dialogue;
using Nivalis.GhostSystem.Ai;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone;

// Talking to a character through the phone.
//
// The phone shows the conversation: the character's lines appear as bubbles, her choices appear as reply buttons, and
// picking one clicks the game's own choice button with a real click. When her line is done and there is nothing to
// pick, a CONTINUE button appears; the phone clicks the game's continue button the way a real click does.
//
// If the conversation doesn't move on, there's an explicit opt-in: USE THE GAME'S DIALOGUE BOX.
internal static class Call
{
    public static bool Active, Ended;
    public static float EndedAt;
    public static string CallerName = "UNKNOWN";
    public static Sprite Portrait;
    public static readonly List<(bool mine, string who, string text)> Messages = new();
    public static readonly List<(string label, bool enabled)> Choices = new(); // choices advertised for the CURRENT step
    public static float StartedAt;
    public static int Version;

    private static DialogueStepDisplayData _step;      // the step the current line came from
    private static float _stepAt;
    private static float _lastActionAt;
    private static int _stepNo;
    private static int _continuedStep = -1;
    private static int _pickedStep = -1;
    private static int _nudgeStep = -1;
    private static int _stepTextLen;

    // How long her voice plays. The clip is only taken when it differs from the last one seen, so a clip from an
    // older line isn't counted again.
    private static float _clipLength;
    private static nint _clipPtr;
    private static bool _lastMine;

    // Readiness - recomputed every frame so a line isn't still playing when it appears.
    public static bool ReplyReady, ContinueReady;
    private static int _nudgeTry;
    private static int _nudgeIndex;
    private static float _nudgeAt;

    // The visualizer bars, animated in Animate.
    private static readonly List<RectTransform> _bars = new();
    private static TextMeshProUGUI _timer;

    // "USE THE GAME'S DIALOGUE BOX" - hands the dialogue back to the game and puts the phone away.
    public static bool UseGameBox;
    public static Action OnHangUp;
    public static Action OnUseGameBox;

    public static void Reset()
    {
        Active = Ended = false;
        _step = null;
        Messages.Clear();
        Choices.Clear();
        ReplyReady = ContinueReady = false;
        UseGameBox = false;
        CallerName = "UNKNOWN";
        Portrait = null;
        _bars.Clear();
        Version++;
    }

    // Drops cached voice lines. Without a full wipe, only unusable entries (errored or holding no clip) are evicted;
    // a full wipe also clears the next/stale prefetch lists and the current clip.
    public static void FlushVoiceCache(bool all)
    {
        try
        {
            var ui = DialogueUI.Instance;
            if (ui == null) return;
            var vp = ui.voPrefetch;
            int removed = 0;

            if (vp != null)
            {
                var stale = new List<string>();
                foreach (var kv in vp)
                {
                    bool unusable = all;
                    if (!unusable)
                    {
                        try { unusable = kv.Value == null || (kv.Value.isDone && kv.Value.asset == null); }
                        catch { unusable = true; }
                    }
                    if (unusable) stale.Add(kv.Key);
                }
                foreach (var k in stale) { vp.Remove(k); removed++; }
            }

            if (all)
            {
                try { ui.voPrefetchNext?.Clear(); } catch { }
                try { ui.voPrefetchStale?.Clear(); } catch { }
                try { ui.currentVoClip = null; } catch { }
            }
            if (removed > 0) Plugin.L.LogInfo($"[call] cleared {removed} stale voice line(s)");
        }
        catch (Exception e) { Plugin.L.LogWarning("Voice cache flush: " + e.Message); }
    }

    public static void Begin()
    {
        // Start the call with a light cleanup of unusable voice lines, not a full wipe.
        FlushVoiceCache(false);
        Active = true; Ended = false;
        // Read the setting at every call start.
        UseGameBox = Plugin.CallMode.Value == "GameBox";
        StartedAt = Time.unscaledTime;
        _lastActionAt = 0f;
        CallerName = "INCOMING CALL";
        Portrait = null;
        Messages.Clear();
        Choices.Clear();
        _step = null;
        ReplyReady = ContinueReady = false;
        Plugin.L.LogInfo("[call] started");
        Version++;
    }

    private static float LineLength() =>
        Mathf.Max(_clipLength + 0.4f, Mathf.Min(_stepTextLen * 0.035f + 0.8f, 9f)); // clip length, falling back to her read rate

    public static bool Talking => Active && _step != null && !_lastMine && Time.unscaledTime - _stepAt < Mathf.Max(_clipLength, Mathf.Min(_stepTextLen * 0.05f, 8f));

    public static void Step(DialogueStepDisplayData d)
    {
        if (!Active || d == null) return;
        _step = d;
        _stepAt = Time.unscaledTime;
        _stepNo++;
        _nudgeStep = -1;
        ReplyReady = ContinueReady = false;

        // Read everything from the step's own data
        Person who = null;
        try { who = d.Speaker ?? d.Character; } catch { }
        var whoName = Apps.Safe(() => who?.DisplayedName);
        try
        {
            var caller = d.Character;
            if (caller != null)
            {
                CallerName = (Apps.Safe(() => caller.DisplayedName) ?? CallerName).ToUpper();
                if (Portrait == null) Portrait = Apps.Safe(() => caller.Portrait);
            }
        }
        catch { }

        var text = UiKit.Fix(Apps.Safe(() => d.Text));
        _stepTextLen = text?.Length ?? 0;

        // Her voice: clip length, taken only from a clip not seen before.
        _clipLength = 0f;
        try
        {
            var clip = DialogueUI.Instance?.currentVoClip;
            if (clip != null && clip.Pointer != _clipPtr)
            {
                _clipPtr = clip.Pointer;
                _clipLength = clip.length;
            }
        }
        catch { }

        // History bubbles - one per shown line (a line identical to the last bubble doesn't stack).
        bool mine = false;
        if (!string.IsNullOrWhiteSpace(text))
        {
            mine = who == null || (whoName != null && whoName.Equals("You", StringComparison.OrdinalIgnoreCase));
            if (Messages.Count == 0 || Messages[Messages.Count - 1].text != text.Trim())
                Messages.Add((mine, whoName ?? "", text.Trim()));
        }
        _lastMine = mine;

        // Choices - from the step's own snapshot of the panel
        Choices.Clear();
        try
        {
            var list = d.Choices;
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    var ch = list[i];
                    if (ch == null) continue;
                    var raw = Apps.Safe(() => ch.Text);
                    Choices.Add((string.IsNullOrWhiteSpace(raw) ? "..." : UiKit.Fix(raw).Trim(), Apps.Safe(() => ch.Enabled, true)));
                }
        }
        catch { }

        Plugin.L.LogInfo($"[call] step {_stepNo}: {(mine ? "you" : whoName ?? "?")} '{(text ?? "").Substring(0, Math.Min(40, (text ?? "").Length))}' choices={Choices.Count} voice={_clipLength:0.0}s");
        Version++;
    }

    // Readiness is polled EVERY FRAME: her choices show once a game choice button is clickable (or the line has long
    // run out); CONTINUE shows once the line is done and there's nothing to pick.
    public static void Poll()
    {
        if (!Active || _step == null)
        {
            if (ReplyReady || ContinueReady) { ReplyReady = ContinueReady = false; Version++; }
            return;
        }

        float shown = Time.unscaledTime - _stepAt;
        bool over = shown >= LineLength();
        // A reply can be sent once a game choice button is clickable, or 6s after the line's length has run.
        bool reply = Choices.Count > 0 && _pickedStep != _stepNo && (AnyGameChoiceClickable() || shown > LineLength() + 6f);
        // CONTINUE only when the step has nothing to pick at all.
        bool cont = Choices.Count == 0 && over && _continuedStep != _stepNo && _nudgeStep != _stepNo;

        if (reply != ReplyReady || cont != ContinueReady)
        {
            ReplyReady = reply; ContinueReady = cont;
            Version++;
        }

        if (_nudgeStep == _stepNo && Time.unscaledTime - _nudgeAt > 1.5f) Nudge();

        // Late voice measurement (the clip may start slightly after the step opens)
        try
        {
            var clip = DialogueUI.Instance?.currentVoClip;
            if (clip != null && clip.Pointer != _clipPtr && Time.unscaledTime - _stepAt < 3f)
            {
                _clipPtr = clip.Pointer;
                _clipLength = clip.length;
            }
        }
        catch { }
    }

    public static void Pick(int index)
    {
        if (_step == null || index < 0 || index >= Choices.Count) return;
        if (!ReplyReady || _pickedStep == _stepNo) return; // don't send it while they're still playing the line
        var label = Choices[index].label;
        _pickedStep = _stepNo;
        _lastActionAt = Time.unscaledTime;
        Messages.Add((true, "You", label));                       // before the click: the game may end the call inside it
        bool sent = PressGameChoice(index);                       // a real click on the game's own button
        if (!sent && Time.unscaledTime - _stepAt > LineLength() + 6f)
        {
            try
            {
                _step.ReportChoicePicked(index);                     // fallback: report the logical pick directly
                sent = true;
                Plugin.L.LogInfo($"[call] reply {index + 1} reported (no game button)");
            }
            catch (Exception e) { Plugin.L.LogWarning("Choice report failed: " + e.Message); }
        }

        if (!sent) { Messages.RemoveAt(Messages.Count - 1); _pickedStep = -1; }   // nothing went: the step can still be picked
        else
        {
            Choices.Clear();
            ReplyReady = false;
            _lastMine = true;
            _nudgeStep = _stepNo; _nudgeTry = 0; _nudgeAt = Time.unscaledTime; _nudgeIndex = index;
            Version++;
        }
    }

    // The _choiceInstances index may differ from the choice index the label was read from - match the panel by the
    // index it reports
    private static DialogueChoiceUI GameChoice(int index, bool needClickable)
    {
        try
        {
            var insts = DialogueUI.Instance?._choiceInstances;
            if (insts == null) return null;
            for (int i = 0; i < insts.Count; i++)
            {
                var c = insts[i];
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                int ci = i;
                try { ci = c._choiceIndex; } catch { }
                if (ci != index) continue;
                if (needClickable)
                {
                    bool ok = true;
                    try { ok = c.Interactable; } catch { }
                    try { if (c.button != null) ok &= c.button.interactable && c.button.isActiveAndEnabled; } catch { }
                    if (!ok) return null;
                }
                return c;
            }
        }
        catch { }
        return null;
    }

    private static bool AnyGameChoiceClickable()
    {
        for (int i = 0; i < Choices.Count; i++) if (GameChoice(i, true) != null) return true;
        return false;
    }

    private static bool RealClick(Button b)
    {
        if (b == null) return false;
        try
        {
            var ped = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                button = UnityEngine.EventSystems.PointerEventData.InputButton.Left
            };
            b.OnPointerClick(ped);
            return true;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("Real click failed, invoking: " + e.Message);
            try { b.onClick?.Invoke(); return true; } catch { return false; }
        }
    }

    // Find the game's choice panel for this reply and click it for real
    private static bool PressGameChoice(int index)
    {
        var panel = GameChoice(index, true);
        if (panel == null) return false;
        bool ok = RealClick(panel.button);
        if (ok) Plugin.L.LogInfo($"[call] reply {index + 1} clicked on the game's button");
        return ok;
    }

    private static void Nudge()
    {
        if (!Active) { _nudgeStep = -1; return; }
        _nudgeTry++;
        _nudgeAt = Time.unscaledTime;
        try
        {
            if (_nudgeIndex >= 0 && _nudgeTry <= 3 && GameChoice(_nudgeIndex, false) != null)
            {
                if (PressGameChoice(_nudgeIndex)) Plugin.L.LogInfo($"[call] retry reply click ({_nudgeTry})");
            }
            else if (_nudgeTry <= 4)
            {
                var ui = DialogueUI.Instance;
                if (ui != null && RealClick(ui.fullScreenButton)) Plugin.L.LogInfo("[call] nudge: continue click");
            }
            else
            {
                _nudgeStep = -1;
                Plugin.L.LogWarning("[call] the game hasn't moved on; offering the game's dialogue box");
                Notify.Push("CALL", "WAITING ON THE GAME", "If she's stuck, tap STUCK? to use the game's dialogue box", UiKit.Gold);
            }
        }
        catch (Exception e) { Plugin.L.LogWarning($"[call] nudge failed: {e.Message}"); }
    }

    public static void Continue()
    {
        if (!ContinueReady || _continuedStep == _stepNo) return;
        _continuedStep = _stepNo;
        ContinueReady = false;
        _lastActionAt = Time.unscaledTime;
        Version++;
        try
        {
            var ui = DialogueUI.Instance;
            if (ui == null) return;
            // A real click, the way the game expects its full-screen button to be pressed
            if (ui.fullScreenButton == null || !RealClick(ui.fullScreenButton))
            {
                ui._HandleNoChoices_b__64_0(); // the game's own "no choices" handler - advances to the next step
            }
            Plugin.L.LogInfo("[call] continue");
            // If the step doesn't move on, the nudge path presses continue once more before offering the game's box
            _nudgeStep = _stepNo;
            _nudgeTry = 3;
            _nudgeAt = Time.unscaledTime;
            _nudgeIndex = -1;
        }
        catch (Exception e) { Plugin.L.LogWarning("Continue failed: " + e.Message); }
    }

    // A copy of the conversation so far - this snapshot is what gets saved
    private static IEnumerable<(bool, string, string)> CopyOfMessages()
    {
        foreach (var m in Messages) yield return m;
    }

    public static void End()
    {
        if (!Active) return;
        Active = false;
        Ended = true;
        EndedAt = Time.unscaledTime;
        UseGameBox = false;
        Plugin.L.LogInfo("[call] ended");
        try
        {
            List<(bool, string, string)> all = new(CopyOfMessages());
            global::NivalisPhone.Messages.Save(CallerName, Portrait, all);
        }
        catch (Exception e) { Plugin.L.LogWarning("Saving call failed: " + e.Message); }
        Choices.Clear();
        _step = null;
        _bars.Clear();
        Version++;
    }

    public static void HangUp()
    {
        Plugin.L.LogInfo("[call] hang up pressed");
        if (Active)
        {
            try { DialogueUI.Instance?.Close(); } catch (Exception e) { Plugin.L.LogWarning("Close dialogue: " + e.Message); }
            if (Active) End();
        }
        Ended = false;
        try { OnHangUp?.Invoke(); } catch { }
    }

    // ----- building -----

    public static void Animate()
    {
        bool talking = Talking;
        float t = Time.unscaledTime;
        for (int i = 0; i < _bars.Count; i++)
        {
            var bar = _bars[i];
            if (bar == null) continue;
            float height;
            if (talking)
            {
                float n = Mathf.PerlinNoise(i * 0.73f, t * 7.5f);
                float wave = 0.5f + 0.5f * Mathf.Sin(t * 11f + i * 0.9f);
                float fall = 1f - Mathf.Abs(i - (_bars.Count - 1) / 2f) / _bars.Count;
                height = Mathf.Lerp(6f, 54f, Mathf.Clamp01(n * 0.75f + wave * 0.35f) * (0.55f + 0.45f * fall));
            }
            else height = 4f + 2f * Mathf.Sin(t * 2f + i * 0.5f);
            bar.sizeDelta = new Vector2(bar.sizeDelta.x, Mathf.Lerp(bar.sizeDelta.y, height, 0.35f));
        }
        if (_timer != null)
        {
            float secs = (Ended ? EndedAt : t) - StartedAt;
            _timer.text = $"{(Ended ? "CALL ENDED" : "ON CALL")}  {(int)secs / 60}:{(int)secs % 60:00}";
        }
    }

    public static void Build(RectTransform content)
    {
        _bars.Clear();
        // A dark CALL card: caller portrait with the gold ring, the caller's name, a live timer, and the visualizer
        var wrap = UiKit.Img(content, "Caller", new Color(UiKit.Card.r, UiKit.Card.g, UiKit.Card.b, 0.97f), false);
        UiKit.VLayout(wrap.gameObject, 10, 10, 16, 12, 6f).childAlignment = TextAnchor.UpperCenter;
        wrap.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = false;

        var frame = UiKit.Img(wrap.transform, "Frame", UiKit.Gold, false); // gold ring behind the portrait
        UiKit.Size(frame.gameObject, 196, 196);
        var pic = UiKit.Img(frame.transform, "Portrait", Portrait != null ? Color.white : UiKit.PillOff);
        if (Portrait != null) { pic.sprite = Portrait; pic.preserveAspect = true; }
        UiKit.Stretch(pic.rectTransform, 4, 4, 4, 4);
        if (Portrait == null) UiKit.Stretch(UiKit.Text(pic.transform, "?", 80, UiKit.TextDim).rectTransform, 0, 0, 0, 0);
        var nm = UiKit.Text(wrap.transform, CallerName, 30, UiKit.Gold);
        nm.characterSpacing = 4f;
        UiKit.Size(nm.gameObject, 380, 38);
        _timer = UiKit.Text(wrap.transform, "", 14, Ended ? UiKit.TextDim : UiKit.Green);
        _timer.characterSpacing = 2f;
        UiKit.Size(_timer.gameObject, 380, 20);

        var bars = UiKit.Rect("Equalizer", wrap.transform);
        UiKit.Size(bars.gameObject, 300, 60);
        float start = -((20 * 14f) / 2f);
        for (int i = 0; i < 21; i++)
        {
            float fromGold = (i / 20f);
            var b = UiKit.Img(bars, "Bar", Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(fromGold - 0.5f) * 2f), false).rectTransform;
            b.anchorMin = b.anchorMax = new Vector2(0.5f, 0.5f);
            b.pivot = new Vector2(0.5f, 0.5f);
            b.anchoredPosition = new Vector2(start + i * 14f, 0f);
            b.sizeDelta = new Vector2(9f, 4f);
            _bars.Add(b);
        }
        Animate();

        // Subtitle backlog: the last entries of the conversation, newest at the bottom
        int firstMsg = Math.Max(0, Messages.Count - 3);
        if (Messages.Count == 0)
            UiKit.Text(content, "<color=" + UiKit.DimHex + ">Connecting...</color>", 15, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
        for (int i = firstMsg; i < Messages.Count; i++)
            Bubble(content, Messages[i].mine, Messages[i].text);

        // CONTINUE is clickable once the line is done and there's nothing to pick; until then it reads "..." and does nothing
        if (Active && Choices.Count == 0 && Messages.Count > 0)
        {
            var cont = UiKit.Img(content, "Continue", ContinueReady ? UiKit.ChoiceBg : UiKit.Card, ContinueReady);
            UiKit.VLayout(cont.gameObject, 12, 12, 12, 12);
            var ct = UiKit.Text(cont.transform, ContinueReady ? "CONTINUE" : "...", 17, ContinueReady ? UiKit.Gold : UiKit.TextDim);
            ct.characterSpacing = 3f;
            if (ContinueReady) UiKit.MakeButton(cont.gameObject, cont, Continue);
        }

        if (Choices.Count > 0)
        {
            var rlabel = UiKit.Text(content, ReplyReady ? "REPLY" : "REPLY  <size=85%>(let her finish)</size>", 12, UiKit.TextDim, TextAlignmentOptions.Left);
            rlabel.characterSpacing = 3f;
            for (int i = 0; i < Choices.Count; i++)
            {
                int idx = i;
                var (label, enabled) = Choices[i];
                bool active = enabled && ReplyReady;
                var card = UiKit.Img(content, "Choice", active ? UiKit.ChoiceBg : UiKit.Card, active);
                UiKit.VLayout(card.gameObject, 12, 12, 10, 10);
                UiKit.Text(card.transform, $"<color={UiKit.GoldHex}>{i + 1}.</color> {label}", 16, active ? UiKit.TextMain : UiKit.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                if (active) UiKit.MakeButton(card.gameObject, card, () => Pick(idx));
            }
        }

        var end = UiKit.Img(content, "EndCall", UiKit.Red, true);
        UiKit.VLayout(end.gameObject, 12, 12, 12, 12);
        var et = UiKit.Text(end.transform, Active ? "END CALL" : "CLOSE", 17, Color.white);
        et.characterSpacing = 4f;
        UiKit.MakeButton(end.gameObject, end, HangUp);

        if (Active && !UseGameBox)
        {
            // One tap hands the dialogue back to the game
            var gb = UiKit.Img(content, "UseGame", new Color(0, 0, 0, 0.25f), true);
            UiKit.Size(gb.gameObject, height: 26);
            UiKit.Stretch(UiKit.Text(gb.transform, "STUCK? USE THE GAME'S DIALOGUE BOX", 10, UiKit.TextDim).rectTransform, 0, 0, 0, 0);
            UiKit.MakeButton(gb.gameObject, gb, () =>
            {
                UseGameBox = true;
                Version++;
                Plugin.L.LogInfo("[call] putting the phone away for the game's dialogue box");
                OnUseGameBox?.Invoke();
            });
        }
    }

    public static void BubblePublic(RectTransform content, bool mine, string text) => Bubble(content, mine, text);

    private static void Bubble(RectTransform content, bool mine, string text)
    {
        var row = UiKit.Rect("Line", content);
        var h = UiKit.HLayout(row.gameObject, 0f, false);
        h.childAlignment = mine ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
        h.padding = new RectOffset(mine ? 48 : 0, mine ? 0 : 48, 0, 0); // bubbles never run edge to edge
        var bubble = UiKit.Img(row, "Bubble", mine ? UiKit.BubbleMine : UiKit.BubbleTheirs);
        UiKit.VLayout(bubble.gameObject, 12, 12, 8, 9);
        UiKit.Size(bubble.gameObject, flex: 1);
        var t = UiKit.Text(bubble.transform, text, 16, mine ? UiKit.BubbleMineText : UiKit.TextMain,
            mine ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft, FontStyles.Normal);
        t.lineSpacing = 4f; // a touch more room between wrapped lines
    }
}
