/*
 * Builds the phone page for an external upgrade shop, which it reaches only by reflection on the
 * XenoBreach.Shop type. Each Build call parses the pipe-separated rows that type returns and
 * redraws the page from scratch: header stats, optional key card, skill tree, detail card for the
 * selected node, and wash card. Every image that needs motion is registered in one of three lists,
 * and Tick animates them each frame on unscaled time. Selection, the armed two-tap purchase and
 * the last celebration live in static fields, so they survive rebuilds. Tap arms a purchase, buys
 * on the second tap, then asks the UI to refresh, which redraws the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone;

/// <summary>
/// The Nivalis Hacks upgrade shop: a dark board with corner brackets, thin traces
/// leading from the root chip to skill nodes that glow as you upgrade, and the
/// add-on's stats and wash log. It talks to the shop of the Nivalis Hacks mod by
/// reflection, so every buy lands in its save.
///
/// Without Nivalis Hacks loaded it falls back to cards showing what the add-on brings.
/// </summary>
internal static class BreachApp
{
    // The Nivalis Hacks shop methods, found once.
    private static bool _looked;
    /// <summary>
    /// Handles to the shop's static methods, resolved by name in Look. Any of them stays null when
    /// the shop type lacks that method, and every caller checks for null before invoking.
    /// </summary>
    private static MethodInfo? _catalog, _buy, _summary, _venueStatus, _venueWash, _washInfo, _stats;

    // Buys are two taps with a confirm window between them, since these spend
    // money an accident shouldn't cost anybody.
    private static string? _pending;
    /// <summary>
    /// Time of the first tap. Both Tap and the button rendering compare against it, so a confirm
    /// window lasts 4 seconds of unscaled time.
    /// </summary>
    private static float _pendingAt;

    // Which celebration to play, and which node is showing its info.
    private static string? _celeId;
    /// <summary>
    /// Id of the node shown in the detail card. Tree replaces it when it is null or no longer in
    /// the catalog, so byId[_sel] is always present by the time DetailCard runs.
    /// </summary>
    private static string? _sel;
    /// <summary>
    /// The radial glow sprite, built lazily by SoftSprite and reused by every glow, bloom and
    /// burst.
    /// </summary>
    private static Sprite? _soft;

    /// <summary>
    /// The shop counts as present only when both Catalog and Buy were found. The stats, venue and
    /// wash methods are optional extras.
    /// </summary>
    public static bool Present
    {
        get
        {
            Look();
            return _catalog != null && _buy != null;
        }
    }

    /// <summary>
    /// Resolves the shop methods at most once per process. _looked is set before the lookup, so a
    /// failed or partial lookup is never retried.
    /// </summary>
    private static void Look()
    {
        if (_looked)
        {
            return;
        }

        _looked = true;
        try
        {
            // Only assemblies already loaded into the domain are searched. When the XenoBreach
            // assembly or its Shop type is missing, t is null.
            var t = AppDomain.CurrentDomain.GetAssemblies()
                ?.FirstOrDefault(a => a.GetName().Name == "XenoBreach")?.GetType("XenoBreach.Shop");
            if (t is null)
            {
                return; // Nivalis Hacks isn't loaded
            }

            // Non-public static methods are included, so the shop methods need not be public.
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            _catalog = t.GetMethod("Catalog", F);
            _buy = t.GetMethod("Buy", F);
            _summary = t.GetMethod("Summary", F);
            _venueStatus = t.GetMethod("VenueStatus", F);
            _venueWash = t.GetMethod("VenueWash", F);
            _washInfo = t.GetMethod("WashInfo", F);
            _stats = t.GetMethod("StatsLine", F);
            Plugin.L.LogInfo($"[breach-app] Nivalis Hacks found: shop {_catalog != null && _buy != null}");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("Nivalis Hacks link: " + e.Message);
        }
    }

    // ---- Colours ---------------------------------------------------------

    // The accent green, the five branch colours and the board.
    private static readonly Color Green = new Color(0.28f, 1f, 0.45f);
    /// <summary>
    /// The five branch colours in index order: blue, yellow, white, green, red. RingCycle, the
    /// header's rainbow edge, the progress bar and confetti all walk this order.
    /// </summary>
    private static readonly Color[] Ring =
    {
        new Color(0f, 0.45f, 1f),
        new Color(1f, 0.8f, 0f),
        new Color(1f, 1f, 1f),
        new Color(0f, 1f, 0.3f),
        new Color(1f, 0.08f, 0.22f),
    };
    /// <summary>
    /// Near-black board fill. Discs and bars painted in this colour cut gaps and notches into the
    /// rings drawn beneath them.
    /// </summary>
    private static readonly Color Board = new Color(0.015f, 0.04f, 0.028f, 1f);

    private static string Hx(Color c) => UiKit.Hex(c);

    /// <summary>
    /// Clamps out-of-range branch numbers, so a missing or bad branch shows blue (below 0) or red
    /// (above 4) instead of throwing.
    /// </summary>
    private static Color RingOf(int b) => Ring[Mathf.Clamp(b, 0, Ring.Length - 1)];

    // ---- Shop lines ------------------------------------------------------

    public static string? VenueStatus(string venueKey)
    {
        // Any failure, whether the method is missing, the invoke throws or the cast fails, turns
        // into null. Callers therefore see null whenever the shop cannot answer.
        Look();
        try { return _venueStatus is null ? null : (string)_venueStatus.Invoke(null, new object[] { venueKey })!; }
        catch { return null; }
    }

    /// <summary>
    /// Works like VenueStatus but calls the shop's VenueWash method.
    /// </summary>
    public static string? VenueWash(string venueKey)
    {
        Look();
        try { return _venueWash is null ? null : (string)_venueWash.Invoke(null, new object[] { venueKey })!; }
        catch { return null; }
    }

    // WashInfo: [0] is the bank and today's totals split by '|', then the log newest first.
    private static void WashCard(RectTransform content)
    {
        // The wash card is optional. Without WashInfo, or when the call fails or returns nothing,
        // the card is skipped silently.
        if (_washInfo is null)
        {
            return;
        }
        string[] rows;
        try { rows = (string[])_washInfo.Invoke(null, null)!; }
        catch { return; }
        if (rows is null || rows.Length == 0)
        {
            return;
        }

        // Amounts are in cents and are divided by 100 for display. For example, a header of
        // "123456|5000|4250" shows $1,235 dirty and $50 washed to $43 clean, since N0 rounds.
        string[] head = rows[0].Split('|');
        // A field that fails to parse leaves its value at 0. Missing second and third fields fall
        // back to "0", so a bare bank figure still renders.
        int.TryParse(head[0], out int bank);
        int.TryParse(head.Length > 1 ? head[1] : "0", out int todayWashed);
        int.TryParse(head.Length > 2 ? head[2] : "0", out int todayClean);

        Color accent = Apps.SecPurple;
        Apps.Section(content, "WASH", accent, "dirty money");
        RectTransform bankCard = Apps.Card(content, null, accent);
        UiKit.Text(bankCard, $"DIRTY  <color=#FFB43C><b>${bank / 100f:N0}</b></color>", 22f, UiKit.TextMain,
            TextAlignmentOptions.Left, FontStyles.Bold);
        UiKit.Text(bankCard, $"Washed today <color={Hx(Green)}>${todayWashed / 100f:N0}</color>  ->  <color={Hx(Green)}>${todayClean / 100f:N0} clean</color>",
            13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        UiKit.Text(bankCard, "<size=85%><color=" + UiKit.DimHex + ">Everything you steal lands here. Every open venue washes 25 cents every second out of it, and you can skim at most $600 from people a day; the cleaners keep 15% (8% with Money Mule). Raided venues wash nothing, and getting caught seizes 25% of the stash (10% with Ghost Protocol).</color></size>",
            11f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

        // rows[1] onward is the log, newest first. The loop below shows at most eight entries
        // (indexes 1 to 8).
        if (rows.Length > 1)
        {
            RectTransform log = Apps.Card(content, null, accent);
            var l = UiKit.Text(log, "LOG", 11f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            l.characterSpacing = 3f;
            for (int i = 1; i < rows.Length && i <= 8; i++)
            {
                string r = rows[i];
                // Colours are chosen by keyword: "seized" lines are red and "clean" lines green.
                // Anything else, presumably deposits, is amber. "seized" is tested first, so a
                // line with both words is red.
                string col = r.Contains("seized") ? UiKit.RedHex : r.Contains("clean") ? Hx(Green) : "#FFB43C";
                UiKit.Text(log, $"<size=90%><color={col}>{r}</color></size>", 12f, UiKit.TextMain,
                    TextAlignmentOptions.TopLeft, FontStyles.Normal);
            }
        }
    }

    // ---- Drawing ---------------------------------------------------------

    public static void Build(RectTransform content, PhoneUI ui)
    {
        // Every rebuild creates new images, so the animation lists from the previous build are
        // emptied first. Otherwise Tick would keep driving images from the old page.
        _anim.Clear();
        _links.Clear();
        _fx.Clear();

        // Present also triggers Look, so the reflected fields are resolved before anything below
        // uses them.
        if (!Present)
        {
            Promo(content); // without Nivalis Hacks there's nothing to buy, so show what the mod adds
            return;
        }

        string[] rows;
        string stats = "";
        // Catalog is the one required call. If it throws, the page shows only the error note and
        // nothing else is drawn.
        try { rows = (string[])_catalog!.Invoke(null, null)!; }
        catch (System.Exception e) { Apps.Note(content, "Shop unavailable: " + e.Message); return; }
        // Stats are optional. On failure the empty string makes Hero fall back to counting owned
        // nodes from the catalog.
        try { stats = _stats is null ? "" : (string)_stats.Invoke(null, null)!; } catch { }

        // Nodes (tree upgrades) versus the one-off key item
        var nodes = new List<Node>();
        // Row layout is id|section|name|desc|price|state, optionally followed by
        // needs|needs2|x|y|branch. Rows with fewer than six fields are ignored. The row whose id
        // is "key" is the access key, not a tree node; if several appear, the last one wins.
        string[]? key = null;
        foreach (string row in rows)
        {
            string[] p = row.Split('|');
            if (p.Length < 6)
            {
                continue;
            }
            if (p[0] == "key")
            {
                key = p;
                continue;
            }
            var n = new Node { Id = p[0], Section = p[1], Name = p[2], Desc = p[3], State = p[5] };
            // A price that fails to parse stays 0.
            int.TryParse(p[4], out n.Price);
            // Rows without the five layout fields keep X = Y = 0, Branch = 0 and no prerequisites.
            // If every node is like that, Tree shows the update note instead of a tree.
            if (p.Length >= 11)
            {
                n.Needs = p[6];
                n.Needs2 = p[7];
                // Coordinates are parsed with the invariant culture, so a decimal point reads the
                // same under any system locale.
                float.TryParse(p[8], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n.X);
                float.TryParse(p[9], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n.Y);
                int.TryParse(p[10], out n.Branch);
            }
            nodes.Add(n);
        }

        // Drawing order sets the page order: header, key card (only when the catalog has one),
        // tree plus its detail card, wash card, footer.
        Hero(content, stats, nodes);
        if (key is not null)
        {
            KeyCard(content, key, ui);
        }
        Tree(content, nodes, ui);
        WashCard(content);

        UiKit.Text(content, "<color=" + UiKit.MutedHex + ">Upgrades are kept with each save.</color>",
            11f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal);
    }

    // ---- Chrome ----------------------------------------------------------

    private static void Hero(RectTransform content, string stats, List<Node> nodes)
    {
        string[] p = (stats ?? "").Split('|');
        int I(int i) => p.Length > i && int.TryParse(p[i], out int x) ? x : 0;
        // An empty stats string splits into a single empty field. In that case, owned and
        // installed counts come from the catalog states instead.
        int owned = p.Length > 1 ? I(0) : nodes.Count(n => n.State == "owned");
        int total = p.Length > 1 ? I(1) : nodes.Count;
        int stolen = I(2), dirty = I(3), camsKilled = I(4), keyBurned = I(5), skimUsed = I(6), skimCap = I(7);

        // The header panel stacks its children vertically. The rainbow edge and the bloom opt out
        // of that layout so they can be pinned by anchors.
        RectTransform panel = UiKit.Img(content, "Hero", new Color(0.02f, 0.06f, 0.035f, 1f)).rectTransform;
        UiKit.VLayout(panel.gameObject, 14, 12, 12, 12, 6);

        // Rainbow along the top, in the branch colours
        var edge = UiKit.Rect("Edge", panel);
        // ignoreLayout keeps the vertical layout from stacking this strip. It stays a 3-pixel band
        // pinned across the panel's top edge.
        edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        edge.anchorMin = new Vector2(0f, 1f);
        edge.anchorMax = new Vector2(1f, 1f);
        edge.pivot = new Vector2(0.5f, 1f);
        edge.sizeDelta = new Vector2(0f, 3f);
        edge.anchoredPosition = Vector2.zero;
        for (int i = 0; i < 5; i++)
        {
            Image seg = UiKit.Img(edge, "Seg", Ring[i]);
            RectTransform s = seg.rectTransform;
            // Each of the five segments spans one fifth of the width, in branch-colour order.
            s.anchorMin = new Vector2(i / 5f, 0f);
            s.anchorMax = new Vector2((i + 1) / 5f, 1f);
            s.offsetMin = s.offsetMax = Vector2.zero;
            // Phase i shifts each segment one colour step ahead of its left neighbour, so the five
            // colours appear to slide along the edge together.
            _anim.Add(new Anim { Img = seg, Kind = AnimKind.Rainbow, Phase = i });
        }

        // A soft green glow behind the wordmark
        Image glow = UiKit.Img(panel, "Bloom", new Color(Green.r, Green.g, Green.b, 0.12f));
        // The glow is anchored to the panel's top-left and sized 280 by 90, nudged 30 left and 10
        // up, so it bleeds past the corner behind the title.
        glow.sprite = SoftSprite();
        RectTransform gl = glow.rectTransform;
        glow.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        gl.anchorMin = gl.anchorMax = new Vector2(0f, 1f);
        gl.pivot = new Vector2(0f, 1f);
        gl.sizeDelta = new Vector2(280f, 90f);
        gl.anchoredPosition = new Vector2(-30f, 10f);

        var title = UiKit.Text(panel, "NIVALIS HACKS", 26f, Green, TextAlignmentOptions.Left, FontStyles.Bold);
        title.characterSpacing = 5f;
        var sub = UiKit.Text(panel, $"BLACK-MARKET INTRUSION SUITE  ·  {owned}/{total} INSTALLED", 11f,
            new Color(Green.r, Green.g, Green.b, 0.55f), TextAlignmentOptions.Left, FontStyles.Normal);
        sub.characterSpacing = 2f;

        var barBg = UiKit.Img(panel, "Bar", new Color(1f, 1f, 1f, 0.06f));
        UiKit.Size(barBg.gameObject, -1f, 6f);
        // The bar is split into five equal coloured fifths, each filled only as far as progress
        // reaches. For example, 5 of 10 owned gives 0.5: blue and yellow are full, white runs from
        // 0.4 to 0.5, and the loop stops at the fourth segment because 0.5 <= 0.6.
        float progress = total > 0 ? (float)owned / total : 0f;
        for (int i = 0; i < 5; i++)
        {
            float lo = i / 5f, hi = (i + 1) / 5f;
            if (progress <= lo)
            {
                break;
            }
            Image fill = UiKit.Img(barBg.transform, "Fill", Ring[i]);
            RectTransform fr = fill.rectTransform;
            fr.anchorMin = new Vector2(lo, 0f);
            fr.anchorMax = new Vector2(Mathf.Min(hi, progress), 1f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
        }

        // The wallet is the one number that's a balance you have right now, so it
        // sits in the chip colour instead of the channel rings.
        RectTransform row = Apps.Row(panel, 6f);
        RectTransform row2 = Apps.Row(panel, 6f);
        // The wallet is clamped to zero for display. Dirty money is in cents, so it is divided by
        // 100, while stolen and skim amounts are shown as received.
        Chip(row, "WALLET", $"${Mathf.Max(0f, Bill.Wallet()):N0}", UiKit.Gold);
        Chip(row, "DIRTY", $"${dirty / 100f:N0}", new Color(1f, 0.7f, 0.24f));
        Chip(row, "STOLEN TODAY", $"${stolen:N0}", Ring[3]);
        // A zero skim cap shows a dash instead of 0/0.
        Chip(row2, "SKIM CAP", skimCap > 0 ? $"${skimUsed:N0}/{skimCap:N0}" : "-", Ring[0]);
        Chip(row2, "CAMS KILLED", $"{camsKilled}", Ring[4]);
        Chip(row2, "ACCESS KEY", keyBurned > 0 ? "BURNED" : "CLEAN", keyBurned > 0 ? UiKit.Red : Ring[3]);
    }

    private static void Chip(RectTransform row, string label, string value, Color c)
    {
        // The chip background is its accent colour darkened to 12% brightness, with a 3-pixel
        // stripe of the full colour down the left edge.
        Image bg = UiKit.Img(row, "Chip", new Color(c.r * 0.12f, c.g * 0.12f, c.b * 0.12f));
        // Flexible width 1 lets the three chips in a row share the width equally.
        UiKit.Size(bg.gameObject, -1f, 42f, 1f);
        var rt = bg.rectTransform;
        UiKit.VLayout(rt.gameObject, 8, 8, 5, 4, 0);

        Image line = UiKit.Img(rt, "Line", c);
        RectTransform l = line.rectTransform;
        line.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        l.anchorMin = new Vector2(0f, 0f);
        l.anchorMax = new Vector2(0f, 1f);
        l.pivot = new Vector2(0f, 0.5f);
        l.sizeDelta = new Vector2(3f, 0f);
        l.anchoredPosition = Vector2.zero;

        var lab = UiKit.Text(rt, $"<color={Hx(c)}>{label}</color>", 9f, UiKit.TextMain,
            TextAlignmentOptions.Left, FontStyles.Normal);
        lab.characterSpacing = 1f;
        UiKit.Text(rt, $"<b>{value}</b>", 15f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
    }

    // ---- Celebration -----------------------------------------------------

    public static bool Celebrating => Time.unscaledTime - _celeAt < 2.4f;

    // ---- Motion ----------------------------------------------------------

    private enum AnimKind { Pulse, Rainbow, Spin, Burst, Confetti, Flow }
    /// <summary>
    /// One animated element. Tick reads only the fields its Kind uses: A0/A1 are the alpha range
    /// for pulses and spins, Size0/Size1 the burst growth, and P0/V the confetti position and
    /// velocity in pixels and pixels per second.
    /// </summary>
    private class Anim
    {
        public Image? Img;
        public AnimKind Kind;
        public Color C;
        public float A0, A1, Speed = 4f, Phase;
        public float Size0, Size1, Born;
        public Vector2 P0, V;
    }

    /// <summary>
    /// A tree node parsed from a catalog row. X is the lane, where 3.5 is centre, and Y the rank
    /// below the root. Needs and Needs2 are prerequisite ids, and Branch indexes the colour ring.
    /// </summary>
    private class Node
    {
        public string Id, Section, Name, Desc, State;
        public string? Needs, Needs2;
        public int Price, Branch;
        public float X, Y;
    }

    /// <summary>
    /// Long-lived effects: pulses, rainbows and spins that run for as long as the page is built.
    /// </summary>
    private static readonly List<Anim> _anim = new List<Anim>();
    /// <summary>
    /// Owned connection traces, which shimmer toward white.
    /// </summary>
    private static readonly List<Anim> _links = new List<Anim>();
    /// <summary>
    /// Short-lived celebration bursts and confetti. Tick destroys each image once it is older than
    /// 1.6 seconds.
    /// </summary>
    private static readonly List<Anim> _fx = new List<Anim>();

    // Ticked every frame while the app is visible; runs on unscaled time.
    public static void Tick(bool visible)
    {
        // Nothing moves while the app is hidden. Confetti keeps its Born time, though, so a hidden
        // stretch still counts toward its expiry.
        if (!visible)
        {
            return;
        }

        // Unscaled time keeps the animations running while the game's time scale is slowed or
        // paused.
        float t = Time.unscaledTime;
        foreach (var a in _anim)
        {
            if (a.Img == null)
            {
                continue;
            }
            switch (a.Kind)
            {
                case AnimKind.Pulse:
                    // Alpha swings between A0 and A1 with a sine. Speed is in radians per second,
                    // so Speed 4 completes a cycle in about 1.6 seconds.
                    float w = 0.5f + 0.5f * Mathf.Sin(t * a.Speed + a.Phase);
                    a.Img.color = new Color(a.C.r, a.C.g, a.C.b, Mathf.Lerp(a.A0, a.A1, w));
                    break;
                case AnimKind.Rainbow:
                    // The colour cycles through the ring at 1.2 colour steps per second. The
                    // image's own alpha is kept, which is why the tree frame is set to opaque
                    // white before it is rainbowed.
                    Color seg = RingCycle(t * 1.2f + a.Phase);
                    a.Img.color = new Color(seg.r, seg.g, seg.b, a.Img.color.a);
                    break;
                case AnimKind.Spin:
                    // The rotation is negative, so it turns clockwise at Speed * 40 degrees per
                    // second (48 for the root ring). Alpha also pulses at a fixed 5 radians per
                    // second.
                    a.Img.rectTransform.localEulerAngles = new Vector3(0f, 0f, -t * a.Speed * 40f);
                    float b = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                    a.Img.color = new Color(a.C.r, a.C.g, a.C.b, Mathf.Lerp(a.A0, a.A1, b));
                    break;
            }
        }

        // Unlocked traces easing toward white to show a live connection
        foreach (var a in _links)
        {
            if (a.Img == null)
            {
                continue;
            }
            // Phase is the node's rank times 1.4, so deeper traces shimmer later, giving a
            // downward ripple.
            float w = 0.5f + 0.5f * Mathf.Sin(t * 5f - a.Phase);
            a.Img.color = Color.Lerp(a.C, Color.white, w * 0.35f);
        }

        // Celebration bursts and confetti
        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            // The loop walks backward so RemoveAt does not skip the element after a removed one.
            var a = _fx[i];
            float age = t - a.Born;
            // Entries whose image has already been destroyed, for example by a page rebuild, are
            // dropped without further work.
            if (a.Img == null || age > 1.6f)
            {
                if (a.Img != null)
                {
                    try { UnityEngine.Object.Destroy(a.Img.gameObject); } catch { }
                }
                _fx.RemoveAt(i);
                continue;
            }
            var rt = a.Img.rectTransform;
            if (a.Kind == AnimKind.Burst)
            {
                // A burst grows over 1.1 seconds with a quadratic ease-out and fades as it grows.
                // At p = 0.5 the eased factor is 0.75, so a 30-to-150 burst measures 120 with
                // alpha 0.425.
                float p = Mathf.Clamp01(age / 1.1f);
                rt.sizeDelta = Vector2.one * Mathf.Lerp(a.Size0, a.Size1, 1f - (1f - p) * (1f - p));
                Color seg = RingCycle(t * 3f + a.Phase);
                a.Img.color = new Color(seg.r, seg.g, seg.b, 0.85f * (1f - p));
            }
            else if (a.Kind == AnimKind.Confetti)
            {
                // Gravity pulls the confetti down at 260 pixels per second squared. Velocity is
                // applied before position, a simple Euler step.
                a.V += new Vector2(0f, -260f) * Time.unscaledDeltaTime; // gravity
                a.P0 += a.V * Time.unscaledDeltaTime;
                rt.anchoredPosition = a.P0;
                // Each chip spins at 400 degrees per second, offset by its index, so neighbouring
                // chips are not in sync.
                rt.localEulerAngles = new Vector3(0f, 0f, age * 400f + a.Phase * 60f);
                var c = a.Img.color;
                // Alpha holds at 1 for 0.4 seconds, then fades out linearly by 1.4 seconds, before
                // the 1.6-second removal.
                c.a = Mathf.Clamp01(1.4f - age);
                a.Img.color = c;
            }
        }
    }

    // Walk the five-colour ring continuously: t=0 blue, t=1 yellow, t=2 white,
    // t=3 green, t=4 red, then cycling back to blue.
    private static Color RingCycle(float t)
    {
        // For example, t = 7.5 wraps to 2.5 and lands halfway between white (index 2) and green
        // (index 3).
        float x = Mathf.Repeat(t, 5f);
        int i = (int)x;
        return Color.Lerp(Ring[i], Ring[(i + 1) % 5], x - i);
    }

    // Bursts behind the node and, right after the buy, confetti, played once the
    // buy has actually gone through.
    private static void Celebrate(RectTransform tree, Vector2 pos)
    {
        // Called on every rebuild while the celebration lasts. Each rebuild draws a new set of
        // bursts.
        float now = Time.unscaledTime;
        for (int k = 0; k < 3; k++)
        {
            Image b = Dot(tree, "Burst", pos, 40f, Color.white, SoftSprite());
            b.raycastTarget = false;
            // Born works out to _celeAt + k * 0.12. The bursts keep ageing from the moment of the
            // buy rather than from this rebuild, staggered 0.12 seconds apart, and their final
            // sizes are 150, 210 and 270.
            _fx.Add(new Anim { Img = b, Kind = AnimKind.Burst, Size0 = 30f,
                Size1 = 150 + k * 60, Born = now - (now - _celeAt) + k * 0.12f, Phase = k * 1.3f });
        }
        // Confetti is only spawned while the buy is at most 0.4 seconds old, so later rebuilds add
        // bursts but no new confetti.
        if (now - _celeAt > 0.4f)
        {
            return; // confetti only right after the buy
        }
        // Seeding with the node id's hash means any rebuild in that 0.4-second window throws the
        // same confetti pattern for the same node.
        var rng = new System.Random(_celeId?.GetHashCode() ?? 1);
        for (int i = 0; i < 34; i++)
        {
            // Each of 34 chips gets a random direction and a speed of 120 to 280. The extra +0.6
            // on the vertical component biases the spray upward against gravity.
            float ang = (float)(rng.NextDouble() * Mathf.PI * 2);
            float speed = 120f + (float)rng.NextDouble() * 160f;
            var chip = UiKit.Img(tree, "Confetti", Ring[i % 5]);
            chip.raycastTarget = false;
            var rt = chip.rectTransform;
            // Anchored at top-centre like the tree nodes, so pos from At places the chip on the
            // bought node.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(6f, 3f);
            rt.anchoredPosition = pos;
            // Confetti is born at the buy time, not the rebuild time, so its fade and expiry line
            // up with the bursts.
            _fx.Add(new Anim
            {
                Img = chip, Kind = AnimKind.Confetti,
                P0 = pos,
                V = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) + 0.6f) * speed,
                Born = _celeAt, Phase = i,
            });
        }
    }

    /// <summary>
    /// Starts far in the past, so Celebrating is false until the first successful buy.
    /// </summary>
    private static float _celeAt = -99f;

    // ---- The tree --------------------------------------------------------

    // Node icons, loaded once from hk_<id>.png.
    private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();
    /// <summary>
    /// Icons are looked up by node id. A missing or failing file is cached as null, so each file is
    /// tried only once.
    /// </summary>
    private static Sprite? Icon(string id)
    {
        if (_icons.TryGetValue(id, out var s))
        {
            return s;
        }
        // Load failures are swallowed. Callers draw the node without an icon when this returns
        // null.
        try { s = UiKit.LoadSprite("hk_" + id + ".png", 1f, false); } catch { s = null; }
        _icons[id] = s;
        return s;
    }

    /// <summary>
    /// Builds the glow sprite once and reuses it for every glow, bloom and burst.
    /// </summary>
    private static Sprite SoftSprite()
    {
        if (_soft != null)
        {
            return _soft;
        }
        // A 64-by-64 radial falloff: alpha is (1 - distance / radius) squared. It is about 1 at
        // the centre, 0.25 halfway out and 0 at the edge, giving a soft glow.
        const int n = 64;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(n / 2f, n / 2f)) / (n / 2f);
                float a = Mathf.Clamp01(1f - d);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        }
        tex.Apply();
        // Marks the texture and sprite with DontUnloadUnusedAsset so Unity's unused-asset sweep
        // does not free the cached sprite while _soft still points to it.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _soft = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 1f);
        _soft.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _soft;
    }

    // Node positions: X picks the lane, Y the rank below the root. The first rank
    // hangs well below the root, leaving room for the branch headers.
    private const float Lane = 48f;
    /// <summary>
    /// Vertical distance between ranks.
    /// </summary>
    private const float RowH = 88f;
    /// <summary>
    /// The root chip's centre sits this far below the board's top edge.
    /// </summary>
    private const float RootY = 40f;
    /// <summary>
    /// Rank 0's centre sits this far down. The 84-pixel gap below the root holds the branch labels
    /// and bars drawn at -74 to -96.
    /// </summary>
    private const float Node0 = 124f;
    /// <summary>
    /// Base node diameter. Capstones are drawn 15% larger.
    /// </summary>
    private const float NodeSz = 46f;

    /// <summary>
    /// Maps lane and rank to a top-centre-anchored position. x = 3.5 is centre, so lanes 0 and 7
    /// land at -168 and +168. Rank 0 is at y = -124 and rank 1 at -212.
    /// </summary>
    private static Vector2 At(float x, float y) => new Vector2((x - 3.5f) * Lane, -(Node0 + y * RowH));

    /// <summary>
    /// Draws a straight bar from a to b by pivoting a rectangle at its left-middle point on a,
    /// stretching it to the distance and rotating it to the angle.
    /// </summary>
    private static Image? Link(RectTransform parent, Vector2 a, Vector2 b, Color c, float thick)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        // Points under a pixel apart get no bar. Callers must handle the null return.
        if (len < 1f)
        {
            return null;
        }
        Image bar = UiKit.Img(parent, "Link", c);
        bar.raycastTarget = false;
        var rt = bar.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        // With the pivot at the left end, rotation swings the bar around point a. For example,
        // root (0,-40) to (-168,-124) gives length about 187.8 at about -153 degrees.
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = a;
        rt.sizeDelta = new Vector2(len, thick);
        rt.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        return bar;
    }

    /// <summary>
    /// A circle image centred on pos in the board's top-centre coordinate space. Any sprite passed
    /// in replaces the default circle.
    /// </summary>
    private static Image Dot(RectTransform parent, string name, Vector2 pos, float size, Color c, Sprite? sp = null)
    {
        Image bg = UiKit.Img(parent, name, c);
        bg.sprite = sp ?? UiKit.Circle();
        var rt = bg.rectTransform;
        // Top-centre anchoring puts (0,0) at the middle of the board's top edge, matching At and
        // the root point.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = Vector2.one * size;
        return bg;
    }

    /// <summary>
    /// A bold, centred, non-clickable text label placed at a board position with an explicit box
    /// size.
    /// </summary>
    private static TextMeshProUGUI Label(RectTransform parent, string s, float size, Color c,
        Vector2 pos, float w, float h = 14f)
    {
        var t = UiKit.Text(parent, s, size, c, TextAlignmentOptions.Center, FontStyles.Bold);
        var rt = t.rectTransform;
        // Anchored the same way as Dot, so labels and nodes share At's coordinates.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = pos;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Draws the tree board in layers, with later siblings on top: lane washes, grid, traces,
    /// brackets, connections, branch headers, root chip, then the nodes. It finishes with the
    /// celebration and the detail card.
    /// </summary>
    private static void Tree(RectTransform content, List<Node> nodes, PhoneUI ui)
    {
        // An empty catalog draws neither a tree nor a detail card.
        if (nodes.Count == 0)
        {
            return;
        }
        // A catalog whose rows all lack coordinates would stack every node in one spot, so a note
        // is shown instead.
        if (!nodes.Any(n => n.X > 0f || n.Y > 0f))
        {
            Apps.Note(content, "Update Nivalis Hacks to see the skill tree.");
            return;
        }
        // ToDictionary throws on a repeated id, so the catalog ids must be unique.
        var byId = nodes.ToDictionary(n => n.Id);
        // A stale or missing selection falls back to the first buyable node, or the first node if
        // none is buyable.
        if (_sel is null || !byId.ContainsKey(_sel))
        {
            _sel = (nodes.FirstOrDefault(n => n.State == "buy") ?? nodes[0]).Id;
        }
        // Null ids and ids missing from the catalog count as not owned.
        bool Owned(string? id) => id != null && byId.TryGetValue(id, out var n) && n.State == "owned";

        Apps.Section(content, "SKILL TREE", Green, $"{nodes.Count(n => n.State == "owned")}/{nodes.Count} installed");

        // maxY is the deepest rank plus one. For example, a deepest rank of 4 gives a height of
        // 124 + 4 * 88 + 70 = 546, and a frame of 550.
        float maxY = nodes.Max(n => n.Y) + 1f;
        Image frame = UiKit.Img(content, "TreeFrame", new Color(Green.r, Green.g, Green.b, 0.35f));
        // The extra 70 pixels leave room under the deepest rank for the node's price label.
        float height = Node0 + (maxY - 1f) * RowH + 70f;
        UiKit.Size(frame.gameObject, -1f, height + 4f, -1f);

        // The board is inset 2 pixels inside the tinted frame, leaving a thin green border. The
        // celebration repaints that border.
        var board = UiKit.Img(frame.transform, "Tree", Board).rectTransform;
        UiKit.Stretch(board, 2f, 2f, 2f, 2f);

        // A faint column wash behind each branch, so the paths read as lanes at a glance
        foreach (var n in nodes.Where(n => n.Y == 0f && n.Section != "CAPSTONE"))
        {
            // One lane is drawn per rank-0 node outside the capstone section.
            Color lc = RingOf(n.Branch);
            Image lane = UiKit.Img(board, "Lane", new Color(lc.r, lc.g, lc.b, 0.035f));
            lane.raycastTarget = false;
            var lrt = lane.rectTransform;
            lrt.anchorMin = new Vector2(0.5f, 0f);
            lrt.anchorMax = new Vector2(0.5f, 1f);
            lrt.pivot = new Vector2(0.5f, 0.5f);
            // 90 pixels wide and inset 4 pixels from the board's top and bottom.
            lrt.sizeDelta = new Vector2(90f, -8f);
            lrt.anchoredPosition = new Vector2(At(n.X, 0).x, 0f);
        }

        // Count of decorative drifting traces.
        const int Drifters = 26;
        // Nine vertical lines at multiples of 48 from -192 to 192. Node lanes sit at half-lane
        // offsets, so each node column falls midway between two lines.
        for (int i = -4; i <= 4; i++)
        {
            Image c = UiKit.Img(board, "Grid", new Color(Green.r, Green.g, Green.b, 0.035f));
            c.raycastTarget = false;
            var rt = c.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(i * Lane, 0f);
        }
        // Horizontal lines every 44 pixels, starting 80 pixels down so they stay clear of the
        // root.
        for (float y = 80f; y < height; y += 44f)
        {
            Image r = UiKit.Img(board, "Grid", new Color(Green.r, Green.g, Green.b, 0.025f));
            r.raycastTarget = false;
            var rt = r.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
        }

        // Drifting traces: short leads with a pad on the end
        var drift = new System.Random(7);
        // The fixed seed 7 gives the same trace layout on every rebuild, so the background does
        // not jump on refresh.
        for (int i = 0; i < Drifters; i++)
        {
            bool hz = drift.Next(2) == 0;
            // Each trace is 10 to 35 pixels long and placed in x -190 to 169. Its y lies between
            // 20 pixels from the top and about 20 from the bottom.
            float len = 10 + drift.Next(26);
            Image bar = UiKit.Img(board, "Trace", new Color(Green.r, Green.g, Green.b, 0.07f));
            bar.raycastTarget = false;
            var rt = bar.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(drift.Next(-190, 170), -(20 + drift.Next((int)height - 40)));
            rt.sizeDelta = hz ? new Vector2(len, 1.5f) : new Vector2(1.5f, len);
            // The pad sits at the trace's far end. A vertical bar is centred on its point, so its
            // end is half the length below.
            Dot(board, "Pad", rt.anchoredPosition + (hz ? new Vector2(len, 0) : new Vector2(0, -len / 2)),
                4f, new Color(Green.r, Green.g, Green.b, 0.12f)).raycastTarget = false;
        }

        // The four corner brackets on the board
        foreach (var (cx, cz) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
        {
            // Each corner gets a 14-by-2 and a 2-by-14 bar meeting at the corner, inset 4 pixels.
            // The pivot matches the anchor, so the inset points inward from each corner.
            Image h = UiKit.Img(board, "Brk", Green);
            h.raycastTarget = false;
            var a = h.rectTransform;
            a.anchorMin = a.anchorMax = new Vector2(cx, 1 - cz);
            a.pivot = new Vector2(cx, 1 - cz);
            a.sizeDelta = new Vector2(14f, 2f);
            a.anchoredPosition = new Vector2(cx == 0 ? 4 : -4, cz == 0 ? -4 : 4);
            Image v = UiKit.Img(board, "Brk", Green);
            v.raycastTarget = false;
            var b = v.rectTransform;
            b.anchorMin = b.anchorMax = new Vector2(cx, 1 - cz);
            b.pivot = new Vector2(cx, 1 - cz);
            b.sizeDelta = new Vector2(2f, 14f);
            b.anchoredPosition = new Vector2(cx == 0 ? 4 : -4, cz == 0 ? -4 : 4);
        }

        // The root, at the top middle of the board
        Vector2 root = new Vector2(0f, -RootY);

        // Each node draws up to two incoming connections, one per prerequisite.
        foreach (Node n in nodes)
        {
            Color c = RingOf(n.Branch);
            foreach (string? need in new[] { n.Needs, n.Needs2 })
            {
                Vector2 a;
                if (string.IsNullOrEmpty(need))
                {
                    // An empty prerequisite means the root, but only for rank-0 nodes. Deeper
                    // nodes without a second prerequisite draw nothing for that slot.
                    if (n.Y != 0f)
                    {
                        continue;
                    }
                    a = root;
                }
                else
                {
                    // A prerequisite id missing from the catalog draws no connection.
                    if (!byId.TryGetValue(need, out Node? pre))
                    {
                        continue;
                    }
                    a = At(pre.X, pre.Y);
                }
                // from means the source side is reached, either the root or an owned prerequisite.
                // lit also requires the node itself to be owned.
                bool from = string.IsNullOrEmpty(need) || Owned(need);
                bool lit = from && n.State == "owned";
                Vector2 b = At(n.X, n.Y);

                // A lit connection is a wide 22%-alpha halo under a 3-pixel bar. The bar shimmers
                // through _links.
                if (lit)
                {
                    Link(board, a, b, new Color(c.r, c.g, c.b, 0.22f), 10f);
                    Image? bar = Link(board, a, b, c, 3f);
                    if (bar != null)
                    {
                        _links.Add(new Anim { Img = bar, C = c, Phase = n.Y * 1.4f });
                    }
                }
                else if (from)
                {
                    // Reachable but unbought: a thin bar pulsing between 20% and 60% alpha. Phase
                    // is the lane, so the pulses are staggered across branches.
                    Image? bar = Link(board, a, b, c, 2f);
                    if (bar != null)
                    {
                        _anim.Add(new Anim { Img = bar, Kind = AnimKind.Pulse, C = c, A0 = 0.2f, A1 = 0.6f, Speed = 3f, Phase = n.X });
                    }
                }
                else
                {
                    // Unreachable: a faint static white trace.
                    Link(board, a, b, new Color(1f, 1f, 1f, 0.07f), 2f);
                }
            }
        }

        // Branch headers and per-branch progress, above the first rank
        foreach (Node n in nodes.Where(n => n.Y == 0f && n.Section != "CAPSTONE"))
        {
            // One header per rank-0 node outside the capstone section. The header shows the
            // section name, a progress bar and a count, stacked between the root and rank 0.
            Color c = RingOf(n.Branch);
            float bx = At(n.X, 0f).x;
            var bl = Label(board, n.Section, 10f, c, new Vector2(bx, -74f), 96f);
            bl.characterSpacing = 2f;

            // Branch progress counts every node that shares the section name, not only the nodes
            // in this lane.
            List<Node> branch = nodes.Where(x => x.Section == n.Section).ToList();
            int got = branch.Count(x => x.State == "owned");
            Image bar = UiKit.Img(board, "BranchBar", new Color(c.r, c.g, c.b, 0.15f));
            bar.raycastTarget = false;
            var br = bar.rectTransform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 1f);
            br.pivot = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(72f, 3f);
            br.anchoredPosition = new Vector2(bx, -86f);
            // With nothing owned, no fill is drawn. Otherwise the fill is proportional: for
            // example, 2 of 5 owned fills 40% of the 72-pixel bar.
            if (got > 0)
            {
                Image fill = UiKit.Img(bar.transform, "Fill", c);
                var fr = fill.rectTransform;
                fr.anchorMin = Vector2.zero;
                fr.anchorMax = new Vector2((float)got / branch.Count, 1f);
                fr.offsetMin = fr.offsetMax = Vector2.zero;
            }
            Label(board, $"{got}/{branch.Count}", 8f, new Color(c.r, c.g, c.b, 0.7f),
                new Vector2(bx, -96f), 96f, 10f);
        }

        // "CAPSTONES" above the capstones themselves
        var capLabel = Label(board, "CAPSTONES", 9f, new Color(1f, 1f, 1f, 0.45f),
            new Vector2(0f, At(0f, maxY - 1f).y), 120f, 14f);
        // The label sits centred horizontally at the height of the deepest rank.
        capLabel.characterSpacing = 3f;

        // The root chip at the top of the tree: a soft pulsing glow and a slowly
        // spinning notched ring.
        // A pulsing green bloom behind the root, with alpha between 0.15 and 0.35.
        Image bloom = Dot(board, "RootGlow", root, 80f, new Color(Green.r, Green.g, Green.b, 0.25f), SoftSprite());
        bloom.raycastTarget = false;
        _anim.Add(new Anim { Img = bloom, Kind = AnimKind.Pulse, C = Green, A0 = 0.15f, A1 = 0.35f, Speed = 2f });

        // Outer spinning ring with notches
        Image ring = Dot(board, "RootSpin", root, 50f, Green);
        // The green 50-pixel disc is hollowed by the 45-pixel board disc drawn over it, leaving a
        // 2.5-pixel ring.
        ring.raycastTarget = false;
        // Board-coloured discs drawn over coloured ones produce the ring look here, for the
        // selection reticle and for capstones.
        Dot(board, "RootGap", root, 45f, Board).raycastTarget = false;
        // Four board-coloured bars 54 pixels long at 0, 45, 90 and 135 degrees. They overrun the
        // 50-pixel ring and cut it in eight places. Because they are children of the ring, they
        // spin with it.
        for (int i = 0; i < 4; i++)
        {
            Image notch = UiKit.Img(ring.transform, "Notch", Board);
            var nr = notch.rectTransform;
            nr.anchorMin = nr.anchorMax = new Vector2(0.5f, 0.5f);
            nr.sizeDelta = new Vector2(8f, 54f);
            nr.localEulerAngles = new Vector3(0f, 0f, i * 45f);
        }
        // The ring spins clockwise at 48 degrees per second while its alpha pulses between 0.5 and
        // 1.
        _anim.Add(new Anim { Img = ring, Kind = AnimKind.Spin, C = Green, A0 = 0.5f, A1 = 1f, Speed = 1.2f });
        // An inner dark-green face. The root icon, if its file exists, sits on top of it.
        Dot(board, "RootIn", root, 38f, new Color(0.03f, 0.13f, 0.06f, 1f)).raycastTarget = false;

        var rootGlyph = Icon("root");
        if (rootGlyph != null)
        {
            Dot(board, "RootIcon", root, 22f, Green, rootGlyph).raycastTarget = false;
        }
        // The node just bought, while its celebration lasts
        Vector2 celeTarget = Vector2.zero;
        // A celebration only shows when the bought node is still in this catalog.
        bool celebrating = Celebrating && _celeId != null && byId.ContainsKey(_celeId);

        foreach (Node n in nodes)
        {
            Color c = RingOf(n.Branch);
            Vector2 pos = At(n.X, n.Y);
            bool have = n.State == "owned";
            bool buyable = n.State == "buy";
            bool sel = n.Id == _sel;
            bool cap = n.Section == "CAPSTONE";
            // Capstones are 15% larger, so 46 becomes about 52.9 pixels.
            float d = NodeSz * (cap ? 1.15f : 1f);

            // Owned and buyable nodes get a glow 2.2 times their diameter. Only buyable ones
            // pulse, drawing the eye to what can be bought next.
            if (have || buyable)
            {
                Image glow = Dot(board, "Glow", pos, d * 2.2f, new Color(c.r, c.g, c.b, 0.3f), SoftSprite());
                glow.raycastTarget = false;
                if (buyable)
                {
                    _anim.Add(new Anim { Img = glow, Kind = AnimKind.Pulse, C = c, A0 = 0.06f, A1 = 0.3f, Speed = 3.5f, Phase = n.X });
                }
            }

            // The selection reticle is drawn before the node rim, so the rim covers its centre and
            // only the ring outside the node shows.
            if (sel)
            {
                // Selection reticle: bright ring over the node so it reads at a glance
                Image rs = Dot(board, "Sel", pos, d + 14f, Color.white);
                // None of the decorative layers catch raycasts. Taps fall through to the rim,
                // which is the node's only button.
                rs.raycastTarget = false;
                // Notches cut into the ring
                for (int i = 0; i < 4; i++)
                {
                    Image notch = UiKit.Img(rs.transform, "Notch", Board);
                    var nr = notch.rectTransform;
                    nr.anchorMin = nr.anchorMax = new Vector2(0.5f, 0.5f);
                    nr.sizeDelta = new Vector2(10f, d + 18f);
                    // The notches are offset 22.5 degrees, so on the selection ring they sit
                    // between the angles used by the root's notches.
                    nr.localEulerAngles = new Vector3(0f, 0f, i * 45f + 22.5f);
                }
                // The reticle spins at 80 degrees per second, faster than the root.
                _anim.Add(new Anim { Img = rs, Kind = AnimKind.Spin, C = Color.white, A0 = 0.5f, A1 = 1f, Speed = 2f });
                // The board disc hollows the white disc into a 3-pixel reticle ring just outside
                // the node.
                Dot(board, "SelGap", pos, d + 8f, Board).raycastTarget = false;
            }
            // Capstones get an extra 2-pixel outer ring, in branch colour once owned and faint
            // white otherwise.
            if (cap)
            {
                Dot(board, "CapRing", pos, d + 6f, have ? c : new Color(1f, 1f, 1f, 0.18f)).raycastTarget = false;
                Dot(board, "CapGap", pos, d + 2f, Board).raycastTarget = false;
            }
            // The rim is in branch colour for owned and buyable nodes and grey for locked ones. It
            // carries the tap handler.
            Image rim = Dot(board, "Rim", pos, d, have ? c : buyable ? c : new Color(0.28f, 0.31f, 0.3f, 1f));
            // A buyable rim pulses its alpha between 0.45 and 1.
            if (buyable)
            {
                _anim.Add(new Anim { Img = rim, Kind = AnimKind.Pulse, C = c, A0 = 0.45f, A1 = 1f, Speed = 3.5f, Phase = n.X });
            }
            // During a celebration, every owned rim, not just the one bought, cycles through the
            // ring colours. The phase is staggered by lane.
            if (have && celebrating)
            {
                _anim.Add(new Anim { Img = rim, Kind = AnimKind.Rainbow, Phase = n.X * 0.4f });
            }

            // An inner well with a shine on top
            Image inner = Dot(board, "In", pos, d - 6f, have
                ? new Color(c.r * 0.32f, c.g * 0.32f, c.b * 0.32f, 1f)
                : new Color(0.025f, 0.045f, 0.04f, 1f));
            // The inner well is 6 pixels smaller than the rim, leaving a 3-pixel coloured border.
            // It is 32% of the branch colour when owned and near black otherwise.
            inner.raycastTarget = false;
            // The shine is a circle stretched over the upper part of the well, brighter on owned
            // nodes.
            Image shine = UiKit.Img(inner.transform, "Shine", new Color(1f, 1f, 1f, have ? 0.12f : 0.05f));
            shine.sprite = UiKit.Circle();
            shine.raycastTarget = false;
            var shr = shine.rectTransform;
            shr.anchorMin = new Vector2(0.18f, 0.55f);
            shr.anchorMax = new Vector2(0.82f, 0.95f);
            shr.offsetMin = shr.offsetMax = Vector2.zero;

            // The icon is 55% of the node diameter. It is white when owned, branch-coloured when
            // buyable, and faint when locked.
            Sprite? glyph = Icon(n.Id);
            if (glyph != null)
            {
                Dot(board, "Icon", pos, d * 0.55f, have ? Color.white : (buyable ? c : new Color(1f, 1f, 1f, 0.2f)), glyph).raycastTarget = false;
            }
            // A locked node gets a LOCKED tag right under it. Its price label moves 10 pixels
            // further down to make room.
            if (!have && !buyable)
            {
                Label(board, "LOCKED", 7f, new Color(1f, 1f, 1f, 0.25f), pos + new Vector2(0f, -d / 2 - 9f), 56f, 10f);
            }
            // The text reads OWNED for owned nodes and the price otherwise.
            Label(board, have ? "OWNED" : $"${n.Price:N0}", 9f, have ? c : (buyable ? Color.white : new Color(1f, 1f, 1f, 0.3f)),
                pos + new Vector2(0f, -d / 2 - (have || buyable ? 9 : 19)), 56f, 12f);
            string id = n.Id;
            // Selecting a node also clears any armed buy, so a confirm window never carries over
            // to a different node.
            UiKit.MakeButton(rim.gameObject, rim, () => { _sel = id; _pending = null; Sfx.Tap(); ui.RefreshNow(); });

            // Records where the bought node sits, so the celebration bursts centre on it.
            if (n.Id == _celeId)
            {
                celeTarget = pos;
            }
        }

        // The frame runs through the ring colours while the buy celebrates
        if (celebrating)
        {
            // Rainbow keeps the image's existing alpha. Setting opaque white first makes the frame
            // cycle at full strength instead of its usual 35%.
            frame.color = Color.white;
            _anim.Add(new Anim { Img = frame, Kind = AnimKind.Rainbow });
            // Bursts are added to the board after the nodes, so they draw on top of them.
            Celebrate(board, celeTarget);
        }

        // The info card for the selected node
        DetailCard(content, byId[_sel], byId, ui);
    }

    /// <summary>
    /// The card for the selected node: an icon badge, name and state, description, a prerequisite
    /// checklist and the buy button.
    /// </summary>
    private static void DetailCard(RectTransform content, Node s, Dictionary<string, Node> byId, PhoneUI ui)
    {
        Color c = RingOf(s.Branch);
        bool have = s.State == "owned";
        bool buyable = s.State == "buy";
        // The button shows its confirm state only while this node is armed and less than 4 seconds
        // have passed.
        bool confirm = _pending == s.Id && Time.unscaledTime - _pendingAt < 4f;
        // pop is true only when the celebrated node is the one shown here.
        bool pop = Celebrating && _celeId == s.Id;

        // The card is accented in the node's branch colour.
        RectTransform card = Apps.Card(content, null, c);
        RectTransform head = Apps.Row(card, 12f);

        // An icon in a ring, same treatment as the node
        RectTransform box = UiKit.Rect("IconBox", head);
        // A fixed 54-pixel badge. The glow stretches 14 pixels beyond it on every side.
        UiKit.Size(box.gameObject, 54f, 54f);
        Image bloom = UiKit.Img(box, "Glow", new Color(c.r, c.g, c.b, have ? 0.35f : 0.12f));
        bloom.sprite = SoftSprite();
        UiKit.Stretch(bloom.rectTransform, -14f, -14f, -14f, -14f);
        Image ring = UiKit.Img(box, "Rim", c);
        ring.sprite = UiKit.Circle();
        UiKit.Stretch(ring.rectTransform, 0f, 0f, 0f, 0f);
        // During the celebration, the badge ring cycles through the ring colours.
        if (pop)
        {
            _anim.Add(new Anim { Img = ring, Kind = AnimKind.Rainbow });
        }
        // The inner disc is inset 3 pixels from the ring and darkened the same way as the node
        // wells in the tree.
        Image inner = UiKit.Img(box, "In", have
            ? new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 1f)
            : new Color(0.03f, 0.05f, 0.04f, 1f));
        inner.sprite = UiKit.Circle();
        UiKit.Stretch(inner.rectTransform, 3f, 3f, 3f, 3f);
        Sprite? glyph = Icon(s.Id);
        if (glyph != null)
        {
            Image ic = UiKit.Img(box, "Icon", have ? Color.white : c);
            ic.sprite = glyph;
            UiKit.Stretch(ic.rectTransform, 14f, 14f, 14f, 14f);
        }

        RectTransform col = UiKit.Rect("Col", head);
        UiKit.VLayout(col.gameObject, 0, 0, 0, 0, 2f);
        // Flexible width lets the name column take the rest of the header row beside the badge.
        UiKit.Size(col.gameObject, -1f, -1f, 1f);
        UiKit.Text(col, $"<b>{s.Name}</b>", 19f, c, TextAlignmentOptions.Left, FontStyles.Normal);
        // The state reads INSTALLED, AVAILABLE or LOCKED, from the node's state string.
        var sec = UiKit.Text(col, $"<color={UiKit.DimHex}>{s.Section}  ·  {(have ? "INSTALLED" : buyable ? "AVAILABLE" : "LOCKED")}</color>",
            10f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
        sec.characterSpacing = 2f;
        // The UNLOCKED banner appears only while the celebration for this node lasts.
        if (pop)
        {
            var pl = UiKit.Text(col, "UNLOCKED!", 13f, Color.white, TextAlignmentOptions.Left, FontStyles.Bold);
            pl.characterSpacing = 4f;
        }
        UiKit.Text(card, s.Desc, 14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

        // Prerequisites, ticked off once owned
        foreach (string? need in new[] { s.Needs, s.Needs2 })
        {
            // Empty slots and ids missing from the catalog are skipped, so a node without
            // prerequisites shows no checklist.
            if (string.IsNullOrEmpty(need) || !byId.TryGetValue(need, out Node? pre))
            {
                continue;
            }
            // The box is ticked in green once the prerequisite is owned. Each prerequisite's name
            // is tinted in its own branch colour.
            bool got = pre.State == "owned";
            Color pc = RingOf(pre.Branch);
            UiKit.Text(card, $"<color={(got ? Hx(Green) : UiKit.MutedHex)}>{(got ? "[x]" : "[ ]")}</color>  <color={Hx(pc)}>{pre.Name}</color>",
                12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }

        // A flexible spacer pushes the button to the right end of the row.
        RectTransform buyRow = Apps.Row(card, 8f);
        UiKit.Size(UiKit.Rect("Sp", buyRow).gameObject, -1f, -1f, 1f);
        // The pill is dim when owned, full branch colour while armed, 35% branch colour when
        // buyable, and the off colour when locked.
        Image pill = UiKit.Img(buyRow, "Buy",
            have ? new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f) : confirm ? c : (buyable ? new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, 1f) : UiKit.PillOff), buyable);
        UiKit.Size(pill.gameObject, 170f, 38f);
        if (buyable && !confirm)
        {
            // The pulsing edge only appears while the node is buyable and not yet armed.
            _anim.Add(new Anim { Img = UiKit.Img(pill.transform, "Edge", c), Kind = AnimKind.Pulse, C = c, A0 = 0.2f, A1 = 0.7f, Speed = 4f });
        }
        // Any child the pill holds at this point, such as the pulsing edge, is reshaped into a
        // 2-pixel strip along the pill's bottom. The label is added only after this.
        if (pill.transform.childCount > 0)
        {
            var line = pill.transform.GetChild(0).GetComponent<RectTransform>();
            line.anchorMin = new Vector2(0f, 0f);
            line.anchorMax = new Vector2(1f, 0f);
            line.pivot = new Vector2(0.5f, 0f);
            line.sizeDelta = new Vector2(0f, 2f);
            line.anchoredPosition = Vector2.zero;
        }
        // The label walks the buy states: installed, armed and showing the price to confirm,
        // buyable, or locked.
        string label = have ? "INSTALLED" : confirm ? $"TAP TO PAY ${s.Price:N0}" : buyable ? $"UNLOCK  ${s.Price:N0}" : "LOCKED";
        UiKit.Stretch(UiKit.Text(pill.transform, label, 14f, confirm ? UiKit.Ink : have ? c : buyable ? Color.white : UiKit.Muted,
            TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0f, 0f, 0f, 0f);
        // Only buyable nodes get a handler, so owned and locked pills ignore taps.
        if (buyable)
        {
            string id = s.Id;
            UiKit.MakeButton(pill.gameObject, pill, () => Tap(id, ui));
        }
    }

    /// <summary>
    /// The access-key card, drawn whenever the catalog has a key row. It uses the row's description
    /// (p[3]) and price (p[4]).
    /// </summary>
    private static void KeyCard(RectTransform content, string[] p, PhoneUI ui)
    {
        int.TryParse(p[4], out int price);
        // The key is armed under the fixed id "key", sharing the pending slot with the tree nodes.
        bool confirm = _pending == "key" && Time.unscaledTime - _pendingAt < 4f;
        // The card itself carries the tap, so a tap anywhere on it counts as a buy tap.
        RectTransform card = Apps.Card(content, () => Tap("key", ui), UiKit.Red);
        UiKit.Text(card, "<color=" + UiKit.RedHex + "><b>ACCESS KEY BURNED</b></color>", 16f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        UiKit.Text(card, p[3], 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        RectTransform row = Apps.Row(card, 8f);
        UiKit.Size(UiKit.Rect("Sp", row).gameObject, -1f, -1f, 1f);
        // The pill turns red only while the key purchase is armed.
        Image pill = UiKit.Img(row, "Buy", confirm ? UiKit.Red : UiKit.PillOn);
        UiKit.Size(pill.gameObject, 170f, 32f);
        UiKit.Stretch(UiKit.Text(pill.transform, confirm ? $"TAP TO PAY ${price:N0}" : $"NEW KEY  ${price:N0}", 13f, confirm ? UiKit.Ink : UiKit.TextMain,
            TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, 0f, 0f, 0f, 0f);
    }

    // Two taps to buy, so a stray tap can't spend money on its own
    private static void Tap(string id, PhoneUI ui)
    {
        // The first tap, a tap on a different item, or a tap more than 4 seconds after arming only
        // arms the purchase and redraws. Nothing is spent.
        if (_pending != id || Time.unscaledTime - _pendingAt > 4f)
        {
            _pending = id;
            _pendingAt = Time.unscaledTime;
            ui.RefreshNow();
            return;
        }
        // The pending buy is cleared before the call, so a failure does not leave the item armed.
        _pending = null;
        string r;
        // Buy returns a pipe-separated result. An exception becomes an ERROR result with its
        // message, so the player always gets a notice.
        try { r = (string)_buy!.Invoke(null, new object[] { id })!; }
        catch (System.Exception e) { r = "ERROR|" + e.Message; }
        var p = (r ?? "").Split('|');
        // Only a first field of exactly OK counts as success.
        bool ok = p[0] == "OK";
        // Only tree nodes celebrate. A successful key purchase just shows the notice.
        if (ok && id != "key")
        {
            // Light the node up and celebrate
            _celeId = id;
            _celeAt = Time.unscaledTime;
            Sfx.Unlock();
        }
        // The notice shows the message after the first pipe, or the whole result when there is no
        // pipe.
        Notify.Push("BRCH", ok ? "NIVALIS HACKS" : "PURCHASE FAILED",
            p.Length > 1 ? p[1] : r, ok ? Green : UiKit.Red);
        // A redraw after the buy shows the new states. Any celebration started above is drawn by
        // Tree on that rebuild.
        ui.RefreshNow();
    }

    // ---- No mod ------------------------------------------------------------

    // Cards shown when Nivalis Hacks isn't loaded, so the app still shows what it
    // adds instead of sitting empty.
    private static void Promo(RectTransform content)
    {
        // Header card with the add-on title, status line and a one-line pitch.
        RectTransform head = Apps.Card(content, null, true);
        var title = UiKit.Text(head, "NIVALIS HACKS", 24f, Green, TextAlignmentOptions.Left, FontStyles.Bold);
        title.characterSpacing = 4f;
        var none = UiKit.Text(head, "<color=" + UiKit.DimHex + ">NOT INSTALLED  ·  A FREE ADD-ON MOD FOR YOUR XENO PHONE</color>",
            12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        none.characterSpacing = 1f;
        UiKit.Text(head, "Turn the city's tech against it. Hold right mouse to scan, then breach whatever you can see.",
            15f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);

        // Each feature is its own card, with a green title over dim body text.
        void Feature(string title, string body)
        {
            RectTransform card = Apps.Card(content, null, false);
            UiKit.Text(card, $"<color={Hx(Green)}>{title}</color>", 16f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            UiKit.Text(card, $"<color={UiKit.DimHex}>{body}</color>", 13f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }

        Feature("SCAN MODE", "Hold right mouse for a Cyberpunk-style scan: security cameras, drones, vending machines and people light up with glowing outlines and info tags.");
        Feature("PLANT A VIRUS", "Steer a worm through a camera's memory and close loops to corrupt it before the antivirus catches your trail. Kills the camera for the night.");
        Feature("REWIRE VENDING MACHINES", "Rotate the wires to route power to the payment port before the trace finishes.");
        Feature("SKIM WALLETS", "Pop every arrow bouncing around the screen before the timer runs out and lift cash off strangers.");
        Feature("GET CAUGHT, GET RAIDED", "Fail a hack and one of your venues gets raided for a day, your access key burns, and part of your dirty money is seized.");
        Feature("WASH IT", "Stolen money is dirty: your venues wash it while they're open.");
        Feature("SKILL TREE", "Four branching paths and two capstones, bought right here in this app.");

        // Closing card telling players where to get the add-on. Installed next to this mod, it
        // turns this page into the shop.
        RectTransform how = Apps.Card(content, null, true);
        UiKit.Text(how, "<color=" + Hx(Green) + ">GET IT</color>", 16f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
        UiKit.Text(how, "Search <b>Nivalis Hacks</b> by <b>Zenrobex</b> on Thunderstore (or your mod manager) or Nexus Mods. Install it next to Nivalis Phone and this app becomes the upgrade shop.",
            14f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
    }
}
