using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NivalisPhone.Tests
{
    public class RadioTests
    {
        static GameObject Shown(string name) => UnityEngine.Object.FindObjectsOfType<Transform>()
            .Select(t => t.gameObject).LastOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>Runs frames, giving the helper process real time too, until ok holds (or some 15 s pass); then a second more.</summary>
        static void Until(Func<bool> ok)
        {
            for (int i = 0; i < 300 && !ok(); i++) { StandIn.Frame(0.5f); System.Threading.Thread.Sleep(50); }
            StandIn.Run(1f, 0.25f);
        }

        /// <summary>Taps the i-th transport key (0 prev, 1 play-pause, 2 next) of the row named row.</summary>
        static void Transport(string row, int i, Func<bool> done)
        {
            Assert.True(StandIn.Tap(Shown(row).transform.GetChild(i).GetChild(0).gameObject));
            StandIn.Frame(); StandIn.Frame();
            Until(done);
        }

        /// <summary>Opens an app from the home screen (the status bar leads home from whatever app the unlock returns to).</summary>
        internal static void Open(string app)
        {
            if (!PhoneUI.IsOpen) Host.Home();
            Assert.True(StandIn.Tap(Shown("Status")));
            StandIn.Frame(); StandIn.Frame();
            Host.Tap(app);
            StandIn.Run(0.5f);
        }

        static void SongInfo()
        {
            Open("SETTINGS");
            Host.Tap("XENO Radio song info");
            StandIn.Run(0.3f);
        }

        [Fact]
        public void RadioShowsThePcSessionAndDrivesItsHelper()
        {
            string dir = Directory.CreateTempSubdirectory("nivalis-radio-").FullName;
            var art = new Texture2D(7, 5);
            for (int x = 0; x < 7; x++) for (int y = 0; y < 5; y++) art.SetPixel(x, y, new Color32(255, 128, 0, 255));
            File.WriteAllBytes(Path.Combine(dir, "cover.png"), ImageConversion.EncodeToPNG(art));
            string session = Path.Combine(dir, "session.json");
            File.WriteAllText(session, "[{\"title\":\"First Song\",\"artist\":\"Band One\",\"album\":\"Alpha\",\"app\":\"Spotify.exe\",\"length\":200,"
                + $"\"cover\":\"{Path.Combine(dir, "cover.png")}\"}},"
                + "{\"title\":\"Second Song\",\"artist\":\"Band Two\",\"album\":\"Beta\",\"app\":\"Spotify.exe\",\"length\":150}]");
            Environment.SetEnvironmentVariable("NIVALIS_MEDIA_SESSION", session);
            try
            {
                Host.Start();
                // Song info off: the helper (perhaps one an earlier start left, reading another session) stops.
                SongInfo();
                Open("RADIO");
                Assert.Null(Music.Now);
                Assert.Contains("Song info isn't available", Host.Screen());

                // On again: a new helper starts (once its back-off allows) and reads this session.
                SongInfo();
                Open("RADIO");
                Until(() => Music.Now?.Title == "First Song");
                string screen = Host.Screen();
                Assert.Contains("First Song", screen);
                Assert.Contains("BAND ONE", screen);
                Assert.Contains("SPOTIFY", screen);
                var cover = UnityEngine.Object.FindObjectsOfType<RawImage>().Single(r => r.name == "Cover" && r.gameObject.activeInHierarchy);
                Assert.Equal((7, 5), (cover.texture.width, cover.texture.height));
                Assert.Equal(new Color32(255, 128, 0, 255), (Color32)((Texture2D)cover.texture).GetPixel(3, 2));

                Transport("Transport", 2, () => Music.Now?.Title == "Second Song");
                screen = Host.Screen();
                Assert.Contains("Second Song", screen);
                Assert.Contains("BAND TWO", screen);
                Assert.DoesNotContain("First Song", screen);

                Transport("Transport", 1, () => Music.Now?.Playing == false);
                Assert.Contains("OFF AIR", Host.Screen());
                Assert.False(Music.Now.Playing);

                // The lock screen's card shows the same.
                Host.Key(UnityEngine.InputSystem.Key.R);
                StandIn.Run(0.5f);
                Host.Key(UnityEngine.InputSystem.Key.R);
                StandIn.Run(1f);
                screen = Host.Screen();
                Assert.Contains("CLICK TO UNLOCK", screen);
                Assert.Contains("PAUSED  XENO RADIO", screen);
                Assert.Contains("Second Song", screen);
                Assert.Contains("Band Two", screen);
            }
            finally
            {
                // Leave no helper or track behind for the next start.
                Plugin.RadioSongInfo.Value = false;
                StandIn.Frame();
                Environment.SetEnvironmentVariable("NIVALIS_MEDIA_SESSION", null);
            }
        }
    }
}
