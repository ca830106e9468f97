using System;
using System.Collections.Generic;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// The 3D models the holiday items put on players.
///
/// Each model is an embedded GLB read by <see cref="GlbModel"/> and turned into
/// a Unity mesh here. Its material is a copy of the given toon material with
/// the colour texture swapped for the model's own. A lining part, if the item
/// has one, is a second mesh drawn with a flat colour.
/// </summary>
internal sealed class HolidayAssets
{
    public Mesh Mesh;
    public Mesh Lining;
    public Material Material;
    public Material LiningMaterial;

    /// <summary>
    /// Cached per item id. An entry is reused only while its mesh and material are still live Unity
    /// objects; otherwise the item is rebuilt and the entry replaced.
    /// </summary>
    private static readonly Dictionary<int, HolidayAssets> _cache = new();

    /// <summary>A model file from our assembly, or null if it is not there.</summary>
    public static byte[] Bytes(string name)
    {
        // The resource name is "AILimitCoop.Holiday." plus the file name. A missing resource is
        // logged and gives null, not an exception.
        using var s = typeof(HolidayAssets).Assembly.GetManifestResourceStream("AILimitCoop.Holiday." + name);
        if (s == null)
        {
            Log.Warn("[Holiday items] missing embedded file " + name);
            return null;
        }
        var data = new byte[s.Length];
        var offset = 0;
        // Read may return fewer bytes than asked, so loop until the buffer is full. If the stream
        // ends early, the rest of the buffer stays zero.
        while (offset < data.Length)
        {
            var read = s.Read(data, offset, data.Length - offset);
            if (read <= 0)
            {
                break;
            }
            offset += read;
        }
        return data;
    }

    public static HolidayAssets For(HolidayItemCatalog.Item item, Material source)
    {
        if (_cache.TryGetValue(item.Id, out var cached) && Il2CppUtil.Alive(cached.Mesh) && Il2CppUtil.Alive(cached.Material))
        {
            return cached;
        }

        var bytes = Bytes(item.Key + ".glb");
        if (bytes == null)
        {
            return null;
        }

        var m = GlbModel.Read(bytes);
        var a = new HolidayAssets { Mesh = ToMesh(m, "ModHoliday_" + item.Key) };

        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
        // image. A failed load is only logged, and the material still uses this texture.
        var colour = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "ModHoliday_" + item.Key };
        if (m.Image == null || !ImageConversion.LoadImage(colour, m.Image, true))
        {
            Log.Warn("[Holiday items] " + item.Name + ": its texture did not load");
        }
        UnityEngine.Object.DontDestroyOnLoad(colour);
        a.Material = Toon(source, colour, "ModHoliday_" + item.Key);

        // The lining part, in its own flat colour, over the same shape.
        var lining = m.Lining(item.InLining, item.LiningInset);
        // With no lining triangles, Lining and LiningMaterial stay null.
        if (lining.TriangleCount > 0)
        {
            a.Lining = ToMesh(lining, "ModHoliday_" + item.Key + "_Lining");
            // 16 pixels fill the 4x4 texture, all in the item's lining colour at full alpha, with
            // no mipmaps.
            var white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "ModHoliday_Lining" };
            var pixels = new Il2CppStructArray<Color32>(16);
            for (var i = 0; i < 16; i++)
            {
                pixels[i] = new Color32(item.LiningR, item.LiningG, item.LiningB, 255);
            }
            white.SetPixels32(pixels);
            white.Apply();
            UnityEngine.Object.DontDestroyOnLoad(white);
            a.LiningMaterial = Toon(source, white, "ModHoliday_Lining");
        }

        // The entry is cached even when the colour texture failed to load.
        _cache[item.Id] = a;
        Log.Info($"[Holiday items] {item.Name}: model {m.VertexCount} vertices, {m.TriangleCount} triangles, " +
                 $"lining {lining.TriangleCount}, texture {colour.width}x{colour.height}");
        return a;
    }

    private static Mesh ToMesh(GlbModel m, string name)
    {
        // Positions and Normals are flat x,y,z triples and Uvs are flat u,v pairs. For example,
        // vertex 2 reads Positions[6..8] and Uvs[4..5].
        var n = m.VertexCount;
        var v = new Il2CppStructArray<Vector3>(n);
        for (var i = 0; i < n; i++)
        {
            v[i] = new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]);
        }

        var mesh = new Mesh { name = name };
        // The default index size stops at 65535 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // Vertices must be set before triangles, because Unity checks triangle indices against the
        // vertex count.
        mesh.vertices = v;
        if (m.Normals != null)
        {
            var normals = new Il2CppStructArray<Vector3>(n);
            for (var i = 0; i < n; i++)
            {
                normals[i] = new Vector3(m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2]);
            }
            mesh.normals = normals;
        }
        if (m.Uvs != null)
        {
            var uvs = new Il2CppStructArray<Vector2>(n);
            for (var i = 0; i < n; i++)
            {
                uvs[i] = new Vector2(m.Uvs[i * 2], m.Uvs[i * 2 + 1]);
            }
            mesh.uv = uvs;
        }
        var tris = new Il2CppStructArray<int>(m.Triangles.Length);
        for (var i = 0; i < m.Triangles.Length; i++)
        {
            tris[i] = m.Triangles[i];
        }
        mesh.triangles = tris;
        // Normals are computed only when the model has none, and this must come after the
        // triangles are set.
        if (m.Normals == null)
        {
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    /// <summary>
    /// A copy of the toon material with its colour texture replaced and its
    /// normal, mask, shadow colour and gloss textures cleared.
    /// </summary>
    private static Material Toon(Material source, Texture2D colour, string name)
    {
        var mat = new Material(source) { name = name };
        var sh = mat.shader;
        // Only texture properties are visited. Any other texture slot keeps the source material's
        // texture.
        for (var i = 0; i < sh.GetPropertyCount(); i++)
        {
            if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
            {
                continue;
            }
            var prop = sh.GetPropertyName(i);
            if (prop == "_BaseColorMap")
            {
                mat.SetTexture(prop, colour);
            }
            else if (prop.Contains("Normal") || prop == "_MaskMap" || prop == "_ShadowColorTexture" || prop == "_GlossTexture")
            {
                mat.SetTexture(prop, null);
            }
        }
        UnityEngine.Object.DontDestroyOnLoad(mat);
        return mat;
    }
}
