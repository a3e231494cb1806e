// Stand-in for the Unity engine: objects, game objects, components, transforms, Instantiate, assets and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original);
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => EngineLoop.Live<T>().Find(o => true);

        // Marks the root of the object's hierarchy to survive scene loads.
        public static void DontDestroyOnLoad(Object obj)
        {
            // Here a child object marks its root as kept, with no warning. Unity warns that
            // DontDestroyOnLoad only works for root objects.
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.keepOnLoad = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool keepOnLoad;
        internal bool template;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            if (register)
            {
                EngineLoop.Register(this);
            }
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => GetComponents<T>() is T[] all && all.Length > 0 ? all[0] : default;
        public T[] GetComponents<T>() => Collect<T>(new List<T>(), true, false).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive) is T[] all && all.Length > 0 ? all[0] : default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => (includeInactive || activeInHierarchy ? Collect<T>(new List<T>(), includeInactive, true) : new List<T>()).ToArray();
        /// <summary>
        /// This matches the whole name only. In Unity, a name containing '/' is read as a path down
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.objects.Find(o => o.name == name && o.activeInHierarchy);

        // Activating for the first time runs the Awakes that have not run yet; deactivating stops coroutines.
        public void SetActive(bool value)
        {
            // This stub only runs pending Awakes or stops coroutines. Unity also sends OnEnable or
            // OnDisable to the behaviours whose activeInHierarchy changes.
            if (active != value)
            {
                active = value;
                if (value)
                {
                    EngineLoop.AwakeObjects(this, true);
                }
                else
                {
                    Array.ForEach(GetComponentsInChildren<MonoBehaviour>(true), EngineLoop.StopOwned);
                }
            }
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            EngineLoop.AwakeObjects(this, false);
            return component;
        }

        private List<T> Collect<T>(List<T> found, bool includeInactive, bool children)
        {
            foreach (Component c in components)
            {
                if (c is T item && !c.destroyed)
                {
                    found.Add(item);
                }
            }
            foreach (Transform child in children ? transform.children : new List<Transform>())
            {
                if (includeInactive || child.gameObject.active)
                {
                    child.gameObject.Collect(found, includeInactive, true);
                }
            }
            return found;
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag in this stub. In Unity it sends OnEnable or OnDisable
        /// when the object is active.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Begin(routine, this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is sent here. Unity also sends OnEnable to a newly created
            // ScriptableObject.
            EngineLoop.Call(asset, "Awake");
            return asset;
        }
    }

    // World position = parent position + parent rotation * localPosition; rotation = parent rotation * localRotation; no scale.
    public class Transform : Component
    {
        private Transform up_;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get => up_; set => SetParent(value); }
        public Transform root => up_ == null ? this : up_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This compares the names of direct children only. Unity's Transform.Find also accepts a
        /// path with '/' to reach deeper descendants.
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.name == name);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public Vector3 position { get => up_ == null ? localPosition : up_.position + up_.rotation * localPosition; set => localPosition = up_ == null ? value : Quaternion.Inverse(up_.rotation) * (value - up_.position); }
        public Quaternion rotation { get => up_ == null ? localRotation : up_.rotation * localRotation; set => localRotation = up_ == null ? value : Quaternion.Inverse(up_.rotation) * value; }
        internal bool IsUnder(Transform other) => ReferenceEquals(this, other) || (!ReferenceEquals(up_, null) && up_.IsUnder(other));

        // Keeps the world position and rotation, as the engine's default does.
        public void SetParent(Transform newParent)
        {
            if (!ReferenceEquals(newParent, null) && newParent.IsUnder(this))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            up_?.children.Remove(this);
            up_ = null;
            if (!ReferenceEquals(newParent, null))
            {
                Attach(newParent);
            }
            position = worldPosition;
            rotation = worldRotation;
            EngineLoop.AwakeObjects(gameObject, true);
        }

        internal void Attach(Transform newParent)
        {
            up_ = newParent;
            newParent.children.Add(this);
        }
    }

    // Copies a whole hierarchy (components shallow-copied) and points references inside it at the copies;
    // arrays and List<T> fields are copied too.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal interface IRemappable
        {
            object CopyWith(Func<object, object> map);
        }

        internal static Object Clone(Object original)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                Remap(copy, new Dictionary<object, object>());
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<GameObject> made = new List<GameObject>();
            GameObject root = Copy(source, null, map, made);
            made.ForEach(go => go.components.ForEach(c => Remap(c, map)));
            root.name = source.name + "(Clone)";
            root.active = true;
            root.transform.localPosition = source.transform.position;
            root.transform.localRotation = source.transform.rotation;
            EngineLoop.objects.AddRange(made);
            EngineLoop.AwakeObjects(root, true);
            return (Object)map[original];
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<object, object> map, List<GameObject> made)
        {
            GameObject go = new GameObject(source.name, false) { active = source.active, tag = source.tag };
            made.Add(go);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            if (parent != null)
            {
                go.transform.Attach(parent);
            }
            foreach (Component c in source.components.FindAll(c => !(c is Transform) && !c.destroyed))
            {
                // Every field is copied as it stands, serialized or not. Unity's Instantiate
                // copies serialized data, so there the non-serialized fields start from their
                // initializers.
                Component copy = (Component)c.ShallowCopy();
                copy.Attach(go);
                if (copy is MonoBehaviour behaviour)
                {
                    behaviour.awoken = behaviour.started = false;
                }
                go.components.Add(copy);
                map[c] = copy;
            }
            source.transform.children.ForEach(child => Copy(child.gameObject, go.transform, map, made));
            return go;
        }

        private static void Remap(Object c, Dictionary<object, object> map)
        {
            Type type = c.GetType();
            if (!fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                fieldCache[type] = fields = list.FindAll(f => !f.FieldType.IsValueType).ToArray();
            }
            foreach (FieldInfo field in fields)
            {
                field.SetValue(c, Map(field.GetValue(c), map));
            }
        }

        private static object Map(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out object copy) ? copy : o;
                case Array array when array.Rank == 1:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Map(arrayCopy.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(Map(item, map));
                    }
                    return listCopy;
                case IRemappable remappable:
                    return remappable.CopyWith(v => Map(v, map));
                // Other reference values, such as instances of serializable classes, are shared
                // with the original here. Unity's Instantiate gives the copy its own instances.
                default:
                    return value;
            }
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public static class Resources
    {
        // A prefab the host registered (or the component of that type on it); else a TextAsset from Resources/PATH.txt beside the binaries.
        public static T Load<T>(string path) where T : Object
        {
            EngineLoop.prefabs.TryGetValue(path, out Object prefab);
            if (prefab is T asset || prefab is GameObject go && (asset = go.GetComponent<T>()) != null)
            {
                return asset;
            }
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            return typeof(T).IsAssignableFrom(typeof(TextAsset)) && File.Exists(file) ? (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) } : null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}

namespace AOT
{
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
