using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

internal static partial class MeshReadback
{
    /// <summary>
    /// The first <paramref name="bytes"/> bytes of a GPU buffer, read back to the CPU; null when
    /// there is no buffer. The one-array GetData is found by reflection once, since its array type
    /// differs between interop builds: the interop byte array is passed as it is, or wrapped as
    /// that type by its pointer.
    /// </summary>
    private static byte[] Fetch(GraphicsBuffer buf, int bytes)
    {
        if (buf == null || bytes <= 0) return null;
        _getData ??= Array.Find(typeof(GraphicsBuffer).GetMethods(),
            m => m.Name == "GetData" && !m.IsGenericMethod && m.GetParameters().Length == 1);
        if (_getData == null) throw new MissingMethodException("GraphicsBuffer.GetData(array)");
        var type = _getData.GetParameters()[0].ParameterType;
        var data = new Il2CppStructArray<byte>(bytes);
        var arg = type.IsInstanceOfType(data) ? data : Activator.CreateInstance(type, data.Pointer);
        _getData.Invoke(buf, new[] { arg });
        return data;
    }
}
