using AILimitCoop.Net;

namespace AILimitCoop.Game;

// Buffered playback for one peer's position and facing, so a remote body glides
// instead of teleporting on every send. This is display only. Gameplay hits travel
// in their own messages and tell the receiver where to spawn their own copy.
public sealed class PlayerPlayback
{
    /// <summary>
    /// The ring holds the 24 newest poses, oldest at _start, in send-time order.
    /// </summary>
    private readonly Pose[] _poses = new Pose[24];
    private int _start, _count, _level;
    private uint _generation;
    private float _clock, _lastRead, _receivedAt;
    private bool _started;

    public int Lerps, HoldNewest, HoldOldest;

    public static float PlayedSeconds, StarvedSeconds;
    public static int Starves;

    public readonly AdaptiveDelay Jitter = new();
    public int Count => _count;
    public float LeadSeconds { get; private set; }

    private bool _starving;

    private int At(int offset) => (_start + offset) % _poses.Length;

    public void Push(PlayerStateMsg state, float receivedAt)
    {
        if (!float.IsFinite(state.SendTime) || !float.IsFinite(state.X) || !float.IsFinite(state.Y) ||
            !float.IsFinite(state.Z) || !float.IsFinite(state.Yaw) || !float.IsFinite(receivedAt)) return;

        if (_count > 0)
        {
            Pose newest = _poses[At(_count - 1)];
            // A new run or process must start a new timeline.
            if (state.LevelId != _level || state.Generation != _generation) Clear();
            else
            {
                // Duplicate or older send.
                if (state.SendTime <= newest.Time) return;
                // Observe gets the send gap and the receive gap between consecutive in-order
                // poses.
                Jitter.Observe(state.SendTime - newest.Time, receivedAt - _receivedAt, receivedAt);
                float dx = state.X - newest.X, dy = state.Y - newest.Y, dz = state.Z - newest.Z;
                // A jump of more than 8 units restarts the buffer, so the body snaps instead of
                // gliding across.
                if (dx * dx + dy * dy + dz * dz > 64f) Clear();  // reset or teleport
            }
        }

        // When full, the oldest pose is dropped.
        if (_count == _poses.Length) { _start = At(1); _count--; }
        _poses[At(_count++)] = new Pose
        {
            Time = state.SendTime, X = state.X, Y = state.Y, Z = state.Z, Yaw = state.Yaw,
        };
        _level = state.LevelId;
        _generation = state.Generation;
        _receivedAt = receivedAt;
    }

    public bool Read(float now, float delay, out Pose pose)
    {
        pose = default;
        if (_count == 0 || !float.IsFinite(now)) return false;
        if (!float.IsFinite(delay)) delay = 0.1f;
        delay = Jitter.Delay(delay, now);

        float newest = _poses[At(_count - 1)].Time;
        // host is the send time to show: newest minus the clamped delay, advanced by time since
        // the last receive, never past newest. Newest 10.0, delay 0.1, received 0.05 s ago gives
        // 9.95.
        float host = Math.Min(newest, newest - Math.Clamp(delay, 0f, 0.5f) + Math.Max(0f, now - _receivedAt));
        // dt is capped so a stall cannot jump the clock.
        float dt = _started ? Math.Clamp(now - _lastRead, 0f, 0.25f) : 0f;

        // The clock advances with real time and eases toward the target; a large
        // lag snaps to it. It never runs past the newest pose or backwards.
        if (!_started) { _clock = host; _started = true; }
        else
        {
            float target = _clock + dt;
            float lag = host - target;
            // At 60 reads a second dt is about 0.017, so about 3% of the lag is closed per read.
            if (lag > 0.75f) target = host; else target += lag * Math.Min(1f, dt * 2f);
            _clock = Math.Min(newest, Math.Max(_clock, target));
        }
        _lastRead = now;
        LeadSeconds = _clock - newest;

        // Starvation accounting, only while the peer is sending and moving.
        if (_count >= 2 && dt > 0f && now - _receivedAt < 0.4f)
        {
            Pose last = _poses[At(_count - 1)], prev = _poses[At(_count - 2)];
            float dx = last.X - prev.X, dy = last.Y - prev.Y, dz = last.Z - prev.Z;
            // Only counted when the last two poses are at most 0.3 s apart and moved more than
            // 0.01 units.
            if (last.Time - prev.Time <= 0.3f && dx * dx + dy * dy + dz * dz > 1e-4f)
            {
                bool waiting = _clock >= newest;
                if (waiting)
                {
                    StarvedSeconds += dt;
                    // Starves counts entries into waiting, not frames spent there.
                    if (!_starving) Starves++;
                }
                else PlayedSeconds += dt;
                _starving = waiting;
            }
        }

        int i = 0;
        while (i + 1 < _count && _poses[At(i + 1)].Time <= _clock) i++;
        pose = _poses[At(i)];

        if (_clock >= newest)
        {
            HoldNewest++;
            return true;
        }
        if (_clock <= _poses[_start].Time)
        {
            HoldOldest++;
            return true;
        }

        Pose next = _poses[At(i + 1)];
        float t = Math.Clamp((_clock - pose.Time) / (next.Time - pose.Time), 0f, 1f);
        pose.X += (next.X - pose.X) * t;
        pose.Y += (next.Y - pose.Y) * t;
        pose.Z += (next.Z - pose.Z) * t;
        // Yaw turns the short way: from 10 to 350 the difference is -20, not 340.
        float yaw = (next.Yaw - pose.Yaw) % 360f;
        if (yaw > 180f) yaw -= 360f;
        else if (yaw < -180f) yaw += 360f;
        pose.Yaw += yaw * t;
        Lerps++;
        return true;
    }

    public void Clear()
    {
        // _level and _generation are kept, and the next Push overwrites them.
        _start = _count = 0;
        _started = false;
    }

    public struct Pose
    {
        public float Time;
        public float X, Y, Z, Yaw;
    }
}
