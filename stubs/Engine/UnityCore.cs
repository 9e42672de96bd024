// Stand-in for the Unity engine (UnityEngine): Time, Debug, Application, Screen, Cursor, scenes.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = realtimeSinceStartup = 0;
            frameCount = 0; timeScale = 1f;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception ex) => Console.Error.WriteLine("Exception: " + ex);
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static string dataPath = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static bool isFocused = true;
        public static bool isPlaying = true;
        public static string version = "1.0";
        public static string companyName = "Company";
        public static bool QuitRequested { get; private set; }
        public static void Quit() { QuitRequested = true; Engine.Quit(); }
        /// <summary>URLs the plug-in asked to open, oldest first (nothing is opened).</summary>
        public static readonly System.Collections.Generic.List<string> Opened = new();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Resolution { public int width, height, refreshRate; }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.None;
        public static bool visible = true;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer = "";
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
        public static float lodBias = 1f;
        public static float shadowDistance = 150f;
        public static int antiAliasing;
        public static ShadowQuality shadows = ShadowQuality.All;
    }
    public enum ShadowQuality { Disable, HardOnly, All }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string Name;
        internal int Index;
        public string name => Name;
        public bool isLoaded => Name != null;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active = new() { Name = "Main", Index = 0 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => _active;

        /// <summary>Loads a scene: objects not kept by DontDestroyOnLoad go, then sceneLoaded is raised.</summary>
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            var old = _active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Engine.GameObjects())
                    if (go.transform.parent == null && !go.KeepOnLoad) Object.Destroy(go);
                sceneUnloaded?.Invoke(old);
            }
            _active = new Scene { Name = name, Index = old.Index + 1 };
            sceneLoaded?.Invoke(_active, mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, _active);
        }

        internal static void Reset()
        {
            _active = new Scene { Name = "Main", Index = 0 };
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }
    }
}
