using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NivalisPhone;

/// <summary>
/// A handheld phone: a sliding screen, a wallpaper, a home grid and a dock.
/// Everything is laid out against the shell art's own screen rectangle,
/// so the interface sits in the phone's glass.
/// </summary>
public class PhoneUI : MonoBehaviour
{
    public static bool IsOpen;
    public static PhoneUI Instance;

    /// <summary>True while the right mouse button is held over the game view to look around.</summary>
    public static bool LookHeld;

    public PhoneUI(IntPtr ptr) : base(ptr) { }

    void Awake()
    {
        Instance = this;
        Call.OnHangUp = LeaveCall;
        Call.OnUseGameBox = () => { OpenedByCall = false; SetOpen(false); };
    }

    /// <summary>Back off the call screen when the call ends.</summary>
    void LeaveCall()
    {
        if (dialogueHidden) ForceDialogueVisible();

        App next = PrevApp == App.Call ? App.Home : PrevApp;
        if (OpenedByCall && IsOpen) { SetOpen(false); CurrentApp = next; }
        else if (IsOpen) SwitchApp(next);
        else CurrentApp = next;
        OpenedByCall = false;
    }

    /// <summary>
    /// Wipe the in-memory notification state. Called when a save is loaded or the player goes
    /// back to the menu, otherwise state from the previous character leaks into the next one.
    /// </summary>
    void ResetSession()
    {
        try
        {
            Plugin.L.LogInfo("[session] reset (save loaded or left the game)");

            // a call can't carry over either, and its dialogue box needs putting back first
            if (dialogueHidden) ForceDialogueVisible();
            Call.Reset();
            Call.FlushVoiceCache(true);

            Notify.ResetAll();
            Extras.Reset();
            HudSkin.Reset();
            Watcher.Reset();
            Waypoint.Clear();
            Travel.Reset();
            Apps.ResetCaches();
            Farm.ResetCaches();
            Market.ResetCaches();
            Stats.ResetCaches();
            CurrentApp = App.Home;
            PrevApp = App.Home;
            OpenedByCall = false;
            closedForCall = 0;
            callCloseCool = 0;
            Messages.OpenCaller = null;
            Gallery.Open = -1;
        }
        catch (Exception e) { Plugin.L.LogWarning("Session reset: " + e.Message); }
    }

    /// <summary>
    /// Re-open the phone for a call, remembering what it was on so it can get back after.
    /// </summary>
    internal void OpenForCall()
    {
        if (CurrentApp != App.Call) PrevApp = CurrentApp;
        // a phone put away for a ringing call less than a minute ago was not opened by the call
        OpenedByCall = !IsOpen && !(closedForCall > 0 && Time.unscaledTime - closedForCall < 60f);
        closedForCall = 0;
        if (!IsOpen) SetOpen(true);
        if (!IsOpen) return;   // nothing open to host the call
        CurrentApp = App.Call;
        seenCallVersion = -1;
    }
    bool OpenedByCall;
    private float closedForCall;
    /// <summary>App the phone returns to after a call.</summary>
    App PrevApp = App.Home;

    /// <summary>
    /// Close the phone so a ringing call can be heard.
    /// </summary>
    internal void PutAwayForCall()
    {
        if (!IsOpen) return;
        Plugin.L.LogInfo("[call] putting the phone away for the call");
        SetOpen(false);
    }

    const float ShellW = 560, ShellH = 1065;
    const float ScrX = 65, ScrY = 182, ScrW = 430, ScrH = 738;   // inside the dark bezel
    static readonly Vector2 HomeKey = new(280, 979);
    const float HomeKeyW = 100, HomeKeyH = 82;
    const float DockH = 108;

    enum App { Quests, Venues, Stats, Farms, Shop, Market, Rank, Camera, Call, Home, Messages, Map, Gallery, Settings, Carrier, Lock, Music }

    static readonly string[] AppTitles = {
        "QUESTS", "VENUES", "STATS", "FARMS", "SHOPPING", "MARKET", "LEADERBOARD", "CAMERA",
        "CALL", "HOME", "MESSAGES", "MAP", "GALLERY", "SETTINGS", "XENO", "", "XENO RADIO",
    };
    /// <summary>Badge each app clears when opened, null where a named badge does not apply.</summary>
    static readonly string[] BadgeKeys = {
        "QST", "VEN", null, "FARM", "SHOP", null, "RNK", null, null, null, "MSG", "MAP", "GAL", null, "CELL", null, null,
    };

    // ---------- state ----------

    GameObject canvasGo;
    RectTransform phone;
    RectTransform content;
    RectTransform viewRt;
    RectTransform bannerRt;
    TextMeshProUGUI bannerText;
    Image glassImg;
    UiKit.Clickable hovered;
    ScrollRect scroll;
    TextMeshProUGUI clock;
    TextMeshProUGUI subtitle;
    TextMeshProUGUI title;
    Image homeFlash;
    Image led;
    Image titleImg;
    Image wallDim;
    RawImage wall;
    RectTransform dockRt;
    Image lockHit;
    CanvasGroup viewGroup;
    PhotoApp photo;
    float nextRefresh;
    float nextOverlay;
    float lastPointerMove;
    Vector2 lastMouse;
    float anim;
    bool built;
    ActiveJournalEntriesUi hudList;
    Dictionary<IntPtr, ActiveJournalEntryItem> hudCache;
    float hudCacheTime = -10f;
    float skinWarnAt;
    float lastMusicRefresh;
    float cursorFixUntil;
    string clockShown;
    App CurrentApp = App.Home;
    int seenCallVersion = -1;
    float homePressedAt = -100f;
    float transAt = -100f;
    App afterLock = App.Home;
    readonly Overlay overlay = new();
    float bannerStart = -100f;
    float shakeStart = -100f;
    int seenMusic = -1;

    /// <summary>Rebuild the current screen now.</summary>
    internal void RefreshNow(bool resetScroll = false)
    {
        Refresh(resetScroll);
        nextOverlay = 0;      // run the overlay tick again on the next frame
    }

    /// <summary>Close the phone, then run a click action.</summary>
    internal void CloseAndRun(Action a)
    {
        SetOpen(false);
        try { a(); } catch (Exception e) { Plugin.L.LogWarning("Action failed: " + e.Message); }
    }

    void Update()
    {
        try
        {
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb[Plugin.ToggleKey.Value].wasPressedThisFrame && !TypingInField()) SetOpen(!IsOpen);
                else if (IsOpen && kb[Key.Escape].wasPressedThisFrame) SetOpen(false);
            }

            if (Time.unscaledTime >= nextHudCheck)
            {
                nextHudCheck = Time.unscaledTime + 0.5f;
                HandleQuestHud();
            }

            Animate();
            overlay.Tick(IsOpen);
            try { Waypoint.CheckGone(); } catch { }

            // loading a save or going back to the menu swaps the whole game underneath us,
            // so everything the previous world produced has to go
            if (Time.unscaledTime >= nextReadyCheck)
            {
                nextReadyCheck = Time.unscaledTime + 0.5f;
                bool readyNow = GameReady();
                if (!wasReady && readyNow)
                {
                    readySince = Time.unscaledTime;
                    int m = GameMinutes();
                    string owner = OwnerId();
                    // a different save can land close enough to the last one to look like a
                    // normal moment, so the character has to count as a change as well
                    if (lastMinutes < 0 || m < lastMinutes - 2 || m > lastMinutes + 12 * 60 || owner != lastOwner)
                        ResetSession();
                    Call.FlushVoiceCache(true);
                    try { Messages.OnSaveLoaded(); } catch (Exception e) { Plugin.L.LogWarning("Messages load: " + e.Message); }
                    try { Bill.OnSaveLoaded(); } catch (Exception e) { Plugin.L.LogWarning("Bill load: " + e.Message); }
                    try { Pins.OnSaveLoaded(); } catch { }
                    lastMinutes = m; lastOwner = owner;
                }
                if (wasReady && !readyNow)
                {
                    Watcher.Reset();
                    Waypoint.Clear();
                    SystemCheck.Ran = false;
                    recheckAt = 0;
                    if (Call.Active) { Call.Reset(); ForceDialogueVisible(); }
                    if (IsOpen) SetOpen(false);
                }
                if (readyNow) lastMinutes = Math.Max(lastMinutes, GameMinutes());
                wasReady = readyNow;
            }

            // re-run the self-check once when the first run had failures
            if (wasReady && recheckAt > 0 && Time.unscaledTime > recheckAt) { recheckAt = 0; try { SystemCheck.Run(); } catch { } }

            if (Time.unscaledTime >= nextOverlay && wasReady)
            {
                nextOverlay = Time.unscaledTime + 1.5f;
                if (!SystemCheck.Ran)
                {
                    try { SystemCheck.Run(); } catch (Exception e) { Plugin.L.LogWarning("Self-check failed: " + e.Message); }
                    if (SystemCheck.Results.Any(r => !r.Item2)) recheckAt = Time.unscaledTime + 20;
                }
                var items = FindHudItems();
                try { overlay.Update(IsOpen, items); }
                catch (Exception e) { Plugin.L.LogWarning("Overlay failed: " + e.Message); }
                try { Watcher.Tick(items); } catch (Exception e) { Plugin.L.LogWarning("Watcher failed: " + e.Message); }
                try { Waypoint.Tick(); } catch { }
                try { Travel.Tick(); } catch { }
                try
                {
                    Bill.Tick();
                    Ads.StopIfPaid();
                }
                catch (Exception e) { Plugin.L.LogWarning("Bill: " + e.Message); }
                try { Extras.Tick(); } catch (Exception e) { Plugin.L.LogWarning("Extras: " + e.Message); }
                // give a just-loaded save a few seconds before touching the world look
                if (Time.unscaledTime - readySince > 4f) WorldLook.Ensure();
                CheckIncomingCall();
            }

            if (IsOpen && built)
            {
                UpdateClock();
                if (anim > 0.9f) HandlePointer();
                UpdateBanner();
                AnimateTransition();
            }

            if (built)
            {
                try { Ads.Tick(IsOpen && anim > 0.5f, CurrentApp == App.Call || Call.Active); }
                catch (Exception e) { Plugin.L.LogWarning("Ads: " + e.Message); }
            }

            if (wasReady) { try { HudSkin.Tick(); } catch { } } else HudSkin.Pause();

            try
            {
                Music.Pump(IsOpen && CurrentApp == App.Music, IsOpen && CurrentApp == App.Lock);
                if (IsOpen && (CurrentApp == App.Music || CurrentApp == App.Lock))
                {
                    Music.Animate();
                    if (Music.Version != seenMusic && Time.unscaledTime - lastMusicRefresh > 0.6f
                        && Time.unscaledTime - lastPointerMove > 0.5f)
                    {
                        seenMusic = Music.Version; lastMusicRefresh = Time.unscaledTime;
                        Refresh(false);
                    }
                }
            }
            catch (Exception e) { if (Time.unscaledTime > skinWarnAt) { skinWarnAt = Time.unscaledTime + 30; Plugin.L.LogWarning("Music: " + e.Message); } }
            try { DialogueSkin.Tick(); }
            catch (Exception e) { if (Time.unscaledTime > skinWarnAt) { skinWarnAt = Time.unscaledTime + 30; Plugin.L.LogWarning("Dialogue skin: " + e.Message); } }

            if (IsOpen && CurrentApp == App.Call && Call.Version != seenCallVersion)
            {
                seenCallVersion = Call.Version;
                Refresh(false);
                ScrollToBottom();
                nextRefresh = Time.unscaledTime + 1.0f;
            }

            // a call that ended by itself leaves the phone on the call screen, so back off it
            if (CurrentApp == App.Call && Call.Ended && !Call.Active && Time.unscaledTime > Call.EndedAt + 2.5f)
            {
                App next = PrevApp;
                Call.Ended = false;
                if (OpenedByCall && IsOpen) { SetOpen(false); CurrentApp = next; }
                else if (IsOpen) SwitchApp(next);
                else CurrentApp = next;
                OpenedByCall = false;
            }

            if (IsOpen && built && Time.unscaledTime >= nextRefresh
                && !(Time.unscaledTime - lastPointerMove < 0.8f && Time.unscaledTime - nextRefresh < 4f))
            {
                nextRefresh = Time.unscaledTime + RefreshInterval();
                Refresh(false);
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogError("Phone update failed: " + e);
            nextRefresh = Time.unscaledTime + 5f;
        }
    }

    float RefreshInterval()
    {
        return CurrentApp switch
        {
            App.Gallery => Gallery.StillLoading ? 0.3f : 999f,
            App.Home or App.Messages or App.Settings => 5f,
            App.Map => 2f,
            App.Call => 1f,
            _ => 3f,
        };
    }

    /// <summary>
    /// The phone owns the cursor while it is open.
    /// </summary>
    void LateUpdate()
    {
        if (!IsOpen)
        {
            LookHeld = false;
            // for a short while after closing, lock the cursor again unless the game wants it
            if (Time.unscaledTime < cursorFixUntil)
            {
                bool gameWants = true;
                try { Nivalis.UIManager ui = S.Get<Nivalis.UIManager>(); gameWants = ui != null && ui.IsPointerRequired; } catch { }
                if (!gameWants && !Call.Active) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            }
            return;
        }
        var m = Mouse.current;
        LookHeld = m != null && m.rightButton.isPressed;
        // a normal cursor for the phone; held right-click: locked for looking.
        Cursor.lockState = LookHeld ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !LookHeld;

        if (CurrentApp == App.Camera && photo != null)
        {
            try { photo.Tick(); } catch (Exception e) { Plugin.L.LogError("Camera tick failed: " + e); }
        }
    }

    void Animate()
    {
        if (!built) return;
        float target = IsOpen ? 1f : 0f;
        float shake = 0f;
        float sinceShake = Time.unscaledTime - shakeStart;
        if (sinceShake < 0.35f && IsOpen) shake = Mathf.Sin(sinceShake * 90f) * 5f * (1f - sinceShake / 0.35f);

        // home button flash and LED badge
        if (homeFlash != null)
        {
            float a = Mathf.Clamp01(1f - (Time.unscaledTime - homePressedAt) / 0.35f);
            homeFlash.color = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, a * 0.55f);
        }
        if (led != null)
        {
            bool pending = Notify.Recent.Count > 0
                && Notify.Badge("MSG") + Notify.Badge("QST") + Notify.Badge("SHOP")
                 + Notify.Badge("FARM") + Notify.Badge("RNK") + Notify.Badge("VEN") > 0;
            led.color = pending
                ? (Time.unscaledTime % 1.4f < 0.5f ? UiKit.Accent : UiKit.LedOff)
                : UiKit.LedOff;
        }

        if (Mathf.Approximately(anim, target))
        {
            if (!IsOpen && canvasGo.activeSelf) canvasGo.SetActive(false);
            if (IsOpen) phone.anchoredPosition = new Vector2(-24f + shake, 0);
            return;
        }

        anim = Mathf.MoveTowards(anim, target, Time.unscaledDeltaTime / 0.22f);
        float t = IsOpen ? 1f - Mathf.Pow(1f - anim, 3f) : anim * anim;
        float sc = phone.localScale.x;
        float x = -24f;
        float off = ShellW * sc + 40f;
        phone.anchoredPosition = new Vector2(Mathf.Lerp(off, x, t) + shake, Mathf.Lerp(-120f, 0f, t));
        phone.localEulerAngles = new Vector3(0, 0, Mathf.Lerp(-12f, 0f, t));
    }

    static bool TypingInField()
    {
        var es = EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null) return false;
        return es.currentSelectedGameObject.GetComponent<TMP_InputField>() != null;
    }

    void SetOpen(bool open)
    {
        if (open == IsOpen) return;
        if (open && !GameReady()) return;     // no save loaded / main menu
        if (open && !built) Build();
        IsOpen = open;
        if (open)
        {
            canvasGo.SetActive(true);
            BlockGameplay(true);
            // opening the phone shows the lock screen first when it is enabled
            if (Plugin.LockScreen.Value && CurrentApp != App.Call && CurrentApp != App.Lock)
            { afterLock = CurrentApp; CurrentApp = App.Lock; }
            Notify.Toasts.Clear();
            nextRefresh = 0;
        }
        else
        {
            BlockGameplay(false);
            // put the cursor back now and keep it for a second after
            RestoreCursor();
            cursorFixUntil = Time.unscaledTime + 1.0f;
            try { photo?.Show(false); } catch { }
            nextOverlay = 0;
        }
    }

    /// <summary>A save is loaded and the player is actually in the world (not the main menu).</summary>
    static bool GameReady()
    {
        try
        {
            if (S.Get<Nivalis.QuestManager>() == null || S.Get<Nivalis.TimeOfDayManager>() == null) return false;
            var pm = S.Get<Nivalis.PlayerManager>();
            return pm != null && pm.LocalPlayer != null && pm.LocalPlayer.Character != null;
        }
        catch { return false; }
    }

    static int GameMinutes()
    {
        try
        {
            return Nivalis.TimeOfDayManager.GameplayGameDay * 1440
                + Nivalis.TimeOfDayManager.ClockHour * 60 + Nivalis.TimeOfDayManager.ClockMinute;
        }
        catch { return -1; }
    }

    static string OwnerId()
    {
        try { return S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.OwnerId ?? ""; }
        catch { return ""; }
    }

    List<UnityEngine.InputSystem.InputAction> blocked = new();

    void BlockGameplay(bool block)
    {
        try
        {
            if (!block)
            {
                foreach (var a in blocked) { try { a.Enable(); } catch { } }
                blocked.Clear();
                return;
            }
            var input = S.Get<Nivalis.PlayerInputManager>()?.Input;
            if (input == null) return;
            var actions = new[]
            {
                input.m_GameplayControls_Interact, input.m_GameplayControls_PickUp, input.m_GameplayControls_Place,
                input.m_GameplayControls_Throw, input.m_GameplayControls_Rotate,
                input.m_GameplayControls_Store, input.m_GameplayControls_Scan,
            };
            foreach (var a in actions)
            {
                if (a == null || !a.enabled) continue;
                a.Disable();
                blocked.Add(a);
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Input block failed: " + e.Message); }
    }

    static void RestoreCursor()
    {
        try { S.Get<Nivalis.UIManager>()?.UpdateCursorState(); } catch { }
    }

    // ---------- quest HUD ----------

    float nextHudCheck;
    private float nextReadyCheck;
    /// <summary>Re-run the self-check at this time if something was unresolved.</summary>
    private float recheckAt;
    bool wasReady;
    bool hudHidden;
    bool loggedHud;
    /// <summary>When the game became ready, for waiting out a just-loaded save.</summary>
    private float readySince;
    private float callCloseCool;
    private int lastMinutes = -1;

    // ---------- Phone-call UI hiding ----------
    /// <summary>Whether the game's dialogue box is currently hidden for the phone call.</summary>
    private bool dialogueHidden;
    /// <summary>Cached canvas the dialogue UI renders to, disabled while a phone call runs.</summary>
    private Canvas dlgCanvas;
    /// <summary>Last known owner id, so a swapped character counts as a new session.</summary>
    private string lastOwner;

    /// <summary>
    /// A call is queued: close the phone at once so the game's dialogue box can ring.
    /// </summary>
    void CheckIncomingCall()
    {
        if (!IsOpen || Call.Active || Time.unscaledTime < callCloseCool) return;
        try
        {
            var sdp = S.Get<Nivalis.Dialogue.StartDialoguePhone>();
            var q = sdp?.callsQueue;
            if (q == null || q.Count == 0) return;
            // the phone goes away once and stays shut for a while
            callCloseCool = Time.unscaledTime + 30f;
            Plugin.L.LogInfo("[call] " + q.Count + " call(s) waiting, putting the phone away so it can ring");
            Notify.Push("CALL", "INCOMING CALL", "Picking up...", UiKit.Green);
            closedForCall = Time.unscaledTime;
            SetOpen(false);
        }
        catch { }
    }

    /// <summary>
    /// Hides the game's dialogue box while a call is shown on the phone's own call screen,
    /// by turning off a canvas on the box itself. A box sitting on the root UI canvas is left alone.
    /// </summary>
    void SyncDialogueUi()
    {
        bool want = IsOpen && CurrentApp == App.Call && Call.Active && !Call.UseGameBox;
        if (want == dialogueHidden) return;
        try
        {
            var dui = Nivalis.Dialogue.DialogueUI.Instance;
            // prefer its own child canvas group, fall back to the GameObject itself,
            // and refuse a root canvas instead of hiding everything else with it
            var go = dui?.childCanvasGroup != null ? dui.childCanvasGroup.gameObject : dui?.gameObject;
            if (go == null) { dialogueHidden = false; return; }
            if (dlgCanvas == null || dlgCanvas.gameObject != go)
            {
                dlgCanvas = go.GetComponent<Canvas>();
                if (dlgCanvas != null && dlgCanvas.isRootCanvas)
                {
                    Plugin.L.LogInfo("[call] dialogue box sits on the main UI canvas, leaving it visible");
                    dlgCanvas = null; dialogueHidden = want;
                    return;
                }
                if (dlgCanvas == null) { dlgCanvas = go.AddComponent<Canvas>(); Plugin.L.LogInfo("[call] added a sub-canvas to the game's dialogue box"); }
            }
            dlgCanvas.enabled = !want;
            dialogueHidden = want;
        }
        catch (Exception e) { Plugin.L.LogWarning("Dialogue box toggle: " + e.Message); dialogueHidden = false; }
    }

    void OnApplicationQuit()
    {
        try { Music.Shutdown(); } catch { }
    }

    void ForceDialogueVisible()
    {
        try { if (dlgCanvas != null) dlgCanvas.enabled = true; } catch { }
        dialogueHidden = false;
    }

    void HandleQuestHud()
    {
        if (hudList == null)
        {
            var found = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<ActiveJournalEntriesUi>());
            if (found == null) return;
            hudList = found.Cast<ActiveJournalEntriesUi>();
        }
        if (UiKit.Font == null) GrabFont();
        var wrap = hudList.outerWrapper;
        if (wrap == null) return;

        if (Plugin.HideQuestHud.Value)
        {
            wrap.alpha = 0f;
            wrap.blocksRaycasts = false;
            hudHidden = true;
        }
        else if (hudHidden)
        {
            wrap.alpha = 1f;
            wrap.blocksRaycasts = true;
            hudHidden = false;
        }
    }

    void GrabFont()
    {
        try
        {
            if (hudList != null && hudList.childrenTexts != null && hudList.childrenTexts.Count > 0)
            {
                var t = hudList.childrenTexts[0];
                if (t != null && t.font != null) UiKit.Font = t.font;
            }
        }
        catch { }
    }

    // ---------- build ----------

    /// <summary>Rebuild the phone for the current theme, keeping it open in place.</summary>
    internal void RebuildForTheme()
    {
        UiKit.ApplyTheme(Plugin.Theme.Value);
        bool wasOpen = IsOpen;
        var app = CurrentApp;
        UiKit.Clickables.Clear(); hovered = null;
        try { photo?.Dispose(); } catch { }
        if (canvasGo != null) UnityEngine.Object.Destroy(canvasGo);
        canvasGo = null; built = false; photo = null;
        overlay.Reset();
        Ads.Reset();            // it lived on the screen we just destroyed
        DialogueSkin.ResetTheme();
        Build();
        CurrentApp = app;
        if (wasOpen) { canvasGo.SetActive(true); anim = 1f; phone.anchoredPosition = new Vector2(-24f, 0); phone.localEulerAngles = Vector3.zero; }
        nextRefresh = 0;
        Plugin.L.LogInfo("Phone rebuilt for theme " + Plugin.Theme.Value);
    }

    void Build()
    {
        if (UiKit.Font == null) GrabFont();
        if (UiKit.StarSprite == null) UiKit.StarSprite = UiKit.MakeStar(64);

        var shellTex = UiKit.LoadSprite(UiKit.ShellFile, 2f, false) ?? UiKit.LoadSprite("shell.png", 2f, false);
        var glassTex = UiKit.LoadSprite(UiKit.GlassFile, 2f, false) ?? UiKit.LoadSprite("glass.png", 2f, false);

        canvasGo = new GameObject("NivalisPhoneCanvas");
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 450;                 // above the HUD
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;          // height is the anchor so it never overflows
        canvasGo.AddComponent<GraphicRaycaster>();
        Sfx.Init(canvasGo);
        phone = UiKit.Rect("Phone", canvasGo.transform);
        phone.anchorMin = phone.anchorMax = new Vector2(1, 0.5f);
        phone.pivot = new Vector2(1, 0.5f);
        phone.sizeDelta = new Vector2(ShellW, ShellH);
        ApplyScale();

        // Screen first (deepest z), so the shell and glass frame it and its edges stay hidden.
        var screen = UiKit.Img(phone, "Screen", UiKit.Screen, false);
        UiKit.PlaceTL(screen.rectTransform, 61, 178, 438, 746);
        BuildScreen(screen.rectTransform);

        // A faint reflection over the whole display, then the bezel drawn on top.
        glassImg = UiKit.Img(phone, "Glass", UnityEngine.Color.white, false);
        glassImg.sprite = glassTex;
        UiKit.PlaceTL(glassImg.rectTransform, ScrX, ScrY, ScrW, ScrH);
        ApplyGlass();

        var shell = UiKit.Img(phone, "Shell", UnityEngine.Color.white, false);
        shell.sprite = shellTex;
        UiKit.PlaceTL(shell.rectTransform, 0, 0, ShellW, ShellH);

        // hit areas over the artwork's own buttons
        var home = UiKit.Img(phone, "HomeKey", new UnityEngine.Color(0, 0, 0, 0.001f), true);
        UiKit.PlaceTL(home.rectTransform, HomeKey.x - HomeKeyW / 2, HomeKey.y - HomeKeyH / 2, HomeKeyW, HomeKeyH);
        UiKit.MakeButton(home.gameObject, home, HomePressed);
        homeFlash = UiKit.Img(phone, "HomeFlash", new UnityEngine.Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0), false);
        UiKit.PlaceTL(homeFlash.rectTransform, HomeKey.x - 26, HomeKey.y - 12, 52, 40);
        led = UiKit.Img(phone, "Led", UiKit.LedOff, false);
        UiKit.PlaceTL(led.rectTransform, HomeKey.x + HomeKeyW / 2 + 22, HomeKey.y - 4, 10, 10);

        // power button on the side closes the phone
        var power = UiKit.Img(phone, "PowerKey", new UnityEngine.Color(0, 0, 0, 0.001f), true);
        UiKit.PlaceTL(power.rectTransform, 520, 280, 30, 80);
        UiKit.MakeButton(power.gameObject, power, () => SetOpen(false));

        anim = 0;
        built = true;
        Animate();
        Plugin.L.LogInfo("Phone UI built.");
    }

    void BuildScreen(RectTransform scr)
    {
        // Wallpaper, fills the whole screen
        wall = UiKit.Rect("Wallpaper", scr).gameObject.AddComponent<RawImage>();
        wall.raycastTarget = false;
        UiKit.Stretch(wall.rectTransform, 4, 4, 4, 4);
        wallDim = UiKit.Img(scr, "WallDim", new UnityEngine.Color(0, 0, 0, 0.35f), false);
        UiKit.Stretch(wallDim.rectTransform, 4, 4, 4, 4);
        // on the lock screen the whole display is the way in
        lockHit = UiKit.Img(scr, "LockHit", new UnityEngine.Color(0, 0, 0, 0.001f), true);
        UiKit.Stretch(lockHit.rectTransform, 4, 4, 4, 4);
        UiKit.MakeButton(lockHit.gameObject, lockHit, Unlock);
        lockHit.gameObject.SetActive(false);

        // status bar
        var status = UiKit.Img(scr, "Status", new UnityEngine.Color(0, 0, 0, 0.001f), true);
        UiKit.PlaceTL(status.rectTransform, 4, 4, ScrW, 34);
        clock = UiKit.Text(status.transform, "", 20, UiKit.Gold, TextAlignmentOptions.Left, FontStyles.Bold);
        UiKit.Stretch(clock.rectTransform, 14, 4, 14, 0);
        subtitle = UiKit.Text(status.transform, "", 15, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Normal);
        UiKit.Stretch(subtitle.rectTransform, 14, 6, 14, 0);

        UiKit.MakeButton(status.gameObject, status, () => SwitchApp(App.Home));

        // app title bar
        var title = UiKit.Img(scr, "Title", UiKit.TitleBg, true);
        titleImg = title;
        UiKit.PlaceTL(title.rectTransform, 14, 40, 410, 38);
        var rule = UiKit.Img(title.transform, "Rule", UiKit.Gold, false);
        var ruleRt = rule.rectTransform;
        ruleRt.anchorMin = new Vector2(0, 1); ruleRt.anchorMax = new Vector2(1, 1);
        ruleRt.pivot = new Vector2(0.5f, 1); ruleRt.sizeDelta = new Vector2(0, 2);
        ruleRt.anchoredPosition = Vector2.zero;
        this.title = UiKit.Text(title.transform, "QUESTS", 21, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
        UiKit.Stretch(this.title.rectTransform, 0, 0, 0, 0);
        this.title.characterSpacing = 4;
        UiKit.MakeButton(title.gameObject, title, () => SwitchApp(App.Home));

        // transient message banner
        var banner = UiKit.Img(scr, "Banner", UiKit.Gold, false);
        UiKit.PlaceTL(banner.rectTransform, 10, 6, ScrW - 12, 74);
        bannerRt = banner.rectTransform;
        bannerText = UiKit.Text(banner.transform, "", 17, UiKit.Ink, TextAlignmentOptions.Center, FontStyles.Bold);
        UiKit.Stretch(bannerText.rectTransform, 10, 4, 10, 4);
        bannerText.enableAutoSizing = true;
        bannerText.fontSizeMin = 11; bannerText.fontSizeMax = 17;
        banner.gameObject.SetActive(false);

        // content viewport (the page goes inside this mask)
        var view = UiKit.Rect("Viewport", scr);
        UiKit.PlaceTL(view, 12, 86, ScrW - 16, ScrH - 86);
        viewRt = view;

        photo = new PhotoApp(this);
        photo.Build(scr, 12, 86, ScrW - 16, ScrH - 86);

        view.gameObject.AddComponent<RectMask2D>();
        var viewBg = view.gameObject.AddComponent<Image>();
        viewBg.color = new UnityEngine.Color(0, 0, 0, 0.001f);     // raycast catcher for scroll
        viewGroup = view.gameObject.AddComponent<CanvasGroup>();

        content = UiKit.Rect("Content", view);
        content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        content.sizeDelta = Vector2.zero;
        content.anchoredPosition = Vector2.zero;
        UiKit.VLayout(content.gameObject, 0, 4, 2, 14, 8f);
        var fit = content.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = view;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.enabled = false;                   // we drive it

        // bottom dock
        var dock = UiKit.Img(scr, "Dock", new UnityEngine.Color(UiKit.HudBox.r, UiKit.HudBox.g, UiKit.HudBox.b, 0.78f), false);
        dockRt = dock.rectTransform;
        UiKit.PlaceTL(dock.rectTransform, 10, 632, ScrW - 12, 104);
        var rule2 = UiKit.Img(dock.rectTransform, "Rule", UiKit.GoldDim, false);
        var r2 = rule2.rectTransform;
        r2.anchorMin = new Vector2(0, 1); r2.anchorMax = new Vector2(1, 1);
        r2.pivot = new Vector2(0.5f, 1); r2.sizeDelta = new Vector2(0, 2);
        var dockRow = UiKit.HLayout(dock.gameObject, 4f, true);
        dockRow.padding = new RectOffset(6, 6, 10, 4);
        dockRow.childAlignment = TextAnchor.UpperCenter;
        BuildDock();

        // ad popup windows, hosted inside this screen
        Ads.Build(scr, ScrW, ScrH);

        // the banner sits above the ad windows
        banner.transform.SetAsLastSibling();
    }

    /// <summary>Dock shows quests, messages, map and camera.</summary>
    void BuildDock()
    {
        for (int i = dockRt.childCount - 1; i >= 0; i--)
        {
            var c = dockRt.GetChild(i);
            if (c.name == "Rule") continue;     // the top rule stays
            // drop the click entries of the icons about to be destroyed
            UiKit.Clickables.RemoveAll(k => k.Rect != null && k.Rect.transform.IsChildOf(c));
            c.gameObject.SetActive(false);
            Destroy(c.gameObject);
        }
        foreach (var a in DockApps()) Home.Icon(dockRt, a, 64);
    }

    HomeApp[] DockApps() => new[] {
        new HomeApp("QUESTS", "quests", "QST", 0, () => SwitchApp(App.Quests)),
        new HomeApp("MESSAGES", "messages", "MSG", 6, () => SwitchApp(App.Messages)),
        new HomeApp("MAP", "map", "MAP", 7, () => SwitchApp(App.Map)),
        new HomeApp("CAMERA", "camera", null, 9, () => SwitchApp(App.Camera)),
    };

    HomeApp[] HomeApps() => new[] {
        new HomeApp("VENUES", "venues", "VEN", 1, () => SwitchApp(App.Venues)),
        new HomeApp("STATS", "stats", null, 2, () => SwitchApp(App.Stats)),
        new HomeApp("FARMS", "farms", "FARM", 3, () => SwitchApp(App.Farms)),
        new HomeApp("SHOPPING", "shop", "SHOP", 4, () => SwitchApp(App.Shop)),
        new HomeApp("MARKET", "market", null, 5, () => SwitchApp(App.Market)),
        new HomeApp("RANK", "rank", "RNK", 8, () => SwitchApp(App.Rank)),
        new HomeApp("GALLERY", "gallery", "GAL", 10, () => SwitchApp(App.Gallery)),
        new HomeApp("SETTINGS", "settings", null, 11, () => SwitchApp(App.Settings)),
        new HomeApp("XENO", "carrier", "CELL", 12, () => SwitchApp(App.Carrier)),
        new HomeApp("RADIO", "radio", null, 13, () => SwitchApp(App.Music)),
    };

    void Unlock()
    {
        if (CurrentApp != App.Lock) return;
        Sfx.Home();
        SwitchApp(afterLock == App.Lock || afterLock == App.Call ? App.Home : afterLock);
    }

    void HomePressed()
    {
        homePressedAt = Time.unscaledTime;
        Sfx.Home();
        if (CurrentApp == App.Lock) { Unlock(); return; }
        if (CurrentApp == App.Call && Call.Active) return;   // a live call keeps its screen
        if (CurrentApp != App.Home) SwitchApp(App.Home);
    }

    /// <summary>Show the title, dock and wallpaper the current app needs and size the viewport.</summary>
    void LayoutForApp()
    {
        bool home = CurrentApp == App.Home;
        bool locked = CurrentApp == App.Lock;
        bool bare = home || locked || CurrentApp == App.Call;
        titleImg.gameObject.SetActive(!bare);
        dockRt.gameObject.SetActive(home);
        wall.gameObject.SetActive(home || locked);
        wallDim.gameObject.SetActive(home || locked);
        lockHit.gameObject.SetActive(locked);
        if (home || locked) Wallpaper.Apply(wall, wallDim);
        if (home) BuildDock();

        if (home) UiKit.PlaceTL(viewRt, 12, 40, 414, 592);
        else if (CurrentApp == App.Call || locked) UiKit.PlaceTL(viewRt, 12, 40, 414, 698);
        else UiKit.PlaceTL(viewRt, 12, 86, 414, 652);
    }

    internal void ApplyScale()
    {
        if (phone == null) return;
        float s = Mathf.Clamp(Plugin.PhoneScale.Value, 0.6f, 1.1f);
        phone.localScale = new Vector3(s, s, 1f);
    }

    internal void ApplyGlass()
    {
        if (glassImg != null) glassImg.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.GlassStrength.Value));
    }

    /// <summary>Fade and slide the page in after an app switch.</summary>
    void AnimateTransition()
    {
        if (viewGroup == null) return;
        float t = (Time.unscaledTime - transAt) / 0.18f;
        if (t >= 1f)
        {
            if (viewGroup.alpha < 1f)
            {
                viewGroup.alpha = 1f;
                content.anchoredPosition = new Vector2(0, content.anchoredPosition.y);
            }
            return;
        }
        float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);
        viewGroup.alpha = Mathf.Lerp(0.15f, 1f, e);
        content.anchoredPosition = new Vector2(Mathf.Lerp(36f, 0f, e), content.anchoredPosition.y);
    }

    /// <summary>Show queued notifications one at a time for four seconds each.</summary>
    void UpdateBanner()
    {
        float age = Time.unscaledTime - bannerStart;
        if (age > 4f && Notify.Toasts.Count > 0)
        {
            var note = Notify.Toasts.Dequeue();
            bannerText.text = string.IsNullOrEmpty(note.Body) ? note.Title : note.Title + "\n<size=80%>" + note.Body + "</size>";
            Plugin.L.LogInfo($"[banner] {note.Title} {note.Body}");
            bannerRt.GetComponent<Image>().color = note.Color;
            bannerStart = Time.unscaledTime;
            age = 0f;
            shakeStart = Time.unscaledTime;
            nextRefresh = Mathf.Min(nextRefresh, Time.unscaledTime + 0.3f);
        }
        bool show = age <= 4f;
        bannerRt.gameObject.SetActive(show);
        if (show)
        {
            float grow = Mathf.Clamp01(age / 0.2f);
            float shrink = Mathf.Clamp01((4f - age) / 0.3f);
            bannerRt.localScale = new Vector3(1f, Mathf.Min(1f - Mathf.Pow(1f - grow, 3f), shrink), 1f);
        }
    }

    /// <summary>Hover, click and wheel handling for everything on the screen.</summary>
    void HandlePointer()
    {
        var m = Mouse.current;
        if (m == null || LookHeld) return;
        Vector2 pos = m.position.ReadValue();
        if (Ads.Playing) { lastMouse = pos; return; }
        if ((pos - lastMouse).sqrMagnitude > 1f && RectTransformUtility.RectangleContainsScreenPoint(phone, pos, null))
            lastPointerMove = Time.unscaledTime;
        lastMouse = pos;

        bool inView = RectTransformUtility.RectangleContainsScreenPoint(viewRt, pos, null);
        UiKit.Clickable hit = null;
        for (int i = UiKit.Clickables.Count - 1; i >= 0; i--)
        {
            var k = UiKit.Clickables[i];
            if (k.Rect == null || !k.Rect.gameObject.activeInHierarchy) continue;
            if (k.InContent && !inView) continue;   // scrolled out of the viewport
            if (RectTransformUtility.RectangleContainsScreenPoint(k.Rect, pos, null)) { hit = k; break; }
        }

        if (hit != hovered)
        {
            if (hovered?.Target != null && hovered.InContent)
            {
                try { hovered.Target.color = hovered.BaseColor; } catch { }
            }
            hovered = hit;
            if (hit?.Target != null && hit.InContent) hit.Target.color = hit.BaseColor * 1.35f;
        }

        if (hit != null && m.leftButton.wasPressedThisFrame)
        {
            lastPointerMove = 0;
            Sfx.Tap();
            try { hit.Action(); } catch (Exception e) { Plugin.L.LogWarning("Click failed: " + e.Message); }
        }

        float wheel = m.scroll.ReadValue().y;
        if (CurrentApp == App.Camera)
        {
            if (Mathf.Abs(wheel) > 0.01f && RectTransformUtility.RectangleContainsScreenPoint(photo.ViewfinderRect, pos, null))
                photo.Zoom(wheel);
            return;
        }
        if (inView && Mathf.Abs(wheel) > 0.01f)
        {
            lastPointerMove = Time.unscaledTime;
            content.anchoredPosition += new Vector2(0, -Mathf.Sign(wheel) * 60f);
            ClampScroll();
        }
    }

    void ScrollToBottom()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        content.anchoredPosition = new Vector2(0, 99999f);
        ClampScroll();
    }

    void ClampScroll()
    {
        float max = Mathf.Max(0f, content.rect.height - viewRt.rect.height);
        content.anchoredPosition = new Vector2(0, Mathf.Clamp(content.anchoredPosition.y, 0f, max));
    }

    void SwitchApp(App app)
    {
        if (app != CurrentApp) transAt = Time.unscaledTime;
        if (app == App.Messages && CurrentApp != App.Messages) Messages.OpenCaller = null;
        if (app == App.Gallery && CurrentApp != App.Gallery) Gallery.Open = -1;
        CurrentApp = app;
        Refresh(true);
        nextRefresh = Time.unscaledTime + RefreshInterval();
    }

    void StyleTitle()
    {
        title.text = AppTitles[(int)CurrentApp];
    }

    /// <summary>Rebuild the current app's page.</summary>
    void Refresh(bool resetScroll)
    {
        if (!built) return;
        Notify.Clear(BadgeKeys[(int)CurrentApp]);
        if (CurrentApp == App.Map) Notify.Clear("MAP");
        StyleTitle();
        LayoutForApp();
        RefreshStatus();

        // the camera shows its viewfinder instead of the page
        bool camera = CurrentApp == App.Camera;
        viewRt.gameObject.SetActive(!camera);
        photo.Show(camera);
        if (camera) return;

        float keepY = content.anchoredPosition.y;
        UiKit.Clickables.RemoveAll(c => c.InContent);
        hovered = null;
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i).gameObject;
            child.SetActive(false);
            Destroy(child);
        }

        UiKit.BuildingContent = true;
        try
        {
            switch (CurrentApp)
            {
                case App.Quests: Guard.Run("QUESTS", content, () => Apps.BuildQuests(this, content, FindHudItems())); break;
                case App.Venues: Guard.Run("VENUES", content, () => Apps.BuildVenues(this, content)); break;
                case App.Stats: Guard.Run("STATS", content, () => Stats.Build(content)); break;
                case App.Farms: Guard.Run("FARMS", content, () => Farm.Build(content)); break;
                case App.Rank: Guard.Run("RANK", content, () => Apps.BuildRank(content)); break;
                case App.Shop: Guard.Run("SHOP", content, () => Shop.BuildShop(content, this)); break;
                case App.Market: Guard.Run("MARKET", content, () => Market.Build(content, this)); break;
                case App.Call: Guard.Run("CALL", content, () => Call.Build(content)); break;
                case App.Messages: Guard.Run("MESSAGES", content, () => Messages.Build(content, this)); break;
                case App.Map: Guard.Run("MAP", content, () => MapApp.Build(content, this)); break;
                case App.Gallery: Guard.Run("GALLERY", content, () => Gallery.Build(content, this)); break;
                case App.Settings: Guard.Run("SETTINGS", content, () => SettingsApp.Build(content, this)); break;
                case App.Home: Guard.Run("HOME", content, () => Home.Build(content, this, HomeApps())); break;
                case App.Carrier: Guard.Run("XENO", content, () => Bill.Build(content, this)); break;
                case App.Music: Guard.Run("RADIO", content, () => Music.Build(content, this)); break;
                case App.Lock: Guard.Run("LOCK", content, () => Home.BuildLock(content)); break;
            }
        }
        finally { UiKit.BuildingContent = false; }

        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        content.anchoredPosition = new Vector2(0, resetScroll ? 0f : keepY);
        ClampScroll();
        nextRefresh = Mathf.Min(nextRefresh, Time.unscaledTime + RefreshInterval());
    }

    /// <summary>The game's quest HUD entries keyed by their quest, cached for a moment.</summary>
    Dictionary<IntPtr, ActiveJournalEntryItem> FindHudItems()
    {
        if (hudCache != null && Time.unscaledTime - hudCacheTime < 1.4f) return hudCache;
        var found = new Dictionary<IntPtr, ActiveJournalEntryItem>();
        try
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<ActiveJournalEntryItem>()))
            {
                var item = o.TryCast<ActiveJournalEntryItem>();
                if (item == null || item._quest == null) continue;
                found[item._quest.Pointer] = item;
                if (!loggedHud)
                {
                    loggedHud = true;
                    Plugin.L.LogInfo($"[hud sample] title='{item.TitleText?.text}' desc='{item.DescriptionText?.text}' steps='{item.StepsCount?.text}' dist='{item.distance?.text}'");
                }
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("HUD scan failed: " + e.Message); }
        hudCache = found;
        hudCacheTime = Time.unscaledTime;
        return found;
    }

    void UpdateClock()
    {
        try
        {
            string now = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
            if (now == clockShown) return;
            clockShown = now;
            if (clock != null) clock.text = now;
            if (CurrentApp == App.Lock && Home.LockClock != null) Home.LockClock.text = now;
        }
        catch { }
    }

    /// <summary>Clock, day, rank, overdue bill and unread messages in the status bar.</summary>
    void RefreshStatus()
    {
        try
        {
            clock.text = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
            string extra = "";
            int place = Apps.PlayerPlace(out _);
            if (place > 0) extra += $"  ·  <color={UiKit.GoldHex}>#{place}</color>";
            if (Bill.Overdue) extra += "  ·  <color=" + UiKit.RedHex + ">ADS</color>";
            int msgs = Notify.Badge("MSG");
            if (msgs > 0) extra += $"  ·  <color={UiKit.GreenHex}>MSG {msgs}</color>";
            subtitle.text = $"{Nivalis.TimeOfDayManager.CurrentDayOfWeek.ToString().ToUpper()}  ·  DAY {Nivalis.TimeOfDayManager.GameplayGameDay}{extra}";
        }
        catch
        {
            clock.text = "";
            subtitle.text = "";
        }
    }
}
