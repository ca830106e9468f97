// Stand-in for the MagicaCloth2 hair and cloth component the game ships: its update mode and the
// parameter-change call, as plain state.
namespace MagicaCloth2
{
    public enum ClothUpdateMode { Normal = 0, UnityPhysics = 1, Unscaled = 2 }

    public sealed class ClothSerializeData
    {
        public ClothUpdateMode updateMode = ClothUpdateMode.Normal;
    }

    public sealed class MagicaCloth : UnityEngine.Behaviour
    {
        public ClothSerializeData SerializeData { get; } = new();
        /// <summary>How many times the parameters were pushed to the cloth system.</summary>
        public int ParameterChanges;
        public void SetParameterChange() => ParameterChanges++;
    }
}
