namespace AILimitCoop.Game;

/// <summary>Plays back a remote player's sampled poses a short delay behind the newest one.
///
/// The playback clock follows the ideal delayed time smoothly. It jumps forward only when it
/// falls far behind, and it never passes the newest sample. Between two samples, position and yaw
/// are interpolated. Outside them, the nearest sample is held.</summary>
public sealed class PlayerPlayback
{
    public struct Pose
    {
        public float Time, X, Y, Z, Yaw;
    }

    /// <summary>A ring buffer of the most recent poses.</summary>
    private readonly Pose[] _poses = new Pose[24];
    /// <summary>
    /// _start is the index of the oldest pose and _count is the number in use. At maps a logical
    /// offset into the ring.
    /// </summary>
    private int _start, _count;
    private int _level;
    private uint _generation;
    private float _clock, _lastRead, _receivedAt;
    private bool _started;

    public int Lerps, HoldNewest, HoldOldest;

    public int Count => _count;
    public float LeadSeconds { get; private set; }

    private int At(int offset) => (_start + offset) % _poses.Length;

    /// <summary>Adds a received pose. Playback starts over on a new level or generation, or after
    /// a jump.</summary>
    public void Push(Net.PlayerStateMsg state, float receivedAt)
    {
        // Non-finite samples are dropped before they can poison interpolation or the clock.
        if (!float.IsFinite(state.SendTime) || !float.IsFinite(state.X) || !float.IsFinite(state.Y) ||
            !float.IsFinite(state.Z) || !float.IsFinite(state.Yaw) || !float.IsFinite(receivedAt)) return;
        if (_count > 0)
        {
            var last = _poses[At(_count - 1)];
            // A new level or generation starts a new stream.
            if (state.LevelId != _level || state.Generation != _generation) { Clear(); }
            // A sample that is not newer than the last one is ignored.
            else if (state.SendTime <= last.Time) { return; }
            else
            {
                var dx = state.X - last.X;
                var dy = state.Y - last.Y;
                var dz = state.Z - last.Z;
                if (dx * dx + dy * dy + dz * dz > 64f) Clear(); // more than eight metres between samples is a teleport
            }
        }
        // When the buffer is full, the oldest pose is evicted to make room.
        if (_count == _poses.Length) { _start = At(1); _count--; }
        _poses[At(_count++)] = new Pose { Time = state.SendTime, X = state.X, Y = state.Y, Z = state.Z, Yaw = state.Yaw };
        _level = state.LevelId;
        _generation = state.Generation;
        _receivedAt = receivedAt;
    }

    public bool Read(float now, float delay, out Pose pose)
    {
        pose = default;
        if (_count == 0 || !float.IsFinite(now)) return false;
        if (!float.IsFinite(delay)) delay = 0.1f;
        var newest = _poses[At(_count - 1)].Time;
        // The ideal clock is newest minus a delay clamped to 0..0.5, plus the time since the last
        // receipt, and never past newest. For example, newest=10, delay=0.1 and 0.05 s since
        // receipt give 9.95.
        var ideal = Math.Min(newest, newest - Math.Clamp(delay, 0f, 0.5f) + Math.Max(0f, now - _receivedAt));
        // Elapsed is capped at 0.25 s, so a long stall does not push the clock forward in one
        // step.
        var elapsed = _started ? Math.Clamp(now - _lastRead, 0f, 0.25f) : 0f;
        if (!_started)
        {
            _clock = ideal;
            _started = true;
        }
        else
        {
            var advanced = _clock + elapsed;
            var drift = ideal - advanced;
            // Beyond 0.75 s behind, the clock snaps forward. Otherwise it closes the gap at a rate
            // of 2·elapsed. For example, a 0.1 s drift with 0.016 s elapsed closes by 0.0032 s.
            if (drift > 0.75f) advanced = ideal;
            else advanced += drift * Math.Min(1f, elapsed * 2f);
            // The clock never moves backward and never passes the newest sample.
            _clock = Math.Min(newest, Math.Max(_clock, advanced));
        }
        _lastRead = now;
        LeadSeconds = _clock - newest;
        var i = 0;
        while (i + 1 < _count && _poses[At(i + 1)].Time <= _clock) i++;
        pose = _poses[At(i)];
        if (_clock >= newest) { HoldNewest++; return true; }
        // _poses[_start] is the oldest sample, since offset 0 maps to _start.
        if (_clock <= _poses[_start].Time) { HoldOldest++; return true; }

        var next = _poses[At(i + 1)];
        // Times are strictly increasing because Push rejects samples that are not newer, so the
        // divisor is positive here.
        var t = (float)Math.Clamp((_clock - pose.Time) / (next.Time - pose.Time), 0f, 1f);
        pose.X += (next.X - pose.X) * t;
        pose.Y += (next.Y - pose.Y) * t;
        pose.Z += (next.Z - pose.Z) * t;
        // The yaw difference is wrapped into -180..180 so the turn takes the short way. For
        // example, 350 to 10 gives +20 rather than -340.
        var yawStep = (next.Yaw - pose.Yaw) % 360f;
        if (yawStep > 180f) yawStep -= 360f;
        else if (yawStep < -180f) yawStep += 360f;
        pose.Yaw += yawStep * t;
        Lerps++;
        return true;
    }

    public void Clear()
    {
        // Only the indices are reset, so old poses are overwritten as new ones arrive. _level and
        // _generation stay until the next Push.
        _start = _count = 0;
        _started = false;
    }
}
