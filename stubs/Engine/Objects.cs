// Stand-in for Unity's object model: objects, game objects, components and transforms as plain
// managed objects in one scene list, with Unity's "destroyed equals null" rule.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new();
        static int _nextId;
        int _id = ++_nextId;
        internal bool Destroyed;

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : this() { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        static bool Gone(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Gone(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Unlike Unity, which destroys at the end of the current frame, this stub destroys at
        /// once, so the object already compares equal to null straight after the call.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// The delay is ignored here, while Unity waits that many seconds before destroying.
        /// </summary>
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Gone(o)) return;
            // This stub sends no OnDestroy message to any behaviour, and Unity does. It also
            // destroys a Transform, where Unity refuses to destroy that component.
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        /// <summary>The object (a game object: its root) moves to the scene that survives level loads.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.SceneHandle = SceneManagement.Scene.DontDestroyHandle;
        }

        static IEnumerable<Object> Found(System.Type t, bool includeInactive = false) =>
            Live.Where(o => t.IsInstanceOfType(o) && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)).ToList();

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) => Found(type.Managed).ToArray();
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive) => Found(type.Managed, includeInactive).ToArray();
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new(Found(typeof(T)).Cast<T>().ToArray());
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object => new(Found(typeof(T), includeInactive).Cast<T>().ToArray());
        public static T FindObjectOfType<T>() where T : Object => Found(typeof(T)).Cast<T>().FirstOrDefault();
        public static Object FindObjectOfType(Il2CppSystem.Type type) => Found(type.Managed).FirstOrDefault();

        /// <summary>A copy: a game object (or a component's game object) with its whole tree, any other object field by field.</summary>
        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Copy(original, parent, false, (position, rotation));

        static T Copy<T>(T original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? place) where T : Object
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go is null)
            {
                var o = original.CloneObject();
                o.name = original.name + "(Clone)";
                return (T)o;
            }
            var copy = go.CloneTree();
            copy.name = go.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (place is { } p) copy.transform.SetPositionAndRotation(p.pos, p.rot);
            else if (parent == null) copy.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.Components[go.Components.IndexOf((Component)(Object)original)];
        }

        /// <summary>A field-by-field copy that is a new live object with its own id and address.</summary>
        internal Object CloneObject()
        {
            var o = (Object)MemberwiseClone();
            o.Renew();
            o._id = ++_nextId;
            o.Destroyed = false;
            Live.Add(o);
            o.OnCloned();
            return o;
        }

        /// <summary>Lets a copy stop sharing what it must own.</summary>
        protected internal virtual void OnCloned() { }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.Live.OfType<T>().Where(o => o).ToArray());
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.Live.Where(o => o && type.Managed.IsInstanceOfType(o)).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;
        internal int SceneHandle = SceneManagement.Scene.LevelHandle;
        /// <summary>The scene of its root object.</summary>
        public SceneManagement.Scene scene => new(transform.root.gameObject.SceneHandle);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            Components.Add(transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the
        /// behaviours affected.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);

        internal Component AddComponent(System.Type type)
        {
            // Injected Il2Cpp classes take a native pointer; plain ones have a parameterless ctor.
            var c = type.GetConstructor(System.Type.EmptyTypes) != null
                ? (Component)Activator.CreateInstance(type, true)
                : (Component)Activator.CreateInstance(type, IntPtr.Zero);
            // The new component gets no Awake or OnEnable here, unlike in Unity.
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => (c as Object) == true);
        public T GetComponentInParent<T>() where T : class
        {
            for (var p = transform; p != null; p = p.parent)
            {
                var c = p.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        /// <summary>
        /// A copy of this object and its children, each component copied field by field; not parented. As Unity's copy,
        /// a component's reference to an object of this tree, in a field or a list, points at that object's copy.
        /// </summary>
        internal GameObject CloneTree()
        {
            var copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(copies);
            foreach (var (original, cc) in copies)
                if (original is Component and not Transform) ((Component)cc).Repoint(copies);
            return copy;
        }

        GameObject CloneTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy._active = _active;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in Components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.CloneObject();
                cc.Attach(copy);
                copy.Components.Add(cc);
                copies[c] = cc;
            }
            foreach (var child in transform.Children.ToList())
                child.gameObject.CloneTree(copies).transform.SetParent(copy.transform, false);
            return copy;
        }
        public Component GetComponent(Il2CppSystem.Type type) => Components.FirstOrDefault(c => type.Managed.IsInstanceOfType(c) && c);

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) =>
            new(Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).Where(c => (c as Object) == true).ToArray());
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponents<T>() => new(Components.OfType<T>().ToArray());

        /// <summary>
        /// Only an exact name matches here, while Unity also takes a path of names separated by
        /// '/'.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.OnDestroyed();
            foreach (var c in Components.ToList()) if (!c.Destroyed) c.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        internal virtual void Attach(GameObject go) => _gameObject = go;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        /// <summary>
        /// This property is read-only here, while Unity's Component.tag can also be set.
        /// </summary>
        public string tag => _gameObject?.tag;
        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => _gameObject.GetComponentInParent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => _gameObject.GetComponent(type);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponents<T>() => _gameObject.GetComponents<T>();

        /// <summary>
        /// A copy's fields that hold an original of <paramref name="copies"/> hold its copy instead; a list of objects
        /// becomes the copy's own, its items pointed the same way.
        /// </summary>
        internal void Repoint(Dictionary<Object, Object> copies)
        {
            Object To(Object o) => o is not null && copies.TryGetValue(o, out var c) ? c : o;
            for (var t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    if (v is Object o) f.SetValue(this, To(o));
                    else if (v is IEnumerable<Object> items && v.GetType().GetMethod("Add") is { } add)
                    {
                        var list = Activator.CreateInstance(v.GetType());
                        foreach (var x in items) add.Invoke(list, new object[] { To(x) });
                        f.SetValue(this, list);
                    }
                }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && this && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Update, LateUpdate and OnGUI are called by name by the player loop, as Unity does.</summary>
    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;
        internal Transform(GameObject go) => Attach(go);

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>A child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string name) => name.Split('/').Aggregate(this, (t, n) => t?.Children.FirstOrDefault(c => c.name == n));

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            // The getter scales the local offset by the parent's own localScale only, where Unity
            // applies the parent's full lossy scale. The setter ignores scale entirely.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.localScale, localPosition);
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        /// <summary>
        /// A root object gives 0 here, while Unity gives its index among the root objects of its
        /// scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        /// <summary>
        /// Both conversions here ignore scale, which Unity's TransformPoint and
        /// InverseTransformPoint apply.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
    }
}
