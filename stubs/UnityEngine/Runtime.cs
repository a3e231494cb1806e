// Stand-in for the Unity engine: simulated time, host-set input, logging, cameras, cursor, application and scene manager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    // A simulated clock advanced by EngineLoop.RunFrame; inside fixed steps deltaTime and time are the fixed ones.
    public static class Time
    {
        internal static double now;
        internal static double realNow;
        internal static double fixedNow;
        internal static float frameDelta;
        internal static bool inFixed;
        private static float scale = 1f;

        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float time => (float)(inFixed ? fixedNow : now);
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realNow;
        public static float fixedTime => (float)fixedNow;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Advance(float frame)
        {
            unscaledDeltaTime = frame;
            frameDelta = frame * scale;
            realNow += frame;
            now += frameDelta;
        }

        internal static void Reset()
        {
            now = realNow = fixedNow = 0;
            frameDelta = unscaledDeltaTime = 0f;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            inFixed = false;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl
    }

    // Keys and axes come from the host (EngineLoop.SetKey, PressKey, SetAxis).
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0f;

        internal static void Set(KeyCode key, bool hold)
        {
            if (hold && held.Add(key))
            {
                down.Add(key);
            }
            else if (!hold && held.Remove(key))
            {
                tapped.Remove(key);
            }
        }

        // Down and held for the next frame only.
        internal static void Press(KeyCode key)
        {
            down.Add(key);
            if (held.Add(key))
            {
                tapped.Add(key);
            }
        }

        internal static void EndFrame()
        {
            down.Clear();
            foreach (KeyCode key in tapped)
            {
                held.Remove(key);
            }
            tapped.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            axes.Clear();
        }
    }

    // To stdout; every line is also raised on Logged (subscribers survive EngineLoop.Reset).
    public static class Debug
    {
        /// <summary>
        /// This is always true here, while in Unity it is true only in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static event Action<string> Logged;

        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// The level is added as a text prefix on the same output line, while Unity keeps the
        /// message text unchanged and records the level as the entry's log type.
        /// </summary>
        public static void LogWarning(object message) => Write("Warning: " + (message ?? "Null"));
        public static void LogError(object message) => Write("Error: " + (message ?? "Null"));

        private static void Write(string line)
        {
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    public class Camera : Behaviour
    {
        public static Camera current { get; internal set; }
        public static Camera main => EngineLoop.Live<Camera>().Find(c => c.enabled && c.tag == "MainCamera");
        public static void SetupCurrent(Camera camera) => current = camera;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Both cursor values are only stored here and nothing else changes, while Unity applies
        /// them to the system pointer and hides or locks it.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        private static string data;

        /// <summary>
        /// The path can be set here and otherwise falls back to a Data folder under the working
        /// directory, while Unity's dataPath is read-only and set by the editor or player.
        /// </summary>
        public static string dataPath { get => data ?? Path.Combine(Directory.GetCurrentDirectory(), "Data"); set => data = value; }

        internal static void Reset()
        {
            data = null;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string here that starts empty, while Unity reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Animation needs a skeleton and a renderer, neither of which exists here: the animator and the hierarchy
    // optimisation calls have nothing to do.
    public class Animator : Behaviour
    {
    }

    public static class AnimatorUtility
    {
        public static void DeoptimizeTransformHierarchy(GameObject go)
        {
        }

        public static void OptimizeTransformHierarchy(GameObject go, string[] exposedTransforms)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    using System;

    public struct Scene
    {
        internal Scene(string name, string path)
        {
            this.name = name;
            this.path = path;
        }

        public string name { get; }
        public string path { get; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // Takes effect at the start of the next EngineLoop.RunFrame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => EngineLoop.RequestScene(sceneName, mode);
        public static Scene GetActiveScene() => EngineLoop.activeScene;
        internal static void ClearHandlers() => sceneLoaded = null;

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                EngineLoop.Safely(() => handler(scene, mode));
            }
        }
    }
}
