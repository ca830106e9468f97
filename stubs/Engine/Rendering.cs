// Stand-in for the render pipeline's volume framework (UnityEngine.Rendering) and the HDRP volume
// components the plugins set. Values are only held; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v = 0f, bool o = false) : base(v, o) { } }
    public class MinFloatParameter : FloatParameter { public MinFloatParameter(float v = 0f, float min = 0f, bool o = false) : base(v, o) { } }
    public class ClampedFloatParameter : FloatParameter { public ClampedFloatParameter(float v = 0f, float min = 0f, float max = 1f, bool o = false) : base(v, o) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int v = 0, bool o = false) : base(v, o) { } }
    public class ClampedIntParameter : IntParameter { public ClampedIntParameter(int v = 0, int min = 0, int max = 1, bool o = false) : base(v, o) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v = false, bool o = false) : base(v, o) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v = default, bool o = false) : base(v, o) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        /// <summary>Adds a new component of the Il2Cpp type given and returns it as the base type, as Il2Cpp does.</summary>
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
        {
            if (components.Any(c => c.GetType() == type.Managed)) throw new InvalidOperationException("Component already exists in the volume");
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
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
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
}
