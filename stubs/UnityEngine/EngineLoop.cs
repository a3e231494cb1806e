// Stand-in for the Unity engine: the frame loop a console host drives (objects, scenes, prefabs, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal const int RandomSeed = 12345;
        public static float FrameTime = 1f / 60f;
        public static event Action Updated;
        public static event Action<bool> FocusChanged;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Dictionary<string, Object> prefabs = new Dictionary<string, Object>();
        internal static Scene activeScene = new Scene("", "");
        private static readonly Dictionary<string, KeyValuePair<Scene, Action>> scenes = new Dictionary<string, KeyValuePair<Scene, Action>>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<KeyValuePair<int, Action>> deferred = new List<KeyValuePair<int, Action>>();
        private static readonly List<GameObject> pendingAwake = new List<GameObject>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();
        private static string pendingScene;
        private static LoadSceneMode pendingMode;
        private static bool building;
        private static double fixedAccumulator;
        private static int fixedSteps;

        public static IEnumerable<GameObject> AllObjects => objects.ToArray();
        public static void LoadScene(string name) => SceneManager.LoadScene(name);
        public static void RegisterScene(string name, string path, Action build) => scenes[name] = new KeyValuePair<Scene, Action>(new Scene(name, path), build);
        public static void SetKey(KeyCode key, bool held) => Input.Set(key, held);
        public static void PressKey(KeyCode key) => Input.Press(key);
        public static void SetAxis(string name, float value) => Input.axes[name] = value;
        public static void Defer(Action action) => deferred.Add(new KeyValuePair<int, Action>(Time.frameCount, action));
        public static Coroutine StartCoroutine(IEnumerator routine) => Begin(routine, null);

        public static void RunFrame()
        {
            Time.frameCount++;
            if (pendingScene != null)
            {
                ApplySceneLoad();
            }
            Time.Advance(FrameTime);
            Each("Start");
            for (fixedAccumulator += Time.frameDelta; Time.fixedDeltaTime > 0 && fixedAccumulator >= Time.fixedDeltaTime - 1e-9; fixedAccumulator -= Time.fixedDeltaTime)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                Each("FixedUpdate");
                if (Physics.autoSimulation)
                {
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                fixedSteps++;
                Resume(true);
                Time.inFixed = false;
            }
            Each("Start");
            // Only Start, FixedUpdate and Update are sent each frame. Unity also sends LateUpdate
            // after the Update coroutines, and no step here does.
            Each("Update");
            Resume(false);
            List<KeyValuePair<int, Action>> due = deferred.FindAll(d => d.Key < Time.frameCount);
            deferred.RemoveAll(d => d.Key < Time.frameCount);
            due.ForEach(d => Safely(d.Value));
            Raise(Updated);
            Input.EndFrame();
        }

        // A prefab template stays outside every scene (no Awake, Update, Find); Instantiate gives live copies.
        public static void RegisterPrefab(string name, Object prefab)
        {
            prefabs[name] = prefab;
            GameObject root = (prefab as GameObject ?? (prefab as Component)?.gameObject)?.transform.root.gameObject;
            foreach (Transform t in root?.GetComponentsInChildren<Transform>(true) ?? new Transform[0])
            {
                t.gameObject.template = true;
                objects.Remove(t.gameObject);
            }
        }

        public static void SetFocus(bool focus)
        {
            Live<MonoBehaviour>().FindAll(b => b.awoken).ForEach(b => Call(b, "OnApplicationFocus", focus));
            Raise(FocusChanged, focus);
        }

        // Back to a fresh start; subscribers of Debug.Logged are kept.
        public static void Reset()
        {
            IEnumerable<GameObject> all = objects.Concat(prefabs.Values.Select(p => (p as Component)?.gameObject ?? p as GameObject));
            foreach (Transform t in all.Where(o => o != null).SelectMany(o => o.GetComponentsInChildren<Transform>(true)).ToArray())
            {
                t.gameObject.components.ForEach(c => c.destroyed = true);
                t.gameObject.destroyed = true;
            }
            objects.Clear();
            prefabs.Clear();
            scenes.Clear();
            routines.Clear();
            deferred.Clear();
            pendingAwake.Clear();
            activeScene = new Scene("", "");
            pendingScene = null;
            fixedSteps = 0;
            fixedAccumulator = 0;
            FrameTime = 1f / 60f;
            Updated = null;
            FocusChanged = null;
            SceneManager.ClearHandlers();
            Time.Reset();
            Input.Reset();
            Random.InitState(RandomSeed);
            Physics.autoSimulation = true;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            GUIUtility.systemCopyBuffer = "";
            Camera.current = null;
            Application.Reset();
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
            AwakeObjects(go, false);
        }

        // Components of type T (or the game objects themselves) on live objects that are active in the hierarchy.
        internal static List<T> Live<T>()
        {
            List<T> found = new List<T>();
            foreach (GameObject go in objects.Where(o => o.activeInHierarchy))
            {
                found.AddRange(go is T self ? new[] { self } : go.GetComponents<T>());
            }
            return found;
        }

        // Awake runs once per behaviour, once its object is active in the hierarchy; during a scene build, after the build.
        internal static void AwakeObjects(GameObject go, bool tree)
        {
            if (go.destroyed || go.template || !building && !go.activeInHierarchy)
            {
                return;
            }
            if (building)
            {
                pendingAwake.Add(go);
            }
            foreach (Component c in building ? new Component[0] : go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.awoken && !b.destroyed && go.activeInHierarchy)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                }
            }
            foreach (Transform child in tree ? go.transform.children.ToArray() : new Transform[0])
            {
                AwakeObjects(child.gameObject, true);
            }
        }

        /// <summary>
        /// Destruction takes effect at once here, running OnDestroy inside the call. Unity's
        /// Destroy waits until after the current Update loop, and it first sends OnDisable to
        /// enabled behaviours on active objects.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted.");
            }
            else if (obj is Component c && c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else if (obj is GameObject go && go)
            {
                go.transform.parent?.children.Remove(go.transform);
                DestroyTree(go);
            }
            else if (!(obj is Component) && !ReferenceEquals(obj, null))
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            go.transform.children.ToList().ForEach(child => DestroyTree(child.gameObject));
            go.components.ToList().ForEach(DestroyComponent);
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && !b.destroyed)
            {
                StopOwned(b);
                if (b.awoken)
                {
                    Call(b, "OnDestroy");
                }
            }
            c.destroyed = true;
        }

        internal static void RequestScene(string name, LoadSceneMode mode)
        {
            string key = scenes.Keys.FirstOrDefault(k => k == name || scenes[k].Key.path == name);
            if (key == null)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pendingScene = key;
            pendingMode = mode;
        }

        // Destroys what is not kept (Single), builds the scene, then runs the Awakes in creation order and raises sceneLoaded.
        private static void ApplySceneLoad()
        {
            KeyValuePair<Scene, Action> scene = scenes[pendingScene];
            LoadSceneMode mode = pendingMode;
            pendingScene = null;
            if (mode == LoadSceneMode.Single)
            {
                objects.FindAll(o => o.transform.parent == null && !o.keepOnLoad).ForEach(o => Destroy(o));
                activeScene = scene.Key;
            }
            building = true;
            try
            {
                scene.Value?.Invoke();
            }
            finally
            {
                building = false;
            }
            List<GameObject> built = pendingAwake.ToList();
            pendingAwake.Clear();
            built.ForEach(go => AwakeObjects(go, false));
            SceneManager.RaiseLoaded(scene.Key, mode);
        }

        // Start runs once, before a behaviour's first Update or FixedUpdate; the others only for started, enabled behaviours.
        private static void Each(string message)
        {
            foreach (GameObject go in objects.ToArray())
            {
                foreach (Component c in go.activeInHierarchy ? go.components.ToArray() : new Component[0])
                {
                    if (c is MonoBehaviour b && b.awoken && b.started == (message != "Start") && b.enabled && !b.destroyed && go.activeInHierarchy)
                    {
                        b.started = true;
                        Call(b, message);
                    }
                }
            }
        }

        // Message methods are found by reflection (private or public, anywhere in the type chain), cached per type.
        internal static void Call(object target, string name, object argument = null)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, name, argument?.GetType()), out MethodInfo method))
            {
                Type[] signature = argument == null ? Type.EmptyTypes : new[] { argument.GetType() };
                for (Type t = type; method == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, signature, null);
                }
                methods[(type, name, argument?.GetType())] = method;
            }
            if (method != null)
            {
                Safely(() =>
                {
                    // Here any message that returns IEnumerator, Update included, is started as a
                    // coroutine. Unity does this for Start but rejects Update as a coroutine.
                    if (method.Invoke(target, argument == null ? null : new[] { argument }) is IEnumerator routine && target is MonoBehaviour owner)
                    {
                        Begin(routine, owner);
                    }
                });
            }
        }

        private static void Raise(Delegate handlers, params object[] args)
        {
            foreach (Delegate handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                Safely(() => handler.DynamicInvoke(args));
            }
        }

        // Like the engine, an exception in game code is logged and the loop goes on.
        internal static void Safely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        internal static Coroutine Begin(IEnumerator routine, MonoBehaviour owner)
        {
            if (routine == null || !ReferenceEquals(owner, null) && !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError(routine == null ? "StartCoroutine: the routine is null." : "Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            routines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopOwned(MonoBehaviour owner) => routines.FindAll(co => ReferenceEquals(co.owner, owner)).ForEach(co => co.done = true);

        // Runs a coroutine to its next wait. A yielded IEnumerator runs nested, its first step at once; the outer one goes on
        // in the same frame the inner one ends. A yielded Coroutine is waited for.
        private static void Step(Coroutine co)
        {
            // The 100000-step guard is this stub's own. In Unity, a coroutine that never yields
            // hangs the frame.
            for (int guard = 0; !co.done; guard++)
            {
                if (co.stack.Count == 0 || guard > 100000)
                {
                    if (guard > 100000)
                    {
                        Debug.LogError("A coroutine ran 100000 steps without waiting; it was stopped.");
                    }
                    co.done = true;
                    co.waiters.FindAll(w => !w.done && w.awaited == co).ForEach(Step);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more = false;
                Safely(() => more = top.MoveNext());
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                co.stamp = Time.frameCount;
                co.fixedStamp = fixedSteps;
                co.awaited = top.Current as Coroutine;
                co.until = top.Current is WaitForSecondsRealtime real ? Time.realNow + real.waitTime : -1;
                if (top.Current is IEnumerator inner)
                {
                    co.stack.Push(inner);
                }
                else if (co.awaited == null || !co.awaited.done)
                {
                    co.awaited?.waiters.Add(co);
                    co.kind = top.Current;
                    return;
                }
            }
        }

        private static void Resume(bool afterPhysics)
        {
            foreach (Coroutine co in routines.ToArray())
            {
                if (!ReferenceEquals(co.owner, null) && (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy))
                {
                    co.done = true;
                }
                bool later = co.stamp < Time.frameCount;
                bool ready = co.kind is WaitForFixedUpdate ? afterPhysics && co.fixedStamp < fixedSteps
                    : co.kind is WaitForSecondsRealtime ? !afterPhysics && later && Time.realNow + 1e-6 >= co.until
                    : co.kind is Coroutine ? co.awaited.done
                    : !afterPhysics && later;
                if (ready && !co.done)
                {
                    Step(co);
                }
            }
            routines.RemoveAll(c => c.done);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal MonoBehaviour owner;
        internal bool done;
        internal object kind;
        internal int stamp;
        internal int fixedStamp;
        internal double until;
        internal Coroutine awaited;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
