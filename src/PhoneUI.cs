/*
 * Shows a phone overlay that slides in from the right edge, hosts a set of app screens, and keeps
 * the game's input, cursor, quest list and dialogue box in step with it. Update is the hub: it
 * reads keyboard and pad toggles every frame, then on half-second and 1.5-second timers it detects
 * save loads, shares one journal scan with the overlay and watchers, and notices queued calls.
 * While the phone is open, Update also drives pointer and pad input, banners and timed repaints.
 * SetOpen is the only gate for opening and closing. Refresh rebuilds the scrolling content for the
 * current App, and that rebuild invalidates hover and pad focus.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis.UI;
using TMPro;
using static NivalisPhone.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace NivalisPhone
{
    /// <summary>
    /// Unity creates and drives this component: Awake registers the call hooks, and Update and
    /// LateUpdate run every frame whether or not the phone is shown. Most state is kept as
    /// Time.unscaledTime stamps, so the timers keep running while the game is paused. A negative
    /// stamp such as -99 or -100 means "never", which keeps every "time since" check well past its
    /// window.
    /// </summary>
    public class PhoneUI : MonoBehaviour
    {
        // ---- Gamepad support (live controller, Xbox or anything else) ----
        float _gpHoldAt = -1f;         // 0.35s hold toggles the phone

        // When the game last became ready, for delayed world cursors
        float _readySince = 0f;
        /// <summary>
        /// Time of the last pad action. Together with a live focus, this decides whether the focus
        /// ring shows; moving the mouse resets it to -99 so the ring goes away.
        /// </summary>
        float _gpUsedAt = -99f;

        /// <summary>
        /// Earliest time the held d-pad may step again: 0.38 s after a fresh press, then every 0.11
        /// s while it is held.
        /// </summary>
        float _gpRepeatAt;
        /// <summary>
        /// Makes the toggle fire once per hold. It stays set until the button is released, so a
        /// long hold does not flip the phone open and shut repeatedly.
        /// </summary>
        bool _gpHoldFired;
        /// <summary>
        /// The control the pad is steering. It can go stale whenever the content rebuilds, so every
        /// use goes through Alive first.
        /// </summary>
        UiKit.Clickable _gpFocus;
        /// <summary>
        /// Outline frame built lazily by DrawFocus and reused afterwards. _gpEdges holds its four
        /// coloured bands.
        /// </summary>
        Image _gpFrame;
        /// <summary>
        /// Asks HandleGamepad to pick a new focus once the screen has had 0.15 s to rebuild after a
        /// click or an app switch.
        /// </summary>
        bool _gpReFocus;
        Image[] _gpEdges;
        /// <summary>
        /// Actions this class disabled for pad use. Only these are re-enabled later, so actions the
        /// game had already turned off stay off.
        /// </summary>
        readonly List<InputAction> _gpBlocked = new List<InputAction>();

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to create an injected MonoBehaviour from
        /// the native side.
        /// </summary>
        public PhoneUI(nint ptr) : base(ptr) { }

        /// <summary>
        /// True only while the pad was used in the last 30 s and something is focused. For example,
        /// 31 s after the last press the ring disappears even though _gpFocus remains.
        /// </summary>
        public bool PadActive => Time.unscaledTime - _gpUsedAt < 30f && _gpFocus != null;

        /// <summary>
        /// Reads the configured toggle button every frame, even while the phone is closed. An empty
        /// or unknown setting falls back to the select button.
        /// </summary>
        void GamepadToggle()
        {
            if (!Plugin.GamepadEnabled.Value) return;
            Gamepad gp = Gamepad.current;
            if (gp == null) return;
            ButtonControl btn = (Plugin.GamepadToggle.Value ?? "").Trim().ToLowerInvariant() switch
            {
                "rightstick" or "r3" => gp.rightStickButton,
                "leftstick" or "l3" => gp.leftStickButton,
                "start" or "menu" => gp.startButton,
                _ => gp.selectButton,
            };
            // The hold is timed from the first pressed frame. For example, pressing at t=10.00
            // flips the phone on the first frame after t=10.35, and only once until the button is
            // released.
            if (btn.isPressed)
            {
                if (_gpHoldAt < 0f) { _gpHoldAt = Time.unscaledTime; _gpHoldFired = false; }
                if (!_gpHoldFired && Time.unscaledTime - _gpHoldAt > 0.35f)
                {
                    _gpHoldFired = true;
                    _gpUsedAt = Time.unscaledTime;
                    SetOpen(!IsOpen);
                    // Opening by pad clears the old focus and shuts the game's menu actions
                    // straight away, so the same pad does not also open the game's own menus.
                    if (IsOpen) { _gpFocus = null; PadBlock(true); }
                }
            }
            else _gpHoldAt = -1f;
            // safety: never leave the game pad muted while the phone is closed
            if (!IsOpen && _gpBlocked.Count > 0) PadBlock(false);
        }

        /// <summary>
        /// Runs only while the phone is open and has finished sliding in. It is skipped while an ad
        /// plays, so pad input cannot reach the ad screen.
        /// </summary>
        void HandleGamepad()
        {
            if (!Plugin.GamepadEnabled.Value) return;
            Gamepad gp = Gamepad.current;
            if (gp == null || Ads.Playing) return;

            // One direction, one step, from the d-pad
            Vector2 dpad = gp.dpad.ReadValue();
            // The d-pad value is reduced to a single axis step. For example, (0.7, 0.7) has equal
            // axes, so the vertical branch wins and gives (0, 1); (0.9, 0.2) gives (1, 0).
            Vector2 dir = Vector2.zero;
            if (dpad.sqrMagnitude > 0.25f)
                dir = Mathf.Abs(dpad.x) > Mathf.Abs(dpad.y)
                    ? new Vector2(Mathf.Sign(dpad.x), 0) : new Vector2(0, Mathf.Sign(dpad.y));
            // A fresh press always steps at once. A held direction steps only when _gpRepeatAt has
            // passed.
            bool fresh = gp.dpad.up.wasPressedThisFrame || gp.dpad.down.wasPressedThisFrame
                      || gp.dpad.left.wasPressedThisFrame || gp.dpad.right.wasPressedThisFrame;
            // The first step after a press sets the next repeat 0.38 s away, so a tap moves
            // exactly one control. Holding the direction then repeats every 0.11 s.
            if (dir != Vector2.zero && (fresh || Time.unscaledTime >= _gpRepeatAt))
            {
                _gpRepeatAt = Time.unscaledTime + (fresh ? 0.38f : 0.11f);
                _gpUsedAt = Time.unscaledTime;
                // Keep the game's own actions shut while the pad steers the phone
                if (_gpBlocked.Count == 0) PadBlock(true);
                MoveFocus(dir);
            }

            // A: click the focused thing. Nothing focused yet → focus a control instead.
            if (gp.buttonSouth.wasPressedThisFrame)
            {
                _gpUsedAt = Time.unscaledTime;
                // With no live focus, A selects the top control instead of clicking, so the first
                // press never triggers an action the player could not see highlighted.
                if (_gpFocus == null || !Alive(_gpFocus)) MoveFocus(Vector2.zero);
                else
                {
                    // The control is copied before its action runs, because the action may rebuild
                    // the screen and clear the list _gpFocus points into.
                    Clickable c = _gpFocus;
                    // Zeroing this marks the pointer as idle, so the periodic refresh in Update is
                    // not held back after a click.
                    _lastPointerMove = 0f;
                    Sfx.Tap();
                    try { c.Action(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Pad click failed: {ex.Message}"); }
                    _gpFocus = null;        // the screen may rebuild; re-focus on the new content
                    _gpReFocus = true;
                }
            }

            // B: home, then close. Y: home without closing.
            if (gp.buttonEast.wasPressedThisFrame)
            {
                _gpUsedAt = Time.unscaledTime;
                // On a regular app, B goes to Home; on Home or the lock screen, it closes the
                // phone. Leaving a call through SwitchApp is not blocked here, unlike the home
                // key.
                if (_app != App.Home && _app != App.Lock) SwitchApp(App.Home); else SetOpen(false);
                _gpFocus = null; _gpReFocus = true;
            }
            if (gp.buttonNorth.wasPressedThisFrame && _app != App.Home)
            {
                _gpUsedAt = Time.unscaledTime;
                SwitchApp(App.Home);
                _gpFocus = null; _gpReFocus = true;
            }

            // Right stick: scroll the current screen (not in the camera app)
            float ry = gp.rightStick.ReadValue().y;
            // The scroll speed scales with stick deflection. At ry = 0.5 and 60 fps the content
            // moves 0.5 × 900 / 60 = 7.5 units per frame. Setting _lastPointerMove also delays
            // timed repaints while scrolling.
            if (Mathf.Abs(ry) > 0.25f && _app != App.Camera)
            {
                _gpUsedAt = Time.unscaledTime;
                _lastPointerMove = Time.unscaledTime;
                _content.anchoredPosition += new Vector2(0f, -ry * 900f * Time.unscaledDeltaTime);
                ClampScroll();
            }

            // Keep something focused after the screen rebuilds itself
            if (_gpReFocus && Time.unscaledTime - _gpUsedAt > 0.15f && Time.unscaledTime - _gpUsedAt < 30f)
            { _gpReFocus = false; MoveFocus(Vector2.zero); }

            // Called every pad frame, even with no pad activity, so the ring can hide itself once
            // PadActive lapses.
            DrawFocus();
        }

        /// <summary>
        /// A focus counts only if its object still exists, is active in the hierarchy, and is still
        /// registered. Refresh removes content clickables, which makes the old focus fail here. Any
        /// exception, such as from a destroyed native object, counts as dead.
        /// </summary>
        bool Alive(Clickable c)
        {
            try { return c != null && c.Rect != null && c.Rect.gameObject.activeInHierarchy && Clickables.Contains(c); }
            catch { return false; }
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Averaging corners
        /// 0 and 2 gives the centre in world space.
        /// </summary>
        static Vector2 Center(RectTransform r)
        {
            Vector3[] w = new Vector3[4];
            r.GetWorldCorners(w);
            return (Vector2)(w[0] + w[2]) * 0.5f;
        }

        /// <summary>A control only counts if part of it is actually on screen.</summary>
        bool Visible(Clickable c)
        {
            // Controls outside the scrolling content, such as the status bar, title bar and dock,
            // are always treated as visible.
            if (!c.InContent) return true;
            Vector3[] w = new Vector3[4];
            c.Rect.GetWorldCorners(w);
            Vector3[] vp = new Vector3[4];
            _view.GetWorldCorners(vp);
            // Both edges are compared with a 4-unit margin, so a control showing only a sliver at
            // the viewport edge is treated as off screen.
            return w[2].y > vp[0].y + 4f && w[0].y < vp[2].y - 4f;
        }

        /// <summary>
        /// With dir zero it chooses a starting control; otherwise it moves to the nearest control
        /// in that direction, and scrolls when none is found.
        /// </summary>
        void MoveFocus(Vector2 dir)
        {
            // Candidates must be active and have an action. Dead entries left in Clickables are
            // ignored here rather than removed.
            List<Clickable> all = new List<Clickable>();
            foreach (Clickable c in Clickables)
                if (c.Rect != null && c.Rect.gameObject.activeInHierarchy && c.Action != null) all.Add(c);
            if (all.Count == 0) { _gpFocus = null; return; }

            Clickable cur = Alive(_gpFocus) ? _gpFocus : null;

            // First press (or no direction held): take the control nearest the top
            if (cur == null || dir == Vector2.zero)
            {
                // The start score favours height and lightly penalises distance from the
                // viewport's centre line. For example, a control 10 units lower but 60 units
                // nearer the centre wins: −10 + 60 × 0.2 = +2.
                Clickable best = null; float bestS = float.MinValue;
                foreach (Clickable c in all)
                {
                    // Only visible content controls are considered. If none qualify, the last
                    // registered control is used, which is usually part of the fixed chrome.
                    if (!Visible(c) || !c.InContent) continue;
                    Vector2 p = Center(c.Rect);
                    float s = p.y - Mathf.Abs(p.x - Center(_view).x) * 0.2f;
                    if (s > bestS) { bestS = s; best = c; }
                }
                // Returns after setting focus, so a first press never also moves in a direction.
                SetFocus(best ?? all[all.Count - 1]);
                return;
            }

            Vector2 here = Center(cur.Rect);
            Clickable pick = null; float bestScore = float.MaxValue;
            foreach (Clickable c in all)
            {
                if (c == cur) continue;
                Vector2 there = Center(c.Rect) - here;
                float along = Vector2.Dot(there, dir);
                // Controls less than 4 units ahead along the direction are skipped, including ones
                // level with the current focus.
                if (along < 4f) continue;                      // behind us
                float across = Mathf.Abs(dir.x != 0 ? there.y : there.x);
                // Sideways offset costs 2.2 times as much as distance ahead. Moving right, a
                // control at (100, 10) scores 100 + 22 = 122, and one at (60, 40) scores 60 + 88 =
                // 148, so the first wins.
                float score = along + across * 2.2f;           // stay on the same line
                if (score < bestScore) { bestScore = score; pick = c; }
            }
            if (pick != null) { SetFocus(pick); return; }

            // Nothing that way: scroll one step along the same line
            if (dir.y != 0 && _app != App.Camera)
            {
                // Each step scrolls 120 units against the stick's sign, so pressing up moves the
                // content down and shows what is above. Left and right never scroll.
                _content.anchoredPosition += new Vector2(0f, -dir.y * 120f);
                ClampScroll();
            }
        }

        /// <summary>
        /// Setting a null focus is allowed and simply clears it.
        /// </summary>
        void SetFocus(Clickable c)
        {
            _gpFocus = c;
            if (c == null) return;
            // Bring it into view without snapping past it
            if (c.InContent)
            {
                Vector3[] w = new Vector3[4];
                c.Rect.GetWorldCorners(w);
                Vector3[] vp = new Vector3[4];
                _view.GetWorldCorners(vp);
                // World-space gaps are divided by the viewport's world scale to turn them into
                // content units; a zero or negative scale falls back to 1. The extra 12 units
                // leave a margin so the control does not sit flush against the edge.
                float s = _view.lossyScale.y <= 0 ? 1f : _view.lossyScale.y;
                // If the control's bottom is below the viewport, content moves up by the gap. If
                // its top is above, content moves down by the gap. ClampScroll then keeps the
                // result in range.
                if (w[0].y < vp[0].y) _content.anchoredPosition += new Vector2(0f, (vp[0].y - w[0].y) / s + 12f);
                else if (w[1].y > vp[1].y) _content.anchoredPosition -= new Vector2(0f, (w[1].y - vp[1].y) / s + 12f);
                ClampScroll();
            }
        }

        /// <summary>Mouse back in charge: the focus ring goes.</summary>
        void PadMouseMoved()
        {
            // Setting -99 puts the last pad use more than 30 s in the past, which turns PadActive
            // off at once.
            _gpUsedAt = -99f;
            if (_gpFrame != null) _gpFrame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Disables only actions that are currently enabled and records them, so the unblock path
        /// restores exactly those. Repeated block calls do nothing while a set is held.
        /// </summary>
        void PadBlock(bool block)
        {
            if (!block)
            {
                foreach (InputAction a in _gpBlocked) { try { a.Enable(); } catch { } }
                _gpBlocked.Clear();
                return;
            }
            if (_gpBlocked.Count > 0) return;
            // Keeps the pause menu, the inventory and placement mode shut while you are
            // clicking the phone with the pad.
            try
            {
                // If the input object is not there yet, nothing is blocked and the list stays
                // empty, so a later call can try again.
                GameControls g = S.Get<Nivalis.PlayerInputManager>()?.Input;
                if (g == null) return;
                foreach (InputAction a in new[]
                         {
                             g.m_GameplayControls_Inventory, g.m_GameplayControls_Journal,
                             g.m_GameplayControls_Map, g.m_GameplayControls_ShoppingList,
                             g.m_GameplayControls_ShowMore, g.m_GameplayControls_PlacementMode,
                             g.m_GameplayControls_InGameMenu, g.m_GameplayControls_Pause,
                         })
                    if (a != null && a.enabled) { a.Disable(); _gpBlocked.Add(a); }
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"Pad block failed: {ex.Message}"); }
        }

        /// <summary>A pulsing box drawn round the chosen control.</summary>
        void DrawFocus()
        {
            // Bands 0 and 1 are horizontal and sit at anchor y = 0 and y = 1 (bottom and top).
            // Bands 2 and 3 are vertical; i − 2 gives x = 0 and x = 1 (left and right). The pivot
            // matches the anchor, so each 3-unit band lies inside the frame edge.
            if (_gpFrame == null)
            {
                _gpFrame = UiKit.Img(_phone, "PadFocus", Color.clear, false);
                _gpFrame.raycastTarget = false;
                _gpEdges = new Image[4];
                // Four bands make the outline
                for (int i = 0; i < 4; i++)
                {
                    Image e = UiKit.Img(_gpFrame.transform, "Edge", Gold, false);
                    e.raycastTarget = false;
                    RectTransform r = e.rectTransform;
                    bool h = i < 2;
                    r.anchorMin = new Vector2(h ? 0 : i - 2, h ? i : 0);
                    r.anchorMax = new Vector2(h ? 1 : i - 2, h ? i : 1);
                    r.pivot = new Vector2(h ? 0.5f : i - 2, h ? i : 0.5f);
                    r.sizeDelta = h ? new Vector2(0, 3) : new Vector2(3, 0);
                    r.anchoredPosition = Vector2.zero;
                    _gpEdges[i] = e;
                }
            }
            // The frame is hidden, not destroyed, whenever the pad is idle or the focus is dead or
            // scrolled out of view.
            bool show = PadActive && Alive(_gpFocus) && Visible(_gpFocus);
            _gpFrame.gameObject.SetActive(show);
            if (!show) return;

            Vector3[] w = new Vector3[4];
            _gpFocus.Rect.GetWorldCorners(w);
            RectTransform f = _gpFrame.rectTransform;
            // Moving the frame to the last sibling draws it over the shell and everything else
            // under _phone.
            f.SetAsLastSibling();
            f.anchorMin = f.anchorMax = f.pivot = new Vector2(0.5f, 0.5f);
            // The focus corners are converted into the phone's local space, so the frame follows
            // the phone's scale and slide. It is then centred on them and grown by 4 units each
            // side.
            Vector2 a = _phone.InverseTransformPoint(w[0]), b = _phone.InverseTransformPoint(w[2]);
            f.localPosition = (a + b) * 0.5f;
            f.localRotation = Quaternion.identity;
            f.localScale = Vector3.one;
            f.sizeDelta = (b - a) + new Vector2(8f, 8f);
            // The alpha swings between 0.30 and 1.00, roughly once a second (6 rad/s).
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
            foreach (Image e in _gpEdges) e.color = new Color(Gold.r, Gold.g, Gold.b, pulse);
        }

        /// <summary>
        /// The enum's order is used as an index into AppTitles and BadgeKeys. Adding, removing or
        /// reordering a value means editing both arrays in the same place.
        /// </summary>
        enum App { Quests, Venues, Stats, Farms, Shop, Market, Rank, Camera, Call, Home, Messages, Map, Gallery, Settings, Carrier, Lock, Music, Breach, Notes, Lux }

        /// <summary>
        /// Shown in the title bar by StyleTitle. Lock has an empty title; its title bar is hidden
        /// anyway by LayoutForApp.
        /// </summary>
        static readonly string[] AppTitles =
        {
            "QUESTS", "VENUES", "STATS", "FARMS", "SHOPPING", "MARKET", "LEADERBOARD", "CAMERA", "CALL", "HOME",
            "MESSAGES", "MAP", "GALLERY", "SETTINGS", "XENO", "", "XENO RADIO", "NIVALIS HACKS", "NOTEPAD", "LUX",
        };
        /// <summary>
        /// The badge category that Refresh clears when an app opens. null entries are apps without
        /// a badge of their own.
        /// </summary>
        static readonly string[] BadgeKeys =
        { "QST", "VEN", null, "FARM", "SHOP", null, "RNK", null, null, null, "MSG", "MAP", "GAL", null, "CELL", null, null, "BRCH", null, null };
        internal PhotoApp Photo => _photo;
        /// <summary>
        /// Static so other classes can test it without a reference. Only SetOpen changes it.
        /// </summary>
        public static bool IsOpen;
        /// <summary>Right mouse while the phone is up: look around the world instead of fighting the cursor.</summary>
        public static bool LookHeld;
        /// <summary>
        /// Set in Awake. The call hooks and other apps reach the phone through this reference.
        /// </summary>
        public static PhoneUI Instance;

        // Shell and screen geometry, in the shell sprite's pixels
        const float ShellW = 560f;
        /// <summary>
        /// The screen rectangle sits 65, 182 from the shell's top-left and is 430 × 738. The
        /// viewport layouts in LayoutForApp all end at y = 738 in screen space.
        /// </summary>
        const float ShellH = 1065f;
        const float ScrX = 65f;
        const float ScrY = 182f;
        const float ScrW = 430f;
        const float ScrH = 738f;
        const float HomeKeyW = 100f;
        const float HomeKeyH = 82f;
        const float DockH = 108f;
        /// <summary>
        /// Centre of the drawn home key. The hit area is HomeKeyW × HomeKeyH centred on it: 280 −
        /// 50 = 230 and 979 − 41 = 938 give its top-left.
        /// </summary>
        static readonly Vector2 HomeKey = new Vector2(280f, 979f);

        /// <summary>
        /// True only when a call opened the phone. The phone then closes again when the call ends
        /// instead of staying on the previous app.
        /// </summary>
        bool _openedByCall;
        GameObject _canvasGo;
        RectTransform _phone;
        RectTransform _content;
        RectTransform _view;
        RectTransform _banner;
        TextMeshProUGUI _bannerText;
        Image _glassImg;
        Clickable _hovered;
        ScrollRect _scroll;
        TextMeshProUGUI _clock;
        TextMeshProUGUI _subtitle;
        TextMeshProUGUI _title;
        Image _homeFlash;
        Image _led;
        Image _titleImg;
        Image _wallDim;
        RawImage _wall;
        RectTransform _dock;
        Image _lockHit;
        CanvasGroup _viewGroup;
        PhotoApp _photo;
        /// <summary>
        /// Time the content should next be rebuilt. Set to 0 to ask for a rebuild on the next frame
        /// that is open.
        /// </summary>
        float _nextRefresh;
        float _nextHudCheck;
        float _nextOverlay;
        /// <summary>
        /// Time of the last mouse move or wheel over the phone. Repaints are held back for a short
        /// while after it, so hover and press states survive.
        /// </summary>
        float _lastPointerMove;
        Vector2 _lastMouse;
        /// <summary>
        /// Slide progress from 0 (hidden) to 1 (fully in). Input starts above 0.9, and app tickers
        /// count the screen as on above 0.5.
        /// </summary>
        float _anim;
        bool _built;
        ActiveJournalEntriesUi _hudList;
        bool _loggedHud;
        /// <summary>
        /// Last journal-item scan, keyed by quest pointer, reused for 2.9 s by FindHudItems.
        /// </summary>
        Dictionary<nint, ActiveJournalEntryItem> _hudCache;
        float _hudCacheTime = -10f;
        float _nextReadyCheck;
        /// <summary>
        /// Time to rerun the self-check. 0 means no rerun is pending.
        /// </summary>
        float _recheckAt;
        bool _wasReady;
        bool _hudHidden;
        /// <summary>
        /// No new put-away for a queued call before this time, so a call that never starts cannot
        /// close the phone over and over.
        /// </summary>
        float _callCloseCool;
        /// <summary>
        /// When the phone was last put away for a queued call. OpenForCall uses it to tell that it
        /// should not close again afterwards.
        /// </summary>
        float _closedForCall;
        /// <summary>
        /// True while the game's dialogue canvas is turned off by this class; ForceDialogueVisible
        /// clears it.
        /// </summary>
        bool _dialogueHidden;
        string _lastOwner;
        /// <summary>
        /// Shared throttle for several warnings in Update, so a repeating failure is reported at
        /// most once every 30 s.
        /// </summary>
        float _warnAt;
        float _lastMusicRefresh;
        /// <summary>
        /// For one second after closing, LateUpdate may re-lock the cursor.
        /// </summary>
        float _cursorFixUntil;
        /// <summary>
        /// The dialogue box's own Canvas, found or added by SyncDialogueUi, whose enabled flag
        /// hides the box.
        /// </summary>
        Canvas _dlgCanvas;
        float _hudSearchAt;
        string _clockShown;
        Image _volHud;
        TextMeshProUGUI _volLabel;
        Slider _volSlider;

        App _app = App.Home;
        /// <summary>
        /// The app to return to after a call. It is never set to Call itself.
        /// </summary>
        App _prevApp = App.Home;
        /// <summary>
        /// Last call version painted. -1 forces a repaint the next time the call screen is shown.
        /// </summary>
        int _seenCallVersion = -1;
        float _homePressedAt = -100f;
        float _transAt = -100f;
        /// <summary>
        /// The app to show once the lock screen is dismissed.
        /// </summary>
        App _afterLock = App.Home;
        readonly Overlay _overlay = new Overlay();
        float _bannerStart = -100f;
        float _shakeStart = -100f;
        /// <summary>
        /// Actions blocked while the phone is open, kept apart from _gpBlocked, so closing the
        /// phone and pad use each undo only their own set.
        /// </summary>
        readonly List<InputAction> _blocked = new List<InputAction>();
        /// <summary>
        /// The _seen* fields store the last version of each app's data that was painted. A mismatch
        /// triggers a repaint without moving the scroll.
        /// </summary>
        int _seenLux = -1;
        int _seenTube = -1;
        int _seenNotes = -1;
        int _seenSearch = -1;
        /// <summary>
        /// Last absolute game minute read while ready. Used to tell a new save from the same one
        /// reloading.
        /// </summary>
        int _lastMinutes = -1;
        int _seenMusic = -1;
        float _volShownAt = -99f;
        bool _volMediaMode = true;

        /// <summary>
        /// Does nothing if the phone is already shut.
        /// </summary>
        internal void PutAwayForCall()
        {
            if (!IsOpen) return;
            Plugin.L.LogInfo("[call] putting the phone away for the call");
            SetOpen(false);
        }

        /// <summary>
        /// Counts minutes since day zero: day 3 at 14:05 gives 3 × 1440 + 14 × 60 + 5 = 5165. Any
        /// failure gives -1, which the save check treats as "no reading".
        /// </summary>
        static int GameMinutes()
        {
            try { return Nivalis.TimeOfDayManager.GameplayGameDay * 1440 + Nivalis.TimeOfDayManager.ClockHour * 60 + Nivalis.TimeOfDayManager.ClockMinute; }
            catch { return -1; }
        }

        /// <summary>
        /// Returns an empty string when there is no local player. Two empty ids compare equal, so
        /// that case alone does not count as a new character.
        /// </summary>
        static string OwnerId()
        {
            try { return S.Get<Nivalis.PlayerManager>()?.LocalPlayer?.OwnerId ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Runs on the 1.5-second overlay timer, only while the phone is open, no call is active
        /// and the 30-second cooldown has passed.
        /// </summary>
        void CheckIncomingCall()
        {
            // A call waiting in the game's queue cannot ring while the phone is up:
            // put the phone away so the game can start it.
            if (!IsOpen || Call.Active || Time.unscaledTime < _callCloseCool) return;
            try
            {
                Il2CppSystem.Collections.Generic.List<Nivalis.Dialogue.StartDialoguePhone.CallQueueItem> q =
                    S.Get<Nivalis.Dialogue.StartDialoguePhone>()?.callsQueue;
                if (q == null || q.Count == 0) return;
                // The cooldown is set before closing. If the queued call never starts, the phone
                // can be reopened and used for 30 s before it is put away again.
                _callCloseCool = Time.unscaledTime + 30f;
                Plugin.L.LogInfo($"[call] {q.Count} call(s) waiting, putting the phone away so it can ring");
                Notify.Push("CALL", "INCOMING CALL", "Picking up...", Green);
                // Records the put-away time, so OpenForCall can tell that the phone was put away
                // for this call and should not close on its own when the call ends.
                _closedForCall = Time.unscaledTime;
                SetOpen(false);
            }
            catch { }
        }

        /// <summary>The game's own subtitle box sits underneath our window. While a call is
        /// on, turn its canvas off so the transcript below is the only thing shown, and
        /// turn it back on the moment the call ends.</summary>
        void SyncDialogueUi()
        {
            // The box is hidden only while the call screen is on top, the phone is open and the
            // call uses the phone's own transcript.
            bool want = IsOpen && _app == App.Call && Call.Active && !Call.UseGameBox;
            // Returns when nothing changed, so the scene lookups below run only on a change of
            // state.
            if (want == _dialogueHidden) return;
            try
            {
                // Prefers the child canvas group's object and falls back to the dialogue object
                // itself. If both are missing, the state is reset to "not hidden" and nothing is
                // touched.
                GameObject box = Nivalis.Dialogue.DialogueUI.Instance?.childCanvasGroup != null
                    ? Nivalis.Dialogue.DialogueUI.Instance.childCanvasGroup.gameObject
                    : Nivalis.Dialogue.DialogueUI.Instance?.gameObject;
                if (box == null) { _dialogueHidden = false; return; }
                // Hide it through its own Canvas; give it one if it has none.
                if (_dlgCanvas == null || _dlgCanvas.gameObject != box)
                {
                    _dlgCanvas = box.GetComponent<Canvas>();
                    // Turning off a root canvas would hide every other UI element on it, so in
                    // that case the box is left alone. The hidden flag is still matched to want,
                    // so this path is not tried again every frame.
                    if (_dlgCanvas != null && _dlgCanvas.isRootCanvas)
                    {
                        // Already on the main overlay: leave it alone
                        Plugin.L.LogInfo("[call] dialogue box sits on the main UI canvas, leaving it visible");
                        _dlgCanvas = null;
                        _dialogueHidden = want;
                        return;
                    }
                    if (_dlgCanvas == null)
                    {
                        // A nested Canvas can be turned off on its own without touching the rest
                        // of the game's UI.
                        _dlgCanvas = box.AddComponent<Canvas>();
                        Plugin.L.LogInfo("[call] added a sub-canvas to the game's dialogue box");
                    }
                }
                _dlgCanvas.enabled = !want;
                _dialogueHidden = want;
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"Dialogue box toggle: {ex.Message}"); _dialogueHidden = false; }
        }

        /// <summary>
        /// Both calls are guarded so that one failing cannot stop the other from running at
        /// shutdown.
        /// </summary>
        void OnApplicationQuit()
        {
            // Give back the music and the performance settings on the way out.
            try { Music.Shutdown(); } catch { }
            try { PerfFix.Undo(); } catch { }
        }

        void Awake()
        {
            Instance = this;
            // Ends both ways of following a conversation.
            Call.OnHangUp = LeaveCall;
            // When the call switches to the game's own dialogue box, the phone closes, and
            // _openedByCall is cleared first so the call's end does not act on the phone again.
            Call.OnUseGameBox = () => { _openedByCall = false; SetOpen(false); };
        }

        /// <summary>
        /// The hang-up path. The dialogue box is restored before anything else, so it cannot stay
        /// hidden whichever branch runs below.
        /// </summary>
        void LeaveCall()
        {
            if (_dialogueHidden) ForceDialogueVisible();
            // The target is taken from _prevApp, but never the call screen itself, which falls
            // back to Home.
            App back = _prevApp == App.Call ? App.Home : _prevApp;
            if (_openedByCall && IsOpen)
            {
                SetOpen(false);     // closes and restores anything we hid for the box
                // The app is set after closing, so the next open shows where the player was before
                // the call rather than the ended call.
                _app = back;        // reopening it on the call screen makes no sense
            }
            else if (IsOpen) SwitchApp(back);
            else _app = back;
            _openedByCall = false;
        }

        /// <summary>Back to the home screen for a new save or a new session.</summary>
        void ResetSession()
        {
            // Every tracker and cached app state is cleared, so nothing from the last save carries
            // into the next. One failing reset aborts the rest, but the exception is caught here.
            try
            {
                Plugin.L.LogInfo("[session] reset (save loaded or left the game)");
                if (_dialogueHidden) ForceDialogueVisible();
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
                _app = App.Home;
                _prevApp = App.Home;
                _openedByCall = false;
                _closedForCall = 0f;
                _callCloseCool = 0f;
                Messages.OpenCaller = null;
                Gallery.Open = -1;
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"Session reset: {ex.Message}"); }
        }

        /// <summary>Never leave the game's dialogue box turned off once the call is gone.</summary>
        void ForceDialogueVisible()
        {
            // Always clears the flag, even if the canvas is gone or enabling it throws, so
            // SyncDialogueUi starts again from "visible".
            try { if (_dlgCanvas != null) _dlgCanvas.enabled = true; } catch { }
            _dialogueHidden = false;
        }

        /// <summary>
        /// Called when a call starts. It records where to return, opens the phone if it can, and
        /// shows the call screen.
        /// </summary>
        internal void OpenForCall()
        {
            // Only remember where to return to if it is somewhere sensible
            if (_app != App.Call) _prevApp = _app;
            // Only close again after the call if the call opened the phone, and not when
            // we had just put it away for this very call.
            _openedByCall = !IsOpen && !(_closedForCall > 0f && Time.unscaledTime - _closedForCall < 60f);
            _closedForCall = 0f;
            if (!IsOpen) SetOpen(true);    // an incoming call opens the phone
            // SetOpen refuses while the game is not ready. In that case _app stays as it was and
            // the call is not shown.
            if (!IsOpen) return;           // the game is not ready, so leave it alone
            _app = App.Call;
            // Forces the next Update to repaint the call and scroll to its bottom.
            _seenCallVersion = -1;
        }

        // ------------------------------------------------------------------
        // Update loop
        // ------------------------------------------------------------------

        void Update()
        {
            try
            {
                // The toggle key is read even while the phone is closed. Escape only ever closes
                // it.
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    // Typing in a text field, the tube search, the notepad or the shop
                    // search must not toggle the phone.
                    bool toggle = kb[Plugin.ToggleKey.Value].wasPressedThisFrame
                                  && !TypingInField() && !XTubeApp.Typing && !NotepadApp.Typing && !ShopSearch.Typing;
                    bool escape = IsOpen && kb[Key.Escape].wasPressedThisFrame
                                  && !XTubeApp.Typing && !NotepadApp.Typing && !ShopSearch.Typing;
                    if (toggle) SetOpen(!IsOpen);
                    else if (escape) SetOpen(false);
                }

                // Each subsystem is wrapped on its own, so one failing cannot stop the rest of the
                // frame.
                try { VolumeTick(); } catch { }
                try { GamepadToggle(); } catch (System.Exception ex)
                { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"Gamepad: {ex.Message}"); } }

                // Runs whether the phone is open or not: hides or restores the game's quest list
                if (Time.unscaledTime >= _nextHudCheck)
                {
                    // The quest list check runs every 0.5 s, because the list may appear late and
                    // because the hide setting can change at any time.
                    _nextHudCheck = Time.unscaledTime + 0.5f;
                    HandleQuestHud();
                }

                Animate();
                _overlay.Tick(IsOpen);
                try { Waypoint.CheckGone(); } catch { }

                // The game's readiness is polled every 0.5 s, and only the changes between ready
                // and not ready trigger the session work below.
                if (Time.unscaledTime >= _nextReadyCheck)
                {
                    _nextReadyCheck = Time.unscaledTime + 0.5f;
                    bool ready = GameReady();
                    if (!_wasReady && ready)
                    {
                        _readySince = Time.unscaledTime;
                        int minutes = GameMinutes();
                        string owner = OwnerId();
                        // A different save: no earlier reading, the clock went backwards or
                        // jumped ahead by more than half a day, or another character.
                        bool fresh = _lastMinutes < 0
                                     || minutes < _lastMinutes - 2
                                     || minutes > _lastMinutes + 720
                                     || owner != _lastOwner;
                        if (fresh) ResetSession();
                        // The voice cache is flushed on every load, even when the save is judged
                        // to be the same one.
                        Call.FlushVoiceCache(true);
                        try { Messages.OnSaveLoaded(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Messages load: {ex.Message}"); }
                        try { Bill.OnSaveLoaded(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Bill load: {ex.Message}"); }
                        try { LuxApp.OnSaveLoaded(); } catch { }
                        try { XTubeApp.OnSaveLoaded(); } catch { }
                        try { Pins.OnSaveLoaded(); } catch { }
                        _lastMinutes = minutes;
                        _lastOwner = owner;
                    }
                    // On leaving the game, the phone is shut and any call is dropped, with the
                    // dialogue box restored so it is not left hidden.
                    if (_wasReady && !ready)
                    {
                        // Left the game: progress trackers start again from scratch
                        Watcher.Reset();
                        Waypoint.Clear();
                        SystemCheck.Ran = false;
                        _recheckAt = 0f;
                        if (Call.Active) { Call.Reset(); ForceDialogueVisible(); }
                        if (IsOpen) SetOpen(false);
                    }
                    // Keeps the furthest minute seen while playing, so the next load compares
                    // against the latest time rather than the time of the last load.
                    if (ready) _lastMinutes = System.Math.Max(_lastMinutes, GameMinutes());
                    _wasReady = ready;
                }

                // Re-check only while something actually failed
                if (_wasReady && _recheckAt > 0f && Time.unscaledTime > _recheckAt) { _recheckAt = 0f; try { SystemCheck.Run(); } catch { } }

                // Gameplay overlays only once the game is actually ready
                if (Time.unscaledTime >= _nextOverlay && _wasReady)
                {
                    // Gameplay overlays run on a 1.5-second cadence and only after the game became
                    // ready. SetOpen and RefreshNow zero the timer to bring the next pass forward.
                    _nextOverlay = Time.unscaledTime + 1.5f;
                    if (!SystemCheck.Ran)
                    {
                        try { SystemCheck.Run(); }
                        catch (System.Exception ex) { Plugin.L.LogWarning($"Self-check failed: {ex.Message}"); }
                        // A failed check may be a save that is slow to arrive; look again in 20s
                        if (SystemCheck.Results.Any(r => !r.Ok)) _recheckAt = Time.unscaledTime + 20f;
                    }
                    // One scan of the journal list, shared by the overlay, the watcher and the quest screen
                    Dictionary<nint, ActiveJournalEntryItem> hud = FindHudItems();
                    try { _overlay.Update(IsOpen, hud); }
                    catch (System.Exception ex) { Plugin.L.LogWarning($"Overlay failed: {ex.Message}"); }
                    try { Watcher.Tick(hud); }
                    catch (System.Exception ex) { Plugin.L.LogWarning($"Watcher failed: {ex.Message}"); }
                    try { Waypoint.Tick(); } catch { }
                    try { Travel.Tick(); } catch { }
                    try { Bill.Tick(); Ads.StopIfPaid(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Bill: {ex.Message}"); }
                    try { Extras.Tick(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Extras: {ex.Message}"); }
                    // Some world cursors need the world to settle first;
                    // re-asserting them on the quest cadence costs nothing once they exist
                    if (Time.unscaledTime - _readySince > 4f) WorldLook.Ensure();

                    CheckIncomingCall();
                }

                if (IsOpen && _built)
                {
                    UpdateClock();
                    // Input only once the phone has slid in
                    if (_anim > 0.9f) { HandlePointer(); try { HandleGamepad(); } catch (System.Exception ex) { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"Gamepad: {ex.Message}"); } } }
                    UpdateBanner();
                    AnimateTransition();
                }

                // Ad playback is the bill's own timer, not the phone's
                if (_built)
                {
                    // Ads get whether the phone is visible enough (over half slid in) and whether
                    // a call is on, independent of the open-only block above.
                    try { Ads.Tick(IsOpen && _anim > 0.5f, _app == App.Call || Call.Active); }
                    catch (System.Exception ex) { Plugin.L.LogWarning($"Ads: {ex.Message}"); }
                }

                if (_wasReady)
                {
                    try { HudSkin.Tick(); } catch { }
                }
                else HudSkin.Pause();

                // Starts/stops with the screen
                if (_wasReady && _built)
                {
                    try
                    {
                        // Each of these app tickers is told whether its screen is showing. A
                        // version change repaints without a scroll reset, keeping the reader's
                        // place.
                        LuxApp.Tick(IsOpen && _app == App.Lux && _anim > 0.5f);
                        if (IsOpen && _app == App.Lux && LuxApp.Version != _seenLux)
                        { _seenLux = LuxApp.Version; Refresh(false); }
                    }
                    catch (System.Exception ex)
                    { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"LUX: {ex.Message}"); } }
                }

                if (_built)
                {
                    try
                    {
                        bool np = IsOpen && _app == App.Notes && _anim > 0.5f;
                        NotepadApp.Tick(np);
                        bool shop = IsOpen && _app == App.Shop && _anim > 0.5f;
                        ShopSearch.Tick(shop);
                        BreachApp.Tick(IsOpen && _app == App.Breach && _anim > 0.5f);
                        // A repaint happens only while that app is showing. The version is
                        // recorded then, so one change causes one repaint.
                        if (shop && ShopSearch.Version != _seenSearch) { _seenSearch = ShopSearch.Version; Refresh(false); }
                        if (np && NotepadApp.Version != _seenNotes) { _seenNotes = NotepadApp.Version; Refresh(false); }
                        bool radio = IsOpen && _app == App.Music && _anim > 0.5f;
                        XTubeApp.Tick(radio && XTubeApp.PanelOpen);
                        if (radio && XTubeApp.Version != _seenTube) { _seenTube = XTubeApp.Version; Refresh(false); }
                    }
                    catch (System.Exception ex)
                    { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"Radio: {ex.Message}"); } }
                }

                try
                {
                    // Decoding runs on the radio screen and on the lock screen
                    Music.Pump(IsOpen && _app == App.Music,
                               IsOpen && _app == App.Lock);
                    if (IsOpen && (_app == App.Music || _app == App.Lock))
                    {
                        Music.Animate();
                        // ...and the screen repaints only when something in it changes. The gap
                        // stops a repaint landing in the middle of a click.
                        if (Music.Version != _seenMusic
                            && Time.unscaledTime - _lastMusicRefresh > 0.6f
                            && Time.unscaledTime - _lastPointerMove > 0.5f)
                        { _seenMusic = Music.Version; _lastMusicRefresh = Time.unscaledTime; Refresh(false); }
                    }
                }
                catch (System.Exception ex)
                { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"Music: {ex.Message}"); } }

                try { DialogueSkin.Tick(); }
                catch (System.Exception ex)
                { if (Time.unscaledTime > _warnAt) { _warnAt = Time.unscaledTime + 30f; Plugin.L.LogWarning($"Dialogue skin: {ex.Message}"); } }

                try { Call.Poll(); if (IsOpen && _app == App.Call) Call.Animate(); SyncDialogueUi(); } catch { }

                // Something new in the call: repaint and follow it to the bottom
                if (IsOpen && _app == App.Call && Call.Version != _seenCallVersion)
                {
                    _seenCallVersion = Call.Version;
                    Refresh(false);
                    ScrollToBottom();
                    // The regular refresh is pushed 1 s later, so it does not rebuild straight
                    // after this one.
                    _nextRefresh = Time.unscaledTime + 1f;
                }

                // Back to where we came from once a finished call has been on screen a moment
                if (_app == App.Call && Call.Ended && !Call.Active
                    && Time.unscaledTime > Call.EndedAt + 2.5f)
                {
                    App back = _prevApp;
                    Call.Ended = false;
                    // If the call opened the phone, it closes and remembers the earlier app;
                    // otherwise it switches there, or just records it while closed.
                    if (_openedByCall && IsOpen) { SetOpen(false); _app = back; }
                    else if (IsOpen) SwitchApp(back);
                    else _app = back;
                    _openedByCall = false;
                }

                // Keep live data fresh while open
                if (IsOpen && _built && Time.unscaledTime >= _nextRefresh)
                {
                    // No rebuild right after the mouse moved: it would kill hover and press.
                    // A refresh that is overdue by 4s goes ahead anyway.
                    if (!(Time.unscaledTime - _lastPointerMove < 0.8f && Time.unscaledTime - _nextRefresh < 4f))
                    {
                        // The next refresh time is only rescheduled when a refresh actually runs.
                        // A skipped one stays due and is tried again each frame.
                        _nextRefresh = Time.unscaledTime + RefreshInterval();
                        Refresh(false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any uncaught failure backs off the refresh by 5 s, so a broken screen is not
                // rebuilt and logged every frame.
                Plugin.L.LogError($"Phone update failed: {ex}");
                _nextRefresh = Time.unscaledTime + 5f;
            }
        }

        // Gallery only rebuilds while it is still loading - after that the
        // thumbnails do not change on their own
        float RefreshInterval() => _app switch
        {
            App.Gallery => Gallery.StillLoading ? 0.3f : 999f,
            App.Home or App.Messages or App.Settings => 5f,
            App.Map => 2f,
            App.Call => 1f,
            App.Lux => 999f, // repaints on version change
            App.Notes => 999f, // repaints on version change; nothing in it comes from the game
            App.Breach => BreachApp.Celebrating ? 2.6f : 4f,
            _ => 3f,
        };

        /// <summary>
        /// Runs after the game's own updates in the same frame, so the cursor state set here is the
        /// one that sticks.
        /// </summary>
        void LateUpdate()
        {
            if (!IsOpen)
            {
                LookHeld = false;
                // For a second after the phone is shut, put the cursor back if the game let
                // go of it between its own updates - otherwise the world is left free to
                // roll with the mouse until the next thing happens to wake it.
                if (Time.unscaledTime < _cursorFixUntil)
                {
                    // Defaults to needing the pointer, so a failed lookup leaves the cursor free
                    // rather than locking it.
                    bool needsPointer = true;
                    try { var u = S.Get<Nivalis.UIManager>(); needsPointer = u != null && u.IsPointerRequired; } catch { }
                    // The cursor is locked only if the game's UI does not need the pointer and no
                    // call is on.
                    if (!needsPointer && !Call.Active)
                    { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
                }
                return;
            }
            Mouse mouse = Mouse.current;
            LookHeld = mouse != null && mouse.rightButton.isPressed;
            // While right mouse is held, the cursor is locked and hidden, so mouse motion turns
            // the view. Releasing it gives the cursor back for the phone.
            Cursor.lockState = LookHeld ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !LookHeld;
            if (_app == App.Camera && _photo != null)
            {
                try { _photo.Tick(); } catch (System.Exception ex) { Plugin.L.LogError($"Camera tick failed: {ex}"); }
            }
        }

        /// <summary>
        /// Drives the slide, the notification shake, the home-key flash and the LED every frame. It
        /// does nothing before Build.
        /// </summary>
        void Animate()
        {
            if (!_built) return;
            float target = IsOpen ? 1f : 0f;

            float shake = 0f;
            float since = Time.unscaledTime - _shakeStart;
            // A decaying wobble: amplitude 5 at the start, falling to 0 at 0.35 s. For example, at
            // 0.175 s the peak is 2.5.
            if (since < 0.35f && IsOpen) shake = Mathf.Sin(since * 90f) * 5f * (1f - since / 0.35f);

            // Home key press flash
            if (_homeFlash != null)
            {
                // The flash fades linearly from 0.55 alpha to 0 over 0.35 s after a home press.
                float f = Mathf.Clamp01(1f - (Time.unscaledTime - _homePressedAt) / 0.35f);
                _homeFlash.color = new Color(Gold.r, Gold.g, Gold.b, f * 0.55f);
            }
            if (_led != null)
            {
                bool any = Notify.Recent.Count > 0 && (Notify.Badge("MSG") + Notify.Badge("QST")
                              + Notify.Badge("SHOP") + Notify.Badge("FARM") + Notify.Badge("RNK")
                              + Notify.Badge("VEN")) > 0;
                // Blinks only when there is a recent note and one of the listed badges is
                // non-zero: on for 0.5 s of every 1.4 s.
                _led.color = any && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.5f ? Accent : LedOff;
            }

            if (Mathf.Approximately(_anim, target))
            {
                // At rest, a closed phone deactivates its canvas. An open phone only re-applies
                // its rest position plus any shake.
                if (!IsOpen && _canvasGo.activeSelf) _canvasGo.SetActive(false);
                if (IsOpen) _phone.anchoredPosition = new Vector2(-24f + shake, 0f);
                return;
            }
            // Dividing by 0.22 makes a full slide take 0.22 s whatever the frame rate.
            _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime / 0.22f);
            // Opening eases out (cubic) and closing eases in (square). Both give e = 1 when fully
            // open.
            float e = IsOpen ? 1f - Mathf.Pow(1f - _anim, 3f) : _anim * _anim;

            float s = _phone.localScale.x;
            float offX = 24f;
            float w = ShellW * s + 40f;
            // The phone's right edge is pinned to the screen's right edge. w pushes it a whole
            // shell width plus 40 off screen: at scale 1, x runs from 600 to −24. It also rises
            // 120 units and turns 12 degrees as it slides.
            _phone.anchoredPosition = new Vector2(Mathf.Lerp(w, -offX, e) + shake, Mathf.Lerp(-120f, 0f, e));
            _phone.localEulerAngles = new Vector3(0f, 0f, Mathf.Lerp(-12f, 0f, e));
        }

        /// <summary>
        /// Only a selected TMP input field counts; the apps' own typing flags are checked
        /// separately by the callers.
        /// </summary>
        static bool TypingInField()
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null || es.currentSelectedGameObject == null) return false;
            return es.currentSelectedGameObject.GetComponent<TMP_InputField>() != null;
        }

        /// <summary>
        /// The only place that changes IsOpen, and it does nothing when the state is unchanged.
        /// </summary>
        void SetOpen(bool open)
        {
            if (open == IsOpen) return;
            // The phone never opens before the game is ready, so Build and the input blocks never
            // run without a player.
            if (open && !GameReady()) return;
            if (open && !_built) Build();
            IsOpen = open;
            if (open)
            {
                _canvasGo.SetActive(true);
                BlockGameplay(true);
                // With the lock screen on, each open starts locked and remembers the app to return
                // to. A call or an existing lock screen is never covered.
                if (Plugin.LockScreen.Value && _app != App.Call && _app != App.Lock)
                {
                    _afterLock = _app;
                    _app = App.Lock;
                }
                // Queued toasts are dropped on open, so notes that arrived while closed do not
                // replay as banners.
                Notify.Toasts.Clear();
                _nextRefresh = 0f;
                return;
            }
            BlockGameplay(false);
            // Closing hands the cursor back to the game and keeps it there for a second, because
            // the game may release it again in that time.
            RestoreCursor();
            _cursorFixUntil = Time.unscaledTime + 1f;
            try { _photo?.Show(false); } catch { }
            // Zeroing the timer makes the overlay pass in Update run on the next frame rather than
            // after 1.5 s.
            _nextOverlay = 0f;
        }

        /// <summary>
        /// Ready means the quest and time managers exist and the local player has a character. Any
        /// exception counts as not ready.
        /// </summary>
        static bool GameReady()
        {
            try
            {
                if (S.Get<Nivalis.QuestManager>() == null || S.Get<Nivalis.TimeOfDayManager>() == null) return false;
                Nivalis.PlayerManager pm = S.Get<Nivalis.PlayerManager>();
                return pm != null && pm.LocalPlayer != null && pm.LocalPlayer.Character != null;
            }
            catch { return false; }
        }

        /// <summary>Keeps the world's hands off while the phone is being used.</summary>
        void BlockGameplay(bool block)
        {
            try
            {
                // Unblocking re-enables exactly the recorded actions and empties the list. Each
                // enable is guarded on its own, so one failure does not stop the rest.
                if (!block)
                {
                    foreach (InputAction a in _blocked) { try { a.Enable(); } catch { } }
                    _blocked.Clear();
                    return;
                }
                GameControls g = S.Get<Nivalis.PlayerInputManager>()?.Input;
                if (g == null) return;
                foreach (InputAction a in new[]
                         {
                             g.m_GameplayControls_Interact, g.m_GameplayControls_PickUp,
                             g.m_GameplayControls_Place, g.m_GameplayControls_Throw,
                             g.m_GameplayControls_Rotate, g.m_GameplayControls_Store,
                             g.m_GameplayControls_Scan,
                         })
                    if (a != null && a.enabled) { a.Disable(); _blocked.Add(a); }
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"Input block failed: {ex.Message}"); }
        }

        static void RestoreCursor()
        {
            try { S.Get<Nivalis.UIManager>()?.UpdateCursorState(); } catch { }
        }

        void HandleQuestHud()
        {
            // The quest list is searched for at most once every 3 s until found, because the
            // scene-wide search is costly.
            if (_hudList == null)
            {
                if (Time.unscaledTime < _hudSearchAt) return;
                _hudSearchAt = Time.unscaledTime + 3f;
                Object found = Object.FindObjectOfType(Il2CppType.Of<ActiveJournalEntriesUi>());
                if (found == null) return;
                _hudList = found.Cast<ActiveJournalEntriesUi>();
            }
            // The font is borrowed as soon as the list exists, even before the phone is built.
            if (UiKit.Font == null) GrabFont();
            CanvasGroup wrap = _hudList.outerWrapper;
            if (wrap == null) return;
            // Hiding sets alpha to 0 and stops raycasts rather than deactivating, so the object
            // stays available to the journal scans.
            if (Plugin.HideQuestHud.Value)
            {
                wrap.alpha = 0f;
                wrap.blocksRaycasts = false;
                _hudHidden = true;
                return;
            }
            // The list is restored only if this class hid it, so a list the game hid on its own is
            // left alone.
            if (_hudHidden)
            {
                wrap.alpha = 1f;
                wrap.blocksRaycasts = true;
                _hudHidden = false;
            }
        }

        /// <summary>Borrow the game's own font from the quest list.</summary>
        void GrabFont()
        {
            try
            {
                // The first child text's font is used. If there is none, the font stays null and
                // this is tried again on the next check.
                if (_hudList != null && _hudList.childrenTexts != null && _hudList.childrenTexts.Count > 0)
                {
                    TMP_Text t = _hudList.childrenTexts[0];
                    if (t != null && t.font != null) UiKit.Font = t.font;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the whole overlay once, on first open or after a theme change. Children added
        /// later draw over earlier ones: the screen, then the glass, then the shell frame, then the
        /// key hit areas on top.
        /// </summary>
        void Build()
        {
            if (UiKit.Font == null) GrabFont();
            if (UiKit.StarSprite == null) UiKit.StarSprite = UiKit.MakeStar(64);
            // The configured sprite file is tried first, then the default file, at the same scale.
            Sprite shellSprite = UiKit.LoadSprite(UiKit.ShellFile, 2f, false) ?? UiKit.LoadSprite("shell.png", 2f, false);
            Sprite glassSprite = UiKit.LoadSprite(UiKit.GlassFile, 2f, false) ?? UiKit.LoadSprite("glass.png", 2f, false);

            _canvasGo = new GameObject("NivalisPhoneCanvas");
            DontDestroyOnLoad(_canvasGo);
            Canvas canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the phone above the game's screen-space canvases.
            canvas.sortingOrder = 450;
            CanvasScaler scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows screen height only (match 1) against a 1920 × 1080 reference. The
            // phone is the same fraction of screen height at any aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            _canvasGo.AddComponent<GraphicRaycaster>();
            Sfx.Init(_canvasGo);

            _phone = UiKit.Rect("Phone", _canvasGo.transform);
            // Anchor and pivot sit on the right edge, vertically centred, so anchoredPosition.x in
            // Animate is an offset from the screen's right edge.
            _phone.anchorMin = _phone.anchorMax = new Vector2(1f, 0.5f);
            _phone.pivot = new Vector2(1f, 0.5f);
            _phone.sizeDelta = new Vector2(ShellW, ShellH);
            ApplyScale();

            Image screen = UiKit.Img(_phone, "Screen", UiKit.Screen, false);
            // The screen backing is 4 units larger on each side than ScrX, ScrY, ScrW and ScrH, so
            // it shows under the shell's inner bevel.
            UiKit.PlaceTL(screen.rectTransform, 61f, 178f, 438f, 746f);
            BuildScreen(screen.rectTransform);

            _glassImg = UiKit.Img(_phone, "Glass", Color.white, false);
            _glassImg.sprite = glassSprite;
            UiKit.PlaceTL(_glassImg.rectTransform, ScrX, ScrY, ScrW, ScrH);
            ApplyGlass();

            Image shell = UiKit.Img(_phone, "Shell", Color.white, false);
            shell.sprite = shellSprite;
            UiKit.PlaceTL(shell.rectTransform, 0f, 0f, ShellW, ShellH);

            // Near-zero alpha keeps the key invisible over the shell's drawn button.
            Image homeKey = UiKit.Img(_phone, "HomeKey", new Color(0f, 0f, 0f, 0.001f), true);
            UiKit.PlaceTL(homeKey.rectTransform, HomeKey.x - 50f, HomeKey.y - 41f, HomeKeyW, HomeKeyH);
            UiKit.MakeButton(homeKey.gameObject, homeKey, HomePressed);

            _homeFlash = UiKit.Img(_phone, "HomeFlash", new Color(Gold.r, Gold.g, Gold.b, 0f), false);
            UiKit.PlaceTL(_homeFlash.rectTransform, HomeKey.x - 26f, HomeKey.y - 12f, 52f, 40f);

            _led = UiKit.Img(_phone, "Led", LedOff, false);
            UiKit.PlaceTL(_led.rectTransform, HomeKey.x + 50f + 22f, HomeKey.y - 4f, 10f, 10f);

            Image powerKey = UiKit.Img(_phone, "PowerKey", new Color(0f, 0f, 0f, 0.001f), true);
            UiKit.PlaceTL(powerKey.rectTransform, 520f, 280f, 30f, 80f);
            UiKit.MakeButton(powerKey.gameObject, powerKey, () => SetOpen(false));

            _anim = 0f;
            try { BuildVolumeKeys(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Volume keys: {ex.Message}"); }
            // Marked built before the first Animate, which does nothing until _built is set, so
            // the phone starts in its hidden pose.
            _built = true;
            Animate();
            Plugin.L.LogInfo("Phone UI built.");
        }

        void BuildScreen(RectTransform scr)
        {
            // The wallpaper, its dimmer and the lock-screen hit area are inset 4 units and toggled
            // by LayoutForApp. The hit area starts hidden and only the lock screen enables it.
            _wall = UiKit.Rect("Wallpaper", scr).gameObject.AddComponent<RawImage>();
            _wall.raycastTarget = false;
            UiKit.Stretch(_wall.rectTransform, 4f, 4f, 4f, 4f);
            _wallDim = UiKit.Img(scr, "WallDim", new Color(0f, 0f, 0f, 0.35f), false);
            UiKit.Stretch(_wallDim.rectTransform, 4f, 4f, 4f, 4f);
            _lockHit = UiKit.Img(scr, "LockHit", new Color(0f, 0f, 0f, 0.001f), true);
            UiKit.Stretch(_lockHit.rectTransform, 4f, 4f, 4f, 4f);
            UiKit.MakeButton(_lockHit.gameObject, _lockHit, Unlock);
            _lockHit.gameObject.SetActive(false);

            // Status bar: clock left, day and badges right
            Image status = UiKit.Img(scr, "Status", new Color(0f, 0f, 0f, 0.001f), true);
            UiKit.PlaceTL(status.rectTransform, 4f, 4f, ScrW, 34f);
            _clock = UiKit.Text(status.transform, "", 20f, Gold, TextAlignmentOptions.Left, FontStyles.Bold);
            UiKit.Stretch(_clock.rectTransform, 14f, 4f, 14f, 0f);
            _subtitle = UiKit.Text(status.transform, "", 15f, TextDim, TextAlignmentOptions.Right, FontStyles.Normal);
            UiKit.Stretch(_subtitle.rectTransform, 14f, 6f, 14f, 0f);
            // Tapping the status bar or the title bar goes to the home screen.
            UiKit.MakeButton(status.gameObject, status, () => SwitchApp(App.Home));

            Image titleBar = UiKit.Img(scr, "Title", TitleBg, true);
            _titleImg = titleBar;
            UiKit.PlaceTL(titleBar.rectTransform, 14f, 40f, 410f, 38f);
            RectTransform rule = UiKit.Img(titleBar.transform, "Rule", Gold, false).rectTransform;
            rule.anchorMin = new Vector2(0f, 1f);
            rule.anchorMax = new Vector2(1f, 1f);
            rule.pivot = new Vector2(0.5f, 1f);
            rule.sizeDelta = new Vector2(0f, 2f);
            rule.anchoredPosition = Vector2.zero;
            _title = UiKit.Text(titleBar.transform, "QUESTS", 21f, Gold, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(_title.rectTransform, 0f, 0f, 0f, 0f);
            _title.characterSpacing = 4f;
            UiKit.MakeButton(titleBar.gameObject, titleBar, () => SwitchApp(App.Home));

            Image banner = UiKit.Img(scr, "Banner", Gold, false);
            UiKit.PlaceTL(banner.rectTransform, 10f, 6f, 418f, 74f);
            _banner = banner.rectTransform;
            _bannerText = UiKit.Text(banner.transform, "", 17f, Ink, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(_bannerText.rectTransform, 10f, 4f, 10f, 4f);
            _bannerText.enableAutoSizing = true;
            _bannerText.fontSizeMin = 11f;
            _bannerText.fontSizeMax = 17f;
            // The banner starts hidden; UpdateBanner shows and scales it per toast.
            _banner.gameObject.SetActive(false);

            RectTransform view = UiKit.Rect("Viewport", scr);
            UiKit.PlaceTL(view, 12f, 86f, 414f, 652f);
            _view = view;
            _photo = new PhotoApp(this);
            // The camera shares the viewport's rectangle. Refresh shows one or the other.
            _photo.Build(scr, 12f, 86f, 414f, 652f);
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            _viewGroup = view.gameObject.AddComponent<CanvasGroup>();

            _content = UiKit.Rect("Content", view);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;
            // A vertical layout plus a size fitter makes the content's height equal its children's
            // preferred height, which ClampScroll relies on.
            UiKit.VLayout(_content.gameObject, 0, 4, 2, 14, 8f);
            _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll = view.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = view;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = false;
            _scroll.enabled = false;    // scrolling is driven by hand

            Image dock = UiKit.Img(scr, "Dock", new Color(HudBox.r, HudBox.g, HudBox.b, 0.78f), false);
            _dock = dock.rectTransform;
            // The dock's top at 632 matches the bottom of the home layout's viewport (40 + 592).
            UiKit.PlaceTL(_dock, 10f, 632f, 418f, 104f);
            RectTransform dockRule = UiKit.Img(_dock, "Rule", GoldDim, false).rectTransform;
            dockRule.anchorMin = new Vector2(0f, 1f);
            dockRule.anchorMax = new Vector2(1f, 1f);
            dockRule.pivot = new Vector2(0.5f, 1f);
            dockRule.sizeDelta = new Vector2(0f, 2f);
            HorizontalLayoutGroup row = UiKit.HLayout(_dock.gameObject, 4f, true);
            row.padding = new RectOffset(6, 6, 10, 4);
            row.childAlignment = TextAnchor.UpperCenter;
            BuildDock();

            Ads.Build(scr, ScrW, ScrH);
            // The banner is moved last, so it draws over the ads, the dock and the content.
            _banner.SetAsLastSibling();
        }

        /// <summary>
        /// Rebuilds the dock icons, keeping the Rule band. Each icon's clickables are removed
        /// before it is destroyed, so pointer and pad never see stale entries.
        /// </summary>
        void BuildDock()
        {
            for (int i = _dock.childCount - 1; i >= 0; i--)
            {
                Transform child = _dock.GetChild(i);
                if (child.name == "Rule") continue;
                Clickables.RemoveAll(k => k.Rect != null && k.Rect.transform.IsChildOf(child));
                // Deactivating first hides the icon this frame; Destroy only takes effect at the
                // end of the frame.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            foreach (HomeApp app in DockApps())
                Home.Icon(_dock, app, 64f);
        }

        HomeApp[] DockApps() => new[]
        {
            new HomeApp("QUESTS", "quests", "QST", 0, () => SwitchApp(App.Quests)),
            new HomeApp("MESSAGES", "messages", "MSG", 6, () => SwitchApp(App.Messages)),
            new HomeApp("MAP", "map", "MAP", 7, () => SwitchApp(App.Map)),
            new HomeApp("CAMERA", "camera", null, 9, () => SwitchApp(App.Camera)),
        };

        HomeApp[] HomeApps() => new[]
        {
            new HomeApp("VENUES", "venues", "VEN", 1, () => SwitchApp(App.Venues)),
            new HomeApp("FARMS", "farms", "FARM", 3, () => SwitchApp(App.Farms)),
            new HomeApp("SHOPPING", "shop", "SHOP", 4, () => SwitchApp(App.Shop)),
            new HomeApp("RANK", "rank", "RNK", 8, () => SwitchApp(App.Rank)),
            new HomeApp("GALLERY", "gallery", "GAL", 10, () => SwitchApp(App.Gallery)),
            new HomeApp("SETTINGS", "settings", null, 11, () => SwitchApp(App.Settings)),
            new HomeApp("XENO", "carrier", "CELL", 12, () => SwitchApp(App.Carrier)),
            new HomeApp("RADIO", "radio", null, 13, () => SwitchApp(App.Music)),
            new HomeApp("HACKS", "breach", "BRCH", 6, () => SwitchApp(App.Breach)),
            new HomeApp("LUX", "lux", null, 8, () => SwitchApp(App.Lux)),
            new HomeApp("NOTEPAD", "notepad", null, 2, () => SwitchApp(App.Notes)),
        };

        /// <summary>
        /// Does nothing outside the lock screen. A remembered Lock or Call target falls back to
        /// Home.
        /// </summary>
        void Unlock()
        {
            if (_app != App.Lock) return;
            Sfx.Home();
            SwitchApp(_afterLock == App.Lock || _afterLock == App.Call ? App.Home : _afterLock);
        }

        void HomePressed()
        {
            _homePressedAt = Time.unscaledTime;
            Sfx.Home();
            // On the lock screen the home key unlocks and does nothing else.
            if (_app == App.Lock) { Unlock(); return; }
            // A live call cannot be left with the home key
            if (_app == App.Call && Call.Active) return;
            if (_app != App.Home) SwitchApp(App.Home);
        }

        /// <summary>
        /// Adjusts the fixed chrome for the current app. On Home the dock is rebuilt every time.
        /// </summary>
        void LayoutForApp()
        {
            bool home = _app == App.Home;
            bool locked = _app == App.Lock;
            bool bare = home || locked || _app == App.Call;
            _titleImg.gameObject.SetActive(!bare);
            _dock.gameObject.SetActive(home);
            _wall.gameObject.SetActive(home || locked);
            _wallDim.gameObject.SetActive(home || locked);
            _lockHit.gameObject.SetActive(locked);
            if (home || locked) Wallpaper.Apply(_wall, _wallDim);
            if (home) BuildDock();

            // The viewport fits its screen layout: Home stops at the dock (40 + 592 = 632); call
            // and lock use the full height below the status bar (40 + 698 = 738); other apps start
            // below the title bar (86 + 652 = 738).
            if (home) { UiKit.PlaceTL(_view, 12f, 40f, 414f, 592f); return; }
            if (_app == App.Call || locked) { UiKit.PlaceTL(_view, 12f, 40f, 414f, 698f); return; }
            UiKit.PlaceTL(_view, 12f, 86f, 414f, 652f);
        }

        internal void ApplyScale()
        {
            if (_phone == null) return;
            // Whatever the setting, the scale stays between 0.6 and 1.1.
            float s = Mathf.Clamp(Plugin.PhoneScale.Value, 0.6f, 1.1f);
            _phone.localScale = new Vector3(s, s, 1f);
        }

        internal void ApplyGlass()
        {
            if (_glassImg != null)
                _glassImg.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.GlassStrength.Value));
        }

        /// <summary>
        /// Tears down and rebuilds the whole canvas under the new theme. The current app and open
        /// state are kept.
        /// </summary>
        internal void RebuildForTheme()
        {
            UiKit.ApplyTheme(Plugin.Theme.Value);
            bool wasOpen = IsOpen;
            App app = _app;
            // Clickables is cleared in full, because every control belonged to the destroyed
            // canvas.
            Clickables.Clear();
            _hovered = null;
            try { _photo?.Dispose(); } catch { }
            if (_canvasGo != null) Destroy(_canvasGo);
            _canvasGo = null;
            _built = false;
            _photo = null;
            _overlay.Reset();
            Ads.Reset();
            DialogueSkin.ResetTheme();
            Build();
            _app = app;
            // If the phone was open, it is snapped straight to its resting pose with no slide, so
            // the rebuild does not replay the open animation.
            if (wasOpen)
            {
                _canvasGo.SetActive(true);
                _anim = 1f;
                _phone.anchoredPosition = new Vector2(-24f, 0f);
                _phone.localEulerAngles = Vector3.zero;
            }
            // Zero forces a content rebuild on the next open frame, which fills the new empty
            // viewport.
            _nextRefresh = 0f;
            Plugin.L.LogInfo("Phone rebuilt for theme " + Plugin.Theme.Value);
        }

        /// <summary>New screen fades and slides in from the right.</summary>
        void AnimateTransition()
        {
            if (_viewGroup == null) return;
            // Transitions last 0.18 s from _transAt. After that, alpha and x are written only once
            // to settle, then left alone.
            float t = (Time.unscaledTime - _transAt) / 0.18f;
            if (t >= 1f)
            {
                if (_viewGroup.alpha < 1f)
                {
                    _viewGroup.alpha = 1f;
                    _content.anchoredPosition = new Vector2(0f, _content.anchoredPosition.y);
                }
                return;
            }
            // The cubic ease-out brings the screen from 15 % alpha and 36 units to the right to
            // full alpha at x = 0. Halfway through time it is already 87.5 % of the way.
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);
            _viewGroup.alpha = Mathf.Lerp(0.15f, 1f, e);
            _content.anchoredPosition = new Vector2(Mathf.Lerp(36f, 0f, e), _content.anchoredPosition.y);
        }

        void UpdateBanner()
        {
            float age = Time.unscaledTime - _bannerStart;
            // A new toast is taken only once the previous banner is over 4 s old. Each dequeue
            // restarts the clock, starts the shake and pulls the next refresh within 0.3 s.
            if (age > 4f && Notify.Toasts.Count > 0)
            {
                Notify.Note n = Notify.Toasts.Dequeue();
                _bannerText.text = string.IsNullOrEmpty(n.Body) ? n.Title : n.Title + "\n<size=80%>" + n.Body + "</size>";
                Plugin.L.LogInfo($"[banner] {n.Title} {n.Body}");
                _banner.GetComponent<Image>().color = n.Color;
                _bannerStart = Time.unscaledTime;
                age = 0f;
                _shakeStart = Time.unscaledTime;
                _nextRefresh = Mathf.Min(_nextRefresh, Time.unscaledTime + 0.3f);
            }
            bool show = age <= 4f;
            _banner.gameObject.SetActive(show);
            if (show)
            {
                // Height grows over the first 0.2 s with an ease-out and shrinks over the last 0.3
                // s; the smaller of the two wins. At age 3.85 s the banner is half height.
                float grow = Mathf.Clamp01(age / 0.2f);
                float shrink = Mathf.Clamp01((4f - age) / 0.3f);
                _banner.localScale = new Vector3(1f, Mathf.Min(1f - Mathf.Pow(1f - grow, 3f), shrink), 1f);
            }
        }

        /// <summary>
        /// Pointer hit-testing runs only on the phone's own clickables, not through the event
        /// system, because the scroll rect is disabled.
        /// </summary>
        void HandlePointer()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || LookHeld) return;
            Vector2 pos = mouse.position.ReadValue();
            // While an ad plays, the mouse is tracked but nothing reacts, so the first move after
            // the ad is not counted as a jump.
            if (Ads.Playing) { _lastMouse = pos; return; }

            // Movement of more than 1 pixel inside the phone counts as activity. More than 8
            // pixels (squared 64) also hands control back from the pad.
            if ((pos - _lastMouse).sqrMagnitude > 1f && RectTransformUtility.RectangleContainsScreenPoint(_phone, pos, null))
            {
                _lastPointerMove = Time.unscaledTime;
                if ((pos - _lastMouse).sqrMagnitude > 64f) PadMouseMoved();
            }
            _lastMouse = pos;

            bool inView = RectTransformUtility.RectangleContainsScreenPoint(_view, pos, null);
            Clickable hit = null;
            // Clickables is walked from the end, so the most recently added control wins where
            // controls overlap.
            for (int i = Clickables.Count - 1; i >= 0; i--)
            {
                Clickable c = Clickables[i];
                if (c.Rect == null || !c.Rect.gameObject.activeInHierarchy) continue;
                // Content controls outside the viewport are ignored, so a control scrolled under
                // the mask cannot be clicked.
                if (c.InContent && !inView) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(c.Rect, pos, null)) { hit = c; break; }
            }

            if (hit != _hovered)
            {
                // Only content controls get the hover tint. The old colour is restored in a
                // guarded block because its target may already be destroyed.
                if (_hovered?.Target != null && _hovered.InContent)
                {
                    try { _hovered.Target.color = _hovered.BaseColor; } catch { }
                }
                _hovered = hit;
                if (hit?.Target != null && hit.InContent) hit.Target.color = hit.BaseColor * 1.35f;
            }

            if (hit != null && mouse.leftButton.wasPressedThisFrame)
            {
                // A click marks the pointer idle, so the next timed refresh is not held back by
                // the mouse's own movement.
                _lastPointerMove = 0f;
                Sfx.Tap();
                try { hit.Action(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Click failed: {ex.Message}"); }
            }

            // Only the wheel's sign is used: each event scrolls 60 units whatever its size.
            float wheel = mouse.scroll.ReadValue().y;
            if (_app == App.Camera)
            {
                // The wheel zooms while over the viewfinder
                if (Mathf.Abs(wheel) > 0.01f && RectTransformUtility.RectangleContainsScreenPoint(_photo.ViewfinderRect, pos, null))
                    _photo.Zoom(wheel);
                return;
            }
            if (inView && Mathf.Abs(wheel) > 0.01f)
            {
                _lastPointerMove = Time.unscaledTime;
                _content.anchoredPosition += new Vector2(0f, -Mathf.Sign(wheel) * 60f);
                ClampScroll();
            }
        }

        void ScrollToBottom()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            // Moving far past the end and letting ClampScroll pull back lands exactly at the
            // bottom. The layout is rebuilt first so the height is current.
            _content.anchoredPosition = new Vector2(0f, 99999f);
            ClampScroll();
        }

        void ClampScroll()
        {
            // The scroll range runs from 0 to content height minus viewport height. For example,
            // with content 1000 and view 652, y is clamped to 0..348; content shorter than the
            // view gives 0..0.
            float max = Mathf.Max(0f, _content.rect.height - _view.rect.height);
            _content.anchoredPosition = new Vector2(0f, Mathf.Clamp(_content.anchoredPosition.y, 0f, max));
        }

        void SwitchApp(App app)
        {
            // The slide-in is restarted only on an actual change of app. Reselecting the same app
            // just rebuilds it.
            if (app != _app) _transAt = Time.unscaledTime;
            // Entering an app starts on its list, not on whatever was open last time
            if (app == App.Messages && _app != App.Messages) Messages.OpenCaller = null;
            if (app == App.Gallery && _app != App.Gallery) Gallery.Open = -1;
            if (app == App.Venues && _app != App.Venues) Apps.OpenVenue = System.IntPtr.Zero;
            _app = app;
            // Switching always resets the scroll to the top and restarts the refresh timer for the
            // new app.
            Refresh(true);
            _nextRefresh = Time.unscaledTime + RefreshInterval();
        }

        void StyleTitle()
        {
            _title.text = AppTitles[(int)_app];
        }

        /// <summary>
        /// Rebuilds the current screen: badges, title, chrome and status first, then the content,
        /// unless the camera is showing.
        /// </summary>
        void Refresh(bool resetScroll)
        {
            if (!_built) return;
            // Opening an app clears its own badge category; the map's badge is cleared explicitly
            // too.
            Notify.Clear(BadgeKeys[(int)_app]);
            if (_app == App.Map) Notify.Clear("MAP");
            StyleTitle();
            LayoutForApp();
            RefreshStatus();

            bool camera = _app == App.Camera;
            _view.gameObject.SetActive(!camera);
            _photo.Show(camera);
            if (camera) return;

            // The scroll position is saved before the old content is destroyed, so a repaint
            // without a reset keeps the reader's place.
            float keep = _content.anchoredPosition.y;
            // Only content clickables are dropped; the status bar, title bar, dock and keys stay
            // registered.
            Clickables.RemoveAll(c => c.InContent);
            _hovered = null;
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject g = _content.GetChild(i).gameObject;
                g.SetActive(false);
                Destroy(g);
            }

            // The flag is cleared in finally so a failing builder cannot leave it set for later
            // chrome controls.
            UiKit.BuildingContent = true;
            try
            {
                switch (_app)
                {
                    case App.Quests: Guard.Run("QUESTS", _content, () => Apps.BuildQuests(this, _content, FindHudItems())); break;
                    case App.Venues: Guard.Run("VENUES", _content, () => Apps.BuildVenues(this, _content)); break;
                    case App.Stats: Guard.Run("STATS", _content, () => Stats.Build(_content)); break;
                    case App.Farms: Guard.Run("FARMS", _content, () => Farm.Build(_content)); break;
                    case App.Rank: Guard.Run("RANK", _content, () => Apps.BuildRank(_content)); break;
                    case App.Shop: Guard.Run("SHOP", _content, () => Shop.BuildShop(_content, this)); break;
                    case App.Market: Guard.Run("MARKET", _content, () => Market.Build(_content, this)); break;
                    case App.Call: Guard.Run("CALL", _content, () => Call.Build(_content)); break;
                    case App.Messages: Guard.Run("MESSAGES", _content, () => Messages.Build(_content, this)); break;
                    case App.Map: Guard.Run("MAP", _content, () => MapApp.Build(_content, this)); break;
                    case App.Gallery: Guard.Run("GALLERY", _content, () => Gallery.Build(_content, this)); break;
                    case App.Settings: Guard.Run("SETTINGS", _content, () => SettingsApp.Build(_content, this)); break;
                    case App.Home: Guard.Run("HOME", _content, () => Home.Build(_content, this, HomeApps())); break;
                    case App.Carrier: Guard.Run("XENO", _content, () => Bill.Build(_content, this)); break;
                    case App.Music: Guard.Run("RADIO", _content, () => Music.Build(_content, this)); break;
                    case App.Breach: Guard.Run("BREACH", _content, () => BreachApp.Build(_content, this)); break;
                    case App.Lux: Guard.Run("LUX", _content, () => LuxApp.Build(_content, this)); break;
                    case App.Notes: Guard.Run("NOTEPAD", _content, () => NotepadApp.Build(_content, this)); break;
                    case App.Lock: Guard.Run("LOCK", _content, () => Home.BuildLock(_content)); break;
                }
            }
            finally { UiKit.BuildingContent = false; }

            // The layout is rebuilt at once, so the content height is correct before the scroll is
            // restored and clamped.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            _content.anchoredPosition = new Vector2(0f, resetScroll ? 0f : keep);
            ClampScroll();
            // This can only pull the next refresh earlier, never push it later.
            _nextRefresh = Mathf.Min(_nextRefresh, Time.unscaledTime + RefreshInterval());
        }

        /// <summary>The game's quest list items, by quest pointer. Cached for a few seconds.</summary>
        Dictionary<nint, ActiveJournalEntryItem> FindHudItems()
        {
            // A scan younger than 2.9 s is reused, so the 1.5-second overlay pass and any Refresh
            // share it.
            if (_hudCache != null && Time.unscaledTime - _hudCacheTime < 2.9f) return _hudCache;
            Dictionary<nint, ActiveJournalEntryItem> map = new Dictionary<nint, ActiveJournalEntryItem>();
            try
            {
                foreach (Object o in Object.FindObjectsOfType(Il2CppType.Of<ActiveJournalEntryItem>()))
                {
                    ActiveJournalEntryItem item = o.TryCast<ActiveJournalEntryItem>();
                    if (item == null || item._quest == null) continue;
                    // Items are keyed by quest pointer; a second item for the same quest replaces
                    // the first.
                    map[item._quest.Pointer] = item;
                    // Only the first item ever found is logged, once per session.
                    if (!_loggedHud)
                    {
                        _loggedHud = true;
                        Plugin.L.LogInfo($"[hud sample] title='{item.TitleText?.text}' desc='{item.DescriptionText?.text}' steps='{item.StepsCount?.text}' dist='{item.distance?.text}'");
                    }
                }
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"HUD scan failed: {ex.Message}"); }
            // A failed scan still replaces the cache with whatever it collected, possibly nothing,
            // for the next 2.9 s.
            _hudCache = map;
            _hudCacheTime = Time.unscaledTime;
            return map;
        }

        void UpdateClock()
        {
            try
            {
                string now = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
                // The clock text is written only when the shown minute changes; the lock screen's
                // large clock is updated alongside it.
                if (now == _clockShown) return;
                _clockShown = now;
                if (_clock != null) _clock.text = now;
                if (_app == App.Lock && Home.LockClock != null) Home.LockClock.text = now;
            }
            catch { }
        }

        void RefreshStatus()
        {
            try
            {
                _clock.text = $"{Nivalis.TimeOfDayManager.ClockHour:00}:{Nivalis.TimeOfDayManager.ClockMinute:00}";
                string extra = "";
                // The rank part appears only for a place above zero.
                int place = Apps.PlayerPlace(out _);
                if (place > 0) extra += $"  ·  <color={GoldHex}>#{place}</color>";
                if (Bill.Overdue) extra += "  ·  <color=" + RedHex + ">ADS</color>";
                int msgs = Notify.Badge("MSG");
                if (msgs > 0) extra += $"  ·  <color={GreenHex}>MSG {msgs}</color>";
                _subtitle.text = $"{Nivalis.TimeOfDayManager.CurrentDayOfWeek.ToString().ToUpper()}  ·  DAY {Nivalis.TimeOfDayManager.GameplayGameDay}{extra}";
            }
            catch
            {
                // If any game value throws, both lines are blanked rather than showing half-built
                // text.
                _clock.text = "";
                _subtitle.text = "";
            }
        }

        internal void RefreshNow(bool resetScroll = false)
        {
            // Zeroing the overlay timer also runs the gameplay pass on the next frame.
            Refresh(resetScroll);
            _nextOverlay = 0f;
        }

        /// <summary>
        /// The phone is closed before the action runs, so the action acts on the game with its
        /// input restored.
        /// </summary>
        internal void CloseAndRun(System.Action run)
        {
            SetOpen(false);
            try { run(); } catch (System.Exception ex) { Plugin.L.LogWarning($"Action failed: {ex.Message}"); }
        }

        // ------------------------------------------------------------------
        // Volume keys
        // ------------------------------------------------------------------

        string Label() =>
            $"{Mathf.RoundToInt((_volMediaMode ? MediaVolume : SoundVolume) * 100f)}\n<size=80%>{(_volMediaMode ? "MEDIA" : "SOUND")}</size>";

        /// <summary>
        /// Both volumes are clamped to 0..1 on read, whatever is stored in the config.
        /// </summary>
        public static float MediaVolume => Mathf.Clamp01(Plugin.MediaVolume.Value);
        public static float SoundVolume => Mathf.Clamp01(Plugin.SoundVolume.Value);

        void BuildVolumeKeys()
        {
            // Local helper that builds one side key; dir is the step passed to Nudge.
            Image Key(string label, float y, int dir)
            {
                Image key = UiKit.Img(_phone, "VolKey", new Color(0.13f, 0.13f, 0.15f, 0.92f), true);
                UiKit.PlaceTL(key.rectTransform, 22f, y, 15f, 64f);
                RectTransform edge = UiKit.Img(key.transform, "Edge", new Color(1f, 1f, 1f, 0.12f), false).rectTransform;
                edge.anchorMin = new Vector2(0f, 0f);
                edge.anchorMax = new Vector2(0f, 1f);
                edge.pivot = new Vector2(0f, 0.5f);
                edge.sizeDelta = new Vector2(3f, 0f);
                UiKit.Stretch(UiKit.Text(key.transform, label, 14f, TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0f, 0f, 0f, 0f);
                UiKit.MakeButton(key.gameObject, key, () => Nudge(dir, null));
                return key;
            }
            Key("+", 260f, 1);
            Key("-", 332f, -1);

            _volHud = UiKit.Img(_phone, "VolHud", new Color(0.04f, 0.04f, 0.05f, 0.92f), false);
            UiKit.PlaceTL(_volHud.rectTransform, 79f, 302f, 46f, 230f);
            RectTransform area = UiKit.Rect("SliderArea", _volHud.transform);
            area.anchorMin = new Vector2(0f, 0f);
            area.anchorMax = new Vector2(1f, 1f);
            area.offsetMin = new Vector2(0f, 46f);
            area.offsetMax = new Vector2(0f, -10f);
            // Dragging the slider writes to whichever volume is in use, applies the gain at once
            // and keeps the pill on screen.
            _volSlider = Slider.Make(area, MediaVolume, Gold, v =>
            {
                (_volMediaMode ? Plugin.MediaVolume : Plugin.SoundVolume).Value = v;
                XTubeApp.SetGainNow();
                _volShownAt = Time.unscaledTime;
                _volLabel.text = Label();
            }, true, area);

            // The label at the bottom switches between media and sound volume
            Image mode = UiKit.Img(_volHud.transform, "Mode", new Color(1f, 1f, 1f, 0.06f), true);
            RectTransform mr = mode.rectTransform;
            mr.anchorMin = new Vector2(0f, 0f);
            mr.anchorMax = new Vector2(1f, 0f);
            mr.pivot = new Vector2(0.5f, 0f);
            mr.sizeDelta = new Vector2(0f, 42f);
            _volLabel = UiKit.Text(mode.transform, "", 10f, TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(_volLabel.rectTransform, 0f, 0f, 0f, 0f);
            // Tapping the label flips between media and sound and shows the pill with the other
            // value.
            UiKit.MakeButton(mode.gameObject, mode, () => { _volMediaMode = !_volMediaMode; ShowVol(); });
            _volHud.gameObject.SetActive(false);
        }

        void Nudge(int dir, bool? media)
        {
            // A non-null media argument selects the mode first. Every current caller passes null,
            // keeping the current mode.
            if (media.HasValue) _volMediaMode = media.Value;
            BepInEx.Configuration.ConfigEntry<float> entry = _volMediaMode ? Plugin.MediaVolume : Plugin.SoundVolume;
            // Steps by 0.05 and snaps to the 0.05 grid. For example, 0.37 + 0.05 = 0.42, times 20
            // is 8.4, rounded to 8, giving 0.40. The result is clamped to 0..1.
            entry.Value = Mathf.Clamp01(Mathf.Round((entry.Value + dir * 0.05f) * 20f) / 20f);
            XTubeApp.SetGainNow();
            if (!_volMediaMode) Sfx.Tap();     // let the player hear the new sound level
            ShowVol();
        }

        /// <summary>
        /// Updates the pill from the media volume when it changed elsewhere. It is skipped while
        /// dragging or in sound mode, so it does not fight the player's hand.
        /// </summary>
        public void SyncVolumePill()
        {
            if (_volSlider == null || _volSlider.Dragging || !_volMediaMode) return;
            _volSlider.Set(MediaVolume);
            if (_volLabel != null) _volLabel.text = Label();
        }

        void ShowVol()
        {
            _volShownAt = Time.unscaledTime;
            // The show time is recorded even before the pill exists; VolumeTick then does nothing
            // until Build creates it.
            if (_volHud == null) return;
            _volHud.gameObject.SetActive(true);
            _volHud.rectTransform.SetAsLastSibling();
            _volSlider.Set(_volMediaMode ? MediaVolume : SoundVolume);
            _volLabel.text = Label();
        }

        void VolumeTick()
        {
            if (_volHud == null) return;
            // Bracket keys and shoulder buttons only change the volume while the phone is open and
            // no text entry has focus.
            if (IsOpen && !XTubeApp.Typing && !NotepadApp.Typing && !ShopSearch.Typing)
            {
                Keyboard kb = Keyboard.current;
                if (kb != null && !TypingInField())
                {
                    if (kb[Key.RightBracket].wasPressedThisFrame) Nudge(1, null);
                    if (kb[Key.LeftBracket].wasPressedThisFrame) Nudge(-1, null);
                }
                Gamepad gp = Gamepad.current;
                if (gp != null && Plugin.GamepadEnabled.Value)
                {
                    if (gp.rightShoulder.wasPressedThisFrame) Nudge(1, null);
                    if (gp.leftShoulder.wasPressedThisFrame) Nudge(-1, null);
                }
            }
            if (_volHud.gameObject.activeSelf)
            {
                _volSlider.Tick();
                // The pill stays up as long as the slider is held.
                if (_volSlider.Dragging) _volShownAt = Time.unscaledTime;
            }
            // The pill hides 2.2 s after the last change, and at once when the phone closes.
            bool show = Time.unscaledTime - _volShownAt < 2.2f && IsOpen;
            if (_volHud.gameObject.activeSelf != show) _volHud.gameObject.SetActive(show);
        }
    }
}
