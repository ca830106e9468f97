using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// A CPU-side copy of a mesh that is not readable: positions and the triangle-list
/// indices of its submeshes, read back from its vertex and index buffers. Positions
/// only; the copy has no normals or UVs.
/// </summary>
internal static partial class MeshReadback
{
    private static System.Reflection.MethodInfo _getData;

    /// <summary>
    /// The mesh to draw for this source: the source itself when it is readable, a
    /// cached copy when it is not, null when neither can be had, with the reason in
    /// <paramref name="why"/>. Failures are cached as null so a mesh that cannot be
    /// read is asked about once.
    /// </summary>
    public static Mesh Shape(Mesh source, Dictionary<nint, Mesh> cache, out string why)
    {
        why = null;
        // Readable meshes are returned as they are and never cached.
        if (source.isReadable) return source;
        // Missing key = never asked; a cached null is a remembered failure, so the
        // two must not share a representation.
        if (cache.TryGetValue(source.Pointer, out var held)) return held;
        Mesh mesh = null;
        try { mesh = Read(source, out why); }
        catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }
        cache[source.Pointer] = mesh;
        return mesh;
    }

    private static Mesh Read(Mesh src, out string why)
    {
        why = null;
        var stream = src.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
        if (stream < 0) { why = "no positions"; return null; }
        var format = src.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position);
        if (format != UnityEngine.Rendering.VertexAttributeFormat.Float32 &&
            format != UnityEngine.Rendering.VertexAttributeFormat.Float16)
        { why = "positions as " + format; return null; }
        var offset = src.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
        var stride = src.GetVertexBufferStride(stream);
        var n = src.vertexCount;
        // Positions sit at i * stride + offset in their stream. For example, with stride 32 and
        // offset 12, vertex 3 starts at byte 108.
        var raw = Fetch(src.GetVertexBuffer(stream), stride * n);
        if (raw == null) { why = "no vertex buffer"; return null; }

        var pos = new Vector3[n];
        for (var i = 0; i < n; i++)
        {
            var p = i * stride + offset;
            // Float16 positions are three halves at 2-byte steps, and Float32 positions are three
            // floats at 4-byte steps.
            pos[i] = format == UnityEngine.Rendering.VertexAttributeFormat.Float32
                ? new Vector3(BitConverter.ToSingle(raw, p), BitConverter.ToSingle(raw, p + 4), BitConverter.ToSingle(raw, p + 8))
                : new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(raw, p)),
                              Mathf.HalfToFloat(BitConverter.ToUInt16(raw, p + 2)),
                              Mathf.HalfToFloat(BitConverter.ToUInt16(raw, p + 4)));
        }

        var wide = src.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
        var width = wide ? 4 : 2;
        var ib = src.GetIndexBuffer();
        if (ib == null) { why = "no index buffer"; return null; }
        // Reads the whole index buffer, at 2 or 4 bytes per index.
        var idx = Fetch(ib, ib.count * width);

        var tris = new List<int>();
        for (var s = 0; s < src.subMeshCount; s++)
        {
            var sub = src.GetSubMesh(s);
            // Only triangle-list submeshes are copied. Lines and points are skipped.
            if (sub.topology != MeshTopology.Triangles) continue;
            for (var i = 0; i < sub.indexCount; i++)
            {
                var at = (sub.indexStart + i) * width;
                // 16-bit indices are read unsigned. Adding baseVertex makes each index point into
                // the whole vertex array.
                tris.Add((wide ? BitConverter.ToInt32(idx, at) : BitConverter.ToUInt16(idx, at)) + sub.baseVertex);
            }
        }
        if (tris.Count == 0) { why = "no triangles"; return null; }

        return new Mesh
        {
            name = src.name + " (shape)",
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            vertices = (Il2CppStructArray<Vector3>)pos,
            triangles = (Il2CppStructArray<int>)tris.ToArray(),
        };
    }
}
