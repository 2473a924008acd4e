// Stand-in of Unity: Input (fed by the typed commands), Application (folders as DESIGN.md lays them out, Quit),
// Debug (to standard error), Screen (a fixed 1920x1080), Resources (files under dataPath/Resources),
// GUIUtility, PlayerLoop and GarbageCollector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, RightArrow = 275, LeftArrow = 276 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), queued = new HashSet<KeyCode>(), releasing = new HashSet<KeyCode>();
        static readonly bool[] btnHeld = new bool[3], btnDown = new bool[3], btnUp = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && btnDown[button];
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && btnHeld[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && btnUp[button];

        // Fed by the commands: a key is down for one frame and comes up on the next.
        internal static void QueueKey(KeyCode k) => queued.Add(k);
        internal static void SetMouse(Vector2 p) => mousePosition = new Vector3(p.x, p.y, 0);
        internal static void Press(int b) { btnDown[b] = true; btnHeld[b] = true; }
        internal static void Release(int b) { btnUp[b] = true; btnHeld[b] = false; }

        internal static void BeginFrame()
        {
            foreach (var k in releasing) { held.Remove(k); up.Add(k); }
            releasing.Clear();
            foreach (var k in queued) { down.Add(k); held.Add(k); releasing.Add(k); }
            queued.Clear();
        }

        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            for (int i = 0; i < 3; i++) { btnDown[i] = false; btnUp[i] = false; }
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Clear()
        {
            held.Clear(); down.Clear(); up.Clear(); queued.Clear(); releasing.Clear();
            for (int i = 0; i < 3; i++) { btnHeld[i] = btnDown[i] = btnUp[i] = false; }
            mousePosition = Vector3.zero;
        }
    }

    public static class Application
    {
        static string Env(string name) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }

        public static string dataPath => Env("UNITY_DATA_PATH") ?? Path.Combine(AppContext.BaseDirectory, "EvlaRix_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Env("UNITY_PERSISTENT_DATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "EvlaRix");
        public static bool isEditor => false;
        /// <summary>
        /// A fixed value in this stub, whereas Unity returns the version set in the project's
        /// player settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The player stops after the current frame; OnApplicationQuit is sent then.</summary>
        public static void Quit() { Engine.quitRequested = true; }
        /// <summary>
        /// The exit code is ignored here; Unity hands it to the operating system as the player's
        /// exit status.
        /// </summary>
        public static void Quit(int exitCode) { Engine.quitRequested = true; }

        /// <summary>
        /// This stub only logs the address, while Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(string s) { lock (gate) Console.Error.WriteLine(s); }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// The context object is dropped here; in the Unity editor it selects and highlights that
        /// object in the console.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("Error: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message, Object context) => LogError(message);
        /// <summary>The exception as the engine logs it: without the frames of the stand-in's reflective call.</summary>
        public static void LogException(Exception exception) =>
            Write(string.Join("\n", exception.ToString().Split('\n').Where(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_"))));
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed in this stub, whereas Unity's width and height follow the current window or
        /// screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        /// <summary>The stand-in's screen stays 1920x1080.</summary>
        public static void SetResolution(int width, int height, FullScreenMode mode) { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string in this stub, while Unity's property reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Resources
    {
        static readonly Dictionary<Type, string[]> exts = new Dictionary<Type, string[]>
        {
            { typeof(Texture2D), new[] { ".png", ".jpg", ".jpeg" } },
            { typeof(AudioClip), new[] { ".wav", ".ogg", ".mp3" } },
            { typeof(Font), new[] { ".ttf", ".otf" } },
            { typeof(Shader), new[] { ".shader" } },
            { typeof(Material), new[] { ".mat" } },
        };

        static string Root => Path.Combine(Application.dataPath, "Resources");

        static Object LoadFile(string file, Type t)
        {
            var n = Path.GetFileNameWithoutExtension(file);
            if (t == typeof(Texture2D)) { var tex = new Texture2D(2, 2) { name = n }; return tex.LoadImage(File.ReadAllBytes(file)) ? tex : null; }
            if (t == typeof(AudioClip)) return AudioClip.FromBytes(n, File.ReadAllBytes(file), AudioType.UNKNOWN, false);
            if (t == typeof(Font)) return new Font(n);
            if (t == typeof(Shader)) return Shader.Find(n);
            if (t == typeof(Material)) return new Material(Shader.Find(n)) { name = n };
            return null;
        }

        /// <summary>Null unless the data folder's Resources holds the file (missing art is a blank placeholder).</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!exts.TryGetValue(typeof(T), out var list)) return null;
            foreach (var e in list)
            {
                var f = Path.Combine(Root, path + e);
                if (File.Exists(f)) return (T)LoadFile(f, typeof(T));
            }
            return null;
        }

        /// <summary>The engine's built-in font (the only built-in resource asked for).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => typeof(T) == typeof(Font) ? (T)(Object)new Font(Path.GetFileNameWithoutExtension(path)) : null;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            var dir = Path.Combine(Root, path);
            if (!exts.TryGetValue(typeof(T), out var list) || !Directory.Exists(dir)) return found.ToArray();
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                if (Array.IndexOf(list, Path.GetExtension(f).ToLowerInvariant()) >= 0 && LoadFile(f, typeof(T)) is T o) found.Add(o);
            return found.ToArray();
        }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        // The engine's phases, by name only: the stand-in runs its own frame and calls the delegates put in.
        sealed class Initialization { }
        sealed class EarlyUpdate { }
        sealed class FixedUpdate { }
        sealed class PreUpdate { }
        sealed class Update { }
        sealed class PreLateUpdate { }
        sealed class PostLateUpdate { }
        sealed class ScriptRunBehaviourUpdate { }
        sealed class ScriptRunBehaviourLateUpdate { }
        sealed class FinishFrameRendering { }

        static PlayerLoopSystem current = Default();

        static PlayerLoopSystem Phase(Type t, params Type[] subs) => new PlayerLoopSystem
        {
            type = t,
            subSystemList = Array.ConvertAll(subs, s => new PlayerLoopSystem { type = s }),
        };

        static PlayerLoopSystem Default() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(Initialization)), Phase(typeof(EarlyUpdate)), Phase(typeof(FixedUpdate)), Phase(typeof(PreUpdate)),
                Phase(typeof(Update), typeof(ScriptRunBehaviourUpdate)),
                Phase(typeof(PreLateUpdate), typeof(ScriptRunBehaviourLateUpdate)),
                Phase(typeof(PostLateUpdate), typeof(FinishFrameRendering)),
            },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = loop; }

        /// <summary>Calls the delegates that scripts put into the loop, in the loop's order, once a frame.</summary>
        internal static void RunCustom() => Run(current);
        static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null) foreach (var c in s.subSystemList) Run(c);
        }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }
        /// <summary>
        /// Setting the mode changes nothing about collection here, unlike Unity, where Disabled
        /// stops the collector from running.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;

        /// <summary>Collects and reports that no work remains.</summary>
        public static bool CollectIncremental(ulong nanoseconds = 0) { GC.Collect(0); return false; }
    }
}
