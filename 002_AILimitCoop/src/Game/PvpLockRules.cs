using System;

namespace AILimitCoop.Game;

/// Pure lock/camera rules: stick strength vs. accumulated mouse, and pick-the-closest gating. Game types stay
/// out so this tests standalone. The rendered camera is eased toward the body heading instead of following it
/// every frame.
public static class PvpLockRules
{
    /// Seconds of lost sight before clearing.
    public const float SightGrace = 1f;

    /// Seconds between sight checks.
    public const float SightCheckInterval = 0.1f;

    /// Yaw deflection the camera ignores before following.
    public const float YawFree = 4f;

    /// Pitch free band before following.
    public const float PitchFree = 11f;

    /// Rate, per second, at which the camera closes the gap past the free band.
    public const float CameraPull = 9f;

    /// Stick flick magnitude, |x,y| squared; above it drops the lock.
    public const float StickFlick = 0.25f;

    /// Accumulated mouse flick, |x,y| squared.
    public const float MouseFlick = 25f;

    /// Seconds before repeating a switch.
    public const float SwitchCooldown = 0.3f;

    /// Target search repeat, seconds.
    public const float SearchInterval = 0.1f;

    /// Cone a switch target must lie in off the input.
    public const float SwitchCone = 60f;

    /// Body heading angle off a target's direction that counts as looking at it.
    public const float ClearLookAngle = 10f;

    /// <summary>
    /// Kept equal to the look angle, so the monster margin and the look window move together.
    /// </summary>
    public const float ClearLookMargin = ClearLookAngle;

    /// Beam-cannon cap on crosshair drift off the locked target.
    public const float BeamLimit = 40f;

    /// Beam-cannon angle the body turns back when the tracked point drifts past it.
    public const float BeamTurnAngle = 15f;

    /// Seconds of blocked sight so far; a clear sample resets it, each blocked sample adds at most one second.
    public static float HiddenFor(float hidden, bool blocked, float dt)
    {
        if (!blocked)
        {
            return 0f;
        }
        // A NaN, infinite or negative running total restarts from zero, so it cannot poison every
        // later sum.
        if (!float.IsFinite(hidden) || hidden < 0f)
        {
            hidden = 0f;
        }
        // A hitch adds at most one second, and a zero, negative or NaN dt adds nothing. For
        // example, 0.4 with dt 0.1 gives 0.5, and 0.4 with dt 5 gives 1.4.
        return float.IsFinite(dt) && dt > 0f ? hidden + MathF.Min(dt, 1f) : hidden;
    }

    /// Whether sight has been blocked for the full grace period.
    public static bool LostSight(float hidden) => float.IsFinite(hidden) && hidden >= 0.999f;

    /// Eases an angle toward a wanted one, ignoring the part of the gap inside the free band.
    public static float Follow(float have, float want, float free, float pull, float dt)
    {
        if (!float.IsFinite(have) || !float.IsFinite(want) || !float.IsFinite(dt) || dt <= 0f || !float.IsFinite(pull))
        {
            return have;
        }
        float apart = DeltaAngle(have, want);
        // Only the part of the gap beyond the free band is eased. For example, apart 10 with free
        // 4 gives a gap of 6, and apart 3 gives no movement at all.
        float gap = MathF.Abs(apart) - MathF.Max(0f, free);
        if (!(gap > 0f))
        {
            return have;
        }
        // The exponential share keeps the easing independent of frame rate. With pull 9 and dt
        // 0.1, the share is about 0.59, so a gap of 6 moves about 3.5 degrees.
        float share = 1f - MathF.Exp(-MathF.Max(0f, pull) * dt);
        return have + MathF.Sign(apart) * gap * share;
    }

    /// Signed spin between two yaw values, wrapping to (-180, 180], so a switch between targets compares
    /// and eases the short way around.
    public static float DeltaAngle(float from, float to)
    {
        // C# % keeps the sign of the dividend, so the result lies in (-360, 360) before folding.
        // From 350 to 10 gives -340, which folds to +20.
        float a = (to - from) % 360f;
        if (a > 180f) a -= 360f;
        else if (a <= -180f) a += 360f;
        return a;
    }

    /// Angle, degrees, between two horizontal directions; 180 when either is degenerate.
    public static float HorizontalAngle(float fx, float fz, float dx, float dz)
    {
        float fl = MathF.Sqrt(fx * fx + fz * fz);
        float dl = MathF.Sqrt(dx * dx + dz * dz);
        // A NaN length fails the <= tests, so the IsFinite checks are what catch it.
        if (fl <= 1e-4f || dl <= 1e-4f || !float.IsFinite(fl) || !float.IsFinite(dl))
        {
            return 180f;
        }
        // Rounding can push the cosine just past ±1, where Acos returns NaN.
        float dot = Math.Clamp((fx * dx + fz * dz) / (fl * dl), -1f, 1f);
        return MathF.Acos(dot) * Rad2Deg;
    }
    private const float Rad2Deg = 57.295776f;

    /// Which input sets a lock flick; mouse and stick use separate thresholds.
    public static bool IsFlick(float x, float y, bool mouse)
    {
        float m = x * x + y * y;
        // Squared lengths are compared, so the stick needs a length above 0.5 and the mouse above
        // 5. A NaN or overflowing sum is never a flick.
        return float.IsFinite(m) && m > (mouse ? MouseFlick : StickFlick);
    }

    /// Score of a switch candidate: its screen distance, weighted by the angle off the flick direction.
    /// Infinite outside the switch cone or when either vector is degenerate; lower is better.
    public static float SwitchScore(float ox, float oy, float cx, float cy, float fx, float fy)
    {
        float dx = cx - ox;
        float dy = cy - oy;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        float flick = MathF.Sqrt(fx * fx + fy * fy);
        if (!float.IsFinite(distance) || !float.IsFinite(flick) || distance < 0.01f || flick < 1e-4f)
        {
            return float.PositiveInfinity;
        }
        float offAim = MathF.Acos(Math.Clamp((dx * fx + dy * fy) / (distance * flick), -1f, 1f)) * Rad2Deg;
        if (offAim > SwitchCone)
        {
            return float.PositiveInfinity;
        }
        // A distance of 100 scores 100 straight on, 200 at 45 degrees off, and about 233 at the
        // 60-degree cone edge.
        return distance * (1f + offAim / 45f);
    }

    public enum SwitchPick { None, Enemy, Player }

    /// Closest side wins and a tie goes to the enemy.
    public static SwitchPick Pick(bool enemyFound, float enemyScore, bool playerFound, float playerScore)
    {
        // A player with a non-finite score counts as not found. An enemy with a non-finite score
        // loses to any found player.
        bool wantsPlayer = playerFound && float.IsFinite(playerScore);
        return (enemyFound, wantsPlayer) switch
        {
            (false, false) => SwitchPick.None,
            (false, true) => SwitchPick.Player,
            (true, false) => SwitchPick.Enemy,
            (true, true) when float.IsFinite(enemyScore) && enemyScore <= playerScore => SwitchPick.Enemy,
            (true, true) => SwitchPick.Player,
        };
    }

    /// Whether a switch goes to the player instead of a monster: the player must lie within the look angle,
    /// and the monster must be at least that much further off.
    public static bool PreferPlayer(float playerAngle, float enemyAngle)
    {
        // A NaN enemy angle means there is no monster to compare. With the player at 6 and the
        // monster at 15, the margin is 9, so the monster is kept.
        return float.IsFinite(playerAngle) && playerAngle >= 0f && playerAngle <= ClearLookAngle
            && (float.IsNaN(enemyAngle) || enemyAngle - playerAngle >= ClearLookAngle);
    }

    /// Which machine states end the lock.
    public static bool DropsLock(string stateName) =>
        stateName == "PlayerShowState" || stateName == "PlayerTimeLineShowState";

    /// Whether a just-pressed input control belongs to the player instead of a game prompt.
    public static bool InputDropsLock(string controlType) =>
        !string.IsNullOrEmpty(controlType) &&
        controlType != "UseItem" &&
        controlType != "CantAction" &&
        controlType != "Tip" &&
        controlType != "Subtitles";

    /// Whether a beam-cannon point has drifted far enough off that the body turns toward it.
    public static bool BeamNeedsTurn(float angleOff) =>
        float.IsFinite(angleOff) && angleOff > BeamTurnAngle;
}
