/*
 * A YouTube audio player for the in-game phone: the search bar, on-screen and physical keyboard
 * input, result rows with thumbnails, and playback. Background tasks and the decode thread never
 * touch Unity state directly; they queue closures that Tick runs on the caller's thread, so Tick
 * must be called every frame. A play request passes through Play, which resolves the video; then
 * Resolved and Tick, which waits out the reported delay; then StartFallback, which streams decoded
 * chunks into a clip. The counters _playId and _fbId let late callbacks from an abandoned track
 * find out they are stale and do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NivalisPhone;

// YouTube player for the phone: search, thumbnails, and audio that is
// downloaded through the relay, decoded to PCM and streamed into a clip.
internal static class XTubeApp
{
    private static readonly Color YtRed  = new Color(1f, 0.16f, 0.2f);
    private static readonly Color Brew   = new Color(0.95f, 0.55f, 0.2f);
    /// <summary>
    /// Work handed back from background tasks and the decode thread; only Tick dequeues it, so
    /// nothing queued here runs until the next Tick.
    /// </summary>
    private static readonly ConcurrentQueue<Action> _main = new();
    /// <summary>
    /// Incremented on every change that alters what the panel shows, so callers can compare it with
    /// a saved value to know the panel needs rebuilding.
    /// </summary>
    public static int Version;
    public static bool Typing;
    private static string _query = "";
    private static List<YouTube.Vid> _results = new();
    private static string _status;
    private static string _lastQuery;
    private static bool _searching;
    private static readonly Dictionary<string, Texture2D> _thumbs = new();
    /// <summary>
    /// Ids whose thumbnail download is in flight, so one id is never fetched twice at the same
    /// time.
    /// </summary>
    private static readonly HashSet<string> _thumbLoading = new();

    private static YouTube.Vid _now;
    private static YouTube.Stream _stream;
    private static bool _loading;
    private static bool _paused;
    /// <summary>
    /// Unscaled time at which the download may begin, set by Resolved from the stream's WaitMs.
    /// </summary>
    private static float _startAt;

    // While the on-screen keyboard is up, the game's own gameplay actions are
    // switched off so typing does not move the player or open game menus.
    private static readonly List<UnityEngine.InputSystem.InputAction> _blocked = new();

    private static void Main(Action a) => _main.Enqueue(a);

    /// <summary>
    /// Does nothing if the state already matches. Turning it on disables only those gameplay
    /// actions that are currently enabled and remembers them; turning it off re-enables exactly
    /// that list, so actions the game had already disabled stay disabled. Errors are swallowed, and
    /// Version is bumped either way.
    /// </summary>
    private static void StartTyping(bool on)
    {
        if (Typing == on) return;
        Typing = on;
        try
        {
            if (on)
            {
                GameControls c = S.Get<Nivalis.PlayerInputManager>()?.Input;
                if (c != null)
                    foreach (InputAction a in new[] { c.m_GameplayControls_Move,
                        c.m_GameplayControls_Sprint, c.m_GameplayControls_Interact,
                        c.m_GameplayControls_Inventory, c.m_GameplayControls_Journal,
                        c.m_GameplayControls_Map, c.m_GameplayControls_ShoppingList })
                        if (a != null && a.enabled) { a.Disable(); _blocked.Add(a); }
            }
            else
            {
                foreach (InputAction a in _blocked) { try { a.Enable(); } catch { } }
                _blocked.Clear();
            }
        }
        catch { }
        Version++;
    }

    /// <summary>
    /// On-screen key rows, in display order; each character becomes one button in OnScreenKeyboard.
    /// </summary>
    private static readonly string[] Rows = { "1234567890", "qwertyuiop", "asdfghjkl'", "zxcvbnm-" };

    /// <summary>
    /// Appends every key pressed this frame before Enter or Escape is handled, so a letter typed in
    /// the same frame as Enter is part of the search. The 80-character cap is applied at the end,
    /// after all appends.
    /// </summary>
    private static void KeyboardTyping()
    {
        if (!Typing) return;
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        bool typed = false;
        for (Key k = Key.A; k <= Key.Z; k++)
            if (kb[k].wasPressedThisFrame) { _query += ((char)('a' + (k - Key.A))).ToString(); typed = true; }
        // Key.Digit1 through Key.Digit9 are consecutive and Key.Digit0 follows them, so Digit0
        // needs its own case to map to '0'.
        for (Key k = Key.Digit1; k <= Key.Digit0; k++)
            if (kb[k].wasPressedThisFrame) { _query += ((char)(k == Key.Digit0 ? '0' : '1' + (k - Key.Digit1))).ToString(); typed = true; }
        if (kb[Key.Space].wasPressedThisFrame) { _query += " "; typed = true; }
        if (kb[Key.Minus].wasPressedThisFrame) { _query += "-"; typed = true; }
        if (kb[Key.Quote].wasPressedThisFrame) { _query += "'"; typed = true; }
        if (kb[Key.Backspace].wasPressedThisFrame && _query.Length > 0) { _query = _query[..^1]; typed = true; }
        if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame) { Submit(); return; }
        if (kb[Key.Escape].wasPressedThisFrame) { StartTyping(false); return; }
        // The V press has already appended a 'v' in the letter loop above, so one character is
        // dropped before pasting.
        if ((kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed) && kb[Key.V].wasPressedThisFrame)
        { _query = _query.Length > 0 ? _query[..^1] : ""; Paste(); return; }
        if (_query.Length > 80) _query = _query[..80];
        if (typed) Version++;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool CloseClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint fmt);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);

    // Unity's copy buffer first; the native clipboard API is the fallback for
    // when that property is empty.
    private static string Clipboard()
    {
        try
        {
            string t = GUIUtility.systemCopyBuffer;
            if (!string.IsNullOrEmpty(t)) return t;
        }
        catch { }
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return null;
            try
            {
                IntPtr h = GetClipboardData(13);
                if (h == IntPtr.Zero) return null;
                // The locked block is read as a UTF-16 string and unlocked in the finally, and the
                // clipboard is closed in the outer finally even when an early return happens.
                IntPtr p = GlobalLock(h);
                try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(p); }
                finally { GlobalUnlock(h); }
            }
            finally { CloseClipboard(); }
        }
        catch { return null; }
    }

    /// <summary>
    /// A clipboard that holds a recognisable video id starts playing straight away. Any other text
    /// becomes the query, cut to 80 characters, and is searched.
    /// </summary>
    private static void Paste()
    {
        string t = Clipboard();
        if (string.IsNullOrWhiteSpace(t)) { _status = "Clipboard is empty. Copy a YouTube link first."; Version++; return; }
        string id = YouTube.IdFrom(t);
        if (id != null) { StartTyping(false); Play(new YouTube.Vid { Id = id, Title = "Loading...", Channel = "" }); return; }
        _query = t.Trim();
        if (_query.Length > 80) _query = _query[..80];
        Submit();
    }

    /// <summary>
    /// Plays directly only when IdFrom finds an id and the text also contains "you". Other input
    /// goes to search, even when IdFrom returned an id for it.
    /// </summary>
    private static void Submit()
    {
        StartTyping(false);
        string q = _query.Trim();
        if (q.Length == 0) return;
        string id = YouTube.IdFrom(q);
        if (id != null && q.Contains("you"))
        {
            Play(new YouTube.Vid { Id = id, Title = "Loading...", Channel = "" });
            return;
        }
        // _lastQuery records the text that produced the results, so the results heading stays
        // right while the user edits _query.
        _searching = true; _status = null; _lastQuery = q; Version++;
        _ = Task.Run(async () =>
        {
            // Results are swapped in on the main queue, so BuildPanel never sees a list while it
            // is being replaced.
            try { List<YouTube.Vid> v = await YouTube.Search(q); Main(() => { _results = v; _searching = false; _status = v.Count == 0 ? "No results." : null; Version++; }); }
            catch (Exception e) { Main(() => { _searching = false; _status = "Search failed: " + e.Message; Version++; Plugin.L.LogWarning("[youtube] search: " + e); }); }
        });
    }

    /// <summary>
    /// Returns at once; the texture shows up in _thumbs on a later Tick, and Version is bumped
    /// then. If the download fails, only the in-flight mark is cleared, so the next call tries
    /// again.
    /// </summary>
    private static void LoadThumb(string id)
    {
        if (_thumbs.ContainsKey(id) || !_thumbLoading.Add(id)) return;
        _ = Task.Run(async () =>
        {
            byte[] b = null;
            try { b = await YouTube.Thumb(id); } catch { }
            Main(() =>
            {
                _thumbLoading.Remove(id);
                if (b == null) return;
                try
                {
                    // Once more than 60 are cached, 20 entries taken from the front of the key
                    // enumeration are destroyed and removed before the new one is added.
                    if (_thumbs.Count > 60)   // they're big in GPU memory
                        foreach (string k in _thumbs.Keys.Take(20).ToList()) { UnityEngine.Object.Destroy(_thumbs[k]); _thumbs.Remove(k); }
                    // The 2x2 size is a placeholder: LoadImage replaces the texture's size and
                    // contents with the decoded image.
                    Texture2D t = new(2, 2);
                    ImageConversion.LoadImage(t, b);
                    _thumbs[id] = t; Version++;
                }
                catch { }
            });
        });
    }

    private static GameObject _host;
    private static int _playId;

    private static AudioSource _src;

    // --- Streaming clip ----------------------------------------------------
    // The audio is decoded to float PCM and written into a clip as it
    // arrives; the lofi filter runs here on those samples.
    private static AudioClip _clip;
    /// <summary>
    /// Frames written to the clip so far, and the channel count and sample rate reported by the
    /// decoder. Note that _fbWritten counts frames, not floats.
    /// </summary>
    private static int _fbWritten, _fbCh, _fbRate;
    private static bool _fbDone;
    /// <summary>
    /// Generation of the current download. Any callback whose captured id differs from it is
    /// ignored.
    /// </summary>
    private static int _fbId;
    private static Lofi _dspLive;     // writes chunks as they arrive
    private static Lofi _dspRe;       // re-filters from a seek point
    // Every chunk as it arrived, in order. Re-filtering walks this instead of
    // reading the clip back.
    private static readonly List<(int At, float[] S)> _raw = new();
    /// <summary>
    /// Frame position the rewrite has reached, or -1 when no rewrite is running.
    /// </summary>
    private static int _rewriteAt = -1;

    public static bool PanelOpen;

    // --- Playback ---------------------------------------------------------

    public static void Play(YouTube.Vid v)
    {
        EnsureHost();
        Halt();
        _now = v; _stream = null; _loading = true; _paused = false; _status = null;
        _fbWritten = 0; _fbDone = false;
        int id = ++_playId;
        Version++;
        _ = Task.Run(async () =>
        {
            YouTube.Stream s;
            try
            {
                s = await YouTube.Resolve(v.Id);
                Main(() => Resolved(id, s));
            }
            catch (Exception e)
            {
                Main(() => { if (id != _playId) return; _loading = false; _status = "Couldn't load that video: " + e.Message; Plugin.L.LogWarning("[youtube] resolve: " + e); Version++; });
            }
        });
    }

    /// <summary>
    /// Drops the result if another Play has started since. A stream carrying an error ends loading
    /// with that message. Otherwise the download is only scheduled here; Tick starts it once
    /// _startAt has passed.
    /// </summary>
    private static void Resolved(int id, YouTube.Stream s)
    {
        if (id != _playId) return;
        _stream = s;
        if (s.Error != null) { _loading = false; _status = s.Error; Version++; return; }
        if (!string.IsNullOrEmpty(s.Title)) { _now.Title = s.Title; _now.Channel = s.Channel; }
        // For example, a WaitMs of 1500 puts the start 1.5 s after now.
        _startAt = Time.unscaledTime + s.WaitMs / 1000f;
        Plugin.L.LogInfo($"[youtube] {s.Id} '{s.Title}' mux={s.MuxUrl != null} audio={s.AudioUrl != null} video={(s.VideoUrl != null ? s.VideoHeight + "p" : "none")} wait={s.WaitMs}ms");
        Version++;
    }

    private static void Begin()
    {
        StartFallback();
    }

    /// <summary>
    /// Play id whose download has already been started, so Tick calls Begin once per track.
    /// </summary>
    private static int _fbStarted = -1;

    /// Download the audio through the relay, decode it and stream it into a clip.
    private static void StartFallback()
    {
        YouTube.Stream s = _stream;
        string url = s.AudioUrl ?? s.MuxUrl;   // audio-only preferred
        long len = s.AudioUrl != null ? s.AudioLen : s.MuxLen;
        if (url == null) { _loading = false; _status = "No playable stream."; Version++; return; }
        // The relay key includes the play id, so each track gets its own relay URL.
        string served = YouTube.Relay.Url("a" + _playId, url, len, s.AudioMime ?? "video/mp4");
        int id = ++_fbId;
        _fbWritten = 0; _fbDone = false;
        _raw.Clear(); _dspLive = null; _rewriteAt = -1;

        // The clip is sized from the reported length before anything is
        // downloaded: ten minutes when unknown, at most half an hour.
        double secs = Math.Min(s.Seconds > 0 ? s.Seconds : 600, 1800);

        var t = new System.Threading.Thread(() =>
        {
            try
            {
                MfStream.Run(served,
                    (ch, rate) => Main(() =>
                    {
                        if (id != _fbId) return;
                        _fbCh = ch; _fbRate = rate;
                        if (_clip != null) UnityEngine.Object.Destroy(_clip);
                        // One extra second of frames beyond the duration. For a 180 s track at
                        // 48000 Hz that is 180 × 48000 + 48000 = 8,688,000 frames.
                        _clip = AudioClip.Create("xenoradio", (int)(secs * rate) + rate, ch, rate, false);
                        _src.clip = _clip;
                    }),
                    chunk => Main(() =>
                    {
                        if (id != _fbId || _clip == null) return;
                        // Converts the float count to frames. For example, 9600 floats in stereo
                        // is 4800 frames, which is 0.1 s at 48000 Hz.
                        int len = chunk.Length / _fbCh;
                        // Anything past the end of the clip is dropped.
                        if (_fbWritten + len > _clip.samples) return;
                        // The unfiltered original is kept, so a later preset change can re-filter
                        // from it.
                        _raw.Add((_fbWritten, chunk));
                        // With a filter on, the filtered copy is what gets written.
                        float[] w = chunk;
                        if (Fx.Dsp)
                        {
                            w = (float[])chunk.Clone();
                            (_dspLive ??= new Lofi(_fbRate, _fbCh, Fx)).Process(w, w.Length);
                        }
                        _clip.SetData(w, _fbWritten);
                        _fbWritten += len;
                        // Three seconds buffered, then play.
                        if (!_src.isPlaying && !_paused && _loading && _fbWritten > _fbRate * 3)
                        {
                            ApplyVolume();
                            _src.Play();
                            _loading = false;
                            Version++;
                        }
                    }),
                    () => id != _fbId);

                // Reached when Run returns normally. An end of stream caused by cancellation has a
                // stale id and is ignored.
                Main(() => { if (id == _fbId) _fbDone = true; });
            }
            catch (Exception e)
            {
                Main(() => { if (id != _fbId) return; _loading = false; _status = "Audio failed: " + e.Message; Plugin.L.LogWarning("[youtube] audio: " + e); Version++; });
            }
        })
        { IsBackground = true, Name = "XenoRadioAudio" };
        t.SetApartmentState(System.Threading.ApartmentState.MTA);
        t.Start();
    }

    /// <summary>
    /// Creates one persistent, non-spatial source that ignores listener pause, so it keeps playing
    /// when the game pauses audio. The bypass settings keep scene effects and reverb zones off it.
    /// </summary>
    private static void EnsureHost()
    {
        if (_host != null) return;
        _host = new GameObject("XTube");
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _src = _host.AddComponent<AudioSource>();
        _src.playOnAwake = false;
        _src.spatialBlend = 0f;
        _src.ignoreListenerPause = true;
        try
        {
            _src.bypassEffects = true;
            _src.bypassListenerEffects = true;
            _src.bypassReverbZones = true;
            _src.reverbZoneMix = 0f;
        }
        catch { }

        ApplyLofi();
    }

    /// <summary>
    /// Bumping _fbId cancels the decode thread and turns its queued callbacks into no-ops. The clip
    /// and _raw are left in place.
    /// </summary>
    private static void Halt()
    {
        _fbId++;
        try { if (_src != null) _src.Stop(); } catch { }
        _loading = false;
    }

    private static void TogglePause()
    {
        if (_now == null) return;
        _paused = !_paused;
        try { if (_src != null) { if (_paused) _src.Pause(); else _src.UnPause(); } } catch { }
        Version++;
    }

    /// <summary>
    /// Clamped between 0 and one second short of the written audio. With 480000 frames at 48000 Hz
    /// the maximum is 9 s, and a large negative delta such as -9999 restarts the track.
    /// </summary>
    private static void Seek(float delta)
    {
        try { if (_src != null && _clip != null) _src.time = Mathf.Clamp(_src.time + delta, 0f, Math.Max(0f, (float)_fbWritten / Math.Max(1, _fbRate) - 1f)); } catch { }
    }

    // --- Audio level -------------------------------------------------------

    /// Media volume on a squared curve, times the current preset's gain.
    private static float Gain => Mathf.Pow(PhoneUI.MediaVolume, 2f) * Fx.Gain;
    internal static int FxIndex
        => System.Array.FindIndex(NivalisPhone.Lofi.Presets, p => p.Name.Equals(Plugin.AudioFilter.Value, System.StringComparison.OrdinalIgnoreCase)) is { } i and >= 0 ? i : 0;
    internal static Lofi.Preset Fx => NivalisPhone.Lofi.Presets[FxIndex];

    private static void ApplyLofi()
    {
        try { if (_src != null) _src.pitch = Fx.Pitch; } catch { }
    }

    /// <summary>
    /// Switches between preset 1 and preset 0, so from any other preset it goes to 1.
    /// </summary>
    private static void ToggleLofi() => SetFilter(FxIndex == 1 ? 0 : 1);

    /// <summary>
    /// When neither the old nor the new preset filters samples, only pitch and gain change.
    /// Otherwise, a rewrite is started that RewriteTick carries out over the following Ticks.
    /// Switching to a non-filtering preset writes the raw samples back.
    /// </summary>
    public static void SetFilter(int i)
    {
        i = Mathf.Clamp(i, 0, NivalisPhone.Lofi.Presets.Length - 1);
        bool was = Fx.Dsp;
        Plugin.AudioFilter.Value = NivalisPhone.Lofi.Presets[i].Name;
        try { if (_src != null) _src.pitch = Fx.Pitch; } catch { }
        if (!was && !Fx.Dsp) { SetGainNow(); return; }

        // Filtering is a PCM transform (see Lofi), so switching means
        // rewriting the rest of the track from _raw through the new curve,
        // starting just ahead of the play position.
        _dspLive = null;
        _dspRe = Fx.Dsp && _fbRate > 0 ? new Lofi(_fbRate, _fbCh, Fx) : null;
        try
        {
            // Starts one sixth of a second ahead of the play head (8000 frames at 48000 Hz), so
            // the sample being played right now is not rewritten underneath it.
            _rewriteAt = _src != null && _clip != null ? _src.timeSamples + _fbRate / 6 : -1;
        }
        catch { _rewriteAt = -1; }
        SetGainNow();
    }

    /// Rewrite the tail of the track through the new filter, 1.5 s at a time
    /// so a long song does not hitch.
    private static void RewriteTick()
    {
        if (_rewriteAt < 0 || _clip == null || _raw.Count == 0) return;
        // For example, 72000 frames per Tick at 48000 Hz.
        int page = _fbRate * 3 / 2, done = 0;
        foreach (var (at, chunk) in _raw)
        {
            int len = chunk.Length / _fbCh;
            if (at + len <= _rewriteAt) continue;
            if (at > _rewriteAt + page) break;
            int seek = Math.Max(0, _rewriteAt - at), n = len - seek;
            float[] w = new float[n * _fbCh];
            System.Array.Copy(chunk, seek * _fbCh, w, 0, w.Length);
            if (Fx.Dsp) (_dspRe ??= new Lofi(_fbRate, _fbCh, Fx)).Process(w, w.Length);
            _clip.SetData(w, at + seek);
            _rewriteAt = at + len; done += n;
            if (done >= page) return;
        }
        // Chunks that arrive during the rewrite are added to _raw, so the rewrite keeps going
        // until it catches up with _fbWritten. After that, the filter state carries on into the
        // live writes.
        if (_rewriteAt >= _fbWritten)
        {
            _rewriteAt = -1;
            if (Fx.Dsp) _dspLive = _dspRe;
        }
    }

    /// Push the current gain to the music, the volume pill and this source.
    public static void SetGainNow() { try { Music.SyncVolume(); } catch { } try { PhoneUI.Instance?.SyncVolumePill(); } catch { } try { if (_src != null) _src.volume = Gain; } catch { } }

    /// Apply the media gain now, without tearing playback down.
    public static void ApplyVolume()
    {
        ApplyLofi();
        try { if (_src != null) _src.volume = Gain; } catch { }
        Version++;
    }

    /// <summary>
    /// Rounded to tenths, so 0.46 is stored as 0.5.
    /// </summary>
    private static void SetVolume(float v)
    {
        Plugin.MediaVolume.Value = Mathf.Clamp01(Mathf.Round(v * 10f) / 10f);   // 10 notches
        ApplyVolume();
    }

    /// <summary>
    /// A current track that is not in the list gives an index of -1, which wraps to the first
    /// result. With only one result that is already playing, nothing happens. A new Vid is passed
    /// because Resolved overwrites the title and channel of _now.
    /// </summary>
    private static void Next()
    {
        if (_now == null || _results.Count == 0) return;
        int i = _results.FindIndex(r => r.Id == _now.Id);
        YouTube.Vid n = _results[(i + 1) % _results.Count];
        if (n.Id != _now.Id) Play(new YouTube.Vid { Id = n.Id, Title = n.Title, Channel = n.Channel, Length = n.Length });
    }

    private static void Stop()
    {
        Halt();
        _raw.Clear();
        _now = null; _stream = null; _playId++; Version++;   // a resolve still on its way is stale
    }

    // --- Reading audio state back ----------------------------------------
    private static double Position
    {
        get { try { return _src != null && _clip != null ? _src.time : 0; } catch { return 0; } }
    }
    private static double Length => _stream?.Seconds ?? 0;

    /// <summary>
    /// Runs the queued work first, so this frame's checks see the latest state. The bracket in the
    /// wobble formula stays within -1 and 1, so a pitch of 1 with a Wobble of 0.01 swings between
    /// 0.99 and 1.01.
    /// </summary>
    public static void Tick(bool visible)
    {
        while (_main.TryDequeue(out Action a)) { try { a(); } catch (Exception e) { Plugin.L.LogWarning("[youtube] " + e.Message); } }
        // Presets with wobble modulate the pitch slowly over time.
        try { if (_src != null) { Lofi.Preset c = Fx; _src.pitch = c.Wobble > 0 ? c.Pitch * (1f + c.Wobble * (Mathf.Sin(Time.unscaledTime * 3.1f) * 0.7f + Mathf.Sin(Time.unscaledTime * 0.9f) * 0.3f)) : c.Pitch; } } catch { }
        if (visible) KeyboardTyping();
        else if (Typing) StartTyping(false);   // the phone was closed mid-search

        if (_stream != null && _stream.Error == null && _loading
            && _fbStarted != _playId && Time.unscaledTime >= _startAt)
        { _fbStarted = _playId; Begin(); }

        // Track end: go to the next result, or stop when there is no other.
        // Checked a beat early, since the position can fall a little short
        // of the last written sample.
        if (_now != null && !_loading && !_paused && _src != null && _clip != null)
        {
            // The end is reached within a tenth of a second of the last written frame. Playback
            // pauses when the head gets within half a second of the download edge, and resumes
            // once three seconds are buffered ahead again.
            if (_fbDone && _fbWritten > 0 && _src.timeSamples >= _fbWritten - _fbRate / 10)
            { if (_results.Exists(r => r.Id != _now.Id)) Next(); else Stop(); }
            else if (!_fbDone && _src.isPlaying && _src.timeSamples > _fbWritten - _fbRate / 2)
                _src.Pause();           // outrunning the download
            else if (!_src.isPlaying && _fbWritten - _src.timeSamples > _fbRate * 3)
                _src.UnPause();         // buffered 3 s ahead again
        }

        // A failure cancels the rewrite, but the track keeps playing.
        try { RewriteTick(); }
        catch (Exception e) { _rewriteAt = -1; Plugin.L.LogWarning("[youtube] lofi: " + e.Message); }
    }

    /// <summary>
    /// For example, 75 gives "1:15" and 3725 gives "1:02:05". Zero, negative or NaN values show
    /// "0:00".
    /// </summary>
    private static string Clock(double s)
    {
        if (s <= 0 || double.IsNaN(s)) return "0:00";
        int t = (int)s;
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}";
    }

    // --- UI ----------------------------------------------------------------

    private static Image Btn(Transform parent, string label, Color bg, Action a,
        float w = -1f, float h = 36f, float flex = -1f, Color? fg = null, float size = 13f)
    {
        Image img = UiKit.Img(parent, "Btn", bg, raycast: a != null);
        UiKit.Size(img.gameObject, w, h, flex);
        UiKit.Stretch(UiKit.Text(img.transform, label, size, fg ?? UiKit.TextMain,
            TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
        if (a != null) UiKit.MakeButton(img.gameObject, img, () => { a(); Version++; });
        return img;
    }

    private static void OnScreenKeyboard(RectTransform content)
    {
        RectTransform kb = Apps.Card(content);
        foreach (string row in Rows)
        {
            RectTransform r = Apps.Row(kb);
            r.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            foreach (char ch in row)
            {
                // A fresh local per key, so each button's closure appends its own character and
                // not the loop's last one.
                char k = ch;
                Btn(r, k.ToString().ToUpperInvariant(), UiKit.PillOn, () => { if (_query.Length < 80) _query += k; }, 32f, 34f, fg: UiKit.TextMain, size: 14f);
            }
        }
        RectTransform bottom = Apps.Row(kb);
        Btn(bottom, "DEL", UiKit.PillOn, () => { if (_query.Length > 0) _query = _query[..^1]; }, 60f, 34f);
        Btn(bottom, "SPACE", UiKit.PillOn, () => { if (_query.Length < 80) _query += " "; }, h: 34f, flex: 1f);
        Btn(bottom, "CLEAR", UiKit.PillOn, () => { _query = ""; }, 64f, 34f);
        Btn(bottom, "SEARCH", YtRed, Submit, 84f, 34f, fg: Color.white);
        UiKit.Text(kb, $"<color={UiKit.DimHex}>You can also type on your keyboard. Enter searches, Esc closes.</color>", 10,
            UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
    }

    // Safety against a save load mid-session.
    public static void OnSaveLoaded() { if (Typing) StartTyping(false); }

    // --- Now playing, for the Music list -----------------------------------
    public static bool Active => _now != null;
    /// <summary>
    /// Read-only view of the current track, used outside this panel.
    /// </summary>
    public static string NowId => _now?.Id;
    public static string NowTitle => _now?.Title;
    public static string NowChannel => _now?.Channel;
    public static bool NowLoading => _loading;
    public static bool NowPlaying => _now != null && !_paused && !_loading;
    public static float NowPos => (float)Position;
    public static float NowLength => (float)Length;

    public static Texture2D NowThumb
    {
        // Reading this starts a thumbnail load if needed, so it can return null until a later Tick
        // has finished that load.
        get { if (_now == null) return null; LoadThumb(_now.Id); return _thumbs.TryGetValue(_now.Id, out Texture2D t) ? t : null; }
    }
    public static bool LofiOn => FxIndex != 0;   // any preset but Off
    public static string Status => _status;

    public static void PauseToggle() => TogglePause();
    public static void Skip() => Next();
    /// <summary>
    /// Goes to the previous result only within the first four seconds. If the current track is
    /// first in the list, or not in it, the track restarts.
    /// </summary>
    public static void Back()
    {
        // Over four seconds in, back just restarts the track - the usual
        // music-player rule.
        if (Position > 4 || _results.Count == 0 || _now == null) { Seek(-9999); return; }
        int i = _results.FindIndex(r => r.Id == _now.Id);
        if (i > 0) { var p = _results[i - 1]; Play(new YouTube.Vid { Id = p.Id, Title = p.Title, Channel = p.Channel, Length = p.Length }); }
        else Seek(-9999);
    }
    public static void StopAll() => Stop();
    public static void Lofi() => ToggleLofi();

    /// <summary>
    /// Rebuilds the panel from the current state. Results are hidden while typing, and only the
    /// first 12 are shown.
    /// </summary>
    public static void BuildPanel(RectTransform content, PhoneUI ui)
    {
        // Search bar
        RectTransform bar = Apps.Row(Apps.Card(content, Typing ? null : () => StartTyping(true), Typing), 6);
        // Shows the caret in alternate half-second intervals, so it blinks once per second.
        string caret = Typing && (int)(Time.unscaledTime * 2) % 2 == 0 ? "|" : "";
        UiKit.Size(UiKit.Text(bar, (_query.Length > 0 || Typing ? _query + caret
            : $"<color={UiKit.DimHex}>Search YouTube or paste a link...</color>"), 15, UiKit.TextMain,
            TextAlignmentOptions.Left, FontStyles.Normal).gameObject, flex: 1f);
        Btn(bar, "PASTE", UiKit.PillOn, Paste, 64f, h: 30f, fg: UiKit.TextMain, size: 11f);

        if (Typing) OnScreenKeyboard(content);
        if (_searching) UiKit.Text(content, $"<color={UiKit.DimHex}>Searching...</color>", 13, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
        if (_status != null) UiKit.Text(content, $"<color={UiKit.RedHex}>{_status}</color>", 12, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);

        if (_results.Count == 0 || Typing) return;

        if (_lastQuery != null)
        {
            UiKit.Text(content, $"<color={UiKit.DimHex}>RESULTS FOR \"{_lastQuery.ToUpperInvariant()}\"</color>", 11,
                UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 1;
        }
        foreach (YouTube.Vid v in _results.Take(12))
        {
            YouTube.Vid vid = v;
            bool on = _now != null && _now.Id == v.Id;
            // Tapping a row starts that video and clears PanelOpen. Play gets a copy, so the
            // result entry is not renamed when Resolved updates the title of _now.
            RectTransform row = Apps.Row(Apps.Card(content, () => { Play(new YouTube.Vid { Id = vid.Id, Title = vid.Title, Channel = vid.Channel, Length = vid.Length }); PanelOpen = false; }, on), 8);
            Image thumb = UiKit.Img(row, "Thumb", new Color(0, 0, 0, 0.6f), false);
            UiKit.Size(thumb.gameObject, 96f, 54f);
            LoadThumb(v.Id);
            if (_thumbs.TryGetValue(v.Id, out Texture2D tex))
            {
                RawImage pic = UiKit.Rect("Pic", thumb.transform).gameObject.AddComponent<RawImage>();
                pic.texture = tex; pic.raycastTarget = false;
                UiKit.Stretch(pic.rectTransform, 0, 0, 0, 0);
            }
            UiKit.Stretch(UiKit.Text(thumb.transform, v.Length, 9f, Color.white, TextAlignmentOptions.BottomRight, FontStyles.Bold).rectTransform, 3, 3, 3, 2);
            RectTransform info = UiKit.Rect("Info", row);
            UiKit.Size(info.gameObject, flex: 1f);
            VerticalLayoutGroup iv = info.gameObject.AddComponent<VerticalLayoutGroup>();
            iv.childControlHeight = true; iv.childControlWidth = true; iv.childForceExpandHeight = false; iv.spacing = 2;
            TextMeshProUGUI title = UiKit.Text(info, v.Title, 12, on ? UiKit.Accent : UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            title.overflowMode = TextOverflowModes.Ellipsis; title.maxVisibleLines = 2;
            UiKit.Text(info, $"<color={UiKit.DimHex}>{v.Channel}</color>", 10, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }
    }
}
