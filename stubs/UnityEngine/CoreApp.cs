// Stand-in for the Unity engine's application-level statics: Time (advanced by EngineLoop.RunFrame), Application,
// Debug (writes to the console), Screen/Resolution and SceneManagement. Plain code, not the engine.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        // Advances with the frames (not the wall clock), so runs are repeatable.
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            // deltaTime is not capped at maximumDeltaTime here, whereas Unity clamps each frame's
            // step to it; with dt 0.5 and timeScale 1, time still grows by 0.5.
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
        internal static void Reset()
        {
            // The process's clock runs on (as the game's does across world loads): the plug-in's static
            // "next at" times must not stall when a test starts another world in the same process.
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f; fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, WindowsEditor = 7, OSXEditor = 0, LinuxEditor = 16 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "unity-standin");

        public static event Action quitting;
        public static event LogCallback logMessageReceived;
        public static event Action<bool> focusChanged;
        public static bool isPlaying { get { return true; } }
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "0.220.5";
        public static string dataPath { get; set; } = Path.Combine(s_root, "valheim_Data");
        public static string consoleLogPath { get; set; } = Path.Combine(s_root, "Player.log");

        public static void Quit() { EngineLoop.Quit(); }
        /// <summary>
        /// The exit code is ignored here; Unity hands it to the process on exit.
        /// </summary>
        public static void Quit(int exitCode) { EngineLoop.Quit(); }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseLog(string msg, string trace, LogType type)
        {
            LogCallback cb = logMessageReceived;
            if (cb == null) return;
            try { cb(msg, trace, type); } catch (Exception) { }
        }
        internal static void SetFocus(bool f) { isFocused = f; focusChanged?.Invoke(f); }
        internal static void Reset()
        {
            quitting = null; logMessageReceived = null; focusChanged = null;
            isFocused = true; runInBackground = false; targetFrameRate = -1;
        }
    }

    public static class Debug
    {
        private static void Write(LogType type, object message, string trace)
        {
            string s = message != null ? message.ToString() : "Null";
            Console.WriteLine(type == LogType.Log ? s : type == LogType.Warning ? "Warning: " + s : "Error: " + s);
            Application.RaiseLog(s, trace ?? "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message, null); }
        /// <summary>
        /// The context object is ignored in every overload here; Unity uses it to point at that
        /// object in the editor.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, null); }
        public static void LogException(Exception e) { Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace); Console.WriteLine(e.StackTrace); }
        public static void LogException(Exception e, Object context) { LogException(e); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration) { }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// Built from Screen.width and height with a fixed 60 Hz, whereas Unity reports the
        /// display's mode, which can differ from the window.
        /// </summary>
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
        internal static void Reset() { width = 1920; height = 1080; fullScreen = true; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int m_Handle;
        public int handle { get { return m_Handle; } }
        public string name { get { return m_Handle != 0 ? "main" : null; } }
        public string path { get { return m_Handle != 0 ? "Assets/main.unity" : null; } }
        public bool IsValid() { return m_Handle != 0; }
        /// <summary>
        /// Returns every live root object in the process, including those kept across loads,
        /// whereas Unity lists only the roots that belong to this scene.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            System.Collections.Generic.List<GameObject> l = new System.Collections.Generic.List<GameObject>();
            foreach (Object o in Object.s_live.Values)
                if (o is GameObject g && (object)g.transform.m_Parent == null) l.Add(g);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object o) { return o is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// Always handle 1 here, so every active scene compares equal; Unity returns whichever
        /// scene is active.
        /// </summary>
        public static Scene GetActiveScene() { return new Scene { m_Handle = 1 }; }
        internal static void Reset() { sceneUnloaded = null; sceneLoaded = null; activeSceneChanged = null; }
    }
}
