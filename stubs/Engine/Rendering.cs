// Stand-in for the render pipeline's volume framework and enums (UnityEngine.Rendering) and the HDRP
// volume components, camera and light data the plugins set. Values are only held; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v = 0f, bool o = false) : base(v, o) { } }
    /// <summary>
    /// The min argument is dropped, so value can be set below it; Unity's MinFloatParameter raises
    /// any value set under min up to min.
    /// </summary>
    public class MinFloatParameter : FloatParameter { public MinFloatParameter(float v = 0f, float min = 0f, bool o = false) : base(v, o) { } }
    /// <summary>
    /// min and max are ignored and value is kept exactly as given; Unity's ClampedFloatParameter
    /// clamps every value set into that range.
    /// </summary>
    public class ClampedFloatParameter : FloatParameter { public ClampedFloatParameter(float v = 0f, float min = 0f, float max = 1f, bool o = false) : base(v, o) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int v = 0, bool o = false) : base(v, o) { } }
    /// <summary>
    /// As with the float version, min and max are ignored here, while Unity's ClampedIntParameter
    /// clamps its value into them.
    /// </summary>
    public class ClampedIntParameter : IntParameter { public ClampedIntParameter(int v = 0, int min = 0, int max = 1, bool o = false) : base(v, o) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v = false, bool o = false) : base(v, o) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v = default, bool o = false) : base(v, o) { } }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public struct ShaderTagId
    {
        public string name { get; }
        public ShaderTagId(string name) => this.name = name ?? "";
        public static ShaderTagId none => new("");
    }

    /// <summary>The active render pipeline; none until the host sets one.</summary>
    public class RenderPipeline : Il2CppSystem.Object { }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline { get; set; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        /// <summary>A copy owns its parameters, so edits to it leave the original alone.</summary>
        protected internal override void OnCloned()
        {
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(this, p.Copy());
        }
    }

    /// <summary>The blended result of the volumes; this stand-in does not blend, so it holds nothing.</summary>
    public sealed class VolumeStack : Il2CppSystem.Object
    {
        /// <summary>
        /// Always null in this stub, so a caller reading the stack never gets a component; in Unity
        /// the stack returns its blended component of that type.
        /// </summary>
        public T GetComponent<T>() where T : VolumeComponent => null;
    }

    public sealed class VolumeManager : Il2CppSystem.Object
    {
        public static VolumeManager instance { get; } = new();
        public VolumeStack stack { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; private set; } = new();
        protected internal override void OnCloned() => components = new List<VolumeComponent>(components);
        /// <summary>Adds a new component of the Il2Cpp type given and returns it as the base type, as Il2Cpp does.</summary>
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
        {
            if (components.Any(c => c.GetType() == type.Managed)) throw new InvalidOperationException("Component already exists in the volume");
            // The overrides argument is ignored and each new parameter keeps its own
            // overrideState; Unity's Add sets every parameter's overrideState to that argument.
            var c = (VolumeComponent)Activator.CreateInstance(type.Managed);
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>
        /// Reads and writes the shared profile itself, so edits made through it reach every volume
        /// sharing that profile; in Unity, reading profile gives the volume its own copy of the
        /// shared one.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
        /// <summary>The profile is never instanced per volume here.</summary>
        public bool HasInstantiatedProfile() => false;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum DepthOfFieldMode { Off, UsePhysicalCamera, Manual }
    public enum DepthOfFieldResolution { Quarter = 4, Half = 2, Full = 1 }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { }
    public sealed class DepthOfFieldResolutionParameter : VolumeParameter<DepthOfFieldResolution> { }

    /// <summary>A quality level: 0..2 for the pipeline's presets, LevelCount for the custom values.</summary>
    public sealed class ScalableSettingLevelParameter : IntParameter
    {
        public const int LevelCount = 3;
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter focusMode = new();
        public MinFloatParameter nearFocusStart = new(0f, 0f);
        public MinFloatParameter nearFocusEnd = new(4f, 0f);
        public MinFloatParameter farFocusStart = new(10f, 0f);
        public MinFloatParameter farFocusEnd = new(20f, 0f);
        public ScalableSettingLevelParameter quality = new();
        public ClampedIntParameter m_NearSampleCount = new(5, 3, 8);
        public ClampedIntParameter m_FarSampleCount = new(7, 3, 16);
        public ClampedFloatParameter m_NearMaxBlur = new(4f, 0f, 8f);
        public ClampedFloatParameter m_FarMaxBlur = new(8f, 0f, 16f);
        public DepthOfFieldResolutionParameter m_Resolution = new();
        public BoolParameter m_HighQualityFiltering = new(true);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new();
        public ClampedFloatParameter contrast = new(0f, -100f, 100f);
        public ColorParameter colorFilter = new(Color.white);
        public ClampedFloatParameter hueShift = new(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new(0f, -100f, 100f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new(0f, -100f, 100f);
        public ClampedFloatParameter tint = new(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public MinFloatParameter intensity = new(0f, 0f);
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new();
        public MinFloatParameter meanFreePath = new(400f, 1f);
        public ColorParameter albedo = new(Color.white);
        public FloatParameter baseHeight = new();
        public FloatParameter maximumHeight = new(50f);
    }

    public enum FullScreenDebugMode { None = 0, MotionVectors = 23 }
    public enum FrameSettingsField { MotionVectors = 10, ObjectMotionVectors = 11 }
    public enum LightUnit { Lumen = 0, Candela = 1, Lux = 2, Nits = 3, Ev100 = 4 }
    public enum HDLightTypeAndShape { Point = 0, BoxSpot = 1, PyramidSpot = 2, ConeSpot = 3, Directional = 4, RectangleArea = 5, TubeArea = 6, DiscArea = 7 }

    public sealed class HDAdditionalCameraData : Behaviour
    {
        public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, TemporalAntialiasing = 2, SubpixelMorphologicalAntiAliasing = 3 }
        public enum TAAQualityLevel { Low = 0, Medium = 1, High = 2 }
        public AntialiasingMode antialiasing { get; set; }
        public TAAQualityLevel TAAQuality { get; set; } = TAAQualityLevel.Medium;
        public bool allowDynamicResolution { get; set; }
        public bool allowDeepLearningSuperSampling { get; set; }
    }

    public struct FrameSettings
    {
        /// <summary>All frame settings stay as the pipeline's defaults: on.</summary>
        public bool IsEnabled(FrameSettingsField field) => true;
    }

    public sealed class HDCamera : Il2CppSystem.Object
    {
        static readonly Dictionary<Camera, HDCamera> Cameras = new();
        public Camera camera { get; private set; }
        public FrameSettings frameSettings { get; } = new();
        public int actualWidth => Screen.width;
        public int actualHeight => Screen.height;
        public static HDCamera GetOrCreate(Camera camera) => Cameras.TryGetValue(camera, out var c) ? c : Cameras[camera] = new HDCamera { camera = camera };
    }

    public sealed class DebugDisplaySettings : Il2CppSystem.Object
    {
        public sealed class DebugData { public FullScreenDebugMode fullScreenDebugMode; }
        public DebugData data { get; } = new();
        public void SetFullScreenDebugMode(FullScreenDebugMode mode) => data.fullScreenDebugMode = mode;
    }

    public sealed class HDRenderPipeline : RenderPipeline
    {
        public DebugDisplaySettings debugDisplaySettings { get; } = new();
    }

    public sealed class HDAdditionalLightData : Behaviour
    {
        public Color color { get; private set; } = Color.white;
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; }
        public float range { get; private set; } = 10f;
        /// <summary>
        /// The temperature argument is ignored here; HDRP's SetColor also sets the light's color
        /// temperature when one is given.
        /// </summary>
        public void SetColor(Color color, float temperature = -1f) => this.color = color;
        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
        public void SetRange(float range) => this.range = range;
    }

    public static class GameObjectExtension
    {
        /// <summary>Adds a light of that shape with its HDRP data.</summary>
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape shape)
        {
            var light = go.AddComponent<Light>();
            // Every shape but Point and Directional becomes a Spot light here, area shapes
            // included; HDRP gives the area shapes an area light type.
            light.type = shape switch { HDLightTypeAndShape.Point => LightType.Point, HDLightTypeAndShape.Directional => LightType.Directional, _ => LightType.Spot };
            return go.AddComponent<HDAdditionalLightData>();
        }
    }
}
