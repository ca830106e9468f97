/*
 * UnityMath provides managed float helpers. Lerp and LerpAngle clamp t to 0..1, and Repeat wraps a
 * value into the range 0..length.
 */
using System;

namespace AILimitCoop.Util;

/// <summary>Managed equivalents of Unity's <c>Mathf</c> helpers with the same semantics.</summary>
public static class UnityMath
{
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Abs(float value) => MathF.Abs(value);
    public static float Sqrt(float value) => MathF.Sqrt(value);
    public static float Floor(float value) => MathF.Floor(value);
    public static float Exp(float power) => (float)Math.Exp(power);

    public static float Clamp(float value, float min, float max)
    {
        if (value < min) value = min;
        else if (value > max) value = max;
        return value;
    }

    public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

    public static float MoveTowards(float current, float target, float maxDelta)
    {
        float difference = target - current;
        // Steps by at most maxDelta and snaps to the target when it is within reach, so it never
        // overshoots.
        return Abs(difference) <= maxDelta ? target : current + (difference >= 0f ? 1f : -1f) * maxDelta;
    }

    /// <summary>
    /// Floor keeps negative inputs in range: Repeat(-30, 360) is -30 + 360 = 330.
    /// </summary>
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

    public static float LerpAngle(float a, float b, float t)
    {
        // The delta is wrapped and then shifted into -180..180 so the turn takes the short way:
        // from 350 to 10 the delta is 20, and at t = 0.5 the result is 360.
        float delta = Repeat(b - a, 360f);
        if (delta > 180f) delta -= 360f;
        return a + delta * Clamp01(t);
    }
}
