/*
 * Shapes interleaved float audio in place using one preset of effect settings. The constructor
 * turns the preset's cutoffs into one-pole filter coefficients for the sample rate, and sizes the
 * reverb's delay rings from the rate and the preset's Room. Process then runs each frame through
 * width, high pass, low pass, bass, orbit, reverb and saturation, in that order, skipping any
 * stage whose preset field is neutral. Filter, orbit and delay state carries over between calls,
 * so each stream needs its own instance, fed in order. The two-argument constructor uses
 * Presets[1], LOFI.
 */
using System;

namespace NivalisPhone;

/// <summary>
/// Real time audio shaping for the phone's audio player, the lofi / slowed /
/// reverb flavours of a track. The chain: stereo width, high pass, two low
/// passes, a bass bump, an optional circling pan, a reverb wash and a touch
/// of soft saturation.
///
/// Everything runs in the player's output callback on interleaved samples.
/// </summary>
internal class Lofi
{
    // ---- reverb: four feedback delays into two allpasses, a classic Schroeder ----
    private readonly int _ch;

    /// <summary>
    /// Radians the orbit advances per frame; with Orbit 9 at 48000 Hz it is 2π/432000, one full
    /// circle every 9 seconds.
    /// </summary>
    private readonly float _orbitStep;
    private float _orbitPhase;
    private float _rearL;
    private float _rearR;
    private readonly float _rearK;

    /// <summary>
    /// Comb delay rings, their write positions and their in-loop low-pass states, one of each per
    /// comb.
    /// </summary>
    private readonly float[][] _comb;
    private readonly int[] _ci;
    private readonly float[] _cf;
    private readonly float[][] _ap;
    private readonly int[] _ai;
    private readonly Preset _p;
    private float _hpX0, _hpY0, _hpX1, _hpY1; // high pass input and output each, per channel, so the state is self contained
    private float _lpA0, _lpB0, _lpA1, _lpB1; // two cascaded low passes per channel
    private float _bs0, _bs1;       // bass boost uses its own deeper one
    private readonly float _hpA;    // coefficient (rc / (rc + dt)) for the two high passes
    private readonly float _lpK;    // coefficient (dt / (rc + dt)) for the two main low passes
    private readonly float _bsK;    // the bass boost's low pass runs at a fixed 140 Hz whatever the preset

    public Lofi(int rate, int ch) : this(rate, ch, Presets[1])
    {
    }

    public Lofi(int rate, int ch, Preset p)
    {
        _p = p;
        _ch = Math.Max(1, ch);
        // Seconds per frame, shared by every coefficient below; a rate of zero would make it
        // infinite.
        float dt = 1f / rate;

        if (p.Hp > 0)
        {
            // rc = 1/(2π·cutoff). For Hp 110 at 48000 Hz, rc ≈ 0.001447 and dt ≈ 0.0000208, so
            // _hpA ≈ 0.986.
            float rc = 1f / (MathF.PI * 2 * p.Hp);
            _hpA = rc / (rc + dt);
        }
        if (p.Lp > 0)
        {
            float rc = 1f / (MathF.PI * 2 * p.Lp);
            // For Lp 2300 at 48000 Hz, rc ≈ 0.0000692, which gives _lpK ≈ 0.231 per stage.
            _lpK = dt / (rc + dt);
        }
        float rbs = 1f / (MathF.PI * 2 * 140f);
        _bsK = dt / (rbs + dt);
        if (p.Orbit > 0)
        {
            _orbitStep = (MathF.PI * 2) / (p.Orbit * rate);
            // The copy blended in behind the head is smoothed at 3500 Hz, which dulls it.
            float slw = 1f / (MathF.PI * 2 * 3500f);
            _rearK = dt / (slw + dt);
        }

        // Comb lengths are rate·cd·Room/10000 samples. For 297 at 48000 Hz with Room 1 this is
        // 1425 samples, about 30 ms. Max(1) keeps each ring non-empty so the modulo in Process
        // never divides by zero.
        int[] cd = { 297, 371, 411, 437 };
        _comb = new float[4][];
        _ci = new int[4];
        _cf = new float[4];
        for (int i = 0; i < 4; i++)
        {
            _comb[i] = new float[Math.Max(1, (int)(rate * cd[i] * p.Room / 10000f))];
        }

        int[] ap = { 50, 17 };
        _ap = new float[2][];
        _ai = new int[2];
        for (int i = 0; i < 2; i++)
        {
            _ap[i] = new float[Math.Max(1, (int)(rate * ap[i] * p.Room / 10000f))];
        }
    }

    /// <summary>
    /// count is a number of floats, not frames. Only the first two channels of each frame are read
    /// and written. Mono input is copied into r, but only l is written back.
    /// </summary>
    public void Process(float[] d, int count)
    {
        var p = _p;
        // Stops before a trailing partial frame, which is left untouched.
        for (int i = 0; i + _ch - 1 < count; i += _ch)
        {
            float l = d[i];
            float r = _ch > 1 ? d[i + 1] : l;

            if (p.Width != 1)
            {
                // Mid/side split: Width 0 collapses to mono, and 1.25 pushes the side signal out.
                float m = (l + r) * 0.5f;
                float s = (l - r) * 0.5f * p.Width;
                l = m + s; r = m - s;
            }
            if (p.Hp > 0)
            {
                // One-pole high pass, y = a·(y_prev + x − x_prev).
                float o = _hpA * (_hpY0 + l - _hpX0); _hpX0 = l; _hpY0 = o; l = o;
                o = _hpA * (_hpY1 + r - _hpX1); _hpX1 = r; _hpY1 = o; r = o;
            }
            if (p.Lp > 0)
            {
                // Two one-pole stages in series give a steeper roll-off than one.
                _lpA0 += _lpK * (l - _lpA0);
                _lpB0 += _lpK * (_lpA0 - _lpB0);
                _lpA1 += _lpK * (r - _lpA1);
                _lpB1 += _lpK * (_lpA1 - _lpB1);
                l = _lpB0; r = _lpB1;
            }
            if (p.Bass > 0)
            {
                // Adds a 140 Hz low-passed copy on top of the signal, so with Bass 1.3 the deep
                // lows rise to about 2.3 times.
                _bs0 += _bsK * (l - _bs0);
                _bs1 += _bsK * (r - _bs1);
                l += _bs0 * p.Bass;
                r += _bs1 * p.Bass;
            }
            if (p.Orbit > 0)
            {
                float m = (l + r) * 0.5f;
                _orbitPhase += _orbitStep;
                // Wrapping keeps the phase small, so float precision does not drift.
                if (_orbitPhase > MathF.PI * 2) _orbitPhase -= MathF.PI * 2;
                float sp = MathF.Sin(_orbitPhase), cp = MathF.Cos(_orbitPhase);
                // circling the head: swing the mono feed from one side to the other, and blend in a
                // smoothed copy while it passes behind you.
                float ang = (sp + 1f) * 0.25f * MathF.PI; // -1..1 mapped to 0..pi/2, 0 is hard left and pi/2 is hard right
                // Constant-power pan, since cos² + sin² = 1; at the centre, π/4, each side gets
                // about 0.707.
                float s = MathF.Cos(ang), t = MathF.Sin(ang);
                float tl = m * s, tr = m * t;
                _rearL += _rearK * (tl - _rearL);
                _rearR += _rearK * (tr - _rearR);
                float back = MathF.Max(0f, -cp); // how far round it is from the front, 0 in front, 1 right behind
                // The 1.25 makes up for the level lost to panning.
                l = (tl * (1f - back) + _rearL * back) * 1.25f;
                r = (tr * (1f - back) + _rearR * back) * 1.25f;
            }
            if (p.Mix > 0)
            {
                float mono = (l + r) * 0.5f;
                float wet = 0f;
                // feedback comb with a one pole low pass in the loop, which darkens the tail.
                // The four outputs are averaged.
                for (int c = 0; c < 4; c++)
                {
                    float[] b = _comb[c];
                    int idx = _ci[c];
                    // Read before write: o is what was stored one full ring length ago.
                    float o = b[idx];
                    _cf[c] = o * 0.6f + _cf[c] * 0.4f;
                    b[idx] = mono + _cf[c] * p.Fb;
                    _ci[c] = (idx + 1) % b.Length;
                    wet += o;
                }
                wet *= 0.25f;
                for (int a = 0; a < 2; a++)
                {
                    float[] b = _ap[a];
                    int idx = _ai[a];
                    float o = b[idx];
                    // Allpass with 0.5 feedback: out = delayed − in, and in + 0.5·delayed is
                    // stored.
                    float x = -wet + o;
                    b[idx] = wet + o * 0.5f;
                    _ai[a] = (idx + 1) % b.Length;
                    wet = x;
                }
                // The same mono wet signal goes to both sides, so the reverb itself has no stereo
                // spread.
                l += wet * p.Mix;
                r += wet * p.Mix;
            }

            if (p.Sat > 0)
            {
                // x/(1 + |x|·Sat) squashes peaks softly. With Sat 0.35, 1.0 becomes about 0.74,
                // while quiet samples barely change.
                l /= 1f + MathF.Abs(l) * p.Sat;
                r /= 1f + MathF.Abs(r) * p.Sat;
            }

            d[i] = l;
            if (_ch > 1) d[i + 1] = r;
        }
    }

    /// <summary>
    /// OFF keeps every default, so each stage in Process is skipped and samples pass through
    /// unchanged.
    /// </summary>
    internal static readonly Preset[] Presets =
    {
        new()
        {
            Name = "OFF",
            Blurb = "Straight from YouTube.",
        },
        new()
        {
            Name = "LOFI",
            Blurb = "Warm, muffled and roomy, so it sits under the city.",
            Width = 0.55f, Hp = 110, Lp = 2300,
            Mix = 0.28f, Fb = 0.74f, Sat = 0.35f, Gain = 0.85f,
        },
        new()
        {
            Name = "SLOWED + REVERB",
            Blurb = "Slower, deeper, and drenched in a big hall.",
            Hp = 30, Lp = 9000,
            Mix = 0.5f, Fb = 0.86f, Room = 1.9f, Sat = 0.1f,
            Pitch = 0.85f, Gain = 0.8f,
        },
        new()
        {
            Name = "SPED UP",
            Blurb = "Faster and higher, nightcore style.",
            Pitch = 1.22f,
        },
        new()
        {
            Name = "REVERB",
            Blurb = "Same speed, played in a big empty hall.",
            Lp = 12000, Mix = 0.42f, Fb = 0.84f, Room = 1.6f, Gain = 0.85f,
        },
        new()
        {
            Name = "BASS BOOST",
            Blurb = "Heavy low end.",
            Bass = 1.3f, Sat = 0.3f, Gain = 0.78f,
        },
        new()
        {
            Name = "UNDERWATER",
            Blurb = "Like it's playing in the next room, under water.",
            Width = 0.3f, Lp = 480, Mix = 0.3f, Fb = 0.8f,
            Gain = 1.15f,
        },
        new()
        {
            Name = "OLD RADIO",
            Blurb = "Tinny, mono and a little crunchy.",
            Width = 0, Hp = 450, Lp = 3400, Sat = 0.7f, Gain = 1.05f,
        },
        new()
        {
            Name = "8D AUDIO",
            Blurb = "The music circles around your head. Best with headphones.",
            Orbit = 9f, Mix = 0.22f, Fb = 0.78f, Room = 1.3f, Gain = 0.9f,
        },
        new()
        {
            Name = "VAPORWAVE",
            Blurb = "Slowed, washed out and wobbling like a worn tape.",
            Pitch = 0.8f, Wobble = 0.012f, Hp = 60, Lp = 6500,
            Width = 1.25f, Mix = 0.34f, Fb = 0.8f, Room = 1.4f, Sat = 0.15f,
            Gain = 0.85f,
        },
    };

    /// <summary>
    /// A zero field switches its stage off. Width 1, Room 1 and Fb 0.74 are the neutral or baseline
    /// values.
    /// </summary>
    internal class Preset
    {
        public string Name, Blurb;
        public float Width = 1, Hp, Lp, Fb = 0.74f, Room = 1, Bass, Mix, Sat, Pitch = 1, Gain = 1, Orbit, Wobble;
        /// <summary>
        /// True when at least one stage in Process would change the samples.
        /// </summary>
        public bool Dsp => Width != 1 || Hp > 0 || Lp > 0 || Bass > 0 || Mix > 0 || Sat > 0 || Orbit > 0;
    }
}
