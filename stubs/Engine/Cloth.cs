// Stand-in for the MagicaCloth2 hair and cloth component the game ships: its update mode, culling
// settings and the parameter-change call, and its process's state flags, as plain state.
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothUpdateMode { Normal = 0, UnityPhysics = 1, Unscaled = 2 }

    public sealed class CullingSettings
    {
        public enum CameraCullingMode { Off = 0, Reset = 1, Keep = 2, AnimatorLinkage = 3 }
        public enum CameraCullingMethod { AutomaticRenderer = 0, ManualRenderer = 1 }
        public CameraCullingMode cameraCullingMode = CameraCullingMode.AnimatorLinkage;
        public CameraCullingMethod cameraCullingMethod = CameraCullingMethod.AutomaticRenderer;
        public List<Renderer> cameraCullingRenderers = new();
        public CheckSliderSerializeData distanceCullingLength = new();
        public GameObject distanceCullingReferenceObject;
    }

    public sealed class CheckSliderSerializeData
    {
        public bool use;
        public float value = 30f;
    }

    public sealed class ClothSerializeData
    {
        public ClothUpdateMode updateMode = ClothUpdateMode.Normal;
        public CullingSettings cullingSettings = new();
    }

    /// <summary>The cloth's running state; it never runs or culls here.</summary>
    public sealed class ClothProcess
    {
        public bool IsRunning() => false;
        public bool IsCameraCullingInvisible() => false;
        public bool IsCameraCullingKeep() => false;
        public bool IsDistanceCullingInvisible() => false;
        public bool IsSkipWriting() => false;
    }

    public sealed class MagicaCloth : UnityEngine.Behaviour
    {
        public ClothSerializeData SerializeData { get; } = new();
        public ClothProcess Process { get; } = new();
        /// <summary>How many times the parameters were pushed to the cloth system.</summary>
        public int ParameterChanges;
        public void SetParameterChange() => ParameterChanges++;
    }
}
