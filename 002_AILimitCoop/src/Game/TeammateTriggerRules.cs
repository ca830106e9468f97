namespace AILimitCoop.Game;

/// <summary>
/// Pure geometry for teammates standing in scene triggers. Game types stay out so this
/// tests standalone.
/// </summary>
public static class TeammateTriggerRules
{
    /// <summary>Heights above the feet at which a teammate's body is sampled: feet, waist, head.</summary>
    public static readonly float[] SampleHeights = { 0.1f, 0.9f, 1.7f };

    /// <summary>Gap to a collider's closest point that still counts as touching it.</summary>
    public const float TouchGap = 0.01f;

    /// <summary>Whether a point lies in an axis-aligned box (center, half extents) widened by margin on every side.</summary>
    public static bool InBounds(float x, float y, float z, float cx, float cy, float cz,
        float ex, float ey, float ez, float margin)
    {
        // A NaN anywhere fails every comparison, so it is never inside.
        return System.MathF.Abs(x - cx) <= ex + margin
            && System.MathF.Abs(y - cy) <= ey + margin
            && System.MathF.Abs(z - cz) <= ez + margin;
    }

    /// <summary>Whether an offset lies within a sphere of the radius; a zero or negative radius holds nothing.</summary>
    public static bool InRadius(float dx, float dy, float dz, float radius)
        => radius > 0f && dx * dx + dy * dy + dz * dz <= radius * radius;

    /// <summary>Whether the offset to a collider's closest point is a tiny gap: ClosestPoint returns
    /// the probe itself when the probe is inside.</summary>
    public static bool Touches(float dx, float dy, float dz)
        => dx * dx + dy * dy + dz * dz <= TouchGap * TouchGap;
}
