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
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception ex) => Console.Error.WriteLine("Exception: " + ex);
    }

    public static class Application
    {
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static bool isFocused = true;
        public static void Quit() => Engine.Quit();
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the current screen or window
        /// resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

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
        public static Scene GetActiveScene() => _active;

        /// <summary>Loads a scene: objects not kept by DontDestroyOnLoad go, then sceneLoaded is raised.</summary>
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// The load here runs inside the call and raises sceneLoaded before it returns; Unity's
        /// LoadScene finishes the load in the next frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            var old = _active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Engine.GameObjects())
                    if (go.transform.parent == null && !go.KeepOnLoad) Object.Destroy(go);
            }
            _active = new Scene { Name = name, Index = old.Index + 1 };
            sceneLoaded?.Invoke(_active, mode);
        }

        internal static void Reset()
        {
            _active = new Scene { Name = "Main", Index = 0 };
            sceneLoaded = null;
        }
    }
}
