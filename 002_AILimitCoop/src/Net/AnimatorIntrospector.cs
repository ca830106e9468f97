/*
 * Plain value structs: one animator layer's playback state, and one animator parameter, each keyed
 * by hash.
 */
namespace AILimitCoop.Net
{
    public struct AnimLayerState
    {
        public int Hash;
        public float NormalizedTime;
        public float Weight;
        public byte Generation;
    }

    public struct AnimParam
    {
        public int Hash;
        public float Value;
    }
}
