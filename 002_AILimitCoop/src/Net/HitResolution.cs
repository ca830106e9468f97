/*
 * Outcome of resolving one hit, with the frames and lead times used to decide it.
 */
namespace AILimitCoop.Net;

public struct HitResolution
{
    public HitOutcome Outcome;
    public FallbackReason Fallback;
    public CancelReason Cancel;
    public int DecidingFrame, CurrentFrame;
    public float Held, LeadAtReceipt, LeadAtResolution;
    public bool UsesHistory => DecidingFrame != CurrentFrame;
}
