/*
 * Builds the holiday item models from embedded .glb resources and caches them per item id. For
 * reads the bytes with Bytes, parses them with GlbModel.Read, turns the geometry into a Unity mesh
 * with ToMesh, decodes the embedded image into a texture and clones the caller's material through
 * Toon. A lining mesh, when the model yields one, gets its own solid-colour material. Every mesh,
 * texture and material made here is marked DontDestroyOnLoad so it survives scene loads, and a
 * cached entry is reused only while its mesh and material are still alive.
 */
using System.Reflection;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// The holiday item models, read out of the assembly's embedded resources and kept
/// per item once built.
/// </summary>
internal sealed class HolidayAssets
{
    public Mesh Mesh;
    public Mesh Lining;
    public Material Material;
    public Material LiningMaterial;     // plain colour, drawn as its own surface

    /// <summary>
    /// Keyed by the item's Id; an entry is replaced whenever For rebuilds it.
    /// </summary>
    private static readonly Dictionary<int, HolidayAssets> _cache = new();

    public static byte[] Bytes(string name)
    {
        // Resources are looked up under the fixed "AILimitCoop.Holiday." prefix followed by the
        // file name, e.g. "AILimitCoop.Holiday." + item.Key + ".glb".
        using var s = typeof(HolidayAssets).Assembly.GetManifestResourceStream("AILimitCoop.Holiday." + name);
        if (s == null)
        {
            Log.Warn($"[Holiday items] missing embedded file {name}");
            return null;
        }
        var b = new byte[s.Length];
        // Read may return fewer bytes than asked, so the loop keeps going until the buffer is
        // full; if the stream ends early, the remaining bytes stay zero.
        for (var off = 0; off < b.Length;)
        {
            var n = s.Read(b, off, b.Length - off);
            if (n <= 0) break;
            off += n;
        }
        return b;
    }

    public static HolidayAssets For(HolidayItemCatalog.Item item, Material source)
    {
        // A cached entry whose native mesh or material has been destroyed is ignored, and the item
        // is rebuilt from its resource.
        if (_cache.TryGetValue(item.Id, out var held) && Il2CppUtil.Alive(held.Mesh) && Il2CppUtil.Alive(held.Material))
            return held;

        var glb = Bytes(item.Key + ".glb");
        // Nothing is cached on a missing resource, so every later call looks it up again and logs
        // the warning again.
        if (glb == null)
            return null;
        var model = GlbModel.Read(glb);

        var a = new HolidayAssets { Mesh = ToMesh(model, "ModHoliday_" + item.Key) };

        // The model's embedded image, decoded from memory into a mipmapped texture.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "ModHoliday_" + item.Key };
        // A failed or absent image only logs a warning; the material is still built around this
        // texture.
        if (model.Image == null || !ImageConversion.LoadImage(tex, model.Image, true))
            Log.Warn($"[Holiday items] {item.Name}: its texture did not load");
        Object.DontDestroyOnLoad(tex);
        a.Material = Toon(source, tex, "ModHoliday_" + item.Key);

        // The lining is a separate mesh in a single plain colour, drawn as an opaque
        // surface of its own.
        var lining = model.Lining(item.InLining, item.LiningInset);
        // Lining, LiningMaterial and the dim texture exist only when the lining has at least one
        // triangle, so callers must allow both to be null.
        if (lining.TriangleCount > 0)
        {
            a.Lining = ToMesh(lining, "ModHoliday_" + item.Key + "_Lining");
            var dim = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "ModHoliday_Lining" };
            var col = new Color32[16];
            // All 16 pixels of the 4x4 texture get the same opaque colour.
            for (var i = 0; i < 16; i++) col[i] = new Color32(item.LiningR, item.LiningG, item.LiningB, 255);
            dim.SetPixels32(col);
            dim.Apply();
            Object.DontDestroyOnLoad(dim);
            a.LiningMaterial = Toon(source, dim, "ModHoliday_Lining");
        }

        _cache[item.Id] = a;
        Log.Info($"[Holiday items] {item.Name}: model {model.VertexCount} vertices, {model.TriangleCount} triangles, lining {lining.TriangleCount}, texture {tex.width}x{tex.height}");
        return a;
    }

    internal static Mesh ToMesh(GlbModel m, string name)
    {
        // Positions are flat x,y,z triplets, so vertex 2 reads entries 6, 7 and 8; UVs are pairs,
        // so vertex 2 reads entries 4 and 5.
        var count = m.VertexCount;
        var verts = new Il2CppStructArray<Vector3>(count);
        for (var i = 0; i < count; i++)
            verts[i] = new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]);

        // 32-bit indices let a model have more than 65535 vertices.
        var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.vertices = verts;
        if (m.Normals != null)
        {
            var nrm = new Il2CppStructArray<Vector3>(count);
            for (var i = 0; i < count; i++)
                nrm[i] = new Vector3(m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2]);
            mesh.normals = nrm;
        }
        if (m.Uvs != null)
        {
            var uv = new Il2CppStructArray<Vector2>(count);
            for (var i = 0; i < count; i++)
                uv[i] = new Vector2(m.Uvs[i * 2], m.Uvs[i * 2 + 1]);
            mesh.uv = uv;
        }

        var tris = new Il2CppStructArray<int>(m.Triangles.Length);
        for (var i = 0; i < m.Triangles.Length; i++) tris[i] = m.Triangles[i];
        mesh.triangles = tris;

        // Normals are computed from the triangles only when the model brings none, which is why
        // this step comes after the triangles are set.
        if (m.Normals == null)
            mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    /// <summary>
    /// A clone of the source material with the given colour map. Of the other texture
    /// slots, normal maps, the mask map, the shadow colour texture and the gloss
    /// texture are cleared; the rest stay as they are.
    /// </summary>
    private static Material Toon(Material source, Texture2D colour, string name)
    {
        var m = new Material(source) { name = name };
        var shader = m.shader;
        // Only texture-typed properties are touched; the "Normal" match is case-sensitive and
        // catches every slot whose name contains it.
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                continue;
            var prop = shader.GetPropertyName(i);
            if (prop == "_BaseColorMap")
                m.SetTexture(prop, colour);
            else if (prop.Contains("Normal") || prop == "_MaskMap" || prop == "_ShadowColorTexture" || prop == "_GlossTexture")
                m.SetTexture(prop, null);
        }
        Object.DontDestroyOnLoad(m);
        return m;
    }
}
