using System;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// Sample count, mean, minimum, and maximum for a finite attack-timing value
/// class over one live suite.
/// </summary>
public struct RunningStat
{
    public int Count;
    /// <summary>
    /// Sum is kept as a double to limit rounding over many samples.
    /// </summary>
    public double Sum;

    /// <summary>Minimum and maximum value over the interval.</summary>
    public float Min, Max;

    public void Add(float value)
    {
        // NaN and infinities are not counted at all.
        if (!float.IsFinite(value)) return;
        // The first sample seeds both Min and Max.
        if (Count == 0) Min = Max = value;
        else
        {
            if (value < Min) Min = value;
            if (value > Max) Max = value;
        }
        Count++;
        Sum += value;
    }

    /// <summary>
    /// The mean is NaN when empty. Describe prints "none" in that case.
    /// </summary>
    public float Mean => Count == 0 ? float.NaN : (float)(Sum / Count);

    public string Describe(string name, string format = "F3") =>
        Count == 0
            ? name + "=none"
            : $"{name}(n={Count} mean={Mean.ToString(format)} min={Min.ToString(format)} max={Max.ToString(format)})";
}

/// <summary>
/// Timing classification of one resolved attack.
/// </summary>
public static class AttackTiming
{
    public static int Resolved, OnTime, Late, Fallback;
    public static int WithPose, SameState, SameOccurrence;

    /// <summary>Distribution of the lead at the arrival snapshot.</summary>
    public static RunningStat LeadAtReceipt;

    /// <summary>Distribution of the lead at the frame the hit resolved.</summary>
    public static RunningStat LeadAtResolution;

    /// <summary>
    /// Distributions of the receiver hold of the resolution and of the pose
    /// seconds for same-state samples.
    /// </summary>
    public static RunningStat Held, Pose;

    /// <summary>Distribution of extra transit time.</summary>
    public static RunningStat ExtraTransit;

    /// <summary>
    /// Resolutions by provenance, indexed by AttackPath
    /// (0 Unknown, 1 Melee, 2 BulletFactory, 3 FlyingObject,
    /// 4 other projectile).
    /// </summary>
    public static readonly int[] ByPath = new int[5];

    public static void Record(in HitResolution r, AttackPath path, bool hasPose, bool sameState, bool sameOccurrence,
        float poseSeconds, float extraTransit)
    {
        Resolved++;
        // Paths beyond index 4 still count in Resolved but not in ByPath.
        if ((int)path < ByPath.Length) ByPath[(int)path]++;
        // Outcomes other than these three count only in Resolved.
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
        if (hasPose)
        {
            WithPose++;
            // Pose seconds are recorded only for same-state samples. SameOccurrence is counted
            // separately.
            if (sameState) { SameState++; Pose.Add(poseSeconds); }
            if (sameOccurrence) SameOccurrence++;
        }
    }

    /// <summary>Per-suite reset.</summary>
    public static void Reset()
    {
        Resolved = OnTime = Late = Fallback = 0;
        WithPose = SameState = SameOccurrence = 0;
        // Default zeroes count, sum, min and max.
        LeadAtReceipt = default;
        LeadAtResolution = default;
        Held = default;
        Pose = default;
        ExtraTransit = default;
        Array.Clear(ByPath, 0, ByPath.Length);
    }

    public static string Diagnostics =>
        Resolved == 0
            ? "attackTiming=none"
            : $"attackTiming resolved={Resolved} onTime={OnTime} late={Late} fallback={Fallback} " +
              $"melee={ByPath[1]} bullet={ByPath[2]} flying={ByPath[3]} " +
              $"otherProjectile={ByPath[4]} unknown={ByPath[0]} {LeadAtReceipt.Describe("leadAtReceipt")} " +
              $"{LeadAtResolution.Describe("leadAtResolution")} {Held.Describe("held")} " +
              $"poseSamples={WithPose} sameState={SameState} sameOccurrence={SameOccurrence} {Pose.Describe("pose")} " +
              $"{ExtraTransit.Describe("extraTransit")}";
}
