// Stand-in for the part of the Unity engine API that the game's scripts call.
// This file: the object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject),
// the registry of live objects and the lifecycle messages, coroutine handles and yield instructions, enums and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal int id;
        internal bool destroyed, dying, destroyQueued;
        internal string objName = "";

        public Object() { id = System.Threading.Interlocked.Increment(ref Registry.nextId); }

        public string name
        {
            get { return this is Component c && !(c.owner is null) ? c.owner.objName : objName; }
            set { if (this is Component c && !(c.owner is null)) c.owner.objName = value ?? ""; else objName = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public EntityId GetEntityId() => new EntityId(id);
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            Registry.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { if (!(obj is null) && !obj.destroyed) Registry.DestroyNow(obj, true); }
        /// <summary>
        /// DontDestroyOnLoad here walks up from any target to the root of its hierarchy and marks
        /// that root as kept. Unity instead logs a warning and does nothing when the target is not
        /// a root GameObject or a component on one.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.owner;
            if (!(go is null)) { var t = go.transform; while (!(t.parentT is null)) t = t.parentT; t.gameObject.keptOnLoad = true; }
        }

        public static T Instantiate<T>(T original) where T : Object => Registry.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Registry.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Registry.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Registry.Clone(original, parent, false, position, rotation);

        public static T FindAnyObjectByType<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                foreach (var g in Registry.gameObjects) if (!g.destroyed && g.activeInHier) return (T)(Object)g;
                return null;
            }
            if (!typeof(Component).IsAssignableFrom(typeof(T))) return null;
            foreach (var l in Registry.ListsFor(typeof(T)))
                foreach (var c in l) if (!c.destroyed && c.owner.activeInHier) return (T)(Object)c;
            return null;
        }
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            bool all = findObjectsInactive == FindObjectsInactive.Include;
            var res = new List<T>();
            if (typeof(T) == typeof(GameObject))
            {
                foreach (var g in Registry.gameObjects) if (!g.destroyed && (all || g.activeInHier)) res.Add((T)(Object)g);
            }
            else if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                foreach (var l in Registry.ListsFor(typeof(T)))
                    foreach (var c in l) if (!c.destroyed && (all || c.owner.activeInHier)) res.Add((T)(Object)c);
            }
            return res.ToArray();
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public bool Equals(EntityId other) => value == other.value;
        public override bool Equals(object obj) => obj is EntityId e && e.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfF = true, activeInHier = true;
        internal bool keptOnLoad;
        internal string tagF = "Untagged";
        readonly Transform tr;

        public GameObject(string name)
        {
            objName = name ?? "";
            var prev = Registry.pendingOwner;
            Registry.pendingOwner = this;
            try { tr = new Transform(); } finally { Registry.pendingOwner = prev; }
            components.Add(tr);
            Registry.gameObjects.Add(this);
            Registry.Register(tr);
        }

        public Transform transform => tr;
        public bool activeSelf => activeSelfF;
        public bool activeInHierarchy => activeInHier && !destroyed;
        /// <summary>
        /// Any int is stored as the layer here. Unity logs an error and refuses a value outside the
        /// range 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and null becomes "Untagged". Unity logs an error when a
        /// tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => tagF; set => tagF = value ?? "Untagged"; }

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfF == value) return;
            activeSelfF = value;
            Registry.RefreshActive(this);
        }

        public T AddComponent<T>() where T : Component => (T)Registry.Add(this, typeof(T), false);

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var res = new List<T>();
            foreach (var c in components) if (c is T t) res.Add(t);
            return res.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            foreach (var c in components) if (c is T t) return t;
            foreach (var ch in tr.children)
            {
                var r = ch.owner.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            Collect(this, includeInactive, c => { if (c is T t) res.Add(t); });
            return res.ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var res = new List<Component>();
            Collect(this, includeInactive, c => { if (type.IsInstanceOfType(c)) res.Add(c); });
            return res.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; !(t is null); t = t.parentT)
            {
                if (!includeInactive && !t.owner.activeInHierarchy) continue;
                foreach (var c in t.owner.components) if (c is T r) return r;
            }
            return default;
        }
        static void Collect(GameObject g, bool includeInactive, Action<Component> add)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components) add(c);
            foreach (var ch in g.tr.children) Collect(ch.owner, includeInactive, add);
        }

        /// <summary>
        /// Only an exact match on an active object's own name counts here. In Unity, a name
        /// containing '/' is treated as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var g in Registry.gameObjects) if (!g.destroyed && g.activeInHier && g.objName == name) return g;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive here gets the same eight-corner box mesh, sized to that primitive's
            // bounds: a flat box for Plane and Quad, and 1 by 2 by 1 for Capsule and Cylinder.
            // Unity builds the real sphere, capsule, cylinder, plane or quad mesh.
            go.AddComponent<MeshFilter>().sharedMesh = Registry.PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default:
                    var box = go.AddComponent<BoxCollider>();
                    // In this stub, Plane and Quad get a BoxCollider with one zero-thickness axis,
                    // Plane as 10 by 0 by 10 and Quad as 1 by 1 by 0. Unity gives both of them a
                    // MeshCollider.
                    if (type == PrimitiveType.Plane) box.size = new Vector3(10f, 0f, 10f);
                    else if (type == PrimitiveType.Quad) box.size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal Msg msg;
        internal bool awoken, live, started, startQueued;

        public Component() { owner = Registry.pendingOwner; }

        internal virtual bool EnabledFlag => true;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledF = true;
        internal override bool EnabledFlag => enabledF;
        public bool enabled
        {
            get => enabledF;
            set { if (enabledF == value) return; enabledF = value; Registry.Sync(this); }
        }
        public bool isActiveAndEnabled => enabledF && !destroyed && !(owner is null) && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines;

        public Coroutine StartCoroutine(IEnumerator routine) => Loop.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Loop.Stop(routine);
        public void Invoke(string methodName, float time) => Loop.Invoke(this, methodName, time);
        public void CancelInvoke(string methodName) => Loop.CancelInvoke(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Registry.AwakeAsset(so);
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }
        /// <summary>
        /// Scales are multiplied per axis here, and rotation is ignored. Example: a parent scaled
        /// (2,1,1) with a child turned 90 degrees about z gives (2,1,1) here. Unity's
        /// approximation, taken from the world matrix, gives (1,2,1).
        /// </summary>
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = lp + lr * Vector3.Scale(ls, p);
            return parentT is null ? q : parentT.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parentT is null ? p : parentT.InverseTransformPoint(p);
            return Vector3.Scale(Inv(ls), Quaternion.Inverse(lr) * (q - lp));
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                return parentT is null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Inv(ls))
                      * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(lr), Vector3.one)
                      * Matrix4x4.TRS(Vector3.zero - lp, Quaternion.identity, Vector3.one);
                return parentT is null ? m : m * parentT.worldToLocalMatrix;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) lr = lr * q;
            else rotation = q * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!(p is null) && p.destroyed) p = null;
            if (ReferenceEquals(p, parentT) || destroyed) return;
            for (var a = p; !(a is null); a = a.parentT)
                if (ReferenceEquals(a, this)) { Debug.LogError("Can't set the parent of " + name + ": it would be its own ancestor."); return; }
            Vector3 wp = position, wsc = lossyScale;
            Quaternion wr = rotation;
            Attach(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                ls = p is null ? wsc : Vector3.Scale(wsc, Inv(p.lossyScale));
            }
            Registry.RefreshActive(owner);
        }
        internal void Attach(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (c.owner.objName == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var a = this; !(a is null); a = a.parentT) if (ReferenceEquals(a, p)) return true;
            return false;
        }

        static Vector3 Inv(Vector3 v) => new Vector3(v.x == 0f ? 0f : 1f / v.x, v.y == 0f ? 0f : 1f / v.y, v.z == 0f ? 0f : 1f / v.z);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int kind, readyFrame;
        internal double due;
        internal Func<bool> until;
        internal object poll;
        internal Coroutine waitFor, child;
        internal List<Coroutine> waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    [Flags]
    public enum HideFlags
    {
        DontSave = 52, HideAndDontSave = 61
    }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    /// <summary>
    /// Only Self is defined here. Unity also has World = 0, so callers must pass (Space)0 to reach
    /// the world-space branch of Rotate.
    /// </summary>
    public enum Space { Self = 1 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    public sealed class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute() { }
        public TextAreaAttribute(int minLines, int maxLines) { }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent) { types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { types = new[] { requiredComponent, requiredComponent2 }; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    // The engine's message methods of one type, found by reflection once.
    internal sealed class Msg
    {
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit,
            OnMouseDown, OnMouseEnter, OnMouseExit;
        internal Type[] Requires;
        internal bool Single;
        static readonly Dictionary<Type, Msg> cache = new Dictionary<Type, Msg>();

        internal static Msg For(Type t)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            m = new Msg
            {
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"), OnGUI = Find(t, "OnGUI"), OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                OnMouseDown = Find(t, "OnMouseDown"), OnMouseEnter = Find(t, "OnMouseEnter"), OnMouseExit = Find(t, "OnMouseExit"),
                Single = t.IsDefined(typeof(DisallowMultipleComponent), true),
            };
            var req = new List<Type>();
            foreach (RequireComponent a in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in a.types) if (r != null) req.Add(r);
            m.Requires = req.ToArray();
            cache[t] = m;
            return m;
        }

        internal static MethodInfo Find(Type t, string n)
        {
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(f))
                    if (mi.Name == n && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == 0) return mi;
            }
            return null;
        }
    }

    // The registry of live objects, and the lifecycle that follows from adding, activating and destroying them.
    internal static class Registry
    {
        [ThreadStatic] internal static GameObject pendingOwner;
        internal static int nextId;
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        static readonly List<Type> types = new List<Type>();
        static readonly Dictionary<Type, List<Component>[]> queries = new Dictionary<Type, List<Component>[]>();
        internal static readonly List<Component> updates = new List<Component>(), lateUpdates = new List<Component>(),
            guis = new List<Component>(), mice = new List<Component>(), starts = new List<Component>();
        static readonly List<(Object obj, double due)> timedDestroys = new List<(Object, double)>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static bool dirty;
        static int suspend;

        internal static void Register(Component c)
        {
            var t = c.GetType();
            if (!byType.TryGetValue(t, out var list))
            {
                byType[t] = list = new List<Component>();
                types.Add(t);
                queries.Clear();
            }
            list.Add(c);
            var m = c.msg = Msg.For(t);
            if (m.Update != null) updates.Add(c);
            if (m.LateUpdate != null) lateUpdates.Add(c);
            if (m.OnGUI != null) guis.Add(c);
            if (m.OnMouseDown != null || m.OnMouseEnter != null || m.OnMouseExit != null) mice.Add(c);
        }

        internal static List<Component>[] ListsFor(Type t)
        {
            if (queries.TryGetValue(t, out var r)) return r;
            var l = new List<List<Component>>();
            foreach (var ty in types) if (t.IsAssignableFrom(ty)) l.Add(byType[ty]);
            return queries[t] = l.ToArray();
        }

        internal static IEnumerable<Component> AllComponents()
        {
            foreach (var t in types.ToArray()) foreach (var c in byType[t].ToArray()) if (!c.destroyed) yield return c;
        }

        internal static object Call(Object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }

        internal static Component Add(GameObject go, Type t, bool raw)
        {
            if (go is null || go.destroyed) return null;
            if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract || t == typeof(Transform))
            {
                Debug.LogError("AddComponent: can't add a component of type " + t?.Name + " to " + go.objName);
                return null;
            }
            if (!raw)
            {
                var m = Msg.For(t);
                foreach (var r in m.Requires) if (!r.IsAbstract && go.GetComponent(r) is null) Add(go, r, false);
                if (m.Single && !(go.GetComponent(t) is null))
                {
                    Debug.LogWarning("Can't add component '" + t.Name + "' to " + go.objName + " because such a component is already added to the game object!");
                    return null;
                }
            }
            var prev = pendingOwner;
            pendingOwner = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(t, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            finally { pendingOwner = prev; }
            c.owner = go;
            go.components.Add(c);
            Register(c);
            if (!raw) Sync(c);
            return c;
        }

        // Brings one component in line with its GameObject's state: Awake once active, then OnEnable/OnDisable.
        internal static void Sync(Component c)
        {
            if (suspend > 0 || c.destroyed || c.dying) return;
            var go = c.owner;
            if (!go.activeInHier)
            {
                if (c is MonoBehaviour mb) Loop.StopAll(mb);
                if (c.live) { c.live = false; Call(c, c.msg.OnDisable); }
                return;
            }
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, c.msg.Awake);
                if (c.destroyed || c.dying || !go.activeInHier) return;
            }
            bool want = c.EnabledFlag;
            if (want && !c.live)
            {
                c.live = true;
                if (!c.started && !c.startQueued) { c.startQueued = true; starts.Add(c); }
                Call(c, c.msg.OnEnable);
            }
            else if (!want && c.live)
            {
                c.live = false;
                Call(c, c.msg.OnDisable);
            }
        }

        internal static void RefreshActive(GameObject root)
        {
            var changed = new List<GameObject>();
            Mark(root, changed);
            foreach (var g in changed) foreach (var c in g.components.ToArray()) Sync(c);
        }
        static void Mark(GameObject g, List<GameObject> changed)
        {
            var p = g.transform.parentT;
            bool now = g.activeSelfF && !g.destroyed && (p is null || p.owner.activeInHier);
            if (now == g.activeInHier) return;
            g.activeInHier = now;
            changed.Add(g);
            foreach (var ch in g.transform.children) Mark(ch.owner, changed);
        }

        internal static void AwakeAsset(Object o)
        {
            var m = Msg.For(o.GetType());
            Call(o, m.Awake);
            Call(o, m.OnEnable);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { timedDestroys.Add((obj, Time.timeD + t)); return; }
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            pendingDestroys.Add(obj);
        }

        internal static void FlushDestroys()
        {
            if (timedDestroys.Count > 0)
            {
                var due = new List<Object>();
                timedDestroys.RemoveAll(e => { if (e.due > Time.timeD) return false; due.Add(e.obj); return true; });
                foreach (var o in due) if (!o.destroyed) QueueDestroy(o, 0f);
            }
            for (int guard = 0; pendingDestroys.Count > 0 && guard < 64; guard++)
            {
                var batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (var o in batch) DestroyNow(o, true);
            }
        }

        internal static void DestroyNow(Object o, bool runGame)
        {
            if (o.destroyed || o.dying) return;
            o.dying = true;
            if (o is GameObject go)
            {
                if (runGame)
                {
                    var list = Tree(go);
                    foreach (var g in list)
                        foreach (var c in g.components.ToArray())
                            if (c.live && !c.destroyed) { c.live = false; Call(c, c.msg.OnDisable); }
                    foreach (var g in list)
                        foreach (var c in g.components.ToArray())
                            if (c.awoken && !c.destroyed) { c.dying = true; Call(c, c.msg.OnDestroy); }
                }
                go.transform.Attach(null);
                foreach (var g in Tree(go))
                {
                    g.destroyed = true;
                    g.activeInHier = false;
                    foreach (var c in g.components) Kill(c);
                }
            }
            else if (o is Component c)
            {
                if (c is Transform) { o.dying = false; return; }
                if (runGame)
                {
                    if (!CanRemove(c)) { o.dying = false; o.destroyQueued = false; return; }
                    if (c.live) { c.live = false; Call(c, c.msg.OnDisable); }
                    if (c.awoken) Call(c, c.msg.OnDestroy);
                }
                c.owner.components.Remove(c);
                Kill(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            c.destroyed = true;
            c.live = false;
            if (c is MonoBehaviour mb) { Loop.StopAll(mb); Loop.CancelInvoke(mb, null); }
            dirty = true;
        }

        static bool CanRemove(Component c)
        {
            var t = c.GetType();
            foreach (var other in c.owner.components)
            {
                if (ReferenceEquals(other, c) || other.destroyQueued || other.dying) continue;
                foreach (var r in other.msg.Requires)
                {
                    if (!r.IsAssignableFrom(t)) continue;
                    bool another = false;
                    foreach (var x in c.owner.components)
                        if (!ReferenceEquals(x, c) && !x.destroyQueued && r.IsInstanceOfType(x)) another = true;
                    if (!another)
                    {
                        Debug.LogError("Can't remove " + t.Name + " because " + other.GetType().Name + " (Script) depends on it");
                        return false;
                    }
                }
            }
            return true;
        }

        static List<GameObject> Tree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var ch in g.transform.children.ToArray()) Walk(ch.owner); }
            Walk(root);
            return list;
        }

        internal static void Compact()
        {
            if (!dirty) return;
            dirty = false;
            gameObjects.RemoveAll(g => g.destroyed);
            foreach (var l in byType.Values) l.RemoveAll(c => c.destroyed);
            foreach (var l in new[] { updates, lateUpdates, guis, mice }) l.RemoveAll(c => c.destroyed);
        }

        internal static void Clear()
        {
            foreach (var c in AllComponents())
            {
                if (c.GetType().Assembly != typeof(Object).Assembly) continue;
                if (c.live) Call(c, c.msg.OnDisable);
                if (c.awoken) Call(c, c.msg.OnDestroy);
            }
            foreach (var g in gameObjects)
            {
                g.destroyed = true;
                g.activeInHier = false;
                foreach (var c in g.components) { c.destroyed = true; c.live = false; }
            }
            gameObjects.Clear();
            byType.Clear();
            types.Clear();
            queries.Clear();
            updates.Clear(); lateUpdates.Clear(); guis.Clear(); mice.Clear(); starts.Clear();
            timedDestroys.Clear();
            pendingDestroys.Clear();
            primitiveMeshes.Clear();
            dirty = false;
            suspend = 0;
            nextId = 0;
        }

        internal static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out var mesh)) return mesh;
            Vector3 min, max;
            switch (type)
            {
                case PrimitiveType.Plane: min = new Vector3(-5f, 0f, -5f); max = new Vector3(5f, 0f, 5f); break;
                case PrimitiveType.Quad: min = new Vector3(-.5f, -.5f, 0f); max = new Vector3(.5f, .5f, 0f); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: min = new Vector3(-.5f, -1f, -.5f); max = new Vector3(.5f, 1f, .5f); break;
                default: min = new Vector3(-.5f, -.5f, -.5f); max = new Vector3(.5f, .5f, .5f); break;
            }
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            mesh.RecalculateBounds();
            return primitiveMeshes[type] = mesh;
        }

        // Instantiate: a GameObject (or a component's GameObject) is copied with its children and components;
        // fields are copied the way Unity serializes them, references inside the copied hierarchy point to the copy.
        internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(parent is null) && parent.destroyed) parent = null;
            var srcGo = original as GameObject ?? (original as Component)?.owner;
            if (srcGo is null) return (T)CloneAsset(original);
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy;
            suspend++;
            try
            {
                copy = CopyTree(srcGo, null, map);
                foreach (var kv in map)
                    if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map, typeof(MonoBehaviour));
            }
            finally { suspend--; }
            copy.objName = srcGo.objName + "(Clone)";
            Transform t = copy.transform, st = srcGo.transform;
            if (pos.HasValue)
            {
                t.Attach(parent);
                t.position = pos.Value;
                t.rotation = rot ?? Quaternion.identity;
            }
            else if (parent is null) { t.lp = st.position; t.lr = st.rotation; }
            else
            {
                t.Attach(parent);
                if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            FixActive(copy);
            foreach (var g in Tree(copy)) foreach (var c in g.components.ToArray()) Sync(c);
            return (T)map[original];
        }

        static void FixActive(GameObject g)
        {
            var p = g.transform.parentT;
            g.activeInHier = g.activeSelfF && (p is null || p.owner.activeInHier);
            foreach (var ch in g.transform.children) FixActive(ch.owner);
        }

        static GameObject CopyTree(GameObject src, GameObject parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.objName) { layer = src.layer, tagF = src.tagF, activeSelfF = src.activeSelfF, hideFlags = src.hideFlags };
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.lp = src.transform.lp;
            g.transform.lr = src.transform.lr;
            g.transform.ls = src.transform.ls;
            if (!(parent is null)) g.transform.Attach(parent.transform);
            foreach (var c in src.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                var n = Add(g, c.GetType(), true);
                if (n is null) continue;
                map[c] = n;
                if (c is Behaviour b) ((Behaviour)n).enabledF = b.enabledF;
            }
            foreach (var ch in src.transform.children.ToArray()) CopyTree(ch.owner, g, map);
            return g;
        }

        static Object CloneAsset(Object o)
        {
            if (o is ScriptableObject)
            {
                var so = (Object)Activator.CreateInstance(o.GetType(), true);
                CopyFields(o, so, null, typeof(ScriptableObject));
                so.objName = o.objName + "(Clone)";
                so.hideFlags = o.hideFlags;
                AwakeAsset(so);
                return so;
            }
            var n = o.ShallowCopy();
            n.id = ++nextId;
            n.destroyed = n.dying = n.destroyQueued = false;
            n.objName = o.objName + "(Clone)";
            for (var t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(n) is ICollection col && !f.FieldType.IsValueType) f.SetValue(n, CopyCollection(col));
            return n;
        }

        static object CopyCollection(object v)
        {
            if (v is Array a && a.Rank == 1)
            {
                var r = (Array)a.Clone();
                for (int i = 0; i < r.Length; i++) if (r.GetValue(i) is ICollection inner) r.SetValue(CopyCollection(inner), i);
                return r;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) r.Add(e is ICollection inner ? CopyCollection(inner) : e);
                return r;
            }
            return v;
        }

        const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stopAt)
        {
            bool engine = src.GetType().Assembly == typeof(Object).Assembly;
            for (var t = src.GetType(); t != null && t != stopAt && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(AllFields))
                {
                    if (f.IsLiteral || (!engine && !Serialized(f))) continue;
                    if (TryCopy(f.GetValue(src), map, engine, 0, out var nv)) f.SetValue(dst, nv);
                }
        }

        static bool Serialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static bool TryCopy(object v, Dictionary<Object, Object> map, bool engine, int depth, out object nv)
        {
            nv = v;
            if (v is null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { if (map != null && map.TryGetValue(o, out var m)) nv = m; return true; }
            if (v is Array a && a.Rank == 1)
            {
                var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { TryCopy(a.GetValue(i), map, engine, depth + 1, out var e); r.SetValue(e, i); }
                nv = r;
                return true;
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) { TryCopy(e, map, engine, depth + 1, out var ne); r.Add(ne); }
                nv = r;
                return true;
            }
            if (engine) return true;
            if (v is Delegate || !type.IsDefined(typeof(SerializableAttribute), false) || depth > 8 || (type.Namespace ?? "").StartsWith("System")) return false;
            object inst;
            try { inst = Activator.CreateInstance(type, true); } catch { return false; }
            foreach (var t in Chain(type))
                foreach (var f in t.GetFields(AllFields))
                    if (Serialized(f) && TryCopy(f.GetValue(v), map, false, depth + 1, out var fv)) f.SetValue(inst, fv);
            nv = inst;
            return true;
        }

        static IEnumerable<Type> Chain(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType) yield return t;
        }
    }
}
