// Stand-in for the Unity engine's object model (UnityEngine): objects with the Unity null rule,
// game objects, components, transforms, Instantiate as a deep copy, and the frame loop (Host) that
// calls Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable and OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    public class Object
    {
        static int ids;
        int id = ++ids;
        string label;
        internal bool destroyed;
        public virtual string name { get => label ?? ""; set => label = value; }
        public int GetInstanceID() => id;
        internal void Renew() { id = ++ids; destroyed = false; }
        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Gone(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o) => Host.Destroy(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // The root of any given object is marked here; Unity accepts only root game objects
            // and components on them, and only warns for others.
            if (go) go.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Host.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Host.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Host.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Host.Clone(original, parent, null, null, worldPositionStays);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Host.Scene().SelectMany(g => g.GetComponentsInChildren<T>(false)).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { Host.Assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every object of the type, loaded assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Host.Assets.OfType<T>().Where(o => o)
                .Concat(Host.All.ToArray().Where(g => g && !g.transform.parent).SelectMany(g => g.GetComponentsInChildren<T>(true)))
                .Distinct().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool self = true, asset, keep;
        public int layer;
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Host.All.Add(this);
            Host.Changed = true;
            var t = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this; components.Add(t);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => self;
        public bool activeInHierarchy => !destroyed && self && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        internal bool Live => !asset && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = Live;
            self = value;
            Host.Changed = true;
            if (was != Live) Host.Activation(this, Live);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Host.Changed = true;
            if (Live) Host.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : ""; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal bool awake, started;
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (awake && gameObject.Live) Host.Call(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => on && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The queued call still runs after the behaviour is destroyed, because only UnloadScene
        /// and Reset clear timers; Unity cancels the pending Invoke calls of a destroyed behaviour.
        /// </summary>
        public void Invoke(string method, float delay) => Host.Later(delay, () => Host.Call(this, method));
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform up;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 local;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Transform parent { get => up; set => SetParent(value, true); }
        public Transform root => up ? up.root : this;
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion turn = rotation;
            bool was = gameObject.Live;
            if (up) up.children.Remove(this);
            up = p;
            if (p) { p.children.Add(this); Host.Adopt(gameObject, p.gameObject.asset); }
            Host.Changed = true;
            if (worldPositionStays) { position = world; rotation = turn; }
            if (was != gameObject.Live) Host.Activation(gameObject, gameObject.Live);
        }
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
                if (!(at = at.children.FirstOrDefault(c => c.name == part))) return null;
            return at;
        }
        public int GetSiblingIndex() => up ? up.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (!up) return;
            up.children.Remove(this);
            up.children.Insert(Math.Max(0, Math.Min(index, up.children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.up) if (t == other) return true; return false; }

        public Matrix4x4 localToWorldMatrix => (up ? up.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => up ? up.localToWorldMatrix.MultiplyPoint(localPosition) : localPosition;
            set => localPosition = up ? up.worldToLocalMatrix.MultiplyPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => up ? up.rotation * localRotation : localRotation;
            set => localRotation = up ? Quaternion.Inverse(up.rotation) * value : value;
        }
        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 axis, float angle, Space space) =>
            rotation = space == Space.World ? Quaternion.AngleAxis(angle, axis) * rotation : rotation * Quaternion.AngleAxis(angle, axis);
        internal virtual void CopyFrom(Transform t) { local = t.local; localRotation = t.localRotation; localScale = t.localScale; }
    }

    public static class Time
    {
        public static float deltaTime, unscaledDeltaTime, time, unscaledTime, timeScale = 1f, fixedDeltaTime = .02f;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// These fixed, settable sizes take the place of Unity's read-only screen size, which comes
        /// from the display.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Application
    {
        public static void Quit() => Host.Quit();
    }

    public class UnityException : Exception { }

    /// <summary>
    /// The stand-in's frame loop and object registry. The start program and the tests call Step to let
    /// time pass; actions that run outside a frame end with Flush, as Unity ends each frame.
    /// </summary>
    public static class Host
    {
        internal static readonly HashSet<GameObject> All = new HashSet<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<(float at, Action act)> timers = new List<(float, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static float fixedClock;
        public static bool Quitting { get; private set; }
        /// <summary>Raised when the application quits.</summary>
        public static event Action Quitted;

        /// <summary>The scene's top-level objects.</summary>
        public static IEnumerable<GameObject> SceneObjects() => Scene();
        internal static IEnumerable<GameObject> Scene() => All.Where(g => g && !g.asset && !g.transform.parent).ToArray();

        internal static void Call(Component c, string method)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(c, null); }
            catch (TargetInvocationException e) { Error(c, method, e.InnerException); }
        }

        /// <summary>Exceptions in a behaviour are logged, as Unity does, and the frame goes on.</summary>
        public static Action<string> Log = text => System.Console.Error.WriteLine(text);
        static void Error(Component c, string method, Exception e) => Log($"{e.GetType().Name} in {c.GetType().Name}.{method}: {e.Message}\n{e.StackTrace}");

        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awake) { c.awake = true; Call(c, "Awake"); }
            if (c is Behaviour b && b.enabled && c.gameObject.Live) Call(c, "OnEnable");
        }

        internal static void Activation(GameObject g, bool live)
        {
            foreach (var c in g.components.ToArray())
                if (live) Wake(c);
                else if (c.awake && c is Behaviour b && b.enabled) Call(c, "OnDisable");
            foreach (var child in g.transform.children.ToArray())
                if (child.gameObject.self) Activation(child.gameObject, live);
        }

        internal static void Adopt(GameObject g, bool asset)
        {
            g.asset = asset;
            foreach (var child in g.transform.children) Adopt(child.gameObject, asset);
        }

        /// <summary>Marks a tree as a loaded asset (a prefab): it lives outside the scene and gets no calls.</summary>
        public static GameObject Asset(GameObject g) { Adopt(g, true); return g; }

        internal static void Destroy(Object o) { if (o && !doomed.Contains(o)) doomed.Add(o); }
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            Changed = true;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                bool live = g.Live;
                foreach (var c in g.components.ToArray()) Remove(c, live);
                if (g.transform.up) g.transform.up.children.Remove(g.transform);
                All.Remove(g);
            }
            else if (o is Component c) { Remove(c, c.gameObject.Live); c.gameObject.components.Remove(c); }
            o.destroyed = true;
        }
        static void Remove(Component c, bool live)
        {
            if (c.awake && live && c is Behaviour b && b.enabled) Call(c, "OnDisable");
            if (c.awake) Call(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static void Later(float delay, Action act) => timers.Add((Time.time + delay, act));

        static readonly List<Action> frameEnd = new List<Action>();
        /// <summary>Runs the action when the frame ends, as a scene load does.</summary>
        public static void EndOfFrame(Action act) => frameEnd.Add(act);

        /// <summary>Ends a frame: destroys what was marked for destruction, then runs what waits for the frame's end.</summary>
        public static void Flush()
        {
            while (doomed.Count > 0) { var o = doomed[0]; doomed.RemoveAt(0); DestroyNow(o); }
            var acts = frameEnd.ToArray(); frameEnd.Clear();
            foreach (var act in acts) act();
        }

        static Behaviour[] live;
        /// <summary>Set by every change to which behaviours run: the list is gathered again.</summary>
        internal static bool Changed = true;
        static Behaviour[] Behaviours()
        {
            if (Changed || live == null) { live = Scene().SelectMany(g => g.GetComponentsInChildren<Behaviour>(false)).ToArray(); Changed = false; }
            return live;
        }

        /// <summary>Runs one frame of dt seconds of real time.</summary>
        public static void Step(float dt)
        {
            var live = Behaviours();
            Time.frameCount++;
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime;
            fixedClock += Time.deltaTime;
            // In each step, FixedUpdate runs before Start, so a new behaviour can get FixedUpdate
            // calls before its Start; Unity calls Start first.
            while (fixedClock >= Time.fixedDeltaTime)
            {
                fixedClock -= Time.fixedDeltaTime;
                foreach (var b in live) if (b.isActiveAndEnabled && !b.destroyed) Call(b, "FixedUpdate");
            }
            foreach (var b in live)
                if (b.isActiveAndEnabled && !b.destroyed && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled && !b.destroyed) Call(b, "Update");
            foreach (var b in live) if (b.isActiveAndEnabled && !b.destroyed) Call(b, "LateUpdate");
            foreach (var t in timers.Where(t => t.at <= Time.time).ToArray()) { timers.Remove(t); t.act(); }
            Flush();
        }

        /// <summary>Destroys every scene object that isn't kept across scene loads.</summary>
        public static void UnloadScene()
        {
            foreach (var g in Scene()) if (!g.keep) DestroyNow(g);
            timers.Clear();
        }

        internal static void Quit()
        {
            if (Quitting) return;
            Quitting = true;
            foreach (var b in Behaviours()) Call(b, "OnApplicationQuit");
            Quitted?.Invoke();
        }

        /// <summary>Ends the running program: every scene object is destroyed and time starts over. Loaded assets stay.</summary>
        public static void Reset()
        {
            foreach (var g in Scene()) DestroyNow(g);
            doomed.Clear(); timers.Clear(); frameEnd.Clear();
            Time.time = Time.unscaledTime = fixedClock = 0; Time.timeScale = 1; Time.frameCount = 0;
            Quitting = false; Quitted = null;
        }

        // ---- Instantiate: a deep copy of the object's tree, with references inside it remapped ----

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Copy(so, new Dictionary<object, object>(), true);
                copy.name = so.name + "(Clone)";
                Assets.Add(copy);
                return (T)(Object)copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            var clone = Tree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) Fields(pair.Value, c.GetType(), map);
            if (parent) clone.transform.SetParent(parent, worldStays);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            if (clone.Live) Activation(clone, true);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        static GameObject Tree(GameObject source, Dictionary<object, object> map)
        {
            var g = new GameObject(source.name) { layer = source.layer, self = source.self };
            if (source.transform is RectTransform && !(g.transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = g };
                g.components[0] = rect;
            }
            g.transform.CopyFrom(source.transform);
            map[source] = g; map[source.transform] = g.transform;
            foreach (var c in source.components.Skip(1))
            {
                var copy = (Component)Shallow(c);
                copy.gameObject = g; copy.awake = copy.started = false;
                g.components.Add(copy); map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var kid = Tree(child.gameObject, map);
                kid.transform.up = g.transform; g.transform.children.Add(kid.transform);
            }
            return g;
        }

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object Shallow(object o)
        {
            // MemberwiseClone keeps every field value, including private fields without
            // SerializeField, and runs no constructor or field initializer; Unity builds a new
            // instance and copies only serialized fields into it.
            var copy = memberwise.Invoke(o, null);
            if (copy is Object fresh) fresh.Renew();
            return copy;
        }
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        /// <summary>A value type that holds no references needs no copying.</summary>
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (!plain.TryGetValue(t, out bool result))
            {
                plain[t] = true;
                plain[t] = result = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
            }
            return result;
        }

        static void Fields(object target, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // NonSerialized fields become null or zero here; in Unity, they keep what the
                    // new instance's field initializers give.
                    if (f.IsNotSerialized) { f.SetValue(target, null); continue; }
                    if (Plain(f.FieldType) || f.FieldType == typeof(string)) continue;
                    f.SetValue(target, Copy(f.GetValue(target), map, false));
                }
        }

        /// <summary>
        /// Unity copies what it serializes: references into the copied tree point at the copies,
        /// other objects are shared, collections and [Serializable] plain classes are copied.
        /// </summary>
        static object Copy(object v, Dictionary<object, object> map, bool deep)
        {
            if (v == null || v is string || v is Delegate || Plain(v.GetType())) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object && !deep) return v;
            var type = v.GetType();
            if (v is Array a)
            {
                var copy = (Array)a.Clone(); map[v] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, false), i);
                return copy;
            }
            // Dictionaries are copied here like lists; Unity does not serialize dictionaries, so
            // it does not copy a dictionary field into the clone.
            if (type.IsGenericType && (v is IList || v is IDictionary))
            {
                var copy = Activator.CreateInstance(type); map[v] = copy;
                if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)copy)[Copy(e.Key, map, false)] = Copy(e.Value, map, false);
                else foreach (var item in (IList)v) ((IList)copy).Add(Copy(item, map, false));
                return copy;
            }
            if (!type.IsValueType && !type.IsSerializable && !deep) return v;
            var clone = Shallow(v);
            if (!type.IsValueType) map[v] = clone;
            Fields(clone, type, map);
            return clone;
        }
    }
}
