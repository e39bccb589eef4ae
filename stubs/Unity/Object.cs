// Stand-in for Unity's object model: objects, game objects, components, transforms, the lifecycle
// messages (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnPreRender beside a camera, OnDisable, OnDestroy),
// Invoke and coroutines, and a tick that the host drives. No renderer and no physics engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextId;
        internal static readonly HashSet<Object> Live = new();
        private int id = ++nextId;
        internal bool destroyed;

        private string nameRaw = "";

        /// <summary>A component's name is its game object's.</summary>
        public string name
        {
            get => this is Component { gameObjectRaw: { } go } ? go.name : nameRaw;
            set
            {
                if (this is Component { gameObjectRaw: { } go }) go.name = value;
                else nameRaw = value;
            }
        }
        public HideFlags hideFlags { get; set; }

        public Object() => Live.Add(this);

        public int GetInstanceID() => id;

        private static bool IsNull(Object? o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object? o) => !IsNull(o);

        public static bool operator ==(Object? a, Object? b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => id;

        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>A copy of a non-scene object; types holding collections copy them here.</summary>
        protected virtual Object CloneSelf() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform? parent) where T : Object => (T)Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform? parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform? parent) where T : Object
        {
            T clone = (T)Clone(original, parent, false, go =>
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            });
            return clone;
        }

        public static Object Instantiate(Object original) => Clone(original, null, false);

        private static Object Clone(Object original, Transform? parent, bool worldStays, Action<GameObject>? place = null)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject? source = original switch
            {
                GameObject g => g,
                Component c => c.gameObject,
                _ => null
            };
            if (source == null)
            {
                Object copy = original.CloneSelf();
                copy.id = ++nextId;
                copy.name = original.name + "(Clone)";
                Live.Add(copy);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = SceneCloner.CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform)
                    SceneCloner.CopyFields(pair.Key, c, map);
            if (parent != null) root.transform.SetParentRaw(parent, worldStays);
            else if (!worldStays)
            {
                root.transform.localPosition = source.transform.position;
                root.transform.localRotation = source.transform.rotation;
            }
            place?.Invoke(root);
            root.RefreshActivation();
            return map[original];
        }

        public static void Destroy(Object? obj) => Destroy(obj, 0f);

        public static void Destroy(Object? obj, float t)
        {
            if (IsNull(obj)) return;
            // With no delay the object is destroyed at once, unlike Unity, which always waits
            // until after the current Update loop; a delay instead runs the destruction from
            // Engine.Later at the end of a later Tick.
            if (t > 0f) Engine.Later(t, () => DestroyImmediate(obj));
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object? obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object? obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform tr:
                    tr.gameObject.DestroyTree();
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj!.destroyed = true;
                    Live.Remove(obj);
                    break;
            }
        }

        /// <summary>
        /// The body is empty, so nothing is kept or moved, unlike Unity, which moves the object to
        /// a scene that survives scene loads; this stub has no scenes to load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => true
            }).ToArray();
    }

    /// <summary>Copies a game object hierarchy the way Instantiate does: serialized fields only.</summary>
    internal static class SceneCloner
    {
        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.activeSelfRaw = source.activeSelf;
            copy.wasActive = false;
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr) sr.CopyTo(cr);
            foreach (Component c in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true)!;
                copy.AttachRaw(clone);
                if (c is Behaviour b) ((Behaviour)clone).enabledRaw = b.enabledRaw;
                map[c] = clone;
            }

            foreach (Transform child in st.children)
                CopyTree(child.gameObject, map).transform.SetParentRaw(ct, false);
            return copy;
        }

        private static bool Serialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type? t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    object? value = CopyValue(f.GetValue(from), f.FieldType, map, 0, out bool keep);
                    if (keep) f.SetValue(to, value);
                }
        }

        private static object? CopyValue(object? value, Type declared, Dictionary<Object, Object> map, int depth, out bool keep)
        {
            keep = true;
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string:
                    return value;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                Type element = type.GetElementType()!;
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), element, map, depth + 1, out _), i);
                return copy;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type)!;
                foreach (object? item in (IList)value) copy.Add(CopyValue(item, element, map, depth + 1, out _));
                return copy;
            }

            if (!type.IsSerializable || type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
            {
                keep = false;
                return null;
            }

            object target = Activator.CreateInstance(type, true)!;
            for (Type? t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) && CopyValue(f.GetValue(value), f.FieldType, map, depth + 1, out bool k) is var v && k)
                        f.SetValue(target, v);
            return target;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfRaw = true;
        internal bool wasActive;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AttachRaw((Component)Activator.CreateInstance(transformType, true)!);
            wasActive = true;
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public bool activeSelf => activeSelfRaw;

        public bool activeInHierarchy => !destroyed && activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value) return;
            activeSelfRaw = value;
            RefreshActivation();
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to the components whose active state changed.</summary>
        internal void RefreshActivation()
        {
            bool now = activeInHierarchy;
            if (now != wasActive)
            {
                wasActive = now;
                foreach (Component c in components.ToArray())
                    if (c is Behaviour b) b.ActiveChanged(now);
            }

            foreach (Transform child in transform.children.ToArray())
                child.gameObject.RefreshActivation();
        }

        internal void AttachRaw(Component c)
        {
            c.gameObjectRaw = this;
            if (c is Transform t && components.Count > 0)
            {
                Transform old = transform;
                t.parentRaw = old.parentRaw;
                t.children.AddRange(old.children);
                foreach (Transform child in old.children) child.parentRaw = t;
                if (old.parentRaw != null) old.parentRaw.children[old.parentRaw.children.IndexOf(old)] = t;
                components[0] = t;
                old.destroyed = true;
                return;
            }

            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            AttachRaw(c);
            if (c is Behaviour b && activeInHierarchy) b.ActiveChanged(true);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!components.Remove(c)) return;
            if (c is Behaviour b) b.Destroyed(activeInHierarchy);
            c.destroyed = true;
            Live.Remove(c);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            bool active = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) b.Destroyed(active);
                c.destroyed = true;
                Live.Remove(c);
            }

            transform.SetParentRaw(null, true);
            destroyed = true;
            Live.Remove(this);
        }

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component? GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>()!;
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(components.OfType<T>());
        }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
            foreach (GameObject go in child.gameObject.Tree(includeInactive))
                yield return go;
        }

        public T? GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T? GetComponentInChildren<T>(bool includeInactive)
            => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T? GetComponentInParent<T>()
        {
            for (Transform? t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found)
                    return found;
            return default;
        }

        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (Transform? t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        public bool CompareTag(string value) => tag == value;

        /// <summary>
        /// Only a whole name matches, unlike Unity, where a name holding '/' is read as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject? Find(string name)
            => Live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject gameObjectRaw = null!;

        public GameObject gameObject => gameObjectRaw;
        public Transform transform => gameObjectRaw.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T? GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true;
        private bool awoken;
        private bool onEnabled;
        internal bool started;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                if (awoken) SetOnEnabled(value && gameObject.activeInHierarchy);
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledRaw && gameObject.activeInHierarchy;

        internal void ActiveChanged(bool active)
        {
            if (active && !awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed) return;
            }

            if (awoken) SetOnEnabled(active && enabledRaw);
        }

        private void SetOnEnabled(bool value)
        {
            if (onEnabled == value) return;
            onEnabled = value;
            Messages.Send(this, value ? "OnEnable" : "OnDisable");
        }

        internal void Destroyed(bool active)
        {
            if (onEnabled) SetOnEnabled(false);
            if (awoken) Messages.Send(this, "OnDestroy");
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Engine.Routine> routines = new();

        public void Invoke(string methodName, float time)
            => routines.Add(new Engine.Routine(methodName, null, Time.time + time, -1f));

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => routines.Add(new Engine.Routine(methodName, null, Time.time + time, repeatRate));

        public void CancelInvoke() => routines.RemoveAll(r => r.Method != null);

        public void CancelInvoke(string methodName) => routines.RemoveAll(r => r.Method == methodName);

        /// <summary>
        /// The first step runs even on an inactive game object, unlike Unity, which refuses to
        /// start a coroutine there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Engine.Routine(null, routine, Time.time, -1f);
            routines.Add(r);
            Engine.Step(this, r);
            return r.Handle;
        }

        public void StopAllCoroutines() => routines.RemoveAll(r => r.Method == null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true)!;
            // Only Awake is sent, unlike Unity, which also sends OnEnable to a newly created
            // ScriptableObject.
            Messages.Send(so, "Awake");
            return so;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo?> cache = new();

        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!cache.TryGetValue((type, message), out MethodInfo? method))
            {
                for (Type? t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = method;
            }

            if (method == null) return;
            try
            {
                object? result = method.Invoke(target, null);
                // Any message that returns an IEnumerator is started as a coroutine, unlike Unity,
                // where Awake, Update, FixedUpdate and LateUpdate cannot run as coroutines.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Inside FixedUpdate this still holds the frame's step, unlike Unity, where it reads as
        /// fixedDeltaTime there.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Tick never reads this value.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Live.OfType<T>().ToArray();

        private static IEnumerable<Object> Live => Object.Live.Where(o => o);
    }

    /// <summary>The host's side of the engine: it ticks the frames.</summary>
    public static class Engine
    {
        internal sealed class Routine
        {
            internal readonly string? Method;
            internal readonly IEnumerator? Body;
            internal readonly Coroutine Handle = new();
            internal readonly float Repeat;
            internal float Due;
            internal Routine? Waiting;
            internal IEnumerator? Nested;

            internal Routine(string? method, IEnumerator? body, float due, float repeat)
            {
                Method = method;
                Body = body;
                Due = due;
                Repeat = repeat;
            }
        }

        private static readonly List<(float Due, Action Action)> later = new();

        internal static void Later(float delay, Action action) => later.Add((Time.time + delay, action));

        /// <summary>Runs one frame: Start, FixedUpdate, Update, due invokes and coroutines, LateUpdate, then the cameras render.</summary>
        public static void Tick(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Behaviour[] behaviours = Object.Live.OfType<Behaviour>().Where(b => b.isActiveAndEnabled).OrderBy(b => b.GetInstanceID()).ToArray();
            foreach (Behaviour b in behaviours)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }

            // FixedUpdate is sent exactly once per Tick, unlike Unity, which runs as many fixed
            // steps as fixedDeltaTime fits into the frame, including none.
            foreach (string message in new[] { "FixedUpdate", "Update" })
            foreach (Behaviour b in behaviours)
                if (b.isActiveAndEnabled)
                    Messages.Send(b, message);

            // A disabled MonoBehaviour's coroutines pause here, unlike Unity, where they keep
            // running. A deactivated object's coroutines also only pause and resume on
            // reactivation, unlike Unity, where deactivating the game object stops them for good.
            foreach (MonoBehaviour mb in behaviours.OfType<MonoBehaviour>())
            foreach (Routine r in mb.routines.ToArray())
                if (mb.isActiveAndEnabled && mb.routines.Contains(r) && r.Due <= Time.time)
                    Step(mb, r);

            foreach (Behaviour b in behaviours)
                if (b.isActiveAndEnabled)
                    Messages.Send(b, "LateUpdate");

            // Each enabled camera renders the frame: the scripts beside it hear OnPreRender first.
            foreach (Camera camera in behaviours.OfType<Camera>())
                if (camera.isActiveAndEnabled)
                    foreach (MonoBehaviour mb in camera.GetComponents<MonoBehaviour>())
                        if (mb.isActiveAndEnabled) Messages.Send(mb, "OnPreRender");

            foreach (var item in later.Where(l => l.Due <= Time.time).ToArray())
            {
                later.Remove(item);
                item.Action();
            }

            Input.NextFrame();
        }

        /// <summary>Ticks until the given number of seconds has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Tick(deltaTime);
        }

        internal static void Step(MonoBehaviour owner, Routine r)
        {
            if (r.Method != null)
            {
                Messages.Send(owner, r.Method);
                if (r.Repeat > 0f) r.Due += r.Repeat;
                else owner.routines.Remove(r);
                return;
            }

            if (r.Waiting != null && !r.Waiting.Handle.done) return;
            r.Waiting = null;
            IEnumerator body = r.Nested ?? r.Body!;
            bool more;
            try
            {
                more = body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }

            if (!more)
            {
                if (r.Nested != null)
                {
                    r.Nested = null;
                    return;
                }

                r.Handle.done = true;
                owner.routines.Remove(r);
                return;
            }

            switch (body.Current)
            {
                case WaitForSeconds wait:
                    r.Due = Time.time + wait.seconds;
                    break;
                case Coroutine inner:
                    r.Waiting = owner.routines.FirstOrDefault(x => x.Handle == inner);
                    break;
                case IEnumerator nested when r.Nested == null:
                    r.Nested = nested;
                    break;
                // null, WaitForFixedUpdate, WaitForEndOfFrame and any other value all resume at
                // the next Tick's coroutine pass. Unity differs: it resumes WaitForEndOfFrame at
                // the end of the same frame and WaitForFixedUpdate after the next fixed step.
                default:
                    r.Due = Time.time;
                    break;
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>Animation state: only the named bool parameters that screens read and set.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new();

        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;

        /// <summary>
        /// Any name is stored and read back, unlike Unity, where the parameter must exist in the
        /// controller and an unknown one logs a warning.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}
