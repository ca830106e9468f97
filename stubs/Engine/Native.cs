// Stand-in for the IL2CPP runtime's native entry points as the interop layer exposes them (IL2CPP.*,
// Il2CppInterop.Common.XrefScans). There is no native runtime here: every lookup finds nothing
// (zero pointers, null names, no icalls, no cross references), so the callers' own fallbacks run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        public static IntPtr il2cpp_method_get_name(IntPtr method) => IntPtr.Zero;
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => IntPtr.Zero;
        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name) => IntPtr.Zero;
        public static uint il2cpp_field_get_offset(IntPtr field) => 0;
        /// <summary>No engine icalls to resolve: null.</summary>
        public static T ResolveICall<T>(string signature) where T : Delegate => null;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The interop layer's cache of managed wrappers for native objects; wrappers are plain objects here.</summary>
    public static class Il2CppObjectPool { }
}

namespace Il2CppInterop.Common.XrefScans
{
    public enum XrefType { Global, Method }

    public readonly struct XrefInstance
    {
        public readonly XrefType Type;
        public readonly IntPtr Pointer;
        public readonly IntPtr FoundAt;
        public XrefInstance(XrefType type, IntPtr pointer, IntPtr foundAt) { Type = type; Pointer = pointer; FoundAt = foundAt; }
        public MethodBase TryResolve() => null;
    }

    /// <summary>Scans of native code: there is none, so no references are found.</summary>
    public static class XrefScanner
    {
        public static IEnumerable<XrefInstance> XrefScan(MethodBase method) => Enumerable.Empty<XrefInstance>();
        public static IEnumerable<XrefInstance> UsedBy(MethodBase method) => Enumerable.Empty<XrefInstance>();
    }

    public static class XrefScanMethodDb
    {
        public static MethodBase TryResolvePointer(IntPtr pointer) => null;
    }
}
