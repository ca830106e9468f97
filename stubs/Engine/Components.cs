// Stand-in for the Unity components the plugins use: cameras, renderers, canvases, animation, physics queries.
// Plain state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");

        /// <summary>A perspective projection onto the screen, y up, z the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            var f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var z = MathF.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(Screen.width / 2f + local.x * f / z, Screen.height / 2f + local.y * f / z, local.z);
        }

        /// <summary>The screen point as fractions of the screen (0..1), z the depth.</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var p = WorldToScreenPoint(world);
            return new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        }

        /// <summary>
        /// Always the full screen size in this stub, where Unity's pixelWidth and pixelHeight
        /// follow the camera's viewport rect.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// A fixed one-unit box at the object's position in this stub, where Unity's bounds enclose
        /// the renderer's actual geometry in world space.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.one);
        /// <summary>Nothing is drawn, so nothing is seen by a camera.</summary>
        public bool isVisible => false;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Material[] Materials = Array.Empty<Material>();
        public Il2CppReferenceArray<Material> sharedMaterials { get => Materials.ToArray(); set => Materials = ((Material[])value)?.ToArray() ?? Array.Empty<Material>(); }
        /// <summary>
        /// Returns the same shared materials here, while Unity's materials getter gives this
        /// renderer its own instantiated copies, so a change here also reaches every renderer that
        /// shares the material.
        /// </summary>
        public Il2CppReferenceArray<Material> materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material sharedMaterial { get => Materials.FirstOrDefault(); set => Materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool updateWhenOffscreen { get; set; }
        public bool forceMatrixRecalculationPerRender { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public int sortingOrder { get; set; }

        /// <summary>The Il2Cpp delegate type of the event the engine raises before canvases render.</summary>
        public sealed class WillRenderCanvases : Il2CppSystem.Delegate
        {
            public WillRenderCanvases(System.Delegate managed) : base(managed) { }
            public static WillRenderCanvases operator +(WillRenderCanvases a, WillRenderCanvases b) => Combine(a, b);
            public static WillRenderCanvases operator -(WillRenderCanvases a, WillRenderCanvases b) => Remove(a, b);
        }

        public static WillRenderCanvases willRenderCanvases { get; set; }
        internal static void RaiseWillRenderCanvases() => willRenderCanvases?.DynamicInvoke();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        /// <summary>The last clip sampled on each object and when, standing for the bones it would set.</summary>
        public static readonly Dictionary<GameObject, (AnimationClip clip, float time)> Sampled = new();
        public void SampleAnimation(GameObject go, float time) => Sampled[go] = (this, time);
    }

    public class RuntimeAnimatorController : Object
    {
        public List<AnimationClip> Clips = new();
        public Il2CppReferenceArray<AnimationClip> animationClips => Clips.ToArray();
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        public readonly Dictionary<string, AnimationClip> Overrides = new();
        public AnimationClip this[string name]
        {
            get => Overrides.TryGetValue(name, out var c) ? c : Clips.FirstOrDefault(x => x.name == name);
            set => Overrides[name] = value;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public sealed class AnimatorControllerParameter : Il2CppSystem.Object
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
    }

    /// <summary>Plain state: the state each layer was last told to play, layer weights and parameter values.
    /// Nothing is evaluated: a state holds the time it was started at.</summary>
    public sealed class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman { get; set; } = true;
        public int layerCount { get; set; } = 1;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Always false in this stub, where Unity reports true once a PlayableGraph drives the
        /// animator.
        /// </summary>
        public bool hasBoundPlayables => false;
        public List<AnimatorControllerParameter> Parameters = new();
        public Il2CppReferenceArray<AnimatorControllerParameter> parameters => Parameters.ToArray();
        Dictionary<int, float> _values = new();
        Dictionary<int, float> _weights = new();
        Dictionary<int, AnimatorStateInfo> _states = new();

        /// <summary>A copy has parameters, weights and states of its own, starting as the original's.</summary>
        protected internal override void OnCloned() => (Parameters, _values, _weights, _states) = (new(Parameters), new(_values), new(_weights), new(_states));

        /// <summary>Unity's name hash (CRC-32 of the UTF-8 text).</summary>
        public static int StringToHash(string name)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        float Value(int hash)
        {
            if (_values.TryGetValue(hash, out var v)) return v;
            var p = Parameters.FirstOrDefault(x => x.nameHash == hash);
            return p == null ? 0f : p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.defaultBool ? 1f : 0f;
        }

        public float GetFloat(int hash) => Value(hash);
        public float GetFloat(string name) => Value(StringToHash(name));
        public void SetFloat(int hash, float v) => _values[hash] = v;
        public void SetFloat(string name, float v) => _values[StringToHash(name)] = v;
        public bool GetBool(int hash) => Value(hash) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int hash, bool v) => _values[hash] = v ? 1f : 0f;
        public void SetBool(string name, bool v) => SetBool(StringToHash(name), v);

        public float GetLayerWeight(int layer) => _weights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1f : 0f;
        public void SetLayerWeight(int layer, float w) => _weights[layer] = w;
        /// <summary>
        /// Names are made from the index here ("Layer 2" for layer 2), while Unity returns the
        /// layer names stored in the controller, so hashes built from them only match other names
        /// made by this stub.
        /// </summary>
        public string GetLayerName(int layer) => layer == 0 ? "Base Layer" : "Layer " + layer;

        /// <summary>A state the controller has: one of its clips, by short name or under its layer's name.</summary>
        public bool HasState(int layer, int hash) =>
            runtimeAnimatorController?.Clips.Any(c => StringToHash(c.name) == hash || StringToHash(GetLayerName(layer) + "." + c.name) == hash) == true
            || _states.Values.Any(s => s.fullPathHash == hash);

        public void Play(string state) => Play(StringToHash(state), -1, 0f);
        public void Play(int hash, int layer = -1, float normalizedTime = 0f)
        {
            var l = Math.Max(0, layer);
            var clip = runtimeAnimatorController?.Clips.FirstOrDefault(c => StringToHash(c.name) == hash || StringToHash(GetLayerName(l) + "." + c.name) == hash);
            _states[l] = new AnimatorStateInfo
            {
                fullPathHash = hash, shortNameHash = clip != null ? StringToHash(clip.name) : hash,
                normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
                length = clip?.length ?? 1f, speed = 1f, loop = clip?.isLooping ?? false,
            };
        }
        /// <summary>
        /// The fade length and start time are ignored here: the state jumps straight in at time 0,
        /// where Unity blends over the given seconds and starts at fixedTime.
        /// </summary>
        public void CrossFadeInFixedTime(int hash, float seconds, int layer = -1, float fixedTime = 0f) => Play(hash, layer, 0f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _states.TryGetValue(layer, out var s) ? s : new AnimatorStateInfo { length = 1f, speed = 1f };
        /// <summary>
        /// With no transitions in this stub, the next state is always the empty default and
        /// IsInTransition is always false, where Unity reports the target state during a
        /// cross-fade.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public bool IsInTransition(int layer) => false;
        /// <summary>Back to the controller's defaults: no state played, parameters at their defaults.</summary>
        public void Rebind() { _states.Clear(); _values.Clear(); }
        /// <summary>Evaluates the graph: nothing is evaluated here.</summary>
        public void Update(float deltaTime) { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        /// <summary>The collider by instance id, as the native struct holds it.</summary>
        public int m_Collider;
        public Collider collider { get { var id = m_Collider; return id == 0 ? null : Object.Live.OfType<Collider>().FirstOrDefault(c => c.GetInstanceID() == id); } }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        /// <summary>Layers have no names here but the built-in ones.</summary>
        public static string LayerToName(int layer) => layer switch { 0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "" };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>A sphere round the object's position, the shape of every stand-in collider but boxes and meshes.</summary>
        public float radius { get; set; } = 0.5f;
        public virtual Bounds bounds => new(transform.position, Vector3.one * (radius * 2f));
        public Vector3 ClosestPoint(Vector3 p)
        {
            var b = bounds;
            return Vector3.Max(b.min, Vector3.Min(b.max, p));
        }

        /// <summary>Where a ray (unit direction) first enters the collider, if it does.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var to = transform.position - origin;
            var along = Vector3.Dot(to, dir);
            var miss2 = to.sqrMagnitude - along * along;
            var r2 = radius * radius;
            distance = along - MathF.Sqrt(MathF.Max(0f, r2 - miss2));
            normal = (origin + dir * distance - transform.position).normalized;
            return miss2 <= r2 && distance >= 0;
        }

        /// <summary>The slab test against an axis-aligned box.</summary>
        internal static bool CastBox(Bounds b, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = float.MinValue, far = float.MaxValue;
            normal = Vector3.zero;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) { distance = 0; return false; }
                    continue;
                }
                var t1 = (b.min[i] - origin[i]) / dir[i];
                var t2 = (b.max[i] - origin[i]) / dir[i];
                var n = Vector3.zero;
                n[i] = t1 < t2 ? -1f : 1f;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = n; }
                far = MathF.Min(far, t2);
            }
            distance = near;
            return near <= far && near >= 0;
        }
    }

    public sealed class SphereCollider : Collider { }
    public sealed class CapsuleCollider : Collider { }

    /// <summary>An axis-aligned box (rotation is not applied), scaled by the object's scale.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.position + Vector3.Scale(transform.lossyScale, center), Vector3.Scale(transform.lossyScale, size));
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) => CastBox(bounds, origin, dir, out distance, out normal);
    }

    /// <summary>The box round its mesh (rotation is not applied).</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds
            : new(transform.position + Vector3.Scale(transform.lossyScale, sharedMesh.bounds.center), Vector3.Scale(transform.lossyScale, sharedMesh.bounds.size));
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) =>
            sharedMesh == null ? base.Cast(origin, dir, out distance, out normal) : CastBox(bounds, origin, dir, out distance, out normal);
    }

    public sealed class CharacterController : Collider { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public static class Physics
    {
        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var dir = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                // UseGlobal hits triggers here as Collide does, matching Unity only while
                // Physics.queriesHitTriggers keeps its default of true, since this stub has no
                // such setting.
                if (!c.enabled || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.Cast(origin, dir, out var d, out var normal) || d > maxDistance) continue;
                yield return new RaycastHit { point = origin + dir * d, distance = d, normal = normal, m_Collider = c.GetInstanceID() };
            }
        }

        /// <summary>Casts against the live colliders: boxes and mesh bounds as boxes, the rest as spheres (Collider.radius).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var all = Hits(origin, direction, maxDistance, layerMask, triggers).OrderBy(h => h.distance).ToList();
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) =>
            Raycast(origin, direction, out hit, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, triggers);

        /// <summary>Every hit along the ray, in no particular order, as Unity gives them.</summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Hits(origin, direction, maxDistance, layerMask, triggers).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, triggers);

        /// <summary>Colliders read their transforms directly here; nothing to push.</summary>
        public static void SyncTransforms() { }
    }
}
