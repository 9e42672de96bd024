/*
 * The video side of the radio: finding videos, reading their links, and getting at their audio.
 * Search and stream resolution are handed to YoutubeExplode. The Media Foundation decoder reads
 * audio from a URL, so Relay serves the upstream bytes on 127.0.0.1 with a known length and
 * content type and answers range requests, fetching upstream in slices as the decoder asks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using YoutubeExplode;
using YoutubeExplode.Exceptions;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace NivalisPhone;

internal static class YouTube
{
    /// <summary>A search result, or a video being played. Length is the display duration ("3:45").</summary>
    public class Vid
    {
        public string Id, Title, Channel, Length;
    }

    /// <summary>
    /// What Resolve found for one video. Error is set instead of the URLs when the video can't be
    /// played; WaitMs is how long to hold off before the download starts. Lengths are in bytes.
    /// </summary>
    public class Stream
    {
        public string Id, Title, Channel, Error;
        public int WaitMs;
        public double Seconds;
        public string AudioUrl, AudioMime, MuxUrl, VideoUrl;
        public long AudioLen, MuxLen;
        public int VideoHeight;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly YoutubeClient Client = new(Http);

    /// <summary>The video id in a link (watch?v=, youtu.be/, shorts/, embed/, live/) or a bare id; null otherwise.</summary>
    public static string IdFrom(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return VideoId.TryParse(text.Trim())?.Value;
    }

    private static string Clock(TimeSpan? d)
    {
        if (d == null) return "LIVE";
        int t = (int)d.Value.TotalSeconds;
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}";
    }

    public static async Task<List<Vid>> Search(string query, int max = 20)
    {
        var list = new List<Vid>();
        await foreach (var v in Client.Search.GetVideosAsync(query))
        {
            list.Add(new Vid { Id = v.Id.Value, Title = v.Title, Channel = v.Author.ChannelTitle, Length = Clock(v.Duration) });
            if (list.Count >= max) break;
        }
        return list;
    }

    /// <summary>The medium thumbnail (320x180 JPEG) as bytes.</summary>
    public static Task<byte[]> Thumb(string id) => Http.GetByteArrayAsync($"https://i.ytimg.com/vi/{id}/mqdefault.jpg");

    /// <summary>
    /// Audio-only in MP4 is preferred (Media Foundation decodes AAC); the muxed and video streams
    /// are kept as fallbacks and for the log.
    /// </summary>
    public static async Task<Stream> Resolve(string id)
    {
        var s = new Stream { Id = id };
        try
        {
            Video v = await Client.Videos.GetAsync(id);
            s.Title = v.Title; s.Channel = v.Author.ChannelTitle; s.Seconds = v.Duration?.TotalSeconds ?? 0;
            StreamManifest m = await Client.Videos.Streams.GetManifestAsync(id);
            var audio = m.GetAudioOnlyStreams().OrderByDescending(a => a.Container == Container.Mp4).ThenByDescending(a => a.Bitrate).FirstOrDefault();
            if (audio != null) { s.AudioUrl = audio.Url; s.AudioLen = audio.Size.Bytes; s.AudioMime = "audio/" + audio.Container.Name; }
            var mux = m.GetMuxedStreams().TryGetWithHighestVideoQuality() as MuxedStreamInfo;
            if (mux != null) { s.MuxUrl = mux.Url; s.MuxLen = mux.Size.Bytes; }
            var video = m.GetVideoOnlyStreams().TryGetWithHighestVideoQuality();
            if (video != null) { s.VideoUrl = video.Url; s.VideoHeight = video.VideoResolution.Height; }
        }
        catch (VideoUnplayableException e) { s.Error = "This video can't be played: " + e.Message; }
        return s;
    }

    /// <summary>
    /// A tiny HTTP server on 127.0.0.1 (ephemeral port, started on first use, runs for the life of
    /// the process). Url registers a source under a key and returns the loopback URL for it; each
    /// request is answered with 200 (whole body) or 206 (a byte range) and the connection closed.
    /// </summary>
    public static class Relay
    {
        private sealed record Source(string Upstream, long Len, string Mime);
        private static readonly ConcurrentDictionary<string, Source> _map = new();
        private static TcpListener _listener;
        private static readonly object _lock = new();
        private const long Slice = 4 << 20;   // upstream is fetched 4 MB at a time

        /// <summary>upstream is an http(s) URL; len &lt;= 0 means unknown.</summary>
        public static string Url(string key, string upstream, long len, string mime)
        {
            _map[key] = new Source(upstream, len, mime ?? "application/octet-stream");
            lock (_lock)
            {
                if (_listener == null)
                {
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    _listener = l;
                    new System.Threading.Thread(() => Accept(l)) { IsBackground = true, Name = "NivalisPhoneRelay" }.Start();
                }
            }
            return $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{Uri.EscapeDataString(key)}";
        }

        private static void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }
                _ = Task.Run(() => Serve(c));
            }
        }

        private static async Task Serve(TcpClient c)
        {
            using (c)
            using (NetworkStream ns = c.GetStream())
            {
                try
                {
                    // Request line and headers, up to the blank line.
                    var head = new List<string>();
                    var sb = new StringBuilder();
                    while (true)
                    {
                        int b = ns.ReadByte();
                        if (b < 0) return;
                        if (b == '\n') { string line = sb.ToString().TrimEnd('\r'); sb.Clear(); if (line.Length == 0) break; head.Add(line); }
                        else sb.Append((char)b);
                    }
                    string[] req = head[0].Split(' ');
                    string key = Uri.UnescapeDataString(req.Length > 1 ? req[1].TrimStart('/') : "");
                    if (!_map.TryGetValue(key, out Source src)) { await Reply(ns, "404 Not Found", "Content-Length: 0\r\n"); return; }
                    string range = head.Skip(1).FirstOrDefault(h => h.StartsWith("Range:", StringComparison.OrdinalIgnoreCase));
                    long from = 0, to = src.Len - 1;
                    bool partial = false;
                    if (range != null && src.Len > 0)
                    {
                        string[] p = range.Substring(range.IndexOf('=') + 1).Trim().Split(',')[0].Split('-');
                        if (p[0].Length == 0) from = Math.Max(0, src.Len - long.Parse(p[1]));   // bytes=-N: the last N
                        else { from = long.Parse(p[0]); if (p.Length > 1 && p[1].Length > 0) to = Math.Min(to, long.Parse(p[1])); }
                        if (from >= src.Len || from > to) { await Reply(ns, "416 Range Not Satisfiable", $"Content-Range: bytes */{src.Len}\r\nContent-Length: 0\r\n"); return; }
                        partial = true;
                    }
                    string headers = $"Content-Type: {src.Mime}\r\nAccept-Ranges: bytes\r\n";
                    if (src.Len > 0) headers += $"Content-Length: {to - from + 1}\r\n";
                    if (partial) headers += $"Content-Range: bytes {from}-{to}/{src.Len}\r\n";
                    await Reply(ns, partial ? "206 Partial Content" : "200 OK", headers);
                    if (req[0] == "HEAD") return;
                    await Copy(src, from, src.Len > 0 ? to : -1, ns);
                }
                catch { }
            }
        }

        private static Task Reply(NetworkStream ns, string status, string headers)
        {
            byte[] b = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Connection: close\r\n\r\n");
            return ns.WriteAsync(b, 0, b.Length);
        }

        /// <summary>Bytes from..to (inclusive; to = -1 reads to the end) of the source into the socket.</summary>
        private static async Task Copy(Source src, long from, long to, NetworkStream ns)
        {
            while (to < 0 || from <= to)
            {
                long end = to < 0 ? from + Slice - 1 : Math.Min(to, from + Slice - 1);
                using var msg = new HttpRequestMessage(HttpMethod.Get, src.Upstream);
                msg.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, end);
                using HttpResponseMessage r = await Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead);
                if (r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return;   // past the end of an unknown length
                r.EnsureSuccessStatusCode();
                using System.IO.Stream body = await r.Content.ReadAsStreamAsync();
                if (r.StatusCode == HttpStatusCode.OK)
                {
                    // Upstream ignored the range: skip to the start and copy the rest in one go.
                    byte[] skip = new byte[81920];
                    for (long k = from; k > 0;) { int n = await body.ReadAsync(skip, 0, (int)Math.Min(skip.Length, k)); if (n <= 0) return; k -= n; }
                    long left = to < 0 ? long.MaxValue : to - from + 1;
                    while (left > 0) { int n = await body.ReadAsync(skip, 0, (int)Math.Min(skip.Length, left)); if (n <= 0) break; await ns.WriteAsync(skip, 0, n); left -= n; }
                    return;
                }
                long got = 0;
                byte[] buf = new byte[81920];
                for (int n; (n = await body.ReadAsync(buf, 0, buf.Length)) > 0;) { await ns.WriteAsync(buf, 0, n); got += n; }
                if (got < end - from + 1) return;   // upstream ended early
                from = end + 1;
            }
        }
    }
}
