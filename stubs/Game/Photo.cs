// Stand-in for the game (Nivalis): photo mode (PhotoModeManager: the photos folder, photo names, the photo list,
// opening photo mode) and its menu's colour filters (PhotoModeUI's LUTs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Nivalis.PhotoMode
{
    public class PhotoModeManager : Singleton<PhotoModeManager>
    {
        /// <summary>Where photos are saved.</summary>
        public string PhotoFolder;
        /// <summary>The photos the game knows of (full paths, newest first), as of the last ReloadPhotos.</summary>
        public readonly List<string> Photos = new();
        public bool Opened;
        public int FolderOpenRequests;

        public string GetDirectoryPath() { Directory.CreateDirectory(PhotoFolder); return PhotoFolder; }

        /// <summary>A new photo's file name (no extension) from the game day and clock, unique in the folder.</summary>
        public string GenerateName()
        {
            string stem = $"Photo_Day{TimeOfDayManager.GameplayGameDay:000}_{TimeOfDayManager.ClockHour:00}-{TimeOfDayManager.ClockMinute:00}";
            string name = stem;
            for (int n = 2; File.Exists(Path.Combine(GetDirectoryPath(), name + ".png")); n++) name = stem + "_" + n;
            return name;
        }

        public void ReloadPhotos()
        {
            Photos.Clear();
            Photos.AddRange(Directory.GetFiles(GetDirectoryPath())
                .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc));
        }

        public void Open()
        {
            Opened = true;
            if (UIManager.InstanceExist()) UIManager.Instance.IsPointerRequired = true;
        }

        public void Close()
        {
            Opened = false;
            if (UIManager.InstanceExist()) UIManager.Instance.IsPointerRequired = false;
        }

        /// <summary>Shows the photos folder in the file browser (here: counted).</summary>
        public void OpenScreenshotFolder() => FolderOpenRequests++;
    }

    /// <summary>A photo filter: a name and a colour-grading LUT (a 256x16 strip).</summary>
    public class PhotoModeLUTData : ScriptableObject
    {
        public string Name;
        public Texture2D LUT;

        /// <summary>Makes a strip LUT that maps each colour through <paramref name="grade"/>.</summary>
        public static PhotoModeLUTData Make(string name, Func<Color, Color> grade)
        {
            var t = new Texture2D(256, 16, TextureFormat.RGBA32, false) { name = name };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 256; x++)
                    t.SetPixel(x, y, grade(new Color((x % 16) / 15f, y / 15f, (x / 16) / 15f, 1f)));
            t.Apply();
            return new PhotoModeLUTData { name = name, Name = name, LUT = t };
        }
    }

    /// <summary>The photo mode menu; its filter list is LUTsData.</summary>
    public class PhotoModeUI : MonoBehaviour
    {
        public Il2CppReferenceArray<PhotoModeLUTData> LUTsData = new PhotoModeLUTData[0];
        public PhotoModeUI() { }
        public PhotoModeUI(IntPtr pointer) : base(pointer) { }
    }
}
