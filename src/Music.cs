/*
 * Keeps a shared picture of what media is playing, either elsewhere on the PC or in the in-app
 * video player, as a Track snapshot with cover texture, output level and app volume that the phone
 * screens draw from. A long-lived PowerShell child process polls the Windows media session and
 * prints one JSON object per line. A reader thread parses those lines and queues the results onto
 * the main thread, where Pump drains them each frame after merging the in-app player's own state.
 * Version is bumped whenever something visible changes. Build and LockCard create widgets once and
 * keep references in static fields, which Animate then moves every frame without rebuilding
 * anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    /// <summary>
    /// Now Playing. Media is the one truly shared surface on a PC: everything
    /// (Spotify, YouTube, whatever) is on it, so one controller covers them all.
    ///
    /// Windows doesn't expose this to normal processes, so a small PowerShell
    /// helper asks the WinRT GlobalSystemMediaTransportControls API and streams
    /// back one JSON line per poll. Play/next/prev go down the same pipe; when
    /// the helper isn't running they fall back to the media keys, which still
    /// reach whatever the PC has focused. Volume goes to the specific app via
    /// Core Audio, since the helper doesn't speak it.
    /// </summary>
    internal static class Music
    {
        public class Track
        {
            /// <summary>
            /// App holds the session's source id ("youtube" for the in-app player), which AppName
            /// turns into a label; any of these strings can be null when the helper leaves the
            /// field out.
            /// </summary>
            public string App, Title, Artist, Album;
            public bool Playing;
            /// <summary>
            /// While Playing, Position() extrapolates Pos by the unscaled time elapsed since At,
            /// capped at Dur when Dur is positive.
            /// </summary>
            public float Pos, Dur;     // seconds; Pos was true at "At"
            public float At;
        }

        /// <summary>
        /// Bumped whenever the track, art, volume or helper state changes; it only ever increases
        /// (wrapping on overflow), so it is meaningful only when compared with an earlier copy.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Null when nothing is playing. Handle replaces it with a new instance, while PumpYouTube
        /// updates the in-app Track in place.
        /// </summary>
        public static Track Now;
        /// <summary>
        /// Set true by a "ready" or "np" line from the helper, and set false when that helper's
        /// reader ends.
        /// </summary>
        public static bool HelperOk;
        /// <summary>
        /// Latches for the session: once true, StartHelper never tries again, and Build shows the
        /// media-keys-only note.
        /// </summary>
        public static bool HelperFailed;

        /// <summary>
        /// Background threads change shared state only by enqueuing actions here; Pump runs them on
        /// the main thread, in order.
        /// </summary>
        static readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();
        /// <summary>
        /// -1 means no reading yet; Build hides the PC volume row until a poll or SetVolume stores
        /// a real value.
        /// </summary>
        static int _volume = -1;
        public static int Volume => _volume;

        static Process _proc;
        /// <summary>
        /// Earliest unscaled time at which StartHelper may launch the helper again.
        /// </summary>
        static float _startAt;
        /// <summary>
        /// Next unscaled time at which Pump may poll the app volume.
        /// </summary>
        static float _volAt;

        // cover art, rebuilt whenever the track changes
        static Texture2D _art;
        /// <summary>The helper's own cover texture, made once: _art points at it or at a video thumbnail.</summary>
        static Texture2D _helperArt;
        /// <summary>
        /// Identifies which track the texture belongs to: "yt:" plus the video id for the in-app
        /// player, otherwise the helper's app|title|artist key.
        /// </summary>
        static string _artKey;
        /// <summary>
        /// Ensures the cover-art outcome is logged only for the first image of the session.
        /// </summary>
        static bool _artLogged;

        // audio level of the playing app, read on its own thread so the main thread never waits on it
        public static volatile float Level;
        /// <summary>
        /// The latest request from EnsureMeter. When it is false, the meter thread idles instead of
        /// exiting.
        /// </summary>
        static volatile bool _meterWanted;
        static System.Threading.Thread _meterThread;
        /// <summary>
        /// Target app for the meter thread; the thread compares it on each pass and looks up new
        /// meters when it changes.
        /// </summary>
        static volatile string _meterApp;

        /// <summary>
        /// Called every frame from Pump. It always refreshes the wanted flag and target app, but it
        /// starts the thread only the first time metering is wanted; after that, the thread reads
        /// these volatile fields.
        /// </summary>
        static void EnsureMeter(bool wanted)
        {
            _meterWanted = wanted;
            _meterApp = Now?.App;
            if (!wanted || _meterThread != null) return;
            _meterThread = new System.Threading.Thread(() =>
            {
                // The app's meters are looked up again every few seconds, or as
                // soon as the playing app changes; the peak is read in between.
                List<object> matches = null;
                // MinValue acts as an already-expired deadline, so the first pass always looks up
                // meters.
                var refreshed = DateTime.MinValue;
                string lastApp = null;
                while (true)
                {
                    try
                    {
                        // When metering is off, Level drops to 0 (the in-app player sets its own) and
                        // the thread checks again every 250 ms.
                        if (!_meterWanted) { if (!XTubeApp.Active) Level = 0; System.Threading.Thread.Sleep(250); continue; }
                        // The meters are looked up again when there are none yet, when the
                        // 3-second deadline has passed, or when the playing app has changed.
                        if (matches == null || DateTime.UtcNow > refreshed || lastApp != _meterApp)
                        {
                            lastApp = _meterApp;
                            matches = AppVolume.Meters(lastApp);
                            refreshed = DateTime.UtcNow.AddSeconds(3);
                        }
                        float peak = 0f;
                        // Several meter objects can match one app, and the loudest one wins. An
                        // empty list leaves the peak at 0.
                        foreach (var m in matches) peak = Math.Max(peak, AppVolume.Peak(m));
                        Level = peak;
                    }
                    catch { matches = null; Level = 0; }
                    // A 33 ms sleep gives roughly 30 level readings per second.
                    System.Threading.Thread.Sleep(33);
                }
            })
            { IsBackground = true, Name = "NivalisPhoneMeter" };
            // The apartment state has to be set before Start; the meter calls then run in the
            // multithreaded apartment.
            _meterThread.SetApartmentState(System.Threading.ApartmentState.MTA);
            _meterThread.Start();
        }
        /// <summary>
        /// Can be called from any thread. The action runs during the next Pump on the main thread,
        /// after any actions queued earlier.
        /// </summary>
        static void OnMain(Action a) => _main.Enqueue(a);

        /* ---------- the helper ----------
         * Runs as one process for the whole session, reading commands on stdin
         * and printing track info on stdout. Started lazily, dropped on exit.
         */
        const string Script = @"
$ErrorActionPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$asTaskG = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
function Await($op, [Type]$t) { if ($op -eq $null) { return $null }; $task = $asTaskG.MakeGenericMethod($t).Invoke($null, @($op)); $null = $task.Wait(3000); if ($task.IsCompleted) { $task.Result } else { $null } }
$null = [Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager, Windows.Media.Control, ContentType = WindowsRuntime]
$streamT = $null
foreach ($an in @('Windows.Storage.Streams', 'Windows.Storage', 'Windows.Foundation.UniversalApiContract', 'Windows')) {
  try { $streamT = [Type]::GetType('Windows.Storage.Streams.IRandomAccessStreamWithContentType, ' + $an + ', ContentType=WindowsRuntime') } catch {}
  if ($streamT) { $inT = [Type]::GetType('Windows.Storage.Streams.IInputStream, ' + $an + ', ContentType=WindowsRuntime'); break }
}
$asRead = $null
if ($inT) { $asRead = [System.IO.WindowsRuntimeStreamExtensions].GetMethod('AsStreamForRead', [Type[]]@($inT)) }
if (-not $asRead) { $asRead = ([System.IO.WindowsRuntimeStreamExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsStreamForRead' -and $_.GetParameters().Count -eq 1 })[0] }
$artWarned = $false
$mgr = Await ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager]::RequestAsync()) ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager])
if (-not $mgr) { [Console]::Out.WriteLine((@{ t = 'err' } | ConvertTo-Json -Compress)); [Console]::Out.Flush(); exit }
[Console]::Out.WriteLine((@{ t = 'ready' } | ConvertTo-Json -Compress)); [Console]::Out.Flush()
$in = New-Object System.IO.StreamReader([Console]::OpenStandardInput())
$pending = $in.ReadLineAsync()
$lastArt = ''; $last = ''; $tick = 0
while ($true) {
  if ($pending.IsCompleted) {
    $cmd = $pending.Result
    if ($cmd -eq $null) { exit }
    $s = $mgr.GetCurrentSession()
    if ($s) {
      switch ($cmd.Trim()) {
        'toggle' { $null = Await ($s.TryTogglePlayPauseAsync()) ([bool]) }
        'next'   { $null = Await ($s.TrySkipNextAsync()) ([bool]) }
        'prev'   { $null = Await ($s.TrySkipPreviousAsync()) ([bool]) }
      }
    }
    $last = ''
    $pending = $in.ReadLineAsync()
  }
  $s = $mgr.GetCurrentSession()
  $o = [ordered]@{ t = 'np'; has = $false }
  if ($s) {
    $p = Await ($s.TryGetMediaPropertiesAsync()) ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties])
    $info = $s.GetPlaybackInfo(); $tl = $s.GetTimelineProperties()
    $o.has = $true; $o.app = [string]$s.SourceAppUserModelId
    if ($p) { $o.title = [string]$p.Title; $o.artist = [string]$p.Artist; $o.album = [string]$p.AlbumTitle }
    $o.status = [string]$info.PlaybackStatus
    $pos = $tl.Position.TotalSeconds
    if ($o.status -eq 'Playing' -and $tl.LastUpdatedTime.Year -gt 2000) { $pos += ([DateTimeOffset]::Now - $tl.LastUpdatedTime).TotalSeconds }
    $o.pos = [math]::Round($pos, 1); $o.dur = [math]::Round(($tl.EndTime - $tl.StartTime).TotalSeconds, 1)
    $key = [string]$o.app + '|' + [string]$o.title + '|' + [string]$o.artist
    if ($key -ne $lastArt -and $p -and $p.Thumbnail) {
      try {
        if (-not $streamT) { throw 'stream type not found' }
        $st = Await ($p.Thumbnail.OpenReadAsync()) $streamT
        if ($st) {
          $ns = $asRead.Invoke($null, @($st)); $ms = New-Object System.IO.MemoryStream; $ns.CopyTo($ms); $ns.Dispose()
          if ($ms.Length -gt 0) { $o.art = [Convert]::ToBase64String($ms.ToArray()); $o.artkey = $key; $lastArt = $key }
        }
      } catch {
        if (-not $artWarned) { $artWarned = $true; [Console]::Out.WriteLine((@{ t = 'dbg'; msg = ('cover art: ' + $_.Exception.Message) } | ConvertTo-Json -Compress)); [Console]::Out.Flush() }
      }
    }
  }
  $json = $o | ConvertTo-Json -Compress
  $cmp = ($json -replace '\x22pos\x22:[-0-9.]+', '')
  $tick++
  if ($cmp -ne $last -or $o.Contains('art') -or $tick % 8 -eq 0) { [Console]::Out.WriteLine($json); [Console]::Out.Flush(); $last = $cmp }
  Start-Sleep -Milliseconds 400
}
";

        // ── YouTube (driven from inside the app rather than from outside) ─

        /// <summary>Whether YouTube was the Now Playing source last frame, so switching away can drop it.</summary>
        static bool _wasYT;
        /// <summary>
        /// Last video id seen, so a new video that shares its title still counts as a change.
        /// </summary>
        static string _ytKey;

        // the lock screen wants a progress bar without the whole app behind it,
        // so the app's Prog goes to whichever slider is being looked at
        public static Image ProgressBar, ProgressKnob;
        /// <summary>
        /// These three are nulled by Build and set only when a duration over one second exists;
        /// Animate writes only to the ones that are non-null.
        /// </summary>
        public static TextMeshProUGUI ProgressLeft;
        /// <summary>
        /// Only set by Build while the in-app player is active. Animate ticks it and drops it if
        /// ticking throws.
        /// </summary>
        static Slider _ytSlider; // volume bar, repainted rather than rebuilt

        /// <summary>
        /// Media in the app itself, rather than media happening SOMEWHERE on the
        /// PC. Needs no WinRT or media keys.
        /// </summary>
        static void PumpYouTube()
        {
            // On the first frame after the in-app player stops, this clears the track and art so
            // the helper's lines can fill them again; later frames return at once.
            if (!XTubeApp.Active)
            {
                // Handle ignores helper lines while the player is active, so Now stays empty until
                // the next helper line. The script prints at least every eighth poll, about every
                // 3.2 s at 400 ms per poll, so the wait is short.
                if (_wasYT) { _wasYT = false; Now = null; _art = null; _artKey = null; Version++; }
                return;
            }
            _wasYT = true;
            // The existing instance is reused while it is already the in-app track; otherwise a
            // new one is made, and t != Now then marks a change.
            var t = (Now != null && Now.App == "youtube") ? Now : new Track { App = "youtube" };
            // Only a new instance, title, play state or video id bumps Version. Position and
            // loading text are picked up without a rebuild, since Animate reads Position() each
            // frame.
            bool changed = t != Now || t.Title != XTubeApp.NowTitle || t.Playing != XTubeApp.NowPlaying || _ytKey != XTubeApp.NowId;
            t.Title = XTubeApp.NowTitle;
            t.Artist = XTubeApp.NowLoading ? "LOADING..." : XTubeApp.NowChannel;
            t.Album = null;
            t.Playing = XTubeApp.NowPlaying;
            t.Pos = XTubeApp.NowPos;
            t.Dur = XTubeApp.NowLength;
            t.At = Time.unscaledTime;  // and Position() adds the time since taken
            Now = t;
            // the thumbnail is the video's own image, so the card reads as the
            // YouTube source instead of every track looking identical
            var th = XTubeApp.NowThumb;
            // The thumbnail is compared by reference, so a new texture object counts as a change
            // even when the video id is unchanged.
            if (th != null && _art != th) { _art = th; _artKey = "yt:" + XTubeApp.NowId; changed = true; }
            _ytKey = XTubeApp.NowId;
            // no mixer level is read for YouTube, so a fixed level stands in
            // while it's playing
            Level = XTubeApp.NowPlaying ? 0.5f : 0f;
            // A single Version bump covers both the track fields and the thumbnail swap.
            if (changed) Version++;
        }

        // Called every frame; runs queued main-thread work and keeps the helper
        // and the volume reading up to date.
        public static void Pump(bool appOpen, bool lockOpen = false)
        {
            // In-app player state is merged first so the metering decision below sees its Now.
            PumpYouTube();
            // The meter only runs while a screen that shows it is open and something is playing.
            EnsureMeter((appOpen || lockOpen) && Now != null && Now.Playing && !XTubeApp.Active);
            while (_main.TryDequeue(out var a))
            {
                // Each action runs on its own, so one that throws is logged and the rest of the
                // queue still runs.
                try { a(); } catch (Exception ex) { Plugin.L.LogWarning($"Music: {ex.Message}"); }
            }
            // Called every frame; StartHelper returns at once unless the helper needs launching.
            StartHelper();
            // Volume is polled only while the app screen is open, at most once every 3 seconds,
            // and off the main thread.
            if (appOpen && Now != null && Time.unscaledTime > _volAt)
            {
                _volAt = Time.unscaledTime + 3f;
                Task.Run(() =>
                {
                    // Now is read when the task runs, not when it was scheduled.
                    int v = AppVolume.Get(Now?.App);
                    OnMain(() =>
                    {
                        // Version only moves when the reading differs, so a steady volume does not
                        // trigger rebuilds.
                        if (v != _volume) { _volume = v; Version++; }
                    });
                });
            }
        }

        static void StartHelper()
        {
            // With the setting off, any running helper is stopped. Turning the setting back on
            // starts it again once the backoff allows.
            if (!Plugin.RadioSongInfo.Value)
            {
                if (_proc != null) Shutdown();
                // With no helper there is no song info: what it last said goes too.
                if (Now != null && !XTubeApp.Active) { Now = null; Version++; }
                return;
            }
            // Skips when a helper is running, has failed for good, or the backoff window is still
            // open.
            if (_proc != null || HelperFailed || Time.unscaledTime < _startAt) return;
            // For example, an attempt at t=10 s blocks further attempts until t=30 s, so a helper
            // that keeps dying is relaunched at most every 20 s.
            _startAt = Time.unscaledTime + 20f; // back off if it keeps failing
            try
            {
                // Remove the helper script file an older version left behind.
                try
                {
                    // A leftover script file in the config folder is deleted if present; any error
                    // is ignored so startup continues.
                    var stale = Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.media.ps1");
                    if (File.Exists(stale)) File.Delete(stale);
                }
                catch { }
                // Passed as an argument rather than through a temp file, so there's
                // nothing left behind in the config folder. -Command rather than
                // -File dodges PowerShell's execution policy, which blocks running
                // .ps1 files on machines that never changed it. Carriage returns
                // are stripped first.
                var psi = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-NonInteractive");
                psi.ArgumentList.Add("-Command");
                // ArgumentList quotes each entry, so the whole multi-line script reaches
                // PowerShell as the single value of -Command.
                psi.ArgumentList.Add(Script.Replace("\r", ""));

                var p = Process.Start(psi);
                // A null process is treated like a launch exception: the failure latches.
                if (p == null) { HelperFailed = true; return; }
                // _proc is set before reading starts, so ReadLoop's identity check later matches
                // this process.
                _proc = p;
                // stderr has to be DRAINED even if unused, or its pipe buffer fills
                // and the helper blocks on its next write, freezing the whole thing.
                // stderr goes to the log so a broken helper is diagnosable instead
                // of just silently reporting no music
                int errs = 0;
                // errs caps logging at five lines per process: values 0 through 4 pass the check.
                // Later lines are still read, which keeps the pipe drained, and then dropped.
                p.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data) && errs++ < 5)
                        Plugin.L.LogWarning($"[music] helper: {e.Data}");
                };
                // Starts the asynchronous stderr reads that raise the handler above.
                p.BeginErrorReadLine();
                // Each process gets its own reader thread, which holds that process so its final
                // cleanup can tell whether it is stale.
                new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "NivalisPhoneMedia" }.Start();
                Plugin.L.LogInfo("[music] now-playing helper started");
            }
            catch (Exception ex)
            {
                // A launch exception latches the failure, so only the media-key fallback in Send
                // is used for the rest of the session.
                HelperFailed = true;
                Plugin.L.LogWarning($"[music] helper failed, using media keys only: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads stdout one line at a time until EOF, which comes when the process exits or its
        /// pipe closes, or until a read throws.
        /// </summary>
        static void ReadLoop(Process p)
        {
            try
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) Handle(line);
            }
            catch { }
            // State is cleared only if this process is still the current helper, so an old reader
            // that finishes late cannot wipe a newer one. StartHelper may relaunch once the
            // backoff expires.
            OnMain(() => { if (_proc == p) { _proc = null; HelperOk = false; Version++; } p.Dispose(); });
        }

        /// <summary>
        /// Each line is a JSON object whose "t" field is ready, err, dbg or np. Parsing happens on
        /// the reader thread, and every state change is queued for the main thread.
        /// </summary>
        static void Handle(string line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var t = S(root, "t");
                // "ready" means the helper obtained the session manager. From then on, Send writes
                // commands to the pipe instead of pressing media keys.
                if (t == "ready") { OnMain(() => { HelperOk = true; Version++; Plugin.L.LogInfo("[music] reading Windows now-playing info"); }); return; }
                // "err" means the session manager could not be obtained, and the helper exits
                // after sending it; the failure latches.
                if (t == "err") { OnMain(() => { HelperFailed = true; Version++; Plugin.L.LogWarning("[music] Windows media info unavailable; media keys only"); }); return; }
                if (t == "dbg") { var m = S(root, "msg"); OnMain(() => Plugin.L.LogWarning($"[music] helper: {m}")); return; }
                // Any other type is ignored.
                if (t != "np") return;

                // "has" must be the JSON literal true. When it is missing or false, tr stays null,
                // which clears Now.
                bool has = root.TryGetProperty("has", out var hasEl) && hasEl.ValueKind == JsonValueKind.True;
                Track tr = null;
                if (has)
                    tr = new Track
                    {
                        App = S(root, "app"), Title = S(root, "title"), Artist = S(root, "artist"), Album = S(root, "album"),
                        Playing = S(root, "status") == "Playing", Pos = F(root, "pos"), Dur = F(root, "dur"),
                    };
                // The script attaches art only when its app|title|artist key changes, so most
                // lines carry none and the current texture is kept.
                byte[] art = null; string artKey = S(root, "artkey");
                var b64 = S(root, "art");
                if (!string.IsNullOrEmpty(b64))
                {
                    // Malformed base64 is dropped, and the track update still goes through.
                    try { art = Convert.FromBase64String(b64); } catch { }
                }
                OnMain(() =>
                {
                    // While the in-app player is the source, helper lines only mark the helper
                    // alive and leave Now alone.
                    if (XTubeApp.Active) { HelperOk = true; return; }
                    // Position-only updates do not bump Version, yet Now is still replaced so
                    // Position() re-anchors to the helper's figure. A null track always counts as
                    // a change.
                    bool changed = Now == null || tr == null || Now.Title != tr.Title || Now.Playing != tr.Playing || Now.Artist != tr.Artist;
                    // At is stamped when the update is applied on the main thread. The pos value
                    // already includes the time since the session's last timeline update.
                    if (tr != null) tr.At = Time.unscaledTime;
                    Now = tr;
                    if (art != null)
                    {
                        // The texture is created once and reused for every cover. LoadImage
                        // resizes it from the 2x2 placeholder, and HideAndDontSave keeps it out of
                        // the scene.
                        if (_helperArt == null) { _helperArt = new Texture2D(2, 2, TextureFormat.RGBA32, false); _helperArt.hideFlags = HideFlags.HideAndDontSave; }
                        _art = _helperArt;
                        // LoadImage returns false for undecodable bytes, but the key and Version
                        // are updated either way.
                        bool decoded = ImageConversion.LoadImage(_art, art);
                        _artKey = artKey; changed = true;
                        if (!_artLogged)
                        {
                            _artLogged = true;
                            Plugin.L.LogInfo($"[music] cover art {(decoded ? "loaded" : "failed to decode")} ({art.Length} bytes)");
                        }
                    }
                    // Any "np" line proves the helper is alive, even after a reader restart.
                    HelperOk = true;
                    if (changed) Version++;
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns the named property's string, or null when it is missing or not a string.
        /// </summary>
        static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Returns the named number as a float, or 0 when it is missing or not a number.
        /// </summary>
        static float F(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : 0f;

        /// <summary>
        /// Closing stdin makes the script's pending ReadLineAsync return null, which is its exit
        /// path. Kill follows, and exceptions from a process that has already exited are swallowed.
        /// Nulling _proc makes the old reader's final cleanup see a mismatch and leave state alone.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (_proc != null && !_proc.HasExited)
                {
                    _proc.StandardInput.Close(); // helper sees EOF and exits cleanly
                    _proc.Kill();
                }
            }
            catch { }
            _proc = null;
        }

        // ── controls ────────────────────────────────────────────────────

        public static void PlayPause()
        {
            // The in-app player is toggled directly, with no helper command or media key.
            if (XTubeApp.Active) { XTubeApp.PauseToggle(); Version++; return; }
            // The change is shown right away: the extrapolated position is frozen before Playing
            // flips. For example, Pos 10, At 100 and now 105 while playing gives Pos 15, At 105,
            // paused, so the bar does not jump.
            if (Now != null) { Now.Pos = Position(); Now.At = Time.unscaledTime; Now.Playing = !Now.Playing; Version++; }
            Send("toggle", 0xB3 /*VK_MEDIA_PLAY_PAUSE*/);
        }
        public static void Next()
        {
            // Version is not bumped here; the new track arrives through PumpYouTube or the helper.
            if (XTubeApp.Active) { XTubeApp.Skip(); return; }
            Send("next", 0xB0 /*VK_MEDIA_NEXT_TRACK*/);
        }
        public static void Prev()
        {
            if (XTubeApp.Active) { XTubeApp.Back(); return; }
            Send("prev", 0xB1 /*VK_MEDIA_PREV_TRACK*/);
        }

        /// <summary>
        /// The value is clamped before use, so 95+10 gives 100 and 5-10 gives 0. The display
        /// updates at once, while the mixer call happens later.
        /// </summary>
        public static void SetVolume(int v)
        {
            v = Mathf.Clamp(v, 0, 100);
            _volume = v; Version++;
            // App volume is set through the Windows mixer, off the main thread.
            var app = Now?.App;
            Task.Run(() =>
            {
                // The 0–100 scale becomes 0–1, so 40 becomes 0.4. A failure raises a notification
                // on the main thread.
                if (!AppVolume.Set(app, v / 100f))
                    OnMain(() => Notify.Push("MUSIC", "VOLUME", "Couldn't find that app in the Windows mixer", UiKit.Red));
            });
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        /// <summary>
        /// The pipe is preferred. A key press is the fallback when the helper is absent, has
        /// exited, has not said ready, or the write throws.
        /// </summary>
        static void Send(string cmd, byte key)
        {
            bool sent = false;
            try
            {
                // Ask the helper only once it has said it's ready (it opens the
                // WinRT session first); until then the media keys are used.
                if (_proc != null && !_proc.HasExited && HelperOk)
                {
                    _proc.StandardInput.WriteLine(cmd);
                    _proc.StandardInput.Flush();
                    sent = true;
                }
            }
            catch { }
            if (!sent) MediaKey(key);
        }

        // Presses and releases a media key.
        static void MediaKey(byte vk)
        {
            try
            {
                // Flag 0 is key-down, then the key-up flag releases it, so the system sees one
                // full press.
                keybd_event(vk, 0, 0, UIntPtr.Zero);
                keybd_event(vk, 0, 2 /*KEYEVENTF_KEYUP*/, UIntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// For example, Pos 30 stamped at At 100 and read at 112.5 while playing gives 42.5; with
        /// Dur 40 it is capped to 40. When paused it returns Pos, and when Dur is 0 there is no
        /// cap.
        /// </summary>
        public static float Position()
        {
            if (Now == null) return 0f;
            float p = Now.Pos + (Now.Playing ? Time.unscaledTime - Now.At : 0f);
            return Now.Dur > 0 ? Mathf.Min(p, Now.Dur) : p;
        }
        /// <summary>
        /// Truncates to whole seconds and clamps negatives to 0. Minutes are not wrapped into
        /// hours, so 125.9 gives "2:05" and 3725 gives "62:05".
        /// </summary>
        static string Clock(float s) { int t = Mathf.Max(0, (int)s); return $"{t / 60}:{t % 60:00}"; }

        // ── display ─────────────────────────────────────────────────────

        /// <summary>
        /// Source ids are app paths, not names; this guesses the name for the
        /// common web and desktop players.
        /// </summary>
        public static string AppName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Matching is a case-insensitive substring test in a fixed order, so an id that
            // contains two keywords gets the earlier label. The broad "media" test catches any id
            // containing that word.
            var a = id.ToLowerInvariant();
            if (a == "youtube") return "YouTube";
            if (a.Contains("spotify")) return "Spotify";
            if (a.Contains("chrome")) return "Chrome";
            if (a.Contains("msedge") || a.Contains("edge")) return "Edge";
            if (a.Contains("firefox")) return "Firefox";
            if (a.Contains("opera")) return "Opera";
            if (a.Contains("applemusic") || a.Contains("itunes")) return "Apple Music";
            if (a.Contains("zune") || a.Contains("media")) return "Media Player";
            // "Spotify.exe" / "Microsoft.ZuneMusic_8wek..." → last segment
            var s = id.Split('!')[0].Replace(".exe", "");
            int i = s.LastIndexOf('.');
            if (i >= 0 && i < s.Length - 1) s = s.Substring(i + 1);
            return s;
        }

        // Animation refs, repainted in place rather than torn down and rebuilt
        static readonly List<RectTransform> _viz = new List<RectTransform>();

        /// <summary>
        /// Brings the YouTube volume slider in line with the media volume,
        /// unless it is being dragged.
        /// </summary>
        public static void SyncVolume()
        {
            // The slider is left alone mid-drag so the user's movement is not overwritten.
            if (_ytSlider != null && !_ytSlider.Dragging) _ytSlider.Set(PhoneUI.MediaVolume);
        }

        /// <summary>
        /// Paints an icon sprite: the SPRITE supplies the shape, the Image
        /// supplies colour and size.
        /// </summary>
        static Image Icon(Transform parent, string icon, float size, Color c)
        {
            var img = UiKit.Img(parent, "Ic", c, false);
            img.sprite = UiKit.Cached($"icon_{icon}.png", true);
            var rt = img.rectTransform;
            // Anchoring at the centre with a square sizeDelta makes the icon a size-by-size square
            // in the middle of its parent.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            return img;
        }

        /// <summary>
        /// The current track's own cover art, or the branded radio tile while a
        /// track hasn't arrived yet.
        /// </summary>
        static void Cover(Transform parent, float size)
        {
            var frame = UiKit.Img(parent, "Frame", UiKit.Gold, false);
            UiKit.Size(frame.gameObject, size, size);
            // Inside a layout group the size from UiKit.Size is used; otherwise the frame is
            // stretched to fill its parent.
            if (parent.GetComponent<LayoutGroup>() == null) UiKit.Stretch(frame.rectTransform, 0, 0, 0, 0);
            var plate = UiKit.Img(frame.transform, "Bg", Color.Lerp(UiKit.Cell, UiKit.Gold, 0.12f), false);
            // A 3-pixel inset leaves the gold frame showing as a border around the plate.
            UiKit.Stretch(plate.rectTransform, 3, 3, 3, 3);

            // Both conditions are needed, since leaving the in-app player clears Now and _art
            // together.
            if (_art != null && Now != null)
            {
                // The mask clips the part of the enveloped cover that extends past the plate.
                plate.gameObject.AddComponent<RectMask2D>();
                var cov = UiKit.Rect("Cover", plate.transform).gameObject.AddComponent<RawImage>();
                cov.texture = _art; cov.raycastTarget = false;
                UiKit.Stretch(cov.rectTransform, 0, 0, 0, 0);
                // center-cropped and never stretched, so any art's aspect is right
                var fit = cov.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                // EnvelopeParent scales the image to cover the plate at its own aspect ratio, and
                // the mask crops the overflow. A 640x360 image gives about 1.78, so a square plate
                // shows its centre with the sides cut off. Max(1, height) prevents division by
                // zero.
                fit.aspectRatio = (float)_art.width / Mathf.Max(1, _art.height);
                return;
            }

            // Without art, a faint tiled overlay and a radio icon at half the cover size fill the
            // plate.
            var scan = UiKit.Img(plate.transform, "Scan", new Color(1, 1, 1, 0.05f), false);
            scan.sprite = UiKit.Cached("dlg_scan.png", true);
            scan.type = Image.Type.Tiled;
            UiKit.Stretch(scan.rectTransform, 0, 0, 0, 0);
            Icon(plate.transform, "radio", size * 0.5f, UiKit.Gold);
        }

        /// <summary>
        /// Big card, no chrome. The station bar names the source, the cover sits
        /// above the title, and the transport keys come below.
        /// </summary>
        public static void Build(RectTransform content, PhoneUI ui)
        {
            // These are cleared first so Animate never writes to widgets from an earlier build;
            // each is set again below only if this build creates it.
            ProgressBar = null; ProgressKnob = null; ProgressLeft = null;
            // The bar list is shared with LockCard, so whichever built most recently owns the
            // animated bars.
            _viz.Clear();
            _ytSlider = null;

            // On air + channel so it can't be mistaken for Spotify
            var st = UiKit.Img(content, "Station", Color.Lerp(UiKit.Screen, UiKit.Gold, 0.18f), false);
            var hsl = UiKit.HLayout(st.gameObject, 8, false);
            hsl.padding = new RectOffset(12, 12, 8, 8); hsl.childAlignment = TextAnchor.MiddleLeft;
            // Animate blinks this dot while playing; it is replaced on every Build.
            _onAirDot = UiKit.Img(st.transform, "OnAir", UiKit.Red, false);
            _onAirDot.sprite = UiKit.Circle();
            UiKit.Size(_onAirDot.gameObject, 12, 12, -1);
            var onair = UiKit.Text(st.transform, Now != null && Now.Playing ? "ON AIR" : "OFF AIR", 13, Now != null && Now.Playing ? UiKit.Red : UiKit.TextDim,
                TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            onair.characterSpacing = 3; UiKit.Size(onair.gameObject, 76, -1, -1);
            var radio = UiKit.Text(st.transform, "XENO RADIO", 13, UiKit.Gold, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            radio.characterSpacing = 4; UiKit.Size(radio.gameObject, -1, -1, 1);
            // The source label is added only when AppName yields a non-empty name.
            var src = Now != null ? AppName(Now.App) : "";
            if (src.Length > 0)
                UiKit.Size(UiKit.Text(st.transform, src.ToUpper(), 11, UiKit.TextDim, TextAlignmentOptions.MidlineRight, FontStyles.Bold).gameObject, 90, -1, -1);

            // ── YouTube ────────────────────────────────────────────────
            // One button opens or closes the YouTube panel.
            var yrow = Apps.Row(content, 6);
            var yt = UiKit.Img(yrow, "YouTube", XTubeApp.PanelOpen ? UiKit.Red : Color.Lerp(UiKit.Cell, UiKit.Red, 0.35f), true);
            UiKit.Size(yt.gameObject, -1, 34, 1);
            UiKit.Stretch(UiKit.Text(yt.transform, XTubeApp.PanelOpen ? "CLOSE YOUTUBE" : "YOUTUBE  ·  SEARCH OR PASTE A LINK",
                12, Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            // Toggles the panel and rebuilds at once so the label and panel follow.
            UiKit.MakeButton(yt.gameObject, yt, () => { XTubeApp.PanelOpen = !XTubeApp.PanelOpen; ui.RefreshNow(); });
            // …and a path back to the PC whenever YouTube is the one playing
            if (XTubeApp.Active)
            {
                var pcb = UiKit.Img(yrow, "PC", UiKit.Cell, true);
                UiKit.Size(pcb.gameObject, 92, 34);
                UiKit.Stretch(UiKit.Text(pcb.transform, "PC AUDIO", 11, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
                // Calls XTubeApp.StopAll and rebuilds. Once XTubeApp.Active is false, PumpYouTube
                // clears Now and the helper's next line fills it again.
                UiKit.MakeButton(pcb.gameObject, pcb, () => { XTubeApp.StopAll(); ui.RefreshNow(); });
            }
            if (XTubeApp.PanelOpen) XTubeApp.BuildPanel(content, ui);

            // The cover lives in its own fixed band, so titles of different
            // lengths don't resize it.
            var covRow = UiKit.Rect("CoverRow", content);
            UiKit.HLayout(covRow.gameObject, 0, false).childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(covRow.gameObject, -1, 236); // 228 cover + breathing room
            Cover(covRow, 228);
            // With no title, the screen shows an invitation instead of track text, plus the
            // media-keys note when the helper has failed.
            if (Now == null || string.IsNullOrEmpty(Now.Title))
            {
                var invite = UiKit.Text(content, "TUNE IN", 24, UiKit.Accent, TextAlignmentOptions.Center, FontStyles.Bold);
                invite.characterSpacing = 5;
                UiKit.Text(content, $"<color={UiKit.DimHex}>Start a song or playlist on your PC (Spotify, YouTube, any player). XENO Radio picks it up.</color>", 13, UiKit.TextMain, TextAlignmentOptions.Center);
                if (HelperFailed || !Plugin.RadioSongInfo.Value)
                    UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Song info isn't available on this PC; the buttons still work like media keys.</color></size>", 12, UiKit.TextMain, TextAlignmentOptions.Center);
            }
            else
            {
                // the title wraps rather than overflowing
                var big = UiKit.Text(content, Now.Title, 22, UiKit.Accent, TextAlignmentOptions.Center, FontStyles.Bold);
                big.enableWordWrapping = true;
                // A single space keeps the artist line's height when there is no artist.
                var artist = UiKit.Text(content, string.IsNullOrEmpty(Now.Artist) ? " " : Now.Artist.ToUpper(), 13, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
                artist.characterSpacing = 2;
                if (!string.IsNullOrEmpty(Now.Album))
                    UiKit.Text(content, Now.Album, 12, UiKit.TextDim, TextAlignmentOptions.Center);
            }

            /* visualizer: 28 bars, moved in Animate; they settle to a gentle
             * breath when nothing is playing.
             */
            var viz = UiKit.Rect("Visualizer", content);
            UiKit.Size(viz.gameObject, -1, 46);
            // Spread over the row: bar i starts at i/27 × 0.985 and is 0.024 of the row wide, so
            // bar 0 spans 0–0.024. Its colour mixes by |t−0.5|×2, so the ends are Accent and the
            // middle is Gold.
            for (int i = 0; i < 28; i++)
            {
                float t = i / 27f;
                var bar = UiKit.Img(viz, "B", Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(t - 0.5f) * 2f), false);
                var rt = bar.rectTransform;
                rt.anchorMin = new Vector2(t * 0.985f, 0); rt.anchorMax = new Vector2(t * 0.985f + 0.024f, 0);
                // The bottom pivot makes bars grow upward from 3 pixels as Animate changes their
                // height.
                rt.pivot = new Vector2(0, 0); rt.sizeDelta = new Vector2(0, 3); rt.anchoredPosition = Vector2.zero;
                _viz.Add(rt);
            }

            // Needs a duration over one second, so a zero or missing duration never divides below.
            if (Now != null && Now.Dur > 1f)
            {
                var track = UiKit.Img(content, "Track", UiKit.Track, false);
                UiKit.Size(track.gameObject, -1, 6);
                ProgressBar = UiKit.Img(track.transform, "Fill", UiKit.Gold, false);
                var rt = ProgressBar.rectTransform;
                // The fill's right edge is the played fraction. Since Dur is positive here,
                // Position() caps at Dur and the fraction stays at or below 1.
                rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(Position() / Now.Dur, 1);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                // knob: the same circle as the slider handles
                ProgressKnob = UiKit.Img(track.transform, "Knob", UiKit.Accent, false);
                ProgressKnob.sprite = UiKit.Circle();
                var kr = ProgressKnob.rectTransform;
                kr.anchorMax = kr.anchorMin = new Vector2(Position() / Now.Dur, 0.5f);
                kr.sizeDelta = new Vector2(14, 14);
                var timeRow = Apps.Row(content, 4);
                ProgressLeft = UiKit.Text(timeRow, Clock(Position()), 12, UiKit.TextDim, TextAlignmentOptions.MidlineLeft);
                UiKit.Size(ProgressLeft.gameObject, -1, -1, 1);
                UiKit.Text(timeRow, Clock(Now.Dur), 12, UiKit.TextDim, TextAlignmentOptions.MidlineRight);
            }

            /* ── controls, as raised keys ── */
            var row = UiKit.Rect("Transport", content);
            UiKit.HLayout(row.gameObject, 10, false).childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(row.gameObject, -1, 76);
            Key(row, "c_prev", 62, false, Prev);
            // The icon reflects the state at build time; Key rebuilds after each press, so it
            // flips right away.
            Key(row, Now != null && Now.Playing ? "c_pause" : "c_play", 76, true, PlayPause);
            Key(row, "c_next", 62, false, Next);

            // ── FILTER ─────────────────────────────────────────────────
            // While YouTube plays: its volume slider and the audio filter presets.
            if (XTubeApp.Active)
            {
                var vrow = Apps.Row(content, 8);
                var vic = UiKit.Rect("VolIcon", vrow);
                UiKit.Size(vic.gameObject, 28, 28);
                Icon(vic, "c_vol", 26, UiKit.TextDim);
                // Slider moves write the config value and apply the gain immediately.
                _ytSlider = Slider.Make(vrow, PhoneUI.MediaVolume, UiKit.Gold, v =>
                {
                    Plugin.MediaVolume.Value = v;
                    XTubeApp.SetGainNow();
                });
                Apps.Section(content, "FILTER", Apps.SecPurple,
                    XTubeApp.FxIndex == 0 ? "off" : XTubeApp.Fx.Name.ToLowerInvariant());
                var fp = Apps.Card(content, null, Apps.SecPurple);
                // two to a row
                for (int i = 0; i < Lofi.Presets.Length; i += 2)
                {
                    var r = Apps.Row(fp, 6);
                    for (int j = i; j < Math.Min(i + 2, Lofi.Presets.Length); j++)
                    {
                        // The for-loop variable j is a single variable shared across iterations.
                        // The per-iteration copy keeps each button's callback bound to its own
                        // preset.
                        int idx = j;
                        bool cur = idx == XTubeApp.FxIndex;
                        var fb = UiKit.Img(r, "FxOpt", cur ? Apps.SecPurple : UiKit.Cell, true);
                        UiKit.Size(fb.gameObject, -1, 32, 1);
                        UiKit.Stretch(UiKit.Text(fb.transform, (cur ? "> " : "") + Lofi.Presets[idx].Name, 11,
                            cur ? UiKit.Ink : UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
                        UiKit.MakeButton(fb.gameObject, fb, () => { XTubeApp.SetFilter(idx); ui.RefreshNow(); });
                    }
                }
                if (XTubeApp.FxIndex != 0)
                    UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>{XTubeApp.Fx.Name}: {XTubeApp.Fx.Blurb}</color></size>", 11, UiKit.TextMain, TextAlignmentOptions.Center);
                UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Playing from YouTube · keeps going with the phone away.</color></size>", 11, UiKit.TextMain, TextAlignmentOptions.Center);
                // Returns early: the PC volume row and PC hint do not apply while the in-app
                // player is the source.
                return;
            }

            // Shown only once a volume reading exists, that is, when it is not -1.
            if (Now != null && _volume >= 0)
            {
                // A segmented volume bar: each segment is also a direct set-point,
                // besides the minus and plus keys.
                var vrow = UiKit.Rect("Volume", content);
                var vhl = UiKit.HLayout(vrow.gameObject, 4, false);
                vhl.childAlignment = TextAnchor.MiddleCenter;
                UiKit.Size(vrow.gameObject, -1, 34);
                var si = UiKit.Rect("VolIcon", vrow);
                UiKit.Size(si.gameObject, 28, 28);
                Icon(si, "c_vol", 26, UiKit.TextDim);
                var dn = UiKit.Img(vrow, "VolDown", UiKit.Cell, true);
                UiKit.Size(dn.gameObject, 30, 28);
                UiKit.Stretch(UiKit.Text(dn.transform, "-", 20, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
                // Steps of 10 in either direction, clamped by SetVolume.
                UiKit.MakeButton(dn.gameObject, dn, () => { SetVolume(_volume - 10); ui.RefreshNow(); });
                for (int i = 1; i <= 10; i++)
                {
                    int level = i * 10;
                    // A segment lights when the volume is at least its level minus 5, which rounds
                    // to the nearest ten. Volume 47 lights segments 10 through 50, because 50−5 ≤
                    // 47. Heights grow from 10 to 28 pixels.
                    var seg = UiKit.Img(vrow, "Seg", _volume >= level - 5 ? Color.Lerp(UiKit.Gold, UiKit.Accent, i / 10f) : UiKit.Track, true);
                    UiKit.Size(seg.gameObject, -1, 8 + i * 2, 1);
                    // level is declared inside the loop body, so each segment's callback keeps its
                    // own value.
                    UiKit.MakeButton(seg.gameObject, seg, () => { SetVolume(level); ui.RefreshNow(); });
                }
                var up = UiKit.Img(vrow, "VolUp", UiKit.Cell, true);
                UiKit.Size(up.gameObject, 30, 28);
                UiKit.Stretch(UiKit.Text(up.transform, "+", 20, UiKit.Gold, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0, 0, 0, 0);
                UiKit.MakeButton(up.gameObject, up, () => { SetVolume(_volume + 10); ui.RefreshNow(); });
                UiKit.Size(UiKit.Text(vrow, $"{_volume}%", 12, UiKit.TextDim, TextAlignmentOptions.MidlineRight).gameObject, 38, -1, -1);
            }

            UiKit.Text(content, $"<size=85%><color={UiKit.DimHex}>Pick a song or playlist on your PC; XENO Radio controls whatever is playing.</color></size>", 12, UiKit.TextMain, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// One transport key: a tile with the glyph over a soft shadow. Ink on
        /// gold for the main key, gold on the others.
        /// </summary>
        static void Key(Transform row, string icon, float size, bool main, Action a)
        {
            var holder = UiKit.Rect("Key", row);
            UiKit.Size(holder.gameObject, size, size);
            var tile = UiKit.Img(holder, "Tile", main ? UiKit.Gold : Color.Lerp(UiKit.Cell, UiKit.Gold, 0.15f), true);
            tile.sprite = UiKit.Cached("icon_tile.png");
            UiKit.Stretch(tile.rectTransform, 0, 0, 0, 0);
            // The first icon is drawn in half-transparent black, offset by (2, −2), and sits
            // behind the second, giving the glyph a drop shadow.
            Icon(tile.transform, icon, size * 0.5f, new Color(0, 0, 0, 0.5f)).rectTransform.anchoredPosition = new Vector2(2, -2);
            Icon(tile.transform, icon, size * 0.5f, main ? UiKit.Ink : UiKit.Gold);
            // After the action the phone is rebuilt if an instance exists, so play/pause and
            // labels update.
            UiKit.MakeButton(tile.gameObject, tile, () => { a(); PhoneUI.Instance?.RefreshNow(); });
        }

        static Image _onAirDot;

        /// <summary>
        /// Per-frame motion: idle it breathes, playing it dances, and it TICKS
        /// without ever rebuilding the row.
        /// </summary>
        public static void Animate()
        {
            // A tick that throws, for example on a destroyed slider, drops the reference so it is
            // not retried.
            try { _ytSlider?.Tick(); } catch { _ytSlider = null; }
            float t = Time.unscaledTime;
            bool playing = Now != null && Now.Playing;
            // The measured level is boosted by 1.6 and clamped, so 0.5 becomes 0.8 and anything
            // from 0.625 up becomes 1.
            float lvl = Mathf.Clamp01(Level * 1.6f);
            for (int i = 0; i < _viz.Count; i++)
            {
                var b = _viz[i];
                if (b == null) continue;
                float target;
                if (playing)
                {
                    // each bar rides its own noise curve and the middle ones
                    // ride bigger, so it reads as music rather than a level meter.
                    // The measured level scales the motion.
                    float bar = 0.35f + 0.65f * Mathf.PerlinNoise(i * 0.55f, t * 6f);
                    // The envelope is 1 at the centre and falls toward the ends. With 28 bars the
                    // outer bars get 1 − 13.5/28 × 0.6, about 0.71.
                    float envelope = 1f - Mathf.Abs(i - (_viz.Count - 1) / 2f) / _viz.Count * 0.6f;
                    // With no measured level, a synthetic swing between 0.2 and 0.5 drives the
                    // bars.
                    float drive = lvl > 0.01f ? lvl : (0.35f + 0.15f * Mathf.Sin(t * 3f));
                    // Heights range from 3 to 46 pixels. For example, level 0.8, noise 0.9 and
                    // envelope 1 give 0.936, so the bar is about 43.2 pixels.
                    target = 3f + 43f * Mathf.Clamp01(drive * bar * envelope * 1.3f);
                }
                else
                    target = 3f + 1.5f * Mathf.Sin(t * 1.5f + i * 0.4f) + 1.5f; // gentle breath
                // Each frame the bar moves 35% of the way to its target, which smooths the motion.
                b.sizeDelta = new Vector2(0, Mathf.Lerp(b.sizeDelta.y, target, 0.35f));
            }

            if (_onAirDot != null)
            {
                // Over a 1.2 s cycle the dot is bright for 0.7 s and dim for 0.5 s while playing,
                // and stays dim otherwise.
                try { _onAirDot.color = playing && Mathf.Repeat(t, 1.2f) < 0.7f ? UiKit.Red : new Color(UiKit.Red.r, UiKit.Red.g, UiKit.Red.b, 0.25f); }
                catch { _onAirDot = null; }
            }

            // Track progress is updated in place too
            if (Now == null || Now.Dur <= 1f) return;
            try
            {
                float pos = Position();
                // The played fraction is clamped to 0–1 before it positions the fill and knob.
                float f = Mathf.Clamp01(pos / Now.Dur);
                if (ProgressBar != null) ProgressBar.rectTransform.anchorMax = new Vector2(f, 1);
                if (ProgressKnob != null) { var kr = ProgressKnob.rectTransform; kr.anchorMin = kr.anchorMax = new Vector2(f, 0.5f); }
                if (ProgressLeft != null) ProgressLeft.text = Clock(pos);
            }
            catch { ProgressBar = null; ProgressLeft = null; ProgressKnob = null; }
        }

        /// <summary>
        /// Now playing as it appears on the lock screen, with its own transport
        /// keys.
        /// </summary>
        public static void LockCard(RectTransform content)
        {
            // Nothing is drawn without a title.
            if (Now == null || string.IsNullOrEmpty(Now.Title)) return;
            // Takes over the shared bar list, so the app screen's bars stop animating until Build
            // runs again.
            _viz.Clear();

            var card = UiKit.Img(content, "Radio", new Color(0, 0, 0, 0.66f), false);
            UiKit.VLayout(card.gameObject, 10, 10, 8, 10, 6);
            // gold edge on the left side, so it reads as a card and not a
            // flat rectangle
            var stripe = UiKit.Img(card.transform, "Stripe", UiKit.Gold, false);
            var sr = stripe.rectTransform;
            sr.anchorMin = new Vector2(0, 0); sr.anchorMax = new Vector2(0, 1);
            sr.pivot = new Vector2(0, 0.5f); sr.sizeDelta = new Vector2(4, 0);
            // ignoreLayout lets the anchors pin the stripe to the left edge instead of the card's
            // vertical layout placing it.
            stripe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // Cover + text column (state / station, title, artist and source).
            var topRow = Apps.Row(card.rectTransform, 10);
            var lockArt = UiKit.Rect("Art", topRow);
            UiKit.Size(lockArt.gameObject, 56, 56);
            Cover(lockArt, 56);
            var textCol = UiKit.Rect("T", topRow);
            UiKit.VLayout(textCol.gameObject, 0, 0, 0, 0, 1);
            UiKit.Size(textCol.gameObject, -1, -1, 1);

            var state = UiKit.Text(textCol, $"<color={UiKit.RedHex}>{(Now.Playing ? "ON AIR" : "PAUSED")}</color>  <color={UiKit.GoldHex}>XENO RADIO</color>", 10,
                UiKit.TextDim, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            state.characterSpacing = 2;
            UiKit.Text(textCol, Now.Title, 15, UiKit.Accent, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            UiKit.Text(textCol, $"{Now.Artist}  <color={UiKit.DimHex}>{AppName(Now.App)}</color>", 12, UiKit.TextMain, TextAlignmentOptions.MidlineLeft);

            // moving strip, gold->accent like the app's visualizer
            var viz = UiKit.Rect("Viz", card.transform);
            UiKit.Size(viz.gameObject, -1, 18);
            // 36 narrower bars, each 0.018 of the strip wide, using the same spacing and colour
            // rule as the app visualizer.
            for (int i = 0; i < 36; i++)
            {
                float t = i / 35f;
                var bar = UiKit.Img(viz, "B", Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(t - 0.5f) * 2f), false);
                var rt = bar.rectTransform;
                rt.anchorMin = new Vector2(t * 0.985f, 0); rt.anchorMax = new Vector2(t * 0.985f + 0.018f, 0);
                rt.pivot = new Vector2(0, 0); rt.sizeDelta = new Vector2(0, 2);
                _viz.Add(rt);
            }

            var row = UiKit.Rect("C", card.transform);
            UiKit.HLayout(row.gameObject, 10, false).childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(row.gameObject, -1, 50);
            Key(row, "c_prev", 44, false, Prev);
            // The play/pause icon is chosen from the state when the card is built, and Key's
            // rebuild after a press refreshes it.
            Key(row, Now.Playing ? "c_pause" : "c_play", 50, true, PlayPause);
            Key(row, "c_next", 44, false, Next);
        }
    }
}
