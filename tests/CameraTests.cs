/*
 * Walks the phone camera from filter and zoom through the shutter, the gallery and the wallpaper,
 * then hands off to the game's photo mode. Pixel reads colours straight from textures so the
 * effect of zoom and wallpaper can be checked, not only the screen text. The saved photo's path is
 * worked out before the shutter and then followed through the photo list, the gallery, the
 * wallpaper setting and the config file. The photo folder is emptied near the end, so the gallery
 * checks after that rely on it rereading the folder.
 */
using System.IO;
using System.Linq;
using Nivalis.PhotoMode;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace NivalisPhone.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Picks the first component with this name whose object is active in the hierarchy, so
        /// hidden copies left by other screens are skipped; First throws when none is live.
        /// </summary>
        static T Live<T>(string name) where T : Component =>
            Object.FindObjectsOfType<T>().First(c => c.name == name && c.gameObject.activeInHierarchy);

        /// <summary>
        /// Taps the object and then steps two frames so the tap's effect is on screen before the
        /// next assertion.
        /// </summary>
        static void TapObject(string name) { Assert.True(StandIn.Tap(Live<Image>(name).gameObject)); StandIn.Frame(); StandIn.Frame(); }


        /// <summary>
        /// A Texture2D is read directly. Any other texture is treated as a RenderTexture: it is
        /// made active, copied into a new RGBA32 texture, and the previously active target is put
        /// back.
        /// </summary>
        static Color Pixel(Texture t, float u, float v)
        {
            var copy = t as Texture2D;
            if (copy == null)
            {
                copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
                var prev = RenderTexture.active;
                RenderTexture.active = (RenderTexture)t;
                copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
                RenderTexture.active = prev;
            }
            // u and v are fractions of the size: for a 608 by 1080 photo, (0.5, 0.8) reads pixel
            // (304, 864).
            return copy.GetPixel((int)(u * t.width), (int)(v * t.height));
        }

        [Fact]
        public void ZoomShutterGalleryAndWallpaper()
        {
            Host.Start();
            Host.Open("CAMERA");
            Assert.Contains("FILTER", Host.Screen());
            Host.Tap(">");
            Assert.Contains("VIBRANCE 2", Host.Screen());       // the game's first photo LUT, set on the volume
            Assert.Contains(Object.FindObjectsOfType<PostProcessVolume>().SelectMany(v => v.profile.settings.OfType<ColorGrading>()),
                g => g.ldrLut.overrideState && g.ldrLut.value?.name == "LUT_Vibrance_2");
            Host.Tap("FILTER");
            Host.Tap("WORLD");
            Assert.Contains("ZOOM", Host.Screen());
            var vf = Live<RawImage>("Viewfinder").texture;
            Color before = Pixel(vf, 0.5f, 0.9f);
            Host.Tap(">");
            Assert.Contains("1.25x", Host.Screen());
            // Zooming to 1.25x narrows the view, so the same point of the viewfinder is expected
            // to change colour.
            Assert.NotEqual(before, Pixel(vf, 0.5f, 0.9f));     // a narrower field of view

            var pm = PhotoModeManager.Instance;
            // The name is taken before the shutter, so the assertions assume the shutter saves
            // under this same generated name.
            string expected = Path.Combine(pm.PhotoFolder, pm.GenerateName() + ".png");
            TapObject("Core");                                 // the shutter
            Assert.Contains("SAVED TO PHOTOS", Host.Screen());
            Assert.True(File.Exists(expected));
            var photo = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(photo, File.ReadAllBytes(expected)));
            Assert.Equal((608, 1080), (photo.width, photo.height));
            Assert.Equal(expected, pm.Photos[0]);

            TapObject("HomeKey");
            Host.Tap("GALLERY");
            // The count is the shot just taken plus one other photo already in the folder.
            Assert.Contains("2 PHOTOS", Host.Screen());
            TapObject("Cell");                                 // the first (newest) photo
            Assert.Contains("1/2", Host.Screen());
            Assert.Contains(Path.GetFileNameWithoutExtension(expected), Host.Screen());
            Host.Tap("SET AS WALLPAPER");
            Assert.Equal(expected, Plugin.Wallpaper.Value);
            Assert.Contains(expected, File.ReadAllText(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg")));
            TapObject("HomeKey");
            var wall = Live<RawImage>("Wallpaper").texture;
            Assert.NotNull(wall);
            Color a = Pixel(wall, 0.5f, 0.8f), b = Pixel(photo, 0.5f, 0.8f);
            // The colours must differ by less than 0.05 in total across red, green and blue, not
            // match exactly.
            Assert.True(Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.05f, $"{a} vs {b}");
            Assert.True(Live<Image>("WallDim").color.a > 0.3f);

            foreach (var f in Directory.GetFiles(pm.PhotoFolder)) File.Delete(f);
            Host.Tap("GALLERY");
            Assert.Contains("No photos yet.", Host.Screen());

            TapObject("HomeKey");
            Host.Tap("CAMERA");
            // PRO opens the game's own photo mode and puts the phone away, which is why IsOpen
            // turns false.
            Host.Tap("PRO");                                   // the game's photo mode, the phone put away
            StandIn.Run(0.5f);
            Assert.True(pm.Opened);
            Assert.False(PhoneUI.IsOpen);
        }
    }
}
