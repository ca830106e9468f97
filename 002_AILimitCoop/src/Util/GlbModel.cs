/*
 * Holds three utilities: a cached build identifier, a per-stage frame-timing accumulator, and a
 * reader for binary glTF models. Read finds accessors in the binary chunk through the JSON chunk
 * and copies the first primitive's vertices and indices. It then reads the images, the skin and
 * the animation clips when present, mirroring every position, normal, rotation, bind matrix and
 * key across X on the way in. Sample evaluates one converted channel at a given time, and Lining
 * derives an inward-facing shell from a parsed mesh. Read throws FormatException on the layouts it
 * rejects rather than returning a partial model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace AILimitCoop.Util;

/// <summary>Identifies the game build by its version and the size of GameAssembly.dll.</summary>
public static class GameBuildId
{
    /// <summary>
    /// Filled on the first call and returned unchanged by every later call.
    /// </summary>
    private static string _cached;
    public static string Describe()
    {
        if (_cached != null) return _cached;
        // Each half falls back to "?" on its own. For example, an unreadable version with a found
        // DLL of length L gives "?/L".
        string ver = "?"; try { ver = Application.version; } catch { }
        string core = "?";
        try
        {
            var f = new FileInfo(Path.Combine(BepInEx.Paths.GameRootPath, "GameAssembly.dll"));
            if (f.Exists) core = f.Length.ToString();
        }
        catch { }
        _cached = ver + "/" + core;
        return _cached;
    }
}

/// <summary>Per-stage frame timing totals, indexed by the 14 work stages.</summary>
internal sealed class FrameTimingWindow
{
    /// <summary>
    /// One slot per stage, indexed by the CoopWork value cast to int, so stage values must lie in
    /// 0..13.
    /// </summary>
    private readonly double[] _sum = new double[14];
    private readonly double[] _max = new double[14];
    private readonly int[] _count = new int[14];
    public int Count(CoopWork stage) => _count[(int)stage];
    public double Mean(CoopWork stage) => _count[(int)stage] == 0 ? 0 : _sum[(int)stage] / _count[(int)stage];
    public double Max(CoopWork stage) => _max[(int)stage];
    public void Record(CoopWork stage, double milliseconds)
    {
        // NaN, infinite or negative times and out-of-range stages are dropped silently. Recording
        // 2 and 4 for one stage gives count 2, sum 6, Mean 3 and Max 4.
        if (!double.IsFinite(milliseconds) || milliseconds < 0 || (int)stage < 0 || (int)stage >= 14) return;
        int i = (int)stage; _count[i]++; _sum[i] += milliseconds; _max[i] = Math.Max(_max[i], milliseconds);
    }
    public void Clear()
    {
        Array.Clear(_sum, 0, _sum.Length); Array.Clear(_max, 0, _max.Length); Array.Clear(_count, 0, _count.Length);
    }
    public string Describe()
    {
        // Lists only stages with at least one call, each as " Stage=3.00/4.00(2)". Invariant
        // culture keeps the decimal point the same in every locale.
        var sb = new StringBuilder("stage ms mean/max (calls):");
        for (int i = 0; i < _count.Length; i++)
            if (_count[i] != 0) sb.Append(' ').Append((CoopWork)i).Append('=')
                .Append(Mean((CoopWork)i).ToString("F2", CultureInfo.InvariantCulture)).Append('/')
                .Append(_max[i].ToString("F2", CultureInfo.InvariantCulture)).Append('(').Append(_count[i]).Append(')');
        return sb.ToString();
    }
}

/// <summary>
/// A skinned model from a .glb. glTF coordinates are right-handed with Y up, where Unity is
/// left-handed with Y up; every position, normal and rotation is converted once, here, and nothing past
/// this point knows the file was glTF.
/// </summary>
public sealed class GlbModel
{
    public float[] Positions, Normals, Uvs;         // Positions x,y,z per vertex; Normals same; Uvs x,y per vertex or null
    public int[] Triangles;
    public byte[] Image;                            // the first image, kept for callers that show one texture
    public byte[][] Images;                         // every image, indexed as in the file; bufferViews only
    public int[] Joints;                            // four skin-joint indices per vertex, or null
    public float[] Weights;                         // four weights per vertex
    public Node[] Nodes;                            // every node
    public int[] SkinJoints;                        // which nodes the skin drives
    public int MeshNode = -1;                       // the node that names mesh 0, or -1
    public float[] InverseBind;                     // sixteen numbers per joint, mirrored to Unity's handedness
    public Clip[] Clips;                            // the named animations, in file order

    public sealed class Node
    {
        public string Name;
        public int Parent = -1;
        /// <summary>
        /// Defaults are the identity transform: zero translation, the quaternion x,y,z,w = 0,0,0,1,
        /// and unit scale.
        /// </summary>
        public float[] T = new[] { 0f, 0f, 0f }, R = new[] { 0f, 0f, 0f, 1f }, S = new[] { 1f, 1f, 1f };
    }
    public sealed class Channel
    {
        public int Node;
        public char Path;            // 'T', 'R' or 'S'
        public float[] Times;        // seconds
        public float[] Values;       // 3 or 4 numbers per key; cubic splines are refused, not guessed at
        public bool Step;
    }
    public sealed class Clip
    {
        public string Name;
        /// <summary>
        /// The earliest first key and latest last key over all kept channels.
        /// </summary>
        public float Start, End;
        public Channel[] Channels;
    }

    /// <summary>
    /// Assumes three floats per vertex, so a Positions array of length 300 means 100 vertices.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Triangles.Length / 3;

    /// <summary>Parse the first mesh and every image in a .glb. Throws <see cref="FormatException"/> on
    /// anything it does not understand, because a half-read mesh is worse than none.</summary>
    public static GlbModel Read(byte[] glb)
    {
        // 28 bytes covers the 12-byte file header plus two 8-byte chunk headers; the magic number
        // sits at offset 0.
        if (glb == null || glb.Length < 28 || BitConverter.ToUInt32(glb, 0) != 0x46546C67)
            throw new FormatException("not a binary glTF file");
        // The JSON chunk's length sits at byte 12 and its type at 16, and its data starts at 20.
        int jsonLen = BitConverter.ToInt32(glb, 12);
        if (BitConverter.ToUInt32(glb, 16) != 0x4E4F534A) throw new FormatException("the first chunk is not JSON");
        // Binary data follows the JSON data and the binary chunk's own 8-byte header. With jsonLen
        // 100, its type is read at 124 and its data starts at 128.
        int binStart = 20 + jsonLen + 8;
        if (binStart > glb.Length || BitConverter.ToUInt32(glb, 20 + jsonLen + 4) != 0x004E4942) throw new FormatException("no binary chunk");
        // The document is disposed when Read returns, so ReadSkin and ReadClips, which take
        // JsonElements, are called inside Read.
        using var doc = System.Text.Json.JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, jsonLen));
        var root = doc.RootElement;

        var accessors = root.GetProperty("accessors");
        var views = root.GetProperty("bufferViews");
        // bufferView offsets count from the binary chunk data, so binStart is added; a missing
        // byteOffset counts as 0.
        int ViewOffset(int view) { var v = views[view]; return binStart + (v.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0); }
        // An accessor's own byteOffset is added on top of its view's offset.
        int Offset(JsonElement a) { return ViewOffset(a.GetProperty("bufferView").GetInt32()) + (a.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0); }
        // Copies count × width floats straight from the file bytes. The same function is handed to
        // ReadSkin and ReadClips, so all float data gets these checks.
        float[] Floats(int index, int width)
        {
            var a = accessors[index];
            if (a.GetProperty("componentType").GetInt32() != 5126) throw new FormatException("vertex data is not float");
            // Interleaved data (a stride wider than one element) is not read, so it is refused.
            if (views[a.GetProperty("bufferView").GetInt32()].TryGetProperty("byteStride", out var stride) && stride.GetInt32() > width * 4)
                throw new FormatException("interleaved vertex data is not supported");
            // For example, 100 vertices at width 3 give 300 floats, or 1200 bytes checked against
            // the file length.
            int n = a.GetProperty("count").GetInt32() * width;
            int at = Offset(a);
            if (at < binStart || at + n * 4 > glb.Length) throw new FormatException("vertex data outside the file");
            var result = new float[n];
            Buffer.BlockCopy(glb, at, result, 0, n * 4);
            return result;
        }

        // Only primitive 0 of mesh 0 is read; other primitives and meshes are ignored.
        var prims = root.GetProperty("meshes")[0].GetProperty("primitives");
        var prim = prims[0];
        var attrs = prim.GetProperty("attributes");
        var model = new GlbModel
        {
            Positions = Floats(attrs.GetProperty("POSITION").GetInt32(), 3),
        };
        if (attrs.TryGetProperty("NORMAL", out var an)) model.Normals = Floats(an.GetInt32(), 3);
        if (attrs.TryGetProperty("TEXCOORD_0", out var at0)) model.Uvs = Floats(at0.GetInt32(), 2);
        int vertices = model.VertexCount;
        // Negating X mirrors positions and normals into Unity's handedness. V is flipped because
        // glTF puts the UV origin at the top left and Unity at the bottom left, so v 0.25 becomes
        // 0.75.
        for (int i = 0; i < vertices; i++)
        {
            model.Positions[i * 3] = -model.Positions[i * 3];
            if (model.Normals != null) model.Normals[i * 3] = -model.Normals[i * 3];
            if (model.Uvs != null) model.Uvs[i * 2 + 1] = 1f - model.Uvs[i * 2 + 1];
        }

        var indices = accessors[prim.GetProperty("indices").GetInt32()];
        int count = indices.GetProperty("count").GetInt32();
        int type = indices.GetProperty("componentType").GetInt32();
        int at2 = Offset(indices);
        // Index size in bytes: 4 for type 5125, 2 for 5123, and 1 for anything else, matching what
        // Index reads.
        int width = type == 5125 ? 4 : type == 5123 ? 2 : 1;
        if (count % 3 != 0 || at2 + count * width > glb.Length) throw new FormatException("bad index data");
        model.Triangles = new int[count];
        // Reverse winding: glTF winds each triangle counter-clockwise viewed from outside, Unity's
        // front is clockwise. Without this the whole model is there and entirely invisible.
        for (int i = 0; i < count; i += 3)
        {
            // Each triangle (a, b, c) is stored as (a, c, b), so indices 0, 1, 2 become 0, 2, 1.
            int a1 = Index(glb, at2, type, i), b1 = Index(glb, at2, type, i + 1), c1 = Index(glb, at2, type, i + 2);
            if (a1 >= vertices || b1 >= vertices || c1 >= vertices) throw new FormatException("an index points past the vertices");
            model.Triangles[i] = a1; model.Triangles[i + 1] = c1; model.Triangles[i + 2] = b1;
        }

        // Images keeps the file's indexing. An entry stays null for an image without a bufferView
        // or one whose view runs past the file.
        if (root.TryGetProperty("images", out var images))
        {
            model.Images = new byte[images.GetArrayLength()][];
            for (int i = 0; i < model.Images.Length; i++)
            {
                var image = images[i];
                if (!image.TryGetProperty("bufferView", out var bv)) continue;   // a URI image is not carried in a .glb
                var view = views[bv.GetInt32()];
                int start = ViewOffset(bv.GetInt32()), len = view.GetProperty("byteLength").GetInt32();
                if (start + len > glb.Length) continue;
                model.Images[i] = new byte[len];
                Buffer.BlockCopy(glb, start, model.Images[i], 0, len);
            }
            // Image is entry 0 as read, which can itself be null.
            if (model.Images.Length > 0) model.Image = model.Images[0];
        }

        // The skin is read only when joints, weights and a skins array are all present. Otherwise
        // Joints, Weights, Nodes and SkinJoints all stay null.
        if (attrs.TryGetProperty("JOINTS_0", out var jAcc) && attrs.TryGetProperty("WEIGHTS_0", out var wAcc)
            && root.TryGetProperty("skins", out var skins))
        {
            var jv = accessors[jAcc.GetInt32()];
            int jType = jv.GetProperty("componentType").GetInt32();
            if (jType != 5121 && jType != 5123) throw new FormatException("joint indices are not bytes or shorts");
            int jAt = Offset(jv), jWidth = jType == 5121 ? 1 : 2;
            // Four joint indices per vertex: 100 vertices with two-byte indices need 800 bytes
            // from jAt.
            if (jAt + vertices * 4 * jWidth > glb.Length) throw new FormatException("joint data outside the file");
            model.Joints = new int[vertices * 4];
            for (int i = 0; i < model.Joints.Length; i++) model.Joints[i] = Index(glb, jAt, jType, i);
            model.Weights = Floats(wAcc.GetInt32(), 4);
            ReadSkin(root, skins[0], model, Floats);
        }
        // Clips are read whether or not a skin was found.
        if (root.TryGetProperty("animations", out var anims)) model.Clips = ReadClips(anims, Floats);
        return model;
    }

    private static void ReadSkin(JsonElement root, JsonElement skin, GlbModel model, Func<int, int, float[]> floats)
    {
        var nodes = root.GetProperty("nodes");
        model.Nodes = new Node[nodes.GetArrayLength()];
        for (int i = 0; i < model.Nodes.Length; i++)
        {
            var n = nodes[i];
            // ??= keeps a node that an earlier parent already created to set its Parent. If node 0
            // lists child 3, Nodes[3] exists with Parent 0 before i reaches 3, and the fields
            // filled in here keep that Parent.
            var node = model.Nodes[i] ??= new Node();
            node.Name = n.TryGetProperty("name", out var name) ? name.GetString() : "node" + i;
            // Mirroring across X negates translation x and quaternion y and z, so (x, y, z, w)
            // becomes (x, −y, −z, w); scale is left unchanged.
            if (n.TryGetProperty("translation", out var t)) node.T = new[] { -t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle() };
            if (n.TryGetProperty("rotation", out var r)) node.R = new[] { r[0].GetSingle(), -r[1].GetSingle(), -r[2].GetSingle(), r[3].GetSingle() };
            if (n.TryGetProperty("scale", out var s)) node.S = new[] { s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle() };
            // Only translation, rotation and scale are stored, so a node given as a matrix is
            // refused.
            if (n.TryGetProperty("matrix", out _)) throw new FormatException("node " + node.Name + " uses a matrix");
            // The first node that references mesh 0.
            if (n.TryGetProperty("mesh", out var mesh) && mesh.GetInt32() == 0 && model.MeshNode < 0) model.MeshNode = i;
            if (n.TryGetProperty("children", out var kids))
                foreach (var kid in kids.EnumerateArray())
                {
                    int c = kid.GetInt32();
                    (model.Nodes[c] ??= new Node()).Parent = i;
                }
        }
        // A vertex's joint value is a slot in this array, and the slot holds the node index it
        // stands for.
        var joints = skin.GetProperty("joints");
        model.SkinJoints = new int[joints.GetArrayLength()];
        for (int i = 0; i < model.SkinJoints.Length; i++) model.SkinJoints[i] = joints[i].GetInt32();
        for (int i = 0; i < model.Joints.Length; i++)
            if (model.Joints[i] >= model.SkinJoints.Length) throw new FormatException("a vertex names a joint the skin does not have");
        if (!skin.TryGetProperty("inverseBindMatrices", out var ibm)) throw new FormatException("the skin has no inverse bind matrices");
        model.InverseBind = floats(ibm.GetInt32(), 16);
        // Negating the entries where exactly one of row and column is 0 equals S·M·S with S =
        // diag(−1, 1, 1, 1), the same X mirror as the vertices. The rule is symmetric in r and c,
        // so it holds whichever order the sixteen floats are in.
        for (int j = 0; j < model.SkinJoints.Length; j++)
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if ((c == 0) != (r == 0)) model.InverseBind[j * 16 + r * 4 + c] = -model.InverseBind[j * 16 + r * 4 + c];
    }

    private static Clip[] ReadClips(JsonElement anims, Func<int, int, float[]> floats)
    {
        var clips = new Clip[anims.GetArrayLength()];
        for (int a = 0; a < clips.Length; a++)
        {
            var anim = anims[a];
            var samplers = anim.GetProperty("samplers");
            var channels = anim.GetProperty("channels");
            var clip = clips[a] = new Clip
            {
                Name = anim.TryGetProperty("name", out var name) ? name.GetString() : "clip" + a,
                Start = float.MaxValue,
                End = 0,
                Channels = new Channel[channels.GetArrayLength()],
            };
            for (int i = 0; i < clip.Channels.Length; i++)
            {
                var ch = channels[i];
                var target = ch.GetProperty("target");
                var sampler = samplers[ch.GetProperty("sampler").GetInt32()];
                string path = target.GetProperty("path").GetString();
                // Weight targets map to '?' and are skipped along with channels that have no node.
                char p = path == "translation" ? 'T' : path == "rotation" ? 'R' : path == "scale" ? 'S' : '?';
                if (p == '?' || !target.TryGetProperty("node", out var nodeEl)) continue;   // weights, or no target node
                // A sampler without interpolation is linear, so it gets Step false.
                string interp = sampler.TryGetProperty("interpolation", out var i0) ? i0.GetString() : "LINEAR";
                if (interp == "CUBICSPLINE") throw new FormatException("cubic spline keys are not supported");
                int width = p == 'R' ? 4 : 3;
                var track = new Channel { Node = nodeEl.GetInt32(), Path = p, Times = floats(sampler.GetProperty("input").GetInt32(), 1),
                    Values = floats(sampler.GetProperty("output").GetInt32(), width), Step = interp == "STEP" };
                // For example, 10 rotation keys need exactly 40 values.
                if (track.Values.Length != track.Times.Length * width) throw new FormatException("key count mismatch in " + clip.Name);
                // Each key gets the same X mirror as node transforms, so animated and rest poses
                // agree.
                for (int k = 0; k < track.Times.Length; k++)
                    if (p == 'T') track.Values[k * 3] = -track.Values[k * 3];
                    else if (p == 'R') { track.Values[k*4+1] = -track.Values[k*4+1]; track.Values[k*4+2] = -track.Values[k*4+2]; }
                // Taking the first and last key as the range assumes ascending times, which the
                // binary search in Sample also relies on.
                if (track.Times.Length > 0) { clip.Start = Math.Min(clip.Start, track.Times[0]); clip.End = Math.Max(clip.End, track.Times[^1]); }
                clip.Channels[i] = track;
            }
            // Skipped channels left null slots, and FindAll compacts them away.
            clip.Channels = Array.FindAll(clip.Channels, x => x != null);
            if (clip.Start > clip.End) clip.Start = clip.End;
        }
        return clips;
    }

    /// <summary>
    /// Returns the first clip with exactly this name, or null when none matches or no clips were
    /// read.
    /// </summary>
    public Clip FindClip(string name) => Clips == null ? null : Array.Find(Clips, c => c.Name == name);

    /// <summary>Sample one channel at a time. Quaternion keys are blended along the shorter arc and renormalised.</summary>
    public static void Sample(Channel ch, float t, float[] into)
    {
        // into must hold at least width floats. A channel with no keys leaves into unchanged.
        int n = ch.Times.Length, width = ch.Path == 'R' ? 4 : 3;
        if (n == 0) return;
        // On a miss, BinarySearch returns the complement of the next larger key, so ~i − 1 is the
        // key at or before t. With times 0, 1, 2 and t 1.5, the result is ~2, giving i = 1.
        int i = Array.BinarySearch(ch.Times, t);
        if (i < 0) i = ~i - 1;
        // Before the first key, the first value is held.
        if (i < 0) { Array.Copy(ch.Values, 0, into, 0, width); return; }
        // At or past the last key, or for step keys, key i is held; Math.Min keeps the copy inside
        // Values.
        if (i >= n - 1 || ch.Step) { Array.Copy(ch.Values, Math.Min(i, n - 1) * width, into, 0, width); return; }
        // With t 1.5 between keys at 1 and 2, f is 0.5. The 1e-6 floor avoids a division by zero
        // when two keys share a time.
        float f = (t - ch.Times[i]) / Math.Max(1e-6f, ch.Times[i + 1] - ch.Times[i]);
        int a = i * width, b2 = a + width;
        float sign = 1f;
        // q and −q are the same rotation, so a negative dot product flips the second key to blend
        // along the shorter arc.
        if (width == 4 && ch.Values[a] * ch.Values[b2] + ch.Values[a+1]*ch.Values[b2+1] + ch.Values[a+2]*ch.Values[b2+2] + ch.Values[a+3]*ch.Values[b2+3] < 0) sign = -1f;
        float len = 0;
        for (int c = 0; c < width; c++) { into[c] = ch.Values[a + c] * (1 - f) + sign * ch.Values[b2 + c] * f; len += into[c]*into[c]; }
        // The linear blend of two unit quaternions is shorter than 1, so it is rescaled to unit
        // length. A near-zero length is left as is.
        if (width == 4 && len > 1e-12f) { len = (float)Math.Sqrt(len); for (int c = 0; c < 4; c++) into[c] /= len; }
    }

    private static int Index(byte[] b, int offset, int type, int i)
        => type == 5123 ? BitConverter.ToUInt16(b, offset + i * 2) : type == 5125 ? (int)BitConverter.ToUInt32(b, offset + i * 4) : b[offset + i];

    /// <summary>
    /// The triangles whose centre passes <paramref name="keep"/>, wound the other way, with every vertex
    /// pushed inward along its own normal by <paramref name="inset"/> and its normal flipped. Vertices
    /// shared by kept triangles stay shared.
    /// </summary>
    public GlbModel Lining(Func<float, float, float, bool> keep, float inset)
    {
        // −1 marks a source vertex not yet used. n counts new vertices in order of first use, so a
        // vertex shared by kept triangles maps to a single new index.
        var remap = new int[VertexCount];
        for (int i = 0; i < remap.Length; i++) remap[i] = -1;
        var kept = new List<int>();
        int n = 0;
        for (int t = 0; t < Triangles.Length; t += 3)
        {
            int a = Triangles[t], b = Triangles[t + 1], c = Triangles[t + 2];
            float cx = (Positions[a*3] + Positions[b*3] + Positions[c*3]) / 3f;
            float cy = (Positions[a*3+1] + Positions[b*3+1] + Positions[c*3+1]) / 3f;
            float cz = (Positions[a*3+2] + Positions[b*3+2] + Positions[c*3+2]) / 3f;
            // keep sees the triangle's centroid in the mirrored Unity coordinates.
            if (!keep(cx, cy, cz)) continue;
            foreach (int v in new[] { a, c, b })   // opposite winding: the lining is seen from inside
            {
                if (remap[v] < 0) remap[v] = n++;
                kept.Add(remap[v]);
            }
        }
        // The result carries no skin, images or clips. Normals is always allocated, so without
        // source normals the vertices are not moved and their normals are zero.
        var result = new GlbModel
        {
            Positions = new float[n * 3], Normals = new float[n * 3],
            Uvs = Uvs != null ? new float[n * 2] : null,
            Triangles = kept.ToArray(),
        };
        for (int v = 0; v < remap.Length; v++)
        {
            int r = remap[v];
            if (r < 0) continue;
            // A vertex with normal (0, 1, 0) and inset 0.01 has its y lowered by 0.01.
            float nx = Normals != null ? Normals[v * 3] : 0f, ny = Normals != null ? Normals[v * 3 + 1] : 0f, nz = Normals != null ? Normals[v * 3 + 2] : 0f;
            result.Positions[r * 3] = Positions[v * 3] - nx * inset;
            result.Positions[r * 3 + 1] = Positions[v * 3 + 1] - ny * inset;
            result.Positions[r * 3 + 2] = Positions[v * 3 + 2] - nz * inset;
            // The lining faces inward, so its normals do too.
            result.Normals[r * 3] = -nx; result.Normals[r * 3 + 1] = -ny; result.Normals[r * 3 + 2] = -nz;
            if (result.Uvs != null) { result.Uvs[r * 2] = Uvs[v * 2]; result.Uvs[r * 2 + 1] = Uvs[v * 2 + 1]; }
        }
        return result;
    }
}
