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
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Bounds bounds => new(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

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

    public sealed class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman { get; set; } = true;
        public int layerCount { get; set; } = 1;
        public float speed { get; set; } = 1f;
    }

    public static class ComponentExtensions
    {
        public static T GetComponentInParent<T>(this Transform t) where T : Component
        {
            for (var p = t; p != null; p = p.parent)
            {
                var c = p.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>A sphere round the object's position, the shape every stand-in collider has.</summary>
        public float radius { get; set; } = 0.5f;
    }

    public sealed class SphereCollider : Collider { }
    public sealed class CapsuleCollider : Collider { }
    public sealed class BoxCollider : Collider { }

    public static class Physics
    {
        /// <summary>Casts against the live colliders, each a sphere (Collider.radius) round its object.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            var dir = direction.normalized;
            var best = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var to = c.transform.position - origin;
                var along = Vector3.Dot(to, dir);
                var miss2 = to.sqrMagnitude - along * along;
                var r2 = c.radius * c.radius;
                if (miss2 > r2) continue;
                var d = along - MathF.Sqrt(r2 - miss2);
                if (d < 0 || d > maxDistance || d >= best) continue;
                best = d;
                var point = origin + dir * d;
                hit = new RaycastHit { point = point, distance = d, normal = (point - c.transform.position).normalized, collider = c };
            }
            return best < float.MaxValue;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) =>
            Raycast(origin, direction, out hit, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);
    }
}

