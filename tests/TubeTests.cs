using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class TubeTests
    {
        static void Until(Func<bool> ok)
        {
            for (int i = 0; i < 500 && !ok(); i++) { StandIn.Frame(0.1f); System.Threading.Thread.Sleep(50); }
            StandIn.Run(1f, 0.25f);
        }

        [Fact]
        public void SearchWithoutNetworkFailsAndPasteFilterWork()
        {
            Host.Start();
            RadioTests.Open("RADIO");
            Host.Tap("YOUTUBE  ·  SEARCH OR PASTE A LINK");
            // The search bar's card (a tap on its hint text would land on PASTE beside it).
            Assert.True(StandIn.Tap(StandIn.FindVisible("Search YouTube or paste a link...").transform.parent.parent.gameObject));
            StandIn.Frame(); StandIn.Frame();
            var move = Nivalis.Singleton<Nivalis.PlayerInputManager>.Instance.Input.m_GameplayControls_Move;
            Assert.True(XTubeApp.Typing);
            Assert.False(move.enabled);

            StandIn.Type("lofi bea");
            StandIn.Run(0.5f);
            Host.Tap("T");                       // an on-screen key
            Host.Tap("S");
            StandIn.Run(0.5f);
            Assert.Contains("lofi beats", Host.Screen());
            Assert.True(StandIn.Tap("SEARCH"));
            StandIn.Frame();
            Assert.Contains("Searching...", Host.Screen());
            Assert.False(XTubeApp.Typing);
            Assert.True(move.enabled);
            Until(() => Host.Screen().Contains("Search failed: "));
            Assert.DoesNotContain("Searching...", Host.Screen());

            // PASTE plays a link from the clipboard; with no network it can't load, but the player is up with its FILTER.
            GUIUtility.systemCopyBuffer = "https://youtu.be/abcDEF123_-";
            Host.Tap("PASTE");
            Assert.Equal("abcDEF123_-", XTubeApp.NowId);
            Until(() => Host.Screen().Contains("Couldn't load that video"));
            Host.Tap("BASS BOOST");
            StandIn.Run(0.5f);
            Assert.Equal("BASS BOOST", Plugin.AudioFilter.Value);
            Assert.Contains("> BASS BOOST", Host.Screen());
            Host.Tap("OFF");
            Host.Tap("PC AUDIO");
            Assert.False(XTubeApp.Active);
            Host.Tap("CLOSE YOUTUBE");
        }

        [Fact]
        public void FilterPresetsShapeSamplesStageByStage()
        {
            const int rate = 48000;
            float[] Run(string preset, Func<int, float> left, Func<int, float> right)
            {
                var d = new float[rate * 2];
                for (int i = 0; i < rate; i++) { d[2 * i] = left(i); d[2 * i + 1] = right(i); }
                new Lofi(rate, 2, Lofi.Presets.Single(p => p.Name == preset)).Process(d, d.Length);
                return d;
            }
            Func<int, float> tone = i => 0.4f * MathF.Sin(i * 2 * MathF.PI * 1000f / rate);

            // OFF: every stage is skipped, the samples pass unchanged.
            var off = Run("OFF", tone, i => 0.25f);
            Assert.True(Enumerable.Range(0, rate).All(i => off[2 * i] == tone(i) && off[2 * i + 1] == 0.25f));

            // BASS BOOST: steady (0 Hz) input gets its 140 Hz low-passed copy added 1.3 times, then soft saturation.
            var bass = Run("BASS BOOST", i => 0.5f, i => 0.5f);
            float lows = 0.5f + 0.5f * 1.3f, want = lows / (1f + lows * 0.3f);
            Assert.Equal(want, bass[^2], 3);
            Assert.Equal(want, bass[^1], 3);

            // OLD RADIO: width 0 folds to mono, the high pass takes the steady part out.
            var radio = Run("OLD RADIO", tone, i => 0.5f);
            Assert.True(Enumerable.Range(0, rate).All(i => radio[2 * i] == radio[2 * i + 1]));
            Assert.Equal(0f, Enumerable.Range(rate / 2, rate / 2).Average(i => radio[2 * i]), 3);
            Assert.True(radio.Skip(rate).Max() > 0.05f);
        }
    }
}
