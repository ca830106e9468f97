// Stand-in for Unity's graphics assets and components the co-op touches: meshes, materials and shaders,
// sprites and textures (PNG bytes give a texture its size), lights, LOD groups and particle systems.
// Plain state: nothing is drawn; meshes keep their arrays (CPU-readable) and work out their bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from PNG bytes (the pixels are not kept); false for other data.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] b = data;
            // Only the PNG signature and header size are read here, so JPEG data returns false,
            // while Unity decodes both PNG and JPEG and keeps the pixels.
            if (tex == null || b == null || b.Length < 24 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) return false;
            tex.width = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
            tex.height = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            return true;
        }
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, textureRect = rect };
        /// <summary>
        /// The pivot and pixelsPerUnit are dropped in this stub, where Unity stores both on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public sealed class Shader : Object
    {
        public readonly List<(string name, ShaderPropertyType type)> Properties = new();
        /// <summary>A loaded shader (a live one) by name.</summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int i) => Properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => Properties[i].type;
        public ShaderTagId FindPassTagValue(int pass, ShaderTagId tag) => ShaderTagId.none;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Texture> _textures = new();
        readonly Dictionary<string, float> _floats = new();
        readonly Dictionary<string, Vector4> _vectors = new();
        readonly HashSet<string> _passesOff = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// No passes in this stub, so FindPass gives -1 and pass names are empty, where Unity
        /// reports the shader's real passes.
        /// </summary>
        public int passCount => 0;
        public string[] shaderKeywords { get; set; } = Array.Empty<string>();
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            renderQueue = source.renderQueue;
            shaderKeywords = source.shaderKeywords;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        readonly Dictionary<string, Vector2> _scales = new();
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void SetTextureScale(string name, Vector2 scale) => _scales[name] = scale;
        Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTexture(string name, Texture t) => _textures[name] = t;
        Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        /// <summary>
        /// True only for names set on this material here, where Unity answers from the shader's
        /// declared properties even when none were set.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name) || _floats.ContainsKey(name) || _vectors.ContainsKey(name);
        public void SetFloat(string name, float v) => _floats[name] = v;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public Vector4 GetVector(string name) => _vectors.TryGetValue(name, out var v) ? v : default;
        public void SetColor(string name, Color c) => _vectors[name] = new Vector4(c.r, c.g, c.b, c.a);
        public int FindPass(string name) => -1;
        public string GetPassName(int pass) => "";
        public bool GetShaderPassEnabled(string pass) => !_passesOff.Contains(pass);
        public void SetShaderPassEnabled(string pass, bool on) { if (on) _passesOff.Remove(pass); else _passesOff.Add(pass); }
    }

    /// <summary>A GPU buffer's contents, kept on the CPU.</summary>
    public sealed class GraphicsBuffer : Il2CppSystem.Object
    {
        internal byte[] Data = Array.Empty<byte>();
        public int count { get; internal set; }
        public void GetData(Array into) => Buffer.BlockCopy(Data, 0, into, 0, Math.Min(Data.Length, Buffer.ByteLength(into)));
        public void Dispose() { }
    }

    public struct SubMeshDescriptor
    {
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Always one sub-mesh covering every index here: GetSubMesh ignores its index, where Unity
        /// keeps each sub-mesh's own range and topology.
        /// </summary>
        public int subMeshCount => 1;
        public Il2CppStructArray<Vector3> vertices { get => _vertices.ToArray(); set => _vertices = ((Vector3[])value)?.ToArray() ?? Array.Empty<Vector3>(); }
        public Il2CppStructArray<int> triangles { get => _triangles.ToArray(); set => _triangles = ((int[])value)?.ToArray() ?? Array.Empty<int>(); }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; }
        /// <summary>
        /// Both are empty here, so normals and tangents keep whatever was assigned, where Unity
        /// computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public SubMeshDescriptor GetSubMesh(int i) => new() { topology = MeshTopology.Triangles, indexCount = _triangles.Length };

        // Its vertex positions as one Float32 stream and its indices as 32-bit values.
        public int GetVertexAttributeStream(VertexAttribute a) => a == VertexAttribute.Position && _vertices.Length > 0 ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(VertexAttribute a) => 0;
        public int GetVertexBufferStride(int stream) => 12;
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            var data = new byte[_vertices.Length * 12];
            for (var i = 0; i < _vertices.Length; i++)
            {
                BitConverter.TryWriteBytes(data.AsSpan(i * 12), _vertices[i].x);
                BitConverter.TryWriteBytes(data.AsSpan(i * 12 + 4), _vertices[i].y);
                BitConverter.TryWriteBytes(data.AsSpan(i * 12 + 8), _vertices[i].z);
            }
            return new GraphicsBuffer { Data = data, count = _vertices.Length };
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var data = new byte[_triangles.Length * 4];
            Buffer.BlockCopy(_triangles, 0, data, 0, data.Length);
            return new GraphicsBuffer { Data = data, count = _triangles.Length };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself here, while Unity's mesh getter gives the filter its own
        /// copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    /// <summary>One level of a LOD group (a value wrapped as an object, as the interop layer gives it).</summary>
    public sealed class LOD : Il2CppSystem.Object
    {
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers;
    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public readonly List<LOD> Lods = new();
        public int lodCount => Lods.Count;
        public Il2CppReferenceArray<LOD> GetLODs() => Lods.ToArray();
        /// <summary>The level forced on (-1: chosen by distance again).</summary>
        public int Forced = -1;
        public void ForceLOD(int index) => Forced = index;
    }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// One particle while playing and none otherwise, where Unity counts the live particles.
        /// </summary>
        public int particleCount => isPlaying ? 1 : 0;
        public MainModule main => new(this);
        internal ParticleSystemScalingMode ScalingMode;
        internal ParticleSystemSimulationSpace SimulationSpace;
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Clear(bool withChildren = true) { }

        public struct MainModule
        {
            readonly ParticleSystem _owner;
            internal MainModule(ParticleSystem owner) => _owner = owner;
            public ParticleSystemScalingMode scalingMode { get => _owner.ScalingMode; set => _owner.ScalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _owner.SimulationSpace; set => _owner.SimulationSpace = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
