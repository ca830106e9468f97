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
        readonly int _id = ++_nextId;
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

        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Gone(o)) return;
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object o) { }

        static IEnumerable<Object> Found(System.Type t) =>
            Live.Where(o => t.IsInstanceOfType(o) && (o is not Component c || c.gameObject.activeInHierarchy)).ToList();

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) => Found(type.Managed).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Found(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => Found(typeof(T)).Cast<T>().FirstOrDefault();
        public static Object FindObjectOfType(Il2CppSystem.Type type) => Found(type.Managed).FirstOrDefault();
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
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
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            Components.Add(transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);

        internal Component AddComponent(System.Type type)
        {
            // Injected Il2Cpp classes take a native pointer; plain ones have a parameterless ctor.
            var c = type.GetConstructor(System.Type.EmptyTypes) != null
                ? (Component)Activator.CreateInstance(type, true)
                : (Component)Activator.CreateInstance(type, IntPtr.Zero);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => (c as Object) == true);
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
        public string tag => _gameObject?.tag;
        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => _gameObject.GetComponent(type);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponents<T>() => _gameObject.GetComponents<T>();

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
        public Transform Find(string name) => Children.FirstOrDefault(c => c.name == name);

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
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
    }
}
