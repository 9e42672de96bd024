using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using System.Text.Json;

namespace NivalisPhone;

/// <summary>
/// XENO RADIO: shows and controls whatever Windows reports as playing. A PowerShell helper reads the system media session
/// and streams it back as JSON lines; the buttons fall back to media keys when the helper is not available.
/// </summary>
internal static class Music
{
    private static int _volume = -1;
    private static readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> _main = new();

    /// <summary>Bumps when the info changes, so the card rebuilds itself.</summary>
    public static int Version;
    public static Track Now;
    public static bool HelperOk;
    public static bool HelperFailed;

    private static Texture2D _art;
    private static string _artKey;
    private static bool _artLogged;

    /// <summary>Live loudness of the app, 0..1.</summary>
    public static volatile float Level;
    private static volatile bool _meterWanted;
    private static System.Threading.Thread _meterThread;
    private static volatile string _meterApp;

    private static Process _proc;
    private static float _startAt;
    private static float _volAt;
    private readonly static System.Collections.Generic.List<RectTransform> _viz = new();

    public class Track
    {
        public string App, Title, Artist, Album;
        /// <summary>Where PlaybackInfo says it is: Playing, Paused, Stopped.</summary>
        public bool Playing;
        public float Pos, Dur;
        /// <summary>When Pos was measured, so the clock can keep going between readings.</summary>
        public float At;
    }

    private const string Script = @"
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

    // ---- Starting it ------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>
    /// Starts, once, a background thread that samples the peak level of the playing app's audio sessions while
    /// the meter is wanted, and idles at zero otherwise.
    /// </summary>
    private static void EnsureMeter(bool wanted)
    {
        _meterWanted = wanted;
        // The app is part of the key, so the meter follows whichever app is playing now.
        var app = Now?.App;
        _meterApp = app;
        if (!wanted || _meterThread != null) return;

        _meterThread = new System.Threading.Thread(() =>
        {
            System.Collections.Generic.List<object> cache = null;
            var until = System.DateTime.MinValue;
            string cachedApp = null;
            while (true)
            {
                try
                {
                    if (!_meterWanted) { Level = 0f; System.Threading.Thread.Sleep(250); continue; }
                    // Enumerating the sessions is a COM call, so the meters are cached for a few seconds
                    // or until the app changes.
                    if (cache == null || System.DateTime.UtcNow > until || cachedApp != _meterApp)
                    {
                        cachedApp = _meterApp;
                        cache = AppVolume.Meters(cachedApp);
                        until = System.DateTime.UtcNow.AddSeconds(3);
                    }
                    float top = 0f;
                    foreach (var meter in cache)
                        top = System.Math.Max(top, AppVolume.Peak(meter));
                    Level = top;
                }
                catch { cache = null; Level = 0f; }
                // About 30 readings a second.
                System.Threading.Thread.Sleep(33);
            }
        })
        { IsBackground = true, Name = "NivalisPhoneMeter" };
        _meterThread.SetApartmentState(System.Threading.ApartmentState.MTA);
        _meterThread.Start();
    }

    // The card's moving bits, set while it is on screen so Animate can drive them
    // without the phone rebuilding the whole page.
    public static Image ProgressBar, ProgressKnob;
    public static TMPro.TextMeshProUGUI ProgressLeft;
    private static Image _onAirDot;

    private static void Main(System.Action a) { _main.Enqueue(a); }

    public static int Volume => _volume;

    private static void StartHelper()
    {
        if (!Plugin.RadioSongInfo.Value)
        {
            if (_proc != null) Shutdown();
            return;
        }
        if (_proc != null || HelperFailed || Time.unscaledTime < _startAt) return;
        _startAt = Time.unscaledTime + 20f;
        try
        {
            // Clean up a leftover script file in the config folder; the script is now passed on the command line.
            try
            {
                var old = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.zenrobex.nivalisphone.media.ps1");
                if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
            }
            catch { }

            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add(Script.Replace("\r", "")); // LF only: a stray CR at the end of the script line breaks PowerShell

            var p = Process.Start(psi);
            if (p == null) { HelperFailed = true; return; }
            _proc = p;
            int errs = 0;
            p.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data) && errs++ < 5) Plugin.L.LogWarning("[music] helper: " + e.Data);
            };
            p.BeginErrorReadLine();
            new System.Threading.Thread(() => ReadLoop(p)) { IsBackground = true, Name = "NivalisPhoneMedia" }.Start();
            Plugin.L.LogInfo("[music] now-playing helper started");
        }
        catch (System.Exception ex)
        {
            HelperFailed = true;
            Plugin.L.LogWarning("[music] helper failed, using media keys only: " + ex.Message);
        }
    }

    private static void ReadLoop(Process p)
    {
        try
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
                Handle(line);
        }
        catch { }
        Main(() => { if (_proc == p) { _proc = null; HelperOk = false; Version++; } });
    }

    private static void Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var t = S(root, "t");
            if (t == "ready") { Main(() => { HelperOk = true; Version++; Plugin.L.LogInfo("[music] reading Windows now-playing info"); }); return; }
            if (t == "err") { Main(() => { HelperFailed = true; Version++; Plugin.L.LogWarning("[music] Windows media info unavailable; media keys only"); }); return; }
            if (t == "dbg") { var m = S(root, "msg"); Main(() => Plugin.L.LogWarning("[music] helper: " + m)); return; }
            if (t != "np") return;

            var has = root.TryGetProperty("has", out var hv) && hv.ValueKind == JsonValueKind.True;
            Track tr = null;
            if (has)
            {
                tr = new Track
                {
                    App = S(root, "app"), Title = S(root, "title"), Artist = S(root, "artist"), Album = S(root, "album"),
                    Playing = S(root, "status") == "Playing",
                    Pos = F(root, "pos"), Dur = F(root, "dur")
                };
            }
            byte[] art = null;
            var artKey = S(root, "artkey");
            var b64 = S(root, "art");
            if (!string.IsNullOrEmpty(b64))
            {
                try { art = System.Convert.FromBase64String(b64); } catch { }
            }
            Main(() =>
            {
                // A new song, a play/pause change or new cover art rebuild the card; the clock alone does not.
                bool rebuild = Now == null || tr == null || Now.Title != tr.Title || Now.Playing != tr.Playing || Now.Artist != tr.Artist;
                if (tr != null) tr.At = Time.unscaledTime;
                Now = tr;
                if (art != null)
                {
                    if (_art == null)
                    {
                        _art = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        _art.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    var ok = ImageConversion.LoadImage(_art, art);
                    _artKey = artKey;
                    rebuild = true;
                    if (!_artLogged)
                    {
                        _artLogged = true;
                        Plugin.L.LogInfo($"[music] cover art {(ok ? "loaded" : "failed to decode")} ({art.Length} bytes)");
                    }
                }
                HelperOk = true;
                if (rebuild) Version++;
            });
        }
        catch { }
    }

    private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static float F(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : 0f;

    public static void Shutdown()
    {
        try
        {
            if (_proc != null && !_proc.HasExited)
            {
                _proc.StandardInput.Close();
                _proc.Kill();
            }
        }
        catch { }
        _proc = null;
    }

    /// <summary>Called from Update on the main thread.</summary>
    public static void Pump(bool appOpen, bool lockOpen = false)
    {
        EnsureMeter((appOpen || lockOpen) && Now != null && Now.Playing);
        while (_main.TryDequeue(out var a))
        {
            try { a(); } catch (System.Exception e) { Plugin.L.LogWarning("Music: " + e.Message); }
        }
        StartHelper();

        if (appOpen && Now != null && Time.unscaledTime > _volAt)
        {
            _volAt = Time.unscaledTime + 3f;
            // Reading the mixer enumerates audio sessions, a COM call, so it runs off the main thread
            // and the result comes back through the queue.
            System.Threading.Tasks.Task.Run(() =>
            {
                var actual = AppVolume.Get(Now?.App);
                Main(() => { if (actual != _volume) { _volume = actual; Version++; } });
            });
        }
    }

    private static void Send(string cmd, byte key)
    {
        bool sent = false;
        try
        {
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

    public static void PlayPause() { if (Now != null) { Now.Pos = Position(); Now.At = Time.unscaledTime; Now.Playing = !Now.Playing; Version++; } Send("toggle", 0xB3); }
    public static void Next() => Send("next", 0xB0);
    public static void Prev() => Send("prev", 0xB1);

    public static void SetVolume(int v)
    {
        v = Mathf.Clamp(v, 0, 100);
        _volume = v;
        Version++;
        var app = Now?.App;
        System.Threading.Tasks.Task.Run(() =>
        {
            if (!AppVolume.Set(app, v / 100f))
                Main(() => Notify.Push("MUSIC", "VOLUME", "Couldn't find that app in the Windows mixer", UiKit.Red));
        });
    }

    private static void MediaKey(byte vk)
    {
        try { keybd_event(vk, 0, 0, System.UIntPtr.Zero); keybd_event(vk, 0, 2, System.UIntPtr.Zero); } catch { }
    }

    public static float Position()
    {
        if (Now == null) return 0f;
        var p = Now.Pos + (Now.Playing ? Time.unscaledTime - Now.At : 0f);
        return Now.Dur > 0f ? Mathf.Min(p, Now.Dur) : p;
    }

    private static string Clock(float s)
    {
        int v = Mathf.Max(0, (int)s);
        return $"{v / 60}:{v % 60:00}";
    }

    public static string AppName(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        var low = id.ToLowerInvariant();
        if (low.Contains("spotify")) return "Spotify";
        if (low.Contains("chrome")) return "Chrome";
        if (low.Contains("msedge") || low.Contains("edge")) return "Edge";
        if (low.Contains("firefox")) return "Firefox";
        if (low.Contains("opera")) return "Opera";
        if (low.Contains("applemusic") || low.Contains("itunes")) return "Apple Music";
        if (low.Contains("zune") || low.Contains("media")) return "Media Player";
        // Packaged apps arrive as Publisher.Name_hash!App; the part before the ! is all a person can read.
        var n = id.Split('!')[0];
        n = n.Replace(".exe", "");
        int dot = n.LastIndexOf('.');
        if (dot >= 0 && dot < n.Length - 1) n = n[(dot + 1)..];
        return n;
    }

    private static Image Icon(Transform parent, string icon, float size, Color c)
    {
        var img = UiKit.Img(parent, "Ic", c);
        img.sprite = UiKit.Cached("icon_" + icon + ".png", true);
        var rt = img.rectTransform;
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        return img;
    }

    /// <summary>
    /// The cover art in a gold frame, or a scanline placeholder with the radio icon when there is none. Outside a
    /// layout group the frame stretches over its parent.
    /// </summary>
    private static void Cover(Transform parent, float size)
    {
        var box = UiKit.Img(parent, "Frame", UiKit.Gold);
        UiKit.Size(box.gameObject, size, size);
        if (parent.GetComponent<LayoutGroup>() == null) UiKit.Stretch(box.rectTransform, 0, 0, 0, 0);
        var deck = UiKit.Img(box.transform, "Bg", Color.Lerp(UiKit.Cell, UiKit.Gold, 0.12f));
        UiKit.Stretch(deck.rectTransform, 3, 3, 3, 3);

        if (_art != null && Now != null)
        {
            deck.gameObject.AddComponent<RectMask2D>();
            var raw = UiKit.Rect("Cover", deck.transform).gameObject.AddComponent<RawImage>();
            raw.texture = _art;
            raw.raycastTarget = false;
            UiKit.Stretch(raw.rectTransform, 0, 0, 0, 0);
            // Fill the slot; the mask trims whatever spills over.
            var fit = raw.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = (float)_art.width / Mathf.Max(1, _art.height);
        }
        else
        {
            // No cover: faint scanlines with the radio icon in the middle.
            var scan = UiKit.Img(deck.transform, "Scan", new Color(1f, 1f, 1f, 0.05f));
            scan.sprite = UiKit.Cached("dlg_scan.png", true);
            scan.type = Image.Type.Tiled;
            UiKit.Stretch(scan.rectTransform, 0, 0, 0, 0);
            Icon(deck.transform, "radio", size * 0.5f, UiKit.Gold);
        }
    }

    public static void Build(RectTransform content, PhoneUI ui)
    {
        ProgressBar = null; ProgressKnob = null; ProgressLeft = null;
        _viz.Clear();

        // Station header: on-air light, station name and the app the sound comes from
        var banner = UiKit.Img(content, "Station", Color.Lerp(UiKit.Screen, UiKit.Gold, 0.18f));
        var bannerLayout = UiKit.HLayout(banner.gameObject, 8);
        bannerLayout.padding = new RectOffset(12, 12, 8, 8);
        bannerLayout.childAlignment = TextAnchor.MiddleLeft;
        _onAirDot = UiKit.Img(banner.transform, "OnAir", UiKit.Red); _onAirDot.sprite = UiKit.Circle();
        UiKit.Size(_onAirDot.gameObject, 12, 12);
        var onAir = UiKit.Text(banner.transform, Now != null && Now.Playing ? "ON AIR" : "OFF AIR", 13, Now != null && Now.Playing ? UiKit.Red : UiKit.TextDim, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
        onAir.characterSpacing = 3; UiKit.Size(onAir.gameObject, width: 76);
        var station = UiKit.Text(banner.transform, "XENO RADIO", 13, UiKit.Gold, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
        station.characterSpacing = 4; UiKit.Size(station.gameObject, flex: 1);
        var appLabel = Now != null ? AppName(Now.App) : "";
        if (appLabel.Length > 0)
        {
            var a = UiKit.Text(banner.transform, appLabel.ToUpper(), 11, UiKit.TextDim, TMPro.TextAlignmentOptions.Right, TMPro.FontStyles.Bold);
            UiKit.Size(a.gameObject, width: 90);
        }

        // Cover
        var coverRow = UiKit.Rect("CoverRow", content);
        var ct = UiKit.HLayout(coverRow.gameObject);
        ct.childAlignment = TextAnchor.MiddleCenter;
        UiKit.Size(coverRow.gameObject, height: 236);
        Cover(coverRow, 228);

        // Title and artist
        if (Now == null || string.IsNullOrEmpty(Now.Title))
        {
            var sub = UiKit.Text(content, "TUNE IN", 24, UiKit.Accent, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
            sub.characterSpacing = 5;
            UiKit.Text(content, "<color=" + UiKit.DimHex + ">Start a song or playlist on your PC (Spotify, YouTube, any player). XENO Radio picks it up.</color>", 13, UiKit.TextMain, TMPro.TextAlignmentOptions.Center);
            if (HelperFailed)
                UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Song info isn't available on this PC; the buttons still work like media keys.</color></size>", 12, UiKit.TextMain, TMPro.TextAlignmentOptions.Center);
        }
        else
        {
            var title = UiKit.Text(content, Now.Title, 22, UiKit.Accent, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
            title.enableWordWrapping = true;
            var artist = UiKit.Text(content, string.IsNullOrEmpty(Now.Artist) ? " " : Now.Artist.ToUpper(), 13, UiKit.TextMain, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
            artist.characterSpacing = 2;
            if (!string.IsNullOrEmpty(Now.Album))
                UiKit.Text(content, Now.Album, 12, UiKit.TextDim, TMPro.TextAlignmentOptions.Center);
        }

        // Bouncing bars; Animate drives their height
        var viz = UiKit.Rect("Visualizer", content);
        UiKit.Size(viz.gameObject, height: 46);
        for (int i = 0; i < 28; i++)
        {
            float t = i / 27f;
            var bar = UiKit.Img(viz, "B", Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(t - 0.5f) * 2f));
            var r = bar.rectTransform;
            r.anchorMin = new Vector2(t * 0.985f, 0); r.anchorMax = new Vector2(t * 0.985f + 0.024f, 0);
            r.pivot = new Vector2(0, 0);
            r.sizeDelta = new Vector2(0, 3); r.anchoredPosition = Vector2.zero;
            _viz.Add(r);
        }

        // Progress bar with the clock at both ends
        if (Now != null && Now.Dur > 1f)
        {
            var track = UiKit.Img(content, "Track", UiKit.Track);
            UiKit.Size(track.gameObject, height: 6);
            ProgressBar = UiKit.Img(track.transform, "Fill", UiKit.Gold);
            var fill = ProgressBar.rectTransform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(Position() / Now.Dur, 1);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            // A round pin on the line.
            ProgressKnob = UiKit.Img(track.transform, "Knob", UiKit.Accent); ProgressKnob.sprite = UiKit.Circle();
            var pin = ProgressKnob.rectTransform;
            pin.anchorMin = pin.anchorMax = new Vector2(Position() / Now.Dur, 0.5f);
            pin.sizeDelta = new Vector2(14, 14);
            var times = Apps.Row(content, 4);
            ProgressLeft = UiKit.Text(times, Clock(Position()), 12, UiKit.TextDim, TMPro.TextAlignmentOptions.Left);
            UiKit.Size(ProgressLeft.gameObject, flex: 1);
            UiKit.Text(times, Clock(Now.Dur), 12, UiKit.TextDim, TMPro.TextAlignmentOptions.Right);
        }

        // Transport: previous, play/pause, next
        var row = UiKit.Rect("Transport", content);
        var tr = UiKit.HLayout(row.gameObject, 10);
        tr.childAlignment = TextAnchor.MiddleCenter;
        UiKit.Size(row.gameObject, height: 76);
        Key(row, "c_prev", 62, false, () => Prev());
        Key(row, Now != null && Now.Playing ? "c_pause" : "c_play", 76, true, () => PlayPause());
        Key(row, "c_next", 62, false, () => Next());

        // Volume
        if (Now != null && _volume >= 0)
        {
            var volRow = UiKit.Rect("Volume", content);
            var vt = UiKit.HLayout(volRow.gameObject, 4);
            vt.childAlignment = TextAnchor.MiddleCenter;
            UiKit.Size(volRow.gameObject, height: 34);
            var speaker = UiKit.Rect("VolIcon", volRow);
            UiKit.Size(speaker.gameObject, 28, 28);
            Icon(speaker, "c_vol", 26, UiKit.TextDim);
            var down = UiKit.Img(volRow, "VolDown", UiKit.Cell, true);
            UiKit.Size(down.gameObject, 30, 28);
            UiKit.Stretch(UiKit.Text(down.transform, "-", 20, UiKit.Gold, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            UiKit.MakeButton(down.gameObject, down, () => { SetVolume(_volume - 10); ui.RefreshNow(); });
            for (int i = 1; i <= 10; i++)
            {
                int level = i * 10;
                var seg = UiKit.Img(volRow, "Seg", _volume >= level - 5 ? Color.Lerp(UiKit.Gold, UiKit.Accent, i / 10f) : UiKit.Track, true);
                UiKit.Size(seg.gameObject, flex: 1, height: 8 + i * 2);
                UiKit.MakeButton(seg.gameObject, seg, () => { SetVolume(level); ui.RefreshNow(); });
            }
            var up = UiKit.Img(volRow, "VolUp", UiKit.Cell, true);
            UiKit.Size(up.gameObject, 30, 28);
            UiKit.Stretch(UiKit.Text(up.transform, "+", 20, UiKit.Gold, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold).rectTransform, 0, 0, 0, 0);
            UiKit.MakeButton(up.gameObject, up, () => { SetVolume(_volume + 10); ui.RefreshNow(); });
            UiKit.Size(UiKit.Text(volRow, _volume + "%", 12, UiKit.TextDim, TMPro.TextAlignmentOptions.Right).gameObject, width: 38);
        }

        UiKit.Text(content, "<size=85%><color=" + UiKit.DimHex + ">Pick a song or playlist on your PC; XENO Radio controls whatever is playing.</color></size>", 12, UiKit.TextMain, TMPro.TextAlignmentOptions.Center);
    }

    private static void Key(Transform row, string icon, float size, bool main, System.Action a)
    {
        var b = UiKit.Rect("Key", row);
        UiKit.Size(b.gameObject, size, size);
        var cell = UiKit.Img(b, "Tile", main ? UiKit.Gold : Color.Lerp(UiKit.Cell, UiKit.Gold, 0.15f), true);
        cell.sprite = UiKit.Cached("icon_tile.png", false);
        UiKit.Stretch(cell.rectTransform, 0, 0, 0, 0);
        var off = Icon(cell.transform, icon, size * 0.5f, new Color(0, 0, 0, 0.5f));
        off.rectTransform.anchoredPosition = new Vector2(2, -2);
        Icon(cell.transform, icon, size * 0.5f, main ? UiKit.Ink : UiKit.Gold);
        UiKit.MakeButton(cell.gameObject, cell, () => { a(); PhoneUI.Instance?.RefreshNow(); });
    }

    /// <summary>Called while the card is on screen, so the bars and the clock move as the song keeps going.</summary>
    public static void Animate()
    {
        float t = Time.unscaledTime;
        bool playing = Now != null && Now.Playing;
        // Real loudness from the mixer when there is any; otherwise a sine wave stands in.
        float lvl = Mathf.Clamp01(Level * 1.6f);
        for (int i = 0; i < _viz.Count; i++)
        {
            var bar = _viz[i];
            if (bar == null) continue;
            float target;
            if (playing)
            {
                float v = 0.35f + 0.65f * Mathf.PerlinNoise(i * 0.55f, t * 6f);
                float mid = 1f - Mathf.Abs(i - (_viz.Count - 1) / 2f) / _viz.Count * 0.6f; // dips toward the ends
                float beat = lvl > 0.01f ? lvl : 0.35f + 0.15f * Mathf.Sin(t * 3f);
                target = 3f + 43f * Mathf.Clamp01(beat * v * mid * 1.3f);
            }
            else target = 3f + 1.5f * Mathf.Sin(t * 1.5f + i * 0.4f) + 1.5f;
            var s = bar.sizeDelta;
            bar.sizeDelta = new Vector2(0f, Mathf.Lerp(s.y, target, 0.35f));
        }
        if (_onAirDot != null)
        {
            try { _onAirDot.color = playing && Mathf.Repeat(t, 1.2f) < 0.7f ? UiKit.Red : new Color(UiKit.Red.r, UiKit.Red.g, UiKit.Red.b, 0.25f); }
            catch { _onAirDot = null; }
        }

        if (Now == null || Now.Dur <= 1f) return;
        try
        {
            float pos = Mathf.Clamp01(Position() / Now.Dur);
            if (ProgressBar != null) ProgressBar.rectTransform.anchorMax = new Vector2(pos, 1);
            if (ProgressKnob != null) { var r = ProgressKnob.rectTransform; r.anchorMin = r.anchorMax = new Vector2(pos, 0.5f); }
            if (ProgressLeft != null) ProgressLeft.text = Clock(Position());
        }
        catch { ProgressBar = null; ProgressLeft = null; ProgressKnob = null; }
    }

    /// <summary>The lock screen's version: the cover, title, artist, moving bars and the same transport, but not the volume.</summary>
    public static void LockCard(RectTransform content)
    {
        if (Now == null || string.IsNullOrEmpty(Now.Title)) return;
        _viz.Clear();
        // Half-transparent, so the wallpaper shows through.
        var card = UiKit.Img(content, "Radio", new Color(0, 0, 0, 0.66f));
        UiKit.VLayout(card.gameObject, 10, 10, 8, 10, 6);
        var stripe = UiKit.Img(card.transform, "Stripe", UiKit.Gold);
        var sr = stripe.rectTransform;
        sr.anchorMin = new Vector2(0, 0); sr.anchorMax = new Vector2(0, 1); sr.pivot = new Vector2(0, 0.5f); sr.sizeDelta = new Vector2(4, 0);
        stripe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        var row = Apps.Row(card.rectTransform, 10);
        var art = UiKit.Rect("Art", row);
        UiKit.Size(art.gameObject, 56, 56);
        Cover(art, 56);

        var words = UiKit.Rect("T", row);
        UiKit.VLayout(words.gameObject, gap: 1);
        UiKit.Size(words.gameObject, flex: 1);
        var on = UiKit.Text(words, ("<color=" + UiKit.RedHex + ">" + (Now.Playing ? "ON AIR" : "PAUSED") + "</color>  <color=" + UiKit.GoldHex + ">XENO RADIO</color>"), 10, UiKit.TextDim, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
        on.characterSpacing = 2;
        UiKit.Text(words, Now.Title, 15, UiKit.Accent, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
        UiKit.Text(words, Now.Artist + "  <color=" + UiKit.DimHex + ">" + AppName(Now.App) + "</color>", 12, UiKit.TextMain, TMPro.TextAlignmentOptions.Left);

        var viz = UiKit.Rect("Viz", card.transform);
        UiKit.Size(viz.gameObject, height: 18);
        for (int i = 0; i < 36; i++)
        {
            float t = i / 35f;
            var bar = UiKit.Img(viz, "B", Color.Lerp(UiKit.Gold, UiKit.Accent, Mathf.Abs(t - 0.5f) * 2f));
            var r = bar.rectTransform;
            r.anchorMin = new Vector2(t * 0.985f, 0); r.anchorMax = new Vector2(t * 0.985f + 0.018f, 0);
            r.pivot = new Vector2(0, 0);
            r.sizeDelta = new Vector2(0, 2);
            _viz.Add(r);
        }
        var c = UiKit.Rect("C", card.transform);
        var ct = UiKit.HLayout(c.gameObject, 10);
        ct.childAlignment = TextAnchor.MiddleCenter;
        UiKit.Size(c.gameObject, height: 50);
        Key(c, "c_prev", 44, false, () => Prev());
        Key(c, Now.Playing ? "c_pause" : "c_play", 50, true, () => PlayPause());
        Key(c, "c_next", 44, false, () => Next());
    }
}
