// Stand-in for UnityEngine (engine): Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject, Resources.
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object joins a live registry when constructed and leaves it when destroyed. The
    /// overloaded equality and bool conversion treat a destroyed object as null, and the Find
    /// methods scan this registry. A GameObject keeps its Transform first among its components. It
    /// walks the Transform tree to run Awake, OnEnable, OnDisable and OnDestroy by reflection when
    /// activeInHierarchy flips or a component is added or removed. Instantiate builds a new tree,
    /// copies fields, points references into the copy and then wakes it. MonoBehaviour's static
    /// phases and StepCoroutines are driven by the player loop.
    /// </summary>
    public class Object
    {
        // Registry of live objects, in creation order.
        internal static readonly List<Object> Live = new();
        static int nextId;
        int id;
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public Object() => Register();
        void Register() { lock (Live) { id = ++nextId; Live.Add(this); } }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object x && x == this;
        public override string ToString() => name + " (" + GetType().Name + ")";
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // Destroy takes effect at once; a delayed Destroy waits until Time.Step passes its time.
        static readonly List<(Object o, float at)> delayed = new();
        /// <summary>
        /// Unlike Unity, which destroys at the end of the current frame, the object is dead as soon
        /// as this returns.
        /// </summary>
        public static void Destroy(Object obj) => Kill(obj);
        public static void Destroy(Object obj, float t) { if (t <= 0) Kill(obj); else lock (delayed) delayed.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Kill(obj);
        internal static void FlushDelayed() { (Object o, float at)[] due; lock (delayed) { due = delayed.Where(d => d.at <= Time.time).ToArray(); delayed.RemoveAll(d => d.at <= Time.time); } foreach (var d in due) Kill(d.o); }
        static void Kill(Object o)
        {
            // Destroying a Transform is silently ignored here; Unity refuses it too but logs an
            // error.
            if (Dead(o) || o is Transform) return;
            if (o is GameObject g) { KillTree(g); g.transform.SetParentRaw(null); }
            else if (o is Component c) { c.gameObject?.RemoveComponent(c); c.Unregister(); }
            else o.Unregister();
        }
        static void KillTree(GameObject g)
        {
            foreach (var c in g.comps.ToArray()) { if (g.activeInHierarchy) GameObject.Call(c, "OnDisable", true); if (c is MonoBehaviour m && m.awoken) GameObject.Call(c, "OnDestroy", false); }
            foreach (var child in g.transform.children.ToArray()) KillTree(child.gameObject);
            foreach (var c in g.comps) c.Unregister();
            g.Unregister();
        }
        internal void Unregister() { destroyed = true; lock (Live) Live.Remove(this); }
        /// <summary>
        /// The body is empty, unlike Unity, which moves the object into its own scene so it
        /// survives loads. Here RaiseSceneLoaded destroys nothing anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, position, rotation);
        }
        static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var copy = (Object)original.MemberwiseClone(); copy.destroyed = false; copy.Register(); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<Component, Component>();
            var root = CopyTree(source, map);
            Remap(map);
            root.name = source.name + "(Clone)";
            root.transform.SetParentRaw(parent);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            GameObject.Wake(root);
            return original is Component oc ? map[oc] : root;
        }
        // As the engine does, a copied component's fields that pointed into the original tree point at the copies, inside arrays and lists too;
        // arrays and lists are the copy's own, and so is each event (with its saved listeners, aimed at the copies).
        static void Remap(Dictionary<Component, Component> map)
        {
            var objects = new Dictionary<Object, Object>();
            foreach (var pair in map) { objects[pair.Key] = pair.Value; objects[pair.Key.gameObject] = pair.Value.gameObject; }
            object Map(object v) => v is Object o && objects.TryGetValue(o, out var mapped) ? mapped : v;
            foreach (var copy in map.Values.Where(c => c is not Transform))
                for (var t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(copy);
                        if (v is Array a) { a = (Array)a.Clone(); if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Map(a.GetValue(i)), i); v = a; }
                        else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)) { var n = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) n.Add(Map(x)); v = n; }
                        else if (v is Events.UnityEventBase e) v = e.Copy(Map);
                        else v = Map(v);
                        f.SetValue(copy, v);
                    }
        }
        // A new component takes the original's saved state: all of an engine component's, and a script's public fields (its other fields keep their initial values);
        // a transform's place and parent are set by the copy of the tree, a RectTransform's rectangle is copied here.
        static void CopyFields(Component from, Component to)
        {
            // Unity also copies a script's private fields marked SerializeField. This copies only
            // public, writable, non-NonSerialized script fields, so such private fields keep their
            // initial values in the copy.
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t != typeof(MonoBehaviour) && (t.Namespace is string ns && (ns.StartsWith("UnityEngine") || ns.StartsWith("Unity.") || ns == "TMPro") || f.IsPublic && !f.IsInitOnly && !f.IsNotSerialized)) f.SetValue(to, f.GetValue(from));
        }
        static GameObject CopyTree(GameObject src, Dictionary<Component, Component> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            g.SetActiveRaw(src.activeSelf);
            var st = src.transform;
            foreach (var c in src.comps)
            {
                Component copy;
                if (c is Transform) { if (c.GetType() != typeof(Transform)) g.AddComponentRaw(c.GetType()); copy = g.transform; CopyFields(c, copy); }
                else { copy = (Component)Activator.CreateInstance(c.GetType(), true); copy.gameObject = g; CopyFields(c, copy); g.comps.Add(copy); }
                map[c] = copy;
            }
            g.transform.SetLocal(st.localPosition, st.localRotation, st.localScale);
            foreach (var child in st.children) CopyTree(child.gameObject, map).transform.SetParentRaw(g.transform);
            return g;
        }

        internal static IEnumerable<T> LiveOf<T>(bool includeInactive)
        {
            Object[] all; lock (Live) all = Live.ToArray();
            foreach (var o in all) if (o is T t && !o.destroyed && (includeInactive || o is not Component c || c.gameObject != null && c.gameObject.activeInHierarchy)) yield return t;
        }
        public static T FindObjectOfType<T>() where T : Object => LiveOf<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => LiveOf<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => LiveOf<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => LiveOf<T>(includeInactive).ToArray();
        public static Object FindObjectOfType(Type type) => LiveOf<Object>(false).FirstOrDefault(type.IsInstanceOfType);
        public static Object[] FindObjectsOfType(Type type) => LiveOf<Object>(false).Where(type.IsInstanceOfType).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject?.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (gameObject != null && gameObject.activeInHierarchy) GameObject.Call(this, value ? "OnEnable" : "OnDisable", false); }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine; internal MonoBehaviour owner; internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static MonoBehaviour[] Running() => LiveOf<MonoBehaviour>(false).Where(m => m.enabled).ToArray();
        /// <summary>The engine's script phases, which the host's player loop plays: Start once before a behaviour's first Update, then Update.</summary>
        public static void RunUpdate()
        {
            var all = Running();
            foreach (var m in all) if (!m.started && m.isActiveAndEnabled) { m.started = true; GameObject.Call(m, "Start", true); }
            foreach (var m in all) if (m.started && m.isActiveAndEnabled) GameObject.Call(m, "Update", true);
        }
        public static void RunLateUpdate() { foreach (var m in Running()) if (m.started && m.isActiveAndEnabled) GameObject.Call(m, "LateUpdate", true); }
        public static void RunOnGUI() { GUI.Drawn.Clear(); foreach (var m in Running()) if (m.started && m.isActiveAndEnabled) GameObject.Call(m, "OnGUI", true); }
        static readonly List<Coroutine> running = new();
        // Runs the routine eagerly to its first yield; the player loop's Update phase advances it with StepCoroutines.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            if (Advance(c)) lock (running) running.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { lock (running) running.Remove(routine); }
        public void StopAllCoroutines() { lock (running) running.RemoveAll(c => c.owner == this); }
        static bool Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            // Only WaitForSeconds delays the routine; any other yielded value resumes at the next
            // StepCoroutines. Unity instead waits for a yielded Coroutine to finish and runs a
            // yielded IEnumerator as a nested routine.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
            return true;
        }
        /// <summary>Resumes every running coroutine whose wait is over (one step each).</summary>
        public static void StepCoroutines()
        {
            Coroutine[] now; lock (running) now = running.ToArray();
            foreach (var c in now)
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { lock (running) running.Remove(c); continue; }
                if (Time.time < c.resumeAt) continue;
                if (!Advance(c)) lock (running) running.Remove(c);
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform _parent;
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal void SetLocal(Vector3 p, Quaternion r, Vector3 s) { lp = p; lr = r; ls = s; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            GameObject.Refresh(gameObject, () => SetParentRaw(p));
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            if (p != null) { var ps = p.lossyScale; ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z)); } else ls = wsc;
        }
        internal void SetParentRaw(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }
        internal void ReplaceWith(Transform t)
        {
            t.SetLocal(lp, lr, ls); t._parent = _parent; t.children.AddRange(children);
            if (_parent != null) _parent.children[_parent.children.IndexOf(this)] = t;
            foreach (var c in children) c._parent = t;
            children.Clear(); _parent = null;
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void SetAsLastSibling() { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Add(this); }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 position { get => _parent == null ? lp : _parent.TransformPoint(lp); set => lp = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? lr : _parent.rotation * lr; set => lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? ls : Vector3.Scale(_parent.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(lp, lr, ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) { var w = lp + lr * Vector3.Scale(ls, p); return _parent == null ? w : _parent.TransformPoint(w); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) { var l = _parent == null ? p : _parent.InverseTransformPoint(p); return Div(Quaternion.Inverse(lr) * (l - lp), ls); }
        public Vector3 TransformVector(Vector3 v) { var w = lr * Vector3.Scale(ls, v); return _parent == null ? w : _parent.TransformVector(w); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self) { var q = Quaternion.Euler(euler); if (relativeTo == Space.Self) lr = lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new();
        bool _active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddComponentRaw(typeof(Transform)); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// This always gives the active scene, unlike Unity, where each object reports the scene it
        /// belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal void SetActiveRaw(bool v) => _active = v;
        public void SetActive(bool value) { if (_active != value) Refresh(this, () => _active = value); }

        // Applies a change that may flip activeInHierarchy in this subtree, then runs Awake/OnEnable or OnDisable where it flipped.
        internal static void Refresh(GameObject root, Action change)
        {
            var before = Tree(root).Select(g => (g, g.activeInHierarchy)).ToList();
            change();
            foreach (var (g, was) in before)
            {
                bool now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in g.comps.ToArray()) if (now) WakeOne(c); else Call(c, "OnDisable", true);
            }
        }
        static IEnumerable<GameObject> Tree(GameObject g) { yield return g; foreach (var c in g.transform.children.ToArray()) foreach (var x in Tree(c.gameObject)) yield return x; }
        internal static void Wake(GameObject root) { foreach (var g in Tree(root).ToList()) if (g.activeInHierarchy) foreach (var c in g.comps.ToArray()) WakeOne(c); }
        static void WakeOne(Component c)
        {
            if (c is not MonoBehaviour m || m.destroyed) return;
            if (!m.awoken) { m.awoken = true; Call(m, "Awake", false); }
            Call(m, "OnEnable", true);
        }
        static readonly Dictionary<(Type, string), MethodInfo> callbacks = new();
        // Runs a script message (Awake, OnEnable, ...) by reflection as the engine does; exceptions are logged, not thrown.
        internal static void Call(Component c, string message, bool onlyIfEnabled)
        {
            if (c is not MonoBehaviour m || m.destroyed || onlyIfEnabled && !m.enabled) return;
            var type = c.GetType();
            MethodInfo method;
            lock (callbacks)
                if (!callbacks.TryGetValue((type, message), out method))
                {
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    callbacks[(type, message)] = method;
                }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types) if (GetComponent(t) == null) AddComponent(t);
            var c = AddComponentRaw(componentType);
            if (activeInHierarchy) WakeOne(c);
            return c;
        }
        internal Component AddComponentRaw(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && transform != null && type.IsInstanceOfType(transform)) return transform;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
            c.gameObject = this;
            if (c is Transform t)
            {
                if (transform != null) { transform.ReplaceWith(t); comps.Remove(transform); transform.Unregister(); }
                transform = t; comps.Insert(0, t);
            }
            else comps.Add(c);
            return c;
        }
        internal void RemoveComponent(Component c) { if (activeInHierarchy) Call(c, "OnDisable", true); if (c is MonoBehaviour m && m.awoken) Call(c, "OnDestroy", false); comps.Remove(c); }

        IEnumerable<Component> Own(Type t) => comps.Where(c => !c.destroyed && t.IsInstanceOfType(c));
        IEnumerable<Component> Down(Type t, bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            foreach (var c in Own(t)) yield return c;
            foreach (var ch in transform.children.ToArray()) foreach (var c in ch.gameObject.Down(t, inactive)) yield return c;
        }
        IEnumerable<Component> Up(Type t, bool inactive)
        {
            for (var tr = transform; tr != null; tr = tr.parent)
                if (inactive || tr.gameObject.activeInHierarchy) foreach (var c in tr.gameObject.Own(t)) yield return c;
        }
        public T GetComponent<T>() => (T)(object)Own(typeof(T)).FirstOrDefault();
        public Component GetComponent(Type type) => Own(type).FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Own(typeof(T)).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)Down(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Down(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Down(type, includeInactive).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)Up(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Up(typeof(T), includeInactive).Cast<T>().ToArray();

        /// <summary>
        /// No list of defined tags is kept, so an unknown tag gives an empty array, where Unity
        /// throws for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => LiveOf<GameObject>(false).Where(g => g.tag == tag).ToArray();
        /// <summary>
        /// The name is compared whole. Unity also accepts a path of parent name, slash and child
        /// name, which matches nothing here unless one object carries that exact name.
        /// </summary>
        public static GameObject Find(string name) => LiveOf<GameObject>(false).FirstOrDefault(g => g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh carries only its bounds (unit shapes; plane 10x10, quad 1x1).
            var size = type switch { PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1), PrimitiveType.Plane => new Vector3(10, 0, 10), PrimitiveType.Quad => new Vector3(1, 1, 0), _ => Vector3.one };
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                // Cylinder falls into this default and gets a MeshCollider, while Unity gives its
                // cylinder primitive a CapsuleCollider.
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unlike Unity, no Awake or OnEnable is called on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>(true).ToArray();
    }
}
