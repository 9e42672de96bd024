using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace NivalisPhone;

/// Procedural tap/home ticks, played on the plugin's own audio source that ignores listener pause.
internal static class Sfx
{
    private static AudioSource _src;
    private static AudioClip _tap, _home;

    private static AudioClip Make(string name, float freq, float len)
    {
        const int rate = 44100;
        int n = (int)(rate * len);
        var data = new float[n];
        var rng = new System.Random(5);
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / rate;
            float env = Mathf.Exp(-t * 90f);       // fast decay: a tick, not a tone
            data[i] = (Mathf.Sin(2 * Mathf.PI * freq * t) * 0.6f + ((float)rng.NextDouble() * 2f - 1f) * 0.25f) * env;
        }
        var c = AudioClip.Create(name, n, 1, rate, false);
        c.SetData(new Il2CppStructArray<float>(data), 0);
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
        }
        catch (Exception e) { Plugin.L.LogWarning("Tap sound unavailable: " + e.Message); _src = null; }
    }

    public static void Tap() => Play(_tap);
    public static void Home() => Play(_home);

    private static void Play(AudioClip c)
    {
        if (_src == null || c == null || !Plugin.TapSounds.Value) return;
        try { _src.PlayOneShot(c, 0.35f); } catch { }
    }
}
