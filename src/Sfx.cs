/*
 * Synthesizes three short mono clips in memory and plays them as one-shots through one 2D
 * AudioSource added to a host object. Init must run first; until it succeeds, or after it fails
 * and clears the source, Tap, Home and Unlock do nothing. Each play is also gated by
 * Plugin.TapSounds and scaled by PhoneUI.SoundVolume.
 */
using System;
using UnityEngine;

namespace NivalisPhone;

internal static class Sfx
{
    private static AudioSource _src;
    private static AudioClip _tap, _home, _unlock;

    /// <summary>
    /// Mixes a sine at freq (weight 0.6) with white noise (0.25), both faded by exp(-90t), at 44.1
    /// kHz. The 0.05 s tap is 2205 samples and ends near 0.011 of full level. The fixed seed gives
    /// the same noise on every call.
    /// </summary>
    private static AudioClip Make(string name, float freq, float len)
    {
        var rate = 44100; var n = (int)(rate * len); var d = new float[n];
        var r = new System.Random(5);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float env = Mathf.Exp(-t * 90f);
            d[i] = (Mathf.Sin(6.2831855f * freq * t) * 0.6f + ((float)r.NextDouble() * 2f - 1f) * 0.25f) * env;
        }
        var c = AudioClip.Create(name, n, 1, rate, false);
        c.SetData(d, 0);
        // Stops Unity's unused-asset unloading from destroying the clip, which no scene object
        // references.
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    public static void Init(GameObject host)
    {
        try
        {
            _src = host.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.spatialBlend = 0f;
            _src.ignoreListenerPause = true;
            _tap = Make("phone_tap", 2300f, 0.05f);
            _home = Make("phone_home", 900f, 0.09f);
            _unlock = Arp("phone_unlock", new[] { 523.25f, 659.25f, 783.99f, 1046.50f, 1318.5f }, 0.07f);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("Tap sound unavailable: " + e.Message);
            _src = null;
        }
    }

    public static void Tap() => Play(_tap);
    public static void Home() => Play(_home);
    public static void Unlock() => Play(_unlock, 0.6f);

    /// <summary>
    /// Places notes step seconds apart in a buffer padded by 0.35 s. Five notes at 0.07 s give 0.7
    /// s, which is 30870 samples, with a new note every 3087. Each note adds a square wave plus a
    /// sine an octave up. Earlier notes fade at exp(-30t) and stop near 0.21 s; the last fades at
    /// exp(-7t) and rings to the end.
    /// </summary>
    private static AudioClip Arp(string name, float[] notes, float step)
    {
        var rate = 44100; float total = step * notes.Length + 0.35f;
        var n = (int)(rate * total); var d = new float[n];
        for (int k = 0; k < notes.Length; k++)
        {
            int start = (int)(k * step * rate);
            bool last = k == notes.Length - 1;
            for (int i = start; i < n; i++)
            {
                float t = (i - start) / (float)rate;
                float env = Mathf.Exp(-t * (last ? 7f : 30f));
                if (env < 0.002f) break;
                float sq = Mathf.Sin(6.2831855f * notes[k] * t) > 0 ? 1f : -1f;
                d[i] += (sq * 0.18f + Mathf.Sin(6.2831855f * notes[k] * 2f * t) * 0.12f) * env;
            }
        }
        var c = AudioClip.Create(name, n, 1, rate, false);
        c.SetData(d, 0);
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    private static void Play(AudioClip c) => Play(c, 0.35f);

    private static void Play(AudioClip c, float vol)
    {
        if (_src == null || c == null || !Plugin.TapSounds.Value) return;
        try { if (PhoneUI.SoundVolume > 0.001f) _src.PlayOneShot(c, vol * PhoneUI.SoundVolume); } catch { }
    }
}
