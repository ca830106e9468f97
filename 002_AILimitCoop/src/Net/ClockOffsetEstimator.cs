using System;
using System.Collections.Generic;
using System.Linq;

namespace AILimitCoop.Net;

// Recent minimum of (local receive time − sender send time) per peer tracks the lowest-delay
// sample: constant on a quiet link, and constant again after jitter ends. Two half-window
// minima keep the estimate bounded by ~2× the window while a climbing queue refreshes it.
public sealed class ClockOffsetEstimator {
    public const float WindowSeconds=10f;
    private sealed class Track { public float WindowStart; public double Current=double.PositiveInfinity,Previous=double.PositiveInfinity; }
    private readonly Dictionary<byte,Track> _tracks=new();

    public void Observe(byte peer,float localReceive,float senderTime){
        if(!float.IsFinite(localReceive)||!float.IsFinite(senderTime)) return;
        if(!_tracks.TryGetValue(peer,out var t)) _tracks[peer]=t=new Track{WindowStart=localReceive};
        // The window rolls on the first sample at least 10 s after it opened. The old minimum
        // survives one more window, so the estimate covers roughly the last 10 to 20 s.
        if(localReceive-t.WindowStart>=WindowSeconds){ t.Previous=t.Current; t.Current=double.PositiveInfinity; t.WindowStart=localReceive; }
        // Subtracting in double keeps precision when both clocks are large.
        double sample=(double)localReceive-senderTime;
        if(sample<t.Current) t.Current=sample;
    }

    public float Offset(byte peer){
        if(!_tracks.TryGetValue(peer,out var t)) return float.NaN;
        double m=Math.Min(t.Current,t.Previous);
        return double.IsPositiveInfinity(m)?float.NaN:(float)m;
    }

    // Queueing delay above the calibrated floor; NaN until the peer is calibrated.
    public float ExtraTransit(byte peer,float localReceive,float senderTime){
        float o=Offset(peer);
        // Example: offset 2.0, receive 105.3, send 103.2 gives 2.1 − 2.0 = 0.1 s of queueing.
        return float.IsNaN(o)? float.NaN: localReceive-senderTime-o;
    }

    public void Forget(byte peer)=>_tracks.Remove(peer);
    public void Clear()=>_tracks.Clear();
}
