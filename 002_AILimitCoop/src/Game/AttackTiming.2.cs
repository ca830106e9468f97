/*
 * RunningStat keeps count, sum, minimum and maximum of finite float samples and formats them.
 * AttackTiming accumulates static counters for resolved hits, split by outcome and by attack path,
 * plus running statistics for lead, hold, pose and transit times. Record updates them, Diagnostics
 * formats them into one line, and Reset zeroes them.
 */
using System;
using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// <summary>
/// First-class attack-sync diagnostics: hold distribution, on-time/late outcomes, whole
/// animation-pose sample count, and same-state pose delta without serialising state names.
/// </summary>
public struct RunningStat
{
    /// <summary>
    /// Sum is a double to limit rounding over long runs. Min and Max mean nothing while Count is
    /// zero.
    /// </summary>
    public int Count; public double Sum; public float Min, Max;
    public float Mean => Count == 0 ? float.NaN : (float)(Sum / Count);
    public void Add(float value)
    {
        // NaN and infinities are dropped entirely, so they neither poison Sum nor count as
        // samples.
        if (!float.IsFinite(value)) return;
        // The first sample seeds both bounds. For example, adding 0.2, 0.5 and 0.1 gives Count 3,
        // Min 0.1, Max 0.5 and Mean about 0.267.
        if (Count == 0) Min = Max = value; else { if (value < Min) Min = value; if (value > Max) Max = value; }
        Count++; Sum += value;
    }
    public string Describe(string name, string format = "F3")
        => Count == 0 ? name + "=none" : $"{name}(n={Count} mean={Mean.ToString(format)} min={Min.ToString(format)} max={Max.ToString(format)})";
}

public static class AttackTiming
{
    /// <summary>
    /// Indexed by the AttackPath byte value, with five slots.
    /// </summary>
    public static readonly int[] ByPath = new int[5];
    public static int Resolved, OnTime, Late, Fallback, WithPose, SameState, SameOccurrence;
    public static RunningStat LeadAtReceipt, LeadAtResolution, Held, Pose, ExtraTransit;
    public static void Record(in HitResolution r, AttackPath path, bool hasPose, bool sameState, bool sameOccurrence,
                              float poseSeconds, float extraTransit)
    {
        Resolved++;
        // A path whose byte value is five or more still counts in Resolved but in no ByPath slot.
        if ((byte)path < ByPath.Length) ByPath[(byte)path]++;
        // Any other outcome is counted only in Resolved.
        switch (r.Outcome)
        {
            case HitOutcome.OnTime: OnTime++; break;
            case HitOutcome.Late: Late++; break;
            case HitOutcome.Fallback: Fallback++; break;
        }
        LeadAtReceipt.Add(r.LeadAtReceipt);
        LeadAtResolution.Add(r.LeadAtResolution);
        Held.Add(r.Held);
        ExtraTransit.Add(extraTransit);
        // Pose receives a sample only for same-state hits, while SameOccurrence is counted
        // independently of sameState.
        if (hasPose)
        {
            WithPose++;
            if (sameState) { SameState++; Pose.Add(poseSeconds); }
            if (sameOccurrence) SameOccurrence++;
        }
    }
    /// <summary>
    /// A default RunningStat is empty, so each Describe then reports none.
    /// </summary>
    public static void Reset() { Resolved = OnTime = Late = Fallback = WithPose = SameState = SameOccurrence = 0; LeadAtReceipt = LeadAtResolution = Held = Pose = ExtraTransit = default; Array.Clear(ByPath, 0, ByPath.Length); }
    public static string Diagnostics
        => Resolved == 0 ? "attackTiming=none"
        : $"attackTiming resolved={Resolved} onTime={OnTime} late={Late} fallback={Fallback} " +
          $"melee={ByPath[(byte)AttackPath.Melee]} bullet={ByPath[(byte)AttackPath.BulletFactory]} " +
          $"flying={ByPath[(byte)AttackPath.FlyingObject]} " +
          $"otherProjectile={ByPath[(byte)AttackPath.OtherProjectile]} " +
          $"unknown={ByPath[(byte)AttackPath.Unknown]} " +
          $"{LeadAtReceipt.Describe("leadAtReceipt")} {LeadAtResolution.Describe("leadAtResolution")} {Held.Describe("held")} " + $"poseSamples={WithPose} sameState={SameState} sameOccurrence={SameOccurrence} " +
          $"{Pose.Describe("pose")} {ExtraTransit.Describe("extraTransit")}";
}
