using System;

namespace AILimitCoop.Game;

/// <summary>
/// The rules behind the PvP lock: how the camera follows, what counts as a flick, how a switch
/// scores candidates on screen, and which states and menus drop a lock.
/// </summary>
public static class PvpLockRules
{
    public const float YawFree = 4f;
    public const float PitchFree = 11f;
    public const float CameraPull = 9f;
    /// <summary>Squared input length past which the stick or the mouse counts as a flick</summary>
    public const float StickFlick = 0.25f;
    public const float MouseFlick = 25f;
    public const float SwitchCooldown = 0.3f;
    public const float SearchInterval = 0.1f;

    /// <summary>Half the angle, either side of the flick, a switch candidate may sit off it.</summary>
    public const float SwitchCone = 60f;

    /// <summary>How far off the camera's heading a player may sit to be preferred over an enemy</summary>
    public const float ClearLookAngle = 10f;
    /// <summary>By at least this much the enemy must sit further off the heading than the player</summary>
    public const float ClearLookMargin = 10f;
    public const float BeamLimit = 40f;
    /// <summary>Facing error past which a beam turns the player first — see <see cref="BeamNeedsTurn"/></summary>
    public const float BeamTurnAngle = 15f;

    public enum SwitchPick
    {
        None = 0,
        Enemy = 1,
        Player = 2,
    }

    /// <summary>Moves an angle toward the wanted one, but only by the part outside the deadzone,
    /// easing at the pull rate.</summary>
    public static float Follow(float have, float want, float free, float pull, float dt)
    {
        // NaN angles or a zero or negative dt leave the angle unchanged rather than spreading NaN
        // into the camera rotation.
        if (!float.IsFinite(have) || !float.IsFinite(want) || !float.IsFinite(dt) || !(dt > 0f) || !float.IsFinite(pull))
            return have;
        float delta = DeltaAngle(have, want);
        // Only the part past the deadzone moves; with free 4 and delta 10, the target offset is 6.
        float outside = MathF.Abs(delta) - MathF.Max(0f, free);
        if (!(outside > 0f)) return have;
        // Exponential easing does not depend on frame rate; pull 9 at dt 1/60 moves about 14
        // percent of the excess per frame.
        float ease = 1f - MathF.Exp(-MathF.Max(0f, pull) * dt);
        return have + MathF.Sign(delta) * outside * ease;
    }

    /// <summary>Shortest signed difference between two angles, in (-180, 180]</summary>
    public static float DeltaAngle(float from, float to)
    {
        // C# % keeps the sign of the dividend, so both ends are wrapped; from 350 to 10 gives 20.
        float delta = (to - from) % 360f;
        if (delta > 180f) delta -= 360f;
        else if (delta <= -180f) delta += 360f;
        return delta;
    }

    /// <summary>Angle in degrees between two directions on the ground plane; 180 when either is too short</summary>
    public static float HorizontalAngle(float fx, float fz, float dx, float dz)
    {
        float forwardLength = MathF.Sqrt(fx * fx + fz * fz);
        float directionLength = MathF.Sqrt(dx * dx + dz * dz);
        // The negated comparisons also catch NaN, which fails every comparison.
        if (!(forwardLength > 0.0001f) || !(directionLength > 0.0001f) ||
            !float.IsFinite(forwardLength) || !float.IsFinite(directionLength))
            return 180f;
        // Clamped because rounding can push the cosine just past ±1, making Acos return NaN.
        float cos = Math.Clamp((fx * dx + fz * dz) / (forwardLength * directionLength), -1f, 1f);
        return MathF.Acos(cos) * (180f / MathF.PI);
    }

    public static bool IsFlick(float x, float y, bool mouse)
    {
        float lengthSquared = x * x + y * y;
        // Mouse input arrives in larger units than the stick: a 0.6 stick push gives 0.36 and
        // counts, a mouse move needs length above 5.
        return float.IsFinite(lengthSquared) && lengthSquared > (mouse ? MouseFlick : StickFlick);
    }

    /// <summary>Screen distance from the origin, weighted by how far off the flick the candidate sits;
    /// infinite outside the cone or for a degenerate input.</summary>
    public static float SwitchScore(float ox, float oy, float cx, float cy, float fx, float fy)
    {
        float dx = cx - ox;
        float dy = cy - oy;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        float flick = MathF.Sqrt(fx * fx + fy * fy);
        if (!float.IsFinite(distance) || !float.IsFinite(flick) || distance < 0.01f || flick < 0.0001f)
            return float.PositiveInfinity;
        float cos = Math.Clamp((dx * fx + dy * fy) / (distance * flick), -1f, 1f);
        float off = MathF.Acos(cos) * (180f / MathF.PI);
        if (off > SwitchCone) return float.PositiveInfinity;
        // Each 45 degrees off the flick adds one times the distance; 0.2 away at 45 degrees off
        // scores 0.4.
        return distance * (1f + off / 45f);
    }

    /// <summary>Which candidate a switch goes to — the lower score wins, an enemy on a tie.</summary>
    public static SwitchPick Pick(bool enemyFound, float enemyScore, bool playerFound, float playerScore)
    {
        bool player = playerFound && float.IsFinite(playerScore);
        if (!enemyFound) return player ? SwitchPick.Player : SwitchPick.None;
        if (!player) return SwitchPick.Enemy;
        // Ties go to the enemy; an infinite enemy score loses to any finite player score.
        if (!float.IsFinite(enemyScore) || !(enemyScore <= playerScore)) return SwitchPick.Player;
        return SwitchPick.Enemy;
    }

    public static bool PreferPlayer(float playerAngle, float enemyAngle) =>
        float.IsFinite(playerAngle) && playerAngle >= 0f && playerAngle <= ClearLookAngle &&
        (float.IsNaN(enemyAngle) || enemyAngle - playerAngle >= ClearLookMargin);

    /// <summary>Player states during which a lock is dropped</summary>
    public static bool DropsLock(string stateName) =>
        stateName == "PlayerShowState" || stateName == "PlayerTimeLineShowState";

    /// <summary>Input control kinds that mean a menu or dialogue is open</summary>
    public static bool InputDropsLock(string controlType) =>
        !string.IsNullOrEmpty(controlType) && controlType != "UseItem" && controlType != "CantAction" &&
        controlType != "Tip" && controlType != "Subtitles";

    public static bool BeamNeedsTurn(float angleOff) =>
        float.IsFinite(angleOff) && angleOff > BeamTurnAngle;
}
