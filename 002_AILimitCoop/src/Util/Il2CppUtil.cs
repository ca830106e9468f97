using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace AILimitCoop.Util;

public static class Il2CppUtil
{
    // Keys in IL2CPP dictionaries must be the il2cpp System.String cast to Il2CppSystem.Object —
    // a C# string boxed via (Il2CppObjectBase) does not compare equal.
    public static Il2CppSystem.Object StringKey(string s) => (Il2CppSystem.String)s;

    public static Vector3 MakeVec3(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };

    public static Rect MakeRect(float x, float y, float width, float height) =>
        new Rect { m_XMin = x, m_YMin = y, m_Width = width, m_Height = height };

    public static Color MakeColor(float r, float g, float b, float a) => new Color { r = r, g = g, b = b, a = a };

    /// <summary>Quaternion rotating <paramref name="degrees"/> of yaw about +Y.</summary>
    public static Quaternion Yaw(float degrees)
    {
        // The angle is halved because a rotation quaternion stores sin and cos of half the angle.
        // For example, 90 degrees gives half = 0.785 rad, so y = w = 0.707 and x and z stay zero.
        double half = degrees * 0.5 * (Math.PI / 180.0);
        return new Quaternion { y = (float)Math.Sin(half), w = (float)Math.Cos(half) };
    }

    /// <summary>
    /// True for an object that can still be used: not null, its native object not collected, and
    /// for an engine object not destroyed (Unity's own null check). Never throws.
    /// </summary>
    public static bool Alive(this Il2CppObjectBase? obj)
    {
        if (obj is null) return false;
        try
        {
            if (obj.WasCollected || obj.Pointer == IntPtr.Zero) return false;
            // Unity's == compares the native side, so a destroyed object equals null.
            return obj is not UnityEngine.Object u || u != null;
        }
        catch
        {
            return false;
        }
    }

    public static float SqrDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dy = a.y - b.y;
        float dz = a.z - b.z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Finds the first loaded object of <typeparamref name="T"/>; returns null when none exists
    /// or the native lookup throws.
    /// </summary>
    public static T? FindObjectOfType<T>() where T : UnityEngine.Object
    {
        try
        {
            var obj = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<T>());
            // The native lookup returns a base Object, and TryCast gives null when it is not a T.
            return obj == null ? null : obj.TryCast<T>();
        }
        catch (Exception ex)
        {
            Log.Debug($"FindObjectOfType<{typeof(T).Name}> failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Snapshot iterator — the list may change mid-loop (e.g. ghost sweep).</summary>
    public static IEnumerable<T> Each<T>(this Il2CppSystem.Collections.Generic.List<T>? list)
    {
        if (list is null) yield break;
        int count;
        // The count is read once, so items appended during the loop are not visited, and a failed
        // read ends the sequence instead of throwing.
        try { count = list.Count; } catch { yield break; }
        for (int i = 0; i < count; i++)
        {
            T item;
            // If the list shrinks mid-loop, the failing index read ends the sequence quietly.
            try { item = list[i]; } catch { yield break; }
            yield return item;
        }
    }

    /// <summary>Snapshot iterator over a native array (options, key-value pairs, …).</summary>
    public static IEnumerable<T> Each<T>(this Il2CppArrayBase<T>? array)
    {
        if (array is null) yield break;
        int count = array.Length;
        for (int i = 0; i < count; i++) yield return array[i];
    }

    /// <summary>
    /// Byte[] (C#) → Il2CppStructArray&lt;byte&gt; (IL2CPP) — for native structs with byte[] fields.
    /// <paramref name="length"/> is limited to the elements that represent usable data.
    /// </summary>
    public static Il2CppStructArray<byte> ToIl2CppBytes(byte[] data, int length)
    {
        // length must not exceed data.Length or the copy throws, and bytes past length are not
        // copied.
        var array = new Il2CppStructArray<byte>(length);
        for (int i = 0; i < length; i++) array[i] = data[i];
        return array;
    }

    /// <summary>
    /// Stable FNV-1a hash of a string — the same result in every process, unlike
    /// string.GetHashCode, which is randomized per process.
    /// </summary>
    public static int StableHash(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // These are the 32-bit FNV offset basis and prime. Each UTF-16 code unit is hashed, and
        // the cast to int can give a negative result. Null and empty both return 0.
        uint hash = 2166136261;
        foreach (char c in s) { hash ^= c; hash *= 16777619; }
        return (int)hash;
    }

    /// <summary>
    /// Human-readable Transform hierarchy with components for investigation:
    /// <c>Name  [Comp1, Comp2]</c> per node, disabled behaviours marked <c>(off)</c>,
    /// and <c>... N more</c> for crowded child lists.
    /// </summary>
    public static string DescribeHierarchy(GameObject root, int maxDepth = 2, int maxChildren = 40)
    {
        var sb = new StringBuilder();
        Describe(root.transform, 0, maxDepth, maxChildren, sb);
        return sb.ToString();
    }

    private static void Describe(Transform t, int depth, int maxDepth, int maxChildren, StringBuilder sb)
    {
        // Each depth level indents two spaces.
        sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)");
        int childCount = 0;
        try
        {
            var comps = t.GetComponents<Component>();
            var names = new List<string>();
            foreach (var c in Each(comps))
            {
                if (c == null) continue;
                var n = c.GetIl2CppType().Name;
                // Every node has a Transform, so listing it would add only noise.
                if (n == "Transform") continue;
                var b = c.TryCast<Behaviour>();
                if (b != null && !b.enabled) n += "(off)";
                names.Add(n);
            }
            if (names.Count > 0)
                sb.Append("  [").Append(string.Join(", ", names)).Append(']');
        }
        catch (Exception ex) { sb.Append("  <components failed: ").Append(ex.Message).Append('>'); }
        sb.AppendLine();

        // Children are only expanded below maxDepth, so the default of 2 prints the root plus two
        // levels.
        if (depth >= maxDepth) return;
        childCount = t.childCount;
        for (int i = 0; i < childCount && i < maxChildren; i++)
            Describe(t.GetChild(i), depth + 1, maxDepth, maxChildren, sb);
        // For example, 55 children with maxChildren 40 prints 40 nodes and then "... 15 more".
        if (childCount > maxChildren)
            sb.Append(' ', (depth + 1) * 2).Append("... ").Append(childCount - maxChildren).AppendLine(" more");
    }

    /// <summary>
    /// This uses the current culture, so the decimal separator can be a comma.
    /// </summary>
    public static string Vec(Vector3 v) => $"({v.x:F2}, {v.y:F2}, {v.z:F2})";
}
