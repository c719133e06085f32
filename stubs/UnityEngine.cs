// Stand-in for the Unity engine (UnityEngine core module): objects, GameObject/Component/Transform
// trees, the MonoBehaviour lifecycle, Instantiate/Destroy, a simulated frame loop (PlayerLoop) with
// coroutines and Time, scenes, resources, layers and the maths types, with Unity's semantics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly HashSet<Object> all = new();
        static int ids;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string label = "";
        [NonSerialized] readonly int id = System.Threading.Interlocked.Increment(ref ids);

        public Object() { lock (all) all.Add(this); }
        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : label;
            set { if (this is Component c && c.go != null) c.go.name = value; else label = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        // A destroyed object equals null, like Unity's native-object check; two objects are
        // equal only when they are the same object.
        public static bool operator ==(Object a, Object b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static Object[] All() { lock (all) return all.ToArray(); }
        internal void Forget() { destroyed = true; lock (all) all.Remove(this); }

        public static void Destroy(Object obj, float t = 0f) { if (obj) PlayerLoop.Later(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is ignored and every object is destroyed at once, whereas Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Kill(obj);
        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g) g.Teardown();
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c) c.Drop(true);
            else o.Forget();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.go;
            if (g) g.tr.root.go.ddol = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All().OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : o is Component c && c.go.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? pos, Quaternion? rot) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var src = original as GameObject ?? (original as Component)?.go;
            if (src is null)
            {
                var o = (Object)Activator.CreateInstance(original.GetType(), true);
                Serial.Copy(original, o, map);
                o.name = original.name + "(Clone)";
                Msgs.Init(o);
                return (T)o;
            }
            // The whole tree is built first, then fields are copied (remapped into the copy), then
            // the copy wakes up if it is active, so Awake sees the copied values.
            var root = GameObject.CopyTree(src, map);
            foreach (var kv in map) if (kv.Key is Component) Serial.Copy(kv.Key, kv.Value, map);
            root.name = src.name + "(Clone)";
            Transform t = root.tr, s = src.tr;
            if (parent) { t.p = parent; parent.kids.Add(t); }
            if (pos != null) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (stays) { t.position = s.position; t.rotation = s.rotation; t.ls = parent ? Vector3.Div(s.lossyScale, parent.lossyScale) : s.lossyScale; }
            if (root.activeInHierarchy) root.Activate(true);
            return (T)map[original];
        }
    }

    // Unity's serialisation rules, used by Instantiate to copy field values.
    static class Serial
    {
        static readonly Dictionary<(Type, bool), FieldInfo[]> cache = new();

        // Built-in engine types keep every field but [NonSerialized]; scripts and script assets
        // follow Unity's rules (public or [SerializeField], serialisable type).
        internal static void Copy(Object from, Object to, Dictionary<Object, Object> map) => Copy(from, to, !(from is MonoBehaviour || from is ScriptableObject), map, 0);
        static void Copy(object from, object to, bool builtin, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(from.GetType(), builtin)) f.SetValue(to, Value(f.GetValue(from), f.FieldType, builtin, map, depth));
        }

        static FieldInfo[] Fields(Type t, bool builtin)
        {
            lock (cache)
            {
                if (cache.TryGetValue((t, builtin), out var r)) return r;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(Object) && b != typeof(Component) && b != typeof(Behaviour) && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject); b = b.BaseType)
                    foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && (builtin || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && Serialisable(f.FieldType, false))) list.Add(f);
                return cache[(t, builtin)] = list.ToArray();
            }
        }

        static bool Serialisable(Type t, bool element)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && Serialisable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !element && Serialisable(t.GetGenericArguments()[0], true);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || (t.Namespace ?? "").StartsWith("System")) return false;
            return t.IsValueType && t.Namespace == "UnityEngine" || (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        static object Value(object v, Type t, bool builtin, Dictionary<Object, Object> map, int depth)
        {
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            if (v == null)
            {
                // Unity never deserialises null strings, arrays, lists or serialisable classes.
                if (builtin || typeof(Object).IsAssignableFrom(t) || depth > 7) return null;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                try { return Activator.CreateInstance(t, true); } catch (Exception) { return null; }
            }
            var type = v.GetType();
            if (v is string || type.IsValueType) return v;
            if (v is Array a)
            {
                var e = type.GetElementType();
                var r = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Value(a.GetValue(i), e, builtin, map, depth + 1), i);
                return r;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var e = type.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) r.Add(Value(x, e, builtin, map, depth + 1));
                return r;
            }
            // Non-serialisable references of built-in components stay shared.
            if (!Serialisable(type, false) || depth > 7) return builtin ? v : null;
            var n = Activator.CreateInstance(type, true);
            Copy(v, n, builtin, map, depth + 1);
            return n;
        }
    }

    // Lifecycle messages found by reflection (any access level), cached per type.
    sealed class Msgs
    {
        static readonly Dictionary<Type, Msgs> cache = new();
        internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;

        internal static Msgs Of(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var m)) return m;
                m = new Msgs();
                foreach (var f in typeof(Msgs).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) f.SetValue(m, Find(t, f.Name));
                return cache[t] = m;
            }
        }
        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        // Like Unity, an exception in a message is logged and the loop goes on.
        internal static object Call(object o, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
        // ScriptableObjects get Awake and OnEnable when created.
        internal static void Init(Object o)
        {
            if (!(o is ScriptableObject)) return;
            var m = Of(o.GetType());
            Call(o, m.Awake); Call(o, m.OnEnable);
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new();
        [NonSerialized] internal Transform tr;
        [NonSerialized] internal bool self = true, ddol;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag just compares strings. Unity throws
        /// for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Component.pending = this;
            tr = new Transform { go = this };
            Component.pending = null;
            comps.Add(tr);
        }
        public Transform transform => tr;
        public bool activeSelf => self;
        public bool activeInHierarchy => self && !destroyed && (tr.p is null || tr.p.go.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy;
            self = value;
            if (was != activeInHierarchy) Activate(!was);
        }
        // Runs Awake/OnEnable (or OnDisable) through the part of the tree whose state changed.
        internal void Activate(bool on)
        {
            foreach (var c in comps.ToArray())
                if (c is MonoBehaviour m && !m.destroyed)
                {
                    if (!on) m.Disable(true);
                    else if (activeInHierarchy) m.Activate();
                }
            foreach (var k in tr.kids.ToArray()) if (k.go.self && !k.destroyed) k.go.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // A RectTransform replaces the Transform in place.
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(tr is RectTransform)) Swap((RectTransform)Make(componentType));
                return tr;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = Make(componentType);
            comps.Add(c);
            if (c is MonoBehaviour m && activeInHierarchy) m.Activate();
            return c;
        }
        internal Component Make(Type type)
        {
            Component.pending = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.go = this;
                PlayerLoop.Track(c);
                return c;
            }
            finally { Component.pending = null; }
        }
        void Swap(RectTransform n)
        {
            var o = tr;
            n.lp = o.lp; n.lr = o.lr; n.ls = o.ls; n.p = o.p;
            if (o.p != null) o.p.kids[o.p.kids.IndexOf(o)] = n;
            foreach (var k in o.kids) { k.p = n; n.kids.Add(k); }
            o.kids.Clear();
            comps[comps.IndexOf(o)] = n;
            tr = n;
            o.Forget();
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }
        // Depth first, self first, like Unity.
        void Collect<T>(List<T> list, bool inactive)
        {
            foreach (var c in comps) if (!c.destroyed && c is T t) list.Add(t);
            foreach (var k in tr.kids) if (!k.destroyed && (inactive || k.go.self)) k.go.Collect(list, inactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t != null; t = t.p)
                if (includeInactive || t.go.activeInHierarchy)
                    foreach (var c in t.go.comps) if (!c.destroyed && c is T r) return r;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Named like the engine's built-in meshes, "Cube" and "Sphere".
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<SphereCollider>();
            return g;
        }

        internal static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { self = s.self, layer = s.layer, tag = s.tag };
            map[s] = g;
            foreach (var c in s.comps)
            {
                if (c.destroyed) continue;
                if (c is Transform) { if (c is RectTransform) g.Swap((RectTransform)g.Make(typeof(RectTransform))); map[c] = g.tr; continue; }
                var n = g.Make(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).en = b.en;
                g.comps.Add(n);
                map[c] = n;
            }
            foreach (var k in s.tr.kids)
                if (!k.destroyed) { var t = CopyTree(k.go, map).tr; t.p = g.tr; g.tr.kids.Add(t); }
            return g;
        }

        internal void Teardown()
        {
            if (destroyed) return;
            if (activeInHierarchy) Activate(false);
            Drop(this);
            tr.p?.kids.Remove(tr);
        }
        static void Drop(GameObject g)
        {
            foreach (var c in g.comps.ToArray()) c.Drop(false);
            foreach (var k in g.tr.kids.ToArray()) Drop(k.go);
            g.Forget();
        }
    }

    public class Component : Object
    {
        // The GameObject being given this component, so constructors can already see it.
        [ThreadStatic] internal static GameObject pending;
        [NonSerialized] internal GameObject go;

        public Component() { go = pending; }
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.tag == tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        // Per-frame engine work of built-in components (see PlayerLoop.Frame).
        internal virtual void Tick() { }
        // Engine bookkeeping when the component is destroyed.
        internal virtual void OnDestroyed() { }

        internal void Drop(bool single)
        {
            if (destroyed) return;
            if (this is MonoBehaviour m) { m.Disable(true); if (m.awoken) Msgs.Call(m, m.msgs.OnDestroy); }
            try { OnDestroyed(); } catch (Exception e) { Debug.LogException(e); }
            Forget();
            if (single) go.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool en = true;
        public bool enabled
        {
            get => en;
            set
            {
                if (en == value) return;
                en = value;
                if (this is MonoBehaviour m && !destroyed && go.activeInHierarchy) { if (value) m.Activate(); else m.Disable(false); }
            }
        }
        public bool isActiveAndEnabled => en && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, running, started;
        [NonSerialized] internal Msgs msgs;

        internal void Activate()
        {
            var m = msgs;
            if (!awoken) { awoken = true; Msgs.Call(this, m.Awake); }
            if (en && !running && !destroyed && go.activeInHierarchy) { running = true; Msgs.Call(this, m.OnEnable); }
        }
        // Deactivating the GameObject also stops coroutines; disabling the behaviour does not.
        internal void Disable(bool stopRoutines)
        {
            if (running) { running = false; Msgs.Call(this, msgs.OnDisable); }
            if (stopRoutines) StopAllCoroutines();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || destroyed || !go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) PlayerLoop.Routines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in PlayerLoop.Routines) if (c.owner == (object)this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in PlayerLoop.Routines) if (c.owner == (object)this) c.done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Msgs.Init(o);
            return o;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform p;
        [NonSerialized] internal readonly List<Transform> kids = new();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;

        internal Transform() { }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p == null ? lp : p.TransformPoint(lp); set => lp = p == null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p == null ? lr : p.rotation * lr; set => lr = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
        /// <summary>
        /// This multiplies the local scales up the parent chain component by component and ignores
        /// rotations. Unity derives lossyScale from the full world matrix, so the two differ under
        /// rotated parents with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => p == null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = lp + lr * Vector3.Scale(ls, position);
            return p == null ? v : p.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (p != null) position = p.InverseTransformPoint(position);
            return Vector3.Div(Quaternion.Inverse(lr) * (position - lp), ls);
        }

        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.p != null) t = t.p; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.p) if (t == parent) return true;
            return false;
        }
        // A name, or a path of child names separated by '/'.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.kids.FirstOrDefault(k => !k.destroyed && k.go.name == part)) == null) return null;
            return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == p || parent != null && parent.IsChildOf(this)) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            // A detached object stays in the scene it was in (DontDestroyOnLoad or not).
            if (parent == null && p != null) go.ddol = root.go.ddol;
            p?.kids.Remove(this);
            p = parent;
            parent?.kids.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; ls = p == null ? ws : Vector3.Div(ws, p.lossyScale); }
            if (was != go.activeInHierarchy) go.Activate(!was);
        }
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
        public void Rotate(Vector3 eulers) => lr = lr * Quaternion.Euler(eulers);
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }

    // The frame loop (stand-in only): fixed steps of simulated time.
    public static class PlayerLoop
    {
        public const float Step = 1f / 60f;
        public static bool Quit { get; internal set; }
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Component> Tickers = new();
        internal static readonly List<Coroutine> Routines = new();
        static readonly List<Object> doomed = new();
        static readonly List<(Object o, float at)> delayed = new();
        static readonly Dictionary<Type, bool> ticks = new();
        static readonly MethodInfo tick = typeof(Component).GetMethod("Tick", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Track(Component c)
        {
            if (c is MonoBehaviour m) { m.msgs = Msgs.Of(c.GetType()); Behaviours.Add(m); }
            var t = c.GetType();
            lock (ticks)
                if (!ticks.TryGetValue(t, out var on))
                    ticks[t] = on = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Any(x => x.DeclaringType != typeof(Component) && x.GetBaseDefinition() == tick);
            if (ticks[t]) Tickers.Add(c);
        }
        internal static void Later(Object o, float t) { if (t > 0) delayed.Add((o, Time.time + t)); else doomed.Add(o); }

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Round(seconds / Step); n > 0 && !Quit; n--) Frame();
        }
        public static void Frame()
        {
            Time.frame++;
            foreach (var b in Behaviours.ToArray())
                if (!b.started && Runs(b))
                {
                    b.started = true;
                    if (Msgs.Call(b, b.msgs.Start) is IEnumerator e) b.StartCoroutine(e);
                }
            // FixedUpdate runs exactly once per frame, at the fixed Step, and setting
            // Time.fixedDeltaTime changes nothing here. Unity runs it as many times as
            // fixedDeltaTime fits into the elapsed game time.
            Pass(m => m.FixedUpdate);
            Pass(m => m.Update);
            Resume(false);
            Pass(m => m.LateUpdate);
            foreach (var c in Tickers.ToArray())
                if (!c.destroyed && c.go.activeInHierarchy && (!(c is Behaviour b) || b.en))
                    try { c.Tick(); } catch (Exception e) { Debug.LogException(e); }
            Resume(true);
            for (int i = delayed.Count - 1; i >= 0; i--) if (Time.time >= delayed[i].at) { doomed.Add(delayed[i].o); delayed.RemoveAt(i); }
            while (doomed.Count > 0) { var d = doomed.ToArray(); doomed.Clear(); foreach (var o in d) Object.Kill(o); }
            Behaviours.RemoveAll(b => b.destroyed);
            Tickers.RemoveAll(c => c.destroyed);
            Routines.RemoveAll(c => c.done);
            Time.Advance();
        }
        static bool Runs(MonoBehaviour b) => !b.destroyed && b.en && b.go.activeInHierarchy;
        static void Pass(Func<Msgs, MethodInfo> pick)
        {
            foreach (var b in Behaviours.ToArray())
            {
                var m = pick(b.msgs);
                if (m != null && b.started && Runs(b)) Msgs.Call(b, m);
            }
        }
        static void Resume(bool endOfFrame)
        {
            foreach (var c in Routines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.go.activeInHierarchy) c.done = true;
                else if (c.Ready(endOfFrame)) c.Step();
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float t; public WaitForSeconds(float seconds) => t = seconds; }
    public class WaitForSecondsRealtime : YieldInstruction { internal readonly float t; public WaitForSecondsRealtime(float time) => t = time; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        bool eof, real;
        int frame;
        float until;
        Coroutine after;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; this.root = root; stack.Push(root); }
        internal bool Ready(bool endOfFrame) => eof ? endOfFrame : !endOfFrame && Time.frameCount > frame
            && (real ? Time.realtimeSinceStartup : Time.time) >= until && (after == null || after.done);
        // Runs to the next yield; nested IEnumerators run inside this coroutine.
        internal void Step()
        {
            eof = false; after = null; until = float.MinValue;
            while (stack.Count > 0 && !done)
            {
                var e = stack.Peek();
                try { if (!e.MoveNext()) { stack.Pop(); continue; } }
                catch (Exception x) { Debug.LogException(x); break; }
                frame = Time.frameCount;
                switch (e.Current)
                {
                    case IEnumerator n: stack.Push(n); continue;
                    case WaitForSeconds w: until = Time.time + w.t; real = false; break;
                    case WaitForSecondsRealtime w: until = Time.realtimeSinceStartup + w.t; real = true; break;
                    case WaitForEndOfFrame _: eof = true; break;
                    case Coroutine c: after = c; break;
                }
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        static double t, u;
        internal static int frame;
        public static float time => (float)t;
        public static double timeAsDouble => t;
        public static float deltaTime => PlayerLoop.Step * timeScale;
        public static float unscaledTime => (float)u;
        public static float unscaledDeltaTime => PlayerLoop.Step;
        /// <summary>
        /// This time is simulated like the rest of Time and advances by Step in Advance, not by a
        /// wall clock as in Unity. WaitForSecondsRealtime therefore counts frames: a one-second
        /// wait ends after about 60 frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)u;
        public static float fixedDeltaTime { get; set; } = PlayerLoop.Step;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frame;
        internal static void Advance() { t += deltaTime; u += PlayerLoop.Step; }
    }

    public static class Application
    {
        /// <summary>
        /// This only sets the flag that stops PlayerLoop.Run before its next frame, and the process
        /// goes on; Unity closes the player. runInBackground and targetFrameRate are stored but
        /// never read by the frame loop.
        /// </summary>
        public static void Quit() => PlayerLoop.Quit = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) && o is T t && t ? t : null;
        // Stand-in only: what the game's Resources folder holds.
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All().OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table rather than from the project's layer settings
            // as in Unity.
            var n = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy", "Triggers", "PlayerOnlyCollision", "StaticGrabObject", "RoomVolume", "NavmeshOnly", "PlayerVisuals" };
            for (int i = 0; i < 32; i++) names[i] = i < n.Length ? n[i] : "";
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    // AddComponent adds the required component first when it is missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override bool Equals(object o) => o is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var d = target - current;
            float m = d.magnitude;
            return m <= maxDistanceDelta || m == 0 ? target : current + d / m * maxDistanceDelta;
        }
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) => vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float s = planeNormal.sqrMagnitude;
            return s < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / s);
        }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        // Component-wise division, 0 where the divisor is 0 (inverse of a zero scale).
        internal static Vector3 Div(Vector3 a, Vector3 b) => new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0 : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1, 1)) * Mathf.Rad2Deg;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        // Unity's == is approximate; Equals is exact.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        // Unity's order: z, then x, then y (q = qy * qx * qz).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2 * (y * z - w * x), s = Mathf.Clamp(-m12, -1, 1);
                double ex = Math.Asin(s), ey, ez;
                if (Math.Abs(s) < 0.99999f) { ey = Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y)); ez = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z)); }
                else { ey = Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z)); ez = 0; }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }
        static float Deg(double r) => Mathf.Repeat((float)(r * 180 / Math.PI), 360);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            if (axis.sqrMagnitude == 0) return identity;
            double h = angle * Math.PI / 360;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0) return identity;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }
        // Rotation whose columns are the given orthonormal axes.
        static Quaternion FromBasis(Vector3 a, Vector3 b, Vector3 c)
        {
            float m00 = a.x, m01 = b.x, m02 = c.x, m10 = a.y, m11 = b.y, m12 = c.y, m20 = a.z, m21 = b.z, m22 = c.z, tr = m00 + m11 + m22;
            if (tr > 0) { float s = (float)Math.Sqrt(tr + 1) * 2; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, .25f * s); }
            if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2; return new Quaternion(.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { float s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2; return new Quaternion((m01 + m10) / s, .25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            { float s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2; return new Quaternion((m02 + m20) / s, (m12 + m21) / s, .25f * s, (m10 - m01) / s); }
        }
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float d = Vector3.Dot(a, b);
            if (a.sqrMagnitude == 0 || b.sqrMagnitude == 0 || d > 1 - 1e-6f) return identity;
            if (d < -1 + 1e-6f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180, axis);
            }
            var c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1 + d));
        }
        static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            return m < 1e-12f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? q : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1 - 1e-6f ? 0 : (float)Math.Acos(d) * 2 * Mathf.Rad2Deg;
        }
        static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float wa = 1 - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / s); wb = (float)(Math.Sin(t * th) / s);
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float a = Angle(from, to);
            return a == 0 ? to : SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / a));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1 - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0, length);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        // Math.Round rounds halves to even, as Unity's RoundToInt does.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        static readonly int[] perm = Permutation();
        static int[] Permutation()
        {
            var p = Enumerable.Range(0, 256).ToArray();
            var r = new System.Random(1013);
            for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            return p.Concat(p).ToArray();
        }
        // Gradient (Perlin) noise in 0..1.
        public static float PerlinNoise(float x, float y)
        {
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
            int xi = (int)fx & 255, yi = (int)fy & 255;
            x -= fx; y -= fy;
            float u = Fade(x), v = Fade(y);
            float G(int h, float dx, float dy) => (h & 7) switch { 0 => dx + dy, 1 => -dx + dy, 2 => dx - dy, 3 => -dx - dy, 4 => dx, 5 => -dx, 6 => dy, _ => -dy };
            int a = perm[xi] + yi, b = perm[xi + 1] + yi;
            float n0 = G(perm[a], x, y) + u * (G(perm[b], x - 1, y) - G(perm[a], x, y));
            float n1 = G(perm[a + 1], x, y - 1) + u * (G(perm[b + 1], x - 1, y - 1) - G(perm[a + 1], x, y - 1));
            return Clamp01(.5f + .5f * (n0 + v * (n1 - n0)));
        }
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    }

    public static class Random
    {
        // Fixed seed so simulated runs repeat.
        static readonly System.Random rng = new(20240601);
        public static float value => rng.Next(0, 16777217) / 16777216f;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true) { var v = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1); if (v.sqrMagnitude <= 1) return v; }
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true) { var v = insideUnitSphere; if (v.sqrMagnitude > 1e-4f) return v.normalized; }
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public static Color black => new(0, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color gray => new(.5f, .5f, .5f);
        public static Color clear => new(0, 0, 0, 0);
        public static Color cyan => new(0, 1, 1);
        public static Color magenta => new(1, 0, 1);
        public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator *(float f, Color x) => x * f;
        /// <summary>
        /// This compares each channel exactly. Unity's Color == is approximate: colours count as
        /// equal when their squared difference as a four-component vector is below 1e-10.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        static int Byte(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255);
        public static string ToHtmlStringRGB(Color color) => Byte(color.r).ToString("X2") + Byte(color.g).ToString("X2") + Byte(color.b).ToString("X2");
        // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the '#' hex forms are accepted. Unity also parses colour names such as red
            // written without a '#', which this stub rejects with false.
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            var h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public struct Bounds
    {
        Vector3 c, e;
        public Bounds(Vector3 center, Vector3 size) { c = center; e = size * .5f; }
        public Vector3 center { get => c; set => c = value; }
        public Vector3 size { get => e * 2; set => e = value * .5f; }
        public Vector3 extents { get => e; set => e = value; }
        public Vector3 min => c - e;
        public Vector3 max => c + e;
        public void SetMinMax(Vector3 min, Vector3 max) { e = (max - min) * .5f; c = min + e; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners are not serialised, so a copied event starts empty.
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static string active = "Main";
        public static Scene GetActiveScene() => new Scene { name = active };
        // Synchronous: every root not marked DontDestroyOnLoad is destroyed now, then the scene is renamed.
        public static void LoadScene(string sceneName)
        {
            // Unity completes LoadScene in the next frame. Here the roots are destroyed through
            // Object.Kill at once, so their OnDisable and OnDestroy run inside this call.
            foreach (var g in Object.All().OfType<GameObject>().Where(g => g && g.tr.p == null && !g.ddol)) Object.Kill(g);
            active = sceneName;
        }
    }
}

namespace UnityEngine.Animations
{
    public sealed class ParentConstraint : Behaviour { }
}
