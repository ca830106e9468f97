namespace AILimitCoop.Game;

/// <summary>
/// Decides which of the other world's effects this game draws.
/// </summary>
public static class WorldFxRule
{
    // Radii, in the game's own units.
    public const float OwnRadius = 22f;
    public const float EnemyRadius = 30f;
    public const float BossRadius = 90f;
    public const float ProjectileRadius = 6f;
    public const float TargetRadius = 10f;

    /// <summary>Seconds between a host block's co-op move sends.</summary>
    public const float MoveInterval = 1f / 15f;

    /// <summary>Displacement below this is read as standing still.</summary>
    public const float MinMove = 0.1f;

    /// <summary>Yaw change, in degrees, that counts as movement on its own.</summary>
    public const float MinTurnDegrees = 5f;

    /// <summary>
    /// Displacement that means a move was interrupted, so the next velocity
    /// must come from the two positions rather than from the input.
    /// </summary>
    public const float TravelledFar = 1f;

    /// <summary>Longest extrapolation between an actor's two updates.</summary>
    public const float MaxLead = 0.15f;

    /// <summary>Speed above which an update is treated as a displacement, not a move.</summary>
    public const float MaxSpeed = 80f;

    /// <summary>
    /// Why, if at all, <paramref name="px"/>,<paramref name="py"/>,<paramref name="pz"/> carries
    /// this effect. Checks stop at the first match.
    /// </summary>
    public static WorldFxReason Why(
        bool localAlive, float px, float py, float pz, float ex, float ey, float ez,
        System.Collections.Generic.IReadOnlyList<(float x, float y, float z)> fightingSimulated,
        System.Collections.Generic.IReadOnlyList<(float x, float y, float z)>? projectiles = null,
        System.Collections.Generic.IReadOnlyList<(float x, float y, float z)>? castTargets = null,
        System.Collections.Generic.IReadOnlyList<(float x, float y, float z)>? fightingBosses = null)
    {
        // When the local player is dead, its own radius stops counting. Distances are compared
        // squared and the edge is inclusive, so an effect exactly 22 units away still counts.
        if (localAlive && Sq(ex - px, ey - py, ez - pz) <= OwnRadius * OwnRadius)
            return WorldFxReason.NearMe;

        if (Near(fightingSimulated, ex, ey, ez, EnemyRadius))
            return WorldFxReason.NearMyEnemy;
        // Bosses get a 90-unit reach against 30 for ordinary enemies, but both report the same
        // reason. A null list counts as empty.
        if (Near(fightingBosses, ex, ey, ez, BossRadius))
            return WorldFxReason.NearMyEnemy;

        // This check is not gated on being alive, so projectiles already in flight keep their
        // effects after death.
        if (Near(projectiles, ex, ey, ez, ProjectileRadius))
            return WorldFxReason.NearMyProjectile;

        // A cast point is, by its nature, away from the caster until the cast lands.
        if (localAlive && Near(castTargets, ex, ey, ez, TargetRadius))
            return WorldFxReason.NearMyTarget;

        return WorldFxReason.None;
    }

    /// <summary>
    /// True when the effect or its parent is an Ef_Boss-family prefab.
    /// </summary>
    public static bool IsBossEffect(string name, string parentName)
    {
        // Either name alone is enough.
        return StartsBoss(name) || StartsBoss(parentName);
    }

    private static bool StartsBoss(string name)
    {
        // The match ignores case. A null or empty name never counts as a boss.
        return !string.IsNullOrEmpty(name)
            && name.StartsWith("Ef_Boss", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Near(
        System.Collections.Generic.IReadOnlyList<(float x, float y, float z)>? points,
        float x, float y, float z, float radius)
    {
        if (points is null)
            return false;
        var r2 = radius * radius;
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            if (Sq(x - p.x, y - p.y, z - p.z) <= r2) return true;
        }
        return false;
    }

    private static float Sq(float x, float y, float z) => x * x + y * y + z * z;

    /// <summary>True when the deltas call for the other machine to be told about the move.</summary>
    public static bool ShouldSendMove(float dx, float dy, float dz, float turnDegrees)
    {
        // The threshold is squared, 0.01. Example: dx=dz=0.05 gives 0.005, which is not sent
        // unless the yaw turned at least 5 degrees.
        return Sq(dx, dy, dz) >= MinMove * MinMove || turnDegrees >= MinTurnDegrees;
    }

    /// <summary>
    /// Velocity from two positions, or zero when that reading cannot be trusted.
    /// </summary>
    public static (float vx, float vy, float vz) Velocity(float dx, float dy, float dz, float seconds)
    {
        // The negated test also rejects NaN. Any window outside (0.01, 0.5] seconds gives zero, so
        // a stalled or burst update never yields a huge velocity. Example: 0.5 units over 1/15 s
        // gives 7.5 per second.
        if (!(seconds > 0.01f) || seconds > 0.5f)
            return (0f, 0f, 0f);
        var vx = dx / seconds;
        var vy = dy / seconds;
        var vz = dz / seconds;
        // The cap is compared squared. Example: 10 units in 0.1 s is 100 per second, above 80, so
        // zero is returned.
        if (Sq(vx, vy, vz) > MaxSpeed * MaxSpeed)
            return (0f, 0f, 0f);
        return (vx, vy, vz);
    }

    /// <summary>
    /// How far past an actor's last reported position to put it.
    /// </summary>
    public static float Lead(float sinceUpdate)
    {
        // Zero or negative elapsed time gives no lead. Example: 0.3 s is clamped to 0.15.
        return sinceUpdate <= 0f ? 0f : System.Math.Min(sinceUpdate, MaxLead);
    }

    /// <summary>
    /// Whether a copied one-shot has played out.
    ///
    /// A one-shot that never played is still waiting to spawn.
    /// </summary>
    public static bool CopyFinished(bool settled, bool sawPlaying, bool particlesPlaying, bool otherVisible)
    {
        // All four must hold. Without sawPlaying, a copy that has not started yet would be read as
        // done.
        return settled && sawPlaying && !particlesPlaying && !otherVisible;
    }
}
