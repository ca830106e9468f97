// Stand-in for the IL2CPP interop layer (Il2CppInterop.* and Il2CppSystem.*): proxy objects are plain
// managed objects here, so casts are casts, arrays and lists wrap managed ones, and pointer-only calls
// return zero or empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        /// <summary>A unique, never-reused stand-in for the native object's address.</summary>
        public IntPtr Pointer { get; private set; }
        /// <summary>
        /// Always false in this stub, where the interop layer reports true once the native object
        /// has been collected.
        /// </summary>
        public bool WasCollected => false;
        public Il2CppObjectBase() => Pointer = NextPointer();
        /// <summary>
        /// The pointer given is ignored here and a fresh one is issued, where the interop layer
        /// wraps the native object at that address.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) : this() { }
        static IntPtr NextPointer() => new(Interlocked.Add(ref _next, 16));
        /// <summary>A copied object (Instantiate) is a new native object with its own address.</summary>
        internal void Renew() => Pointer = NextPointer();
        /// <summary>
        /// A plain managed cast in this stub, with no check against the Il2Cpp class as the interop
        /// layer makes.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) => Items = items ?? Array.Empty<T>();
        public Il2CppArrayBase(long size) : this(new T[size]) { }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(size) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(size) { }
        /// <summary>The elements in place, as the native array's memory.</summary>
        public Span<T> AsSpan() => Items;
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
        public Il2CppStringArray(long size) : base(size) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }

    public static class DelegateSupport
    {
        /// <summary>The managed delegate is wrapped as the Il2Cpp delegate type asked for.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate managed) where TIl2Cpp : Il2CppSystem.Delegate =>
            (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), managed);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<System.Type> Registered = new();
        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(System.Type t) => Registered.Contains(t);
        /// <summary>After this, AddComponent can create the managed MonoBehaviour.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static void RegisterTypeInIl2Cpp(System.Type t) => Registered.Add(t);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => new(GetType());
    }

    public class Type : Object
    {
        public System.Type Managed { get; }
        public Type(System.Type managed) => Managed = managed;
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public override string ToString() => Managed.FullName;
        public override bool Equals(object o) => o is Type t && t.Managed == Managed;
        public override int GetHashCode() => Managed.GetHashCode();
    }

    /// <summary>An Il2Cpp delegate: a managed delegate in a wrapper.</summary>
    public class Delegate : Object
    {
        public System.Delegate Managed { get; protected set; }
        public Delegate(System.Delegate managed) => Managed = managed;
        /// <summary>Native method pointers: none here.</summary>
        public IntPtr method_ptr => IntPtr.Zero;
        public IntPtr method => IntPtr.Zero;
        /// <summary>The object the delegate was made on, when it is an Il2Cpp object.</summary>
        public Object m_target => Managed?.Target as Object;
        public Object Target => m_target;
        public object DynamicInvoke(params object[] args) => Managed?.DynamicInvoke(args);
        protected static TD Combine<TD>(TD a, TD b) where TD : Delegate =>
            a == null ? b : b == null ? a : (TD)Activator.CreateInstance(typeof(TD), System.Delegate.Combine(a.Managed, b.Managed));
        protected static TD Remove<TD>(TD a, TD b) where TD : Delegate
        {
            if (a == null || b == null) return a;
            var rest = System.Delegate.Remove(a.Managed, b.Managed);
            return rest == null ? null : (TD)Activator.CreateInstance(typeof(TD), rest);
        }
    }

    public class Action : Delegate
    {
        public Action(System.Delegate managed) : base(managed) { }
        public Action(System.Action managed) : base(managed) { }
        public void Invoke() => Managed?.DynamicInvoke();
        public static Action operator +(Action a, Action b) => Combine(a, b);
        public static Action operator -(Action a, Action b) => Remove(a, b);
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    }

    public class Action<T> : Delegate
    {
        public Action(System.Delegate managed) : base(managed) { }
        public Action(System.Action<T> managed) : base(managed) { }
        public void Invoke(T arg) => Managed?.DynamicInvoke(arg);
        public static Action<T> operator +(Action<T> a, Action<T> b) => Combine(a, b);
        public static Action<T> operator -(Action<T> a, Action<T> b) => Remove(a, b);
        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
    }

    public class Action<T1, T2> : Delegate
    {
        public Action(System.Delegate managed) : base(managed) { }
        public Action(System.Action<T1, T2> managed) : base(managed) { }
        public void Invoke(T1 a, T2 b) => Managed?.DynamicInvoke(a, b);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => Combine(a, b);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => Remove(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => a == null ? null : new Action<T1, T2>(a);
    }

    /// <summary>A boxed value that may be absent, with the field names of the interop wrapper.</summary>
    public class Nullable<T> : Object
    {
        public T value;
        public bool hasValue;
        public Nullable() { }
        public Nullable(T value) { this.value = value; hasValue = true; }
        public bool HasValue => hasValue;
        public T Value => hasValue ? value : throw new InvalidOperationException("Nullable object must have a value.");
    }

    /// <summary>An Il2Cpp string: equal by its text, so it works as a dictionary key.</summary>
    public sealed class String : Object
    {
        readonly string _text;
        public String(string text) => _text = text ?? "";
        public static implicit operator String(string s) => s == null ? null : new String(s);
        public static implicit operator string(String s) => s?._text;
        public override bool Equals(object o) => o is String s && s._text == _text;
        public override int GetHashCode() => _text.GetHashCode();
        public override string ToString() => _text;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(IEnumerable<T> items) => _items.AddRange(items);
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int i, T item) => _items.Insert(i, item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.Dictionary<TKey, TValue>.KeyCollection Keys => _items.Keys;
        public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
