/*
 * Gives stateless checks for whether a ghost hears movement and whether to hand a target circle to
 * a challenger. PerceptionThrottle limits how often each id may run such a check.
 */
namespace AILimitCoop.Net;

public static class GhostPerception
{
    public const float NoisySpeed = 3f;
    public const float HearInterval = 1f;
    public const float TreeCheckInterval = 1f;

    /// <summary>
    /// A handoff happens only when the challenger is inside and the current holder is not.
    /// </summary>
    public static bool CircleHandoff(bool currentInside, bool challengerInside)
        => challengerInside && !currentInside;

    public static bool KeepForCircle(bool currentInside, bool challengerInside)
        => currentInside && !challengerInside;

    /// <summary>Horizontal auditory distance plus an actor-height band. The caller supplies range and measured speed.</summary>
    public static bool Hears(float dx, float dy, float dz, float auditoryDistance, float speed)
    {
        if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz) || !float.IsFinite(speed)) return false;
        // The range must be in (0, 200] and the mover at least NoisySpeed; NaN ranges fail the >
        // test.
        if (!(auditoryDistance > 0f) || auditoryDistance > 200f || speed < NoisySpeed) return false;
        // With dx=3 and dz=4 the horizontal distance is 5, so it is heard at range 5 if dy is
        // strictly between -10 and 10.
        return dx * dx + dz * dz <= auditoryDistance * auditoryDistance && dy < 10f && dy > -10f;
    }

    /// <summary>Measured moving speed; tiny or inconsistent elapsed time cannot make a walker run.</summary>
    public static float HorizontalSpeed(float dx, float dz, float seconds)
    {
        // Intervals under 0.05 s, or NaN, give speed 0 instead of a huge value.
        if (!(seconds >= 0.05f) || !float.IsFinite(dx) || !float.IsFinite(dz)) return 0f;
        float speed = (float)Math.Sqrt(dx * dx + dz * dz) / seconds;
        // Speeds of 50 or more are treated as bad data and give 0.
        return float.IsFinite(speed) && speed < 50f ? speed : 0f;
    }
}

public sealed class PerceptionThrottle
{
    private readonly float _interval;
    private readonly Dictionary<int, float> _next = new();

    public PerceptionThrottle(float interval) { _interval = interval; }

    /// <summary>
    /// The first call for an id always passes. After that the id is blocked until now plus the
    /// interval.
    /// </summary>
    public bool TryTake(int id, float now)
    {
        if (_next.TryGetValue(id, out float ready) && now < ready) return false;
        _next[id] = now + _interval;
        return true;
    }

    public void Forget(int id) { _next.Remove(id); }
    public void Clear() { _next.Clear(); }
    public int Count => _next.Count;
}
