/*
 * Buffers timestamped monster states from the network and plays them back a little behind the
 * sender's clock. Push appends states in sender-time order and feeds arrival gaps to the optional
 * jitter estimator. PushImpact inserts states out of order. Read advances a smoothed playback
 * clock toward a target derived from the newest sample and writes an interpolated state into the
 * caller's object. Clear drops all history, so the next Read restarts the clock from scratch.
 */
using AILimitCoop.Net;

namespace AILimitCoop.Game;

// <summary>Receive-driven remote-monster timeline.</summary>
public sealed class MonsterPlayback
{
    private const int Capacity = 16;

    /// <summary>
    /// Ring buffer of pre-allocated states: logical entry 0 is the oldest and sits at _start, and
    /// times ascend across the _count live entries.
    /// </summary>
    private readonly MonsterState[] _states = new MonsterState[Capacity];
    private readonly float[] _times = new float[Capacity];
    private int _start, _count;
    /// <summary>
    /// NaN means the arrival time of the newest sample is unknown; Read then stamps it with its own
    /// now.
    /// </summary>
    private float _newestReceivedAt = float.NaN;
    /// <summary>
    /// _clock is in sender seconds, _lastRead in the caller's local seconds.
    /// </summary>
    private float _clock, _lastRead;
    private bool _started;

    public int ImpactsInserted, ImpactsTooLate, FencesApplied;
    public AdaptiveDelay Jitter;
    /// <summary>
    /// Static, so these starvation totals add up across every instance.
    /// </summary>
    public static float PlayedSeconds, StarvedSeconds;
    public static int Starves;
    private bool _starving;

    public int Count => _count;
    public float Clock => _started ? _clock : float.NaN;
    public bool AtNewest => _count > 0 && _started && _clock >= _times[At(_count - 1)];

    public MonsterPlayback()
    {
        for (var i = 0; i < Capacity; i++) _states[i] = new MonsterState();
    }

    private int At(int offset) => (_start + offset) % Capacity;

    public void Push(MonsterState state, float senderTime, float receivedAt = float.NaN)
    {
        if (!float.IsFinite(senderTime)) return;
        int index;
        if (_count > 0)
        {
            var newest = At(_count - 1);
            // Samples not strictly newer than the newest buffered one are dropped, which keeps
            // times strictly ascending.
            if (senderTime <= _times[newest]) return;
            if (float.IsFinite(receivedAt) && float.IsFinite(_newestReceivedAt))
                Jitter?.Observe(senderTime - _times[newest], receivedAt - _newestReceivedAt, receivedAt);
            var previous = _states[newest];
            var dx = state.X - previous.X;
            var dy = state.Y - previous.Y;
            var dz = state.Z - previous.Z;
            // A jump of more than 8 units (squared 64) discards the history, so playback never
            // interpolates across a teleport.
            if (dx * dx + dy * dy + dz * dz > 64f) Clear();
        }
        // When full, the oldest entry is evicted to make room.
        if (_count == Capacity) { _start = At(1); _count--; }
        index = At(_count++);
        RemoteMonster.CopyState(state, _states[index]);
        _times[index] = senderTime;
        _newestReceivedAt = receivedAt;
    }

    public bool PushImpact(MonsterState state, float senderTime, float receivedAt)
    {
        if (state == null || !float.IsFinite(senderTime)) return false;
        // An impact already behind the playback clock could never be shown.
        if (_started && senderTime < _clock) { ImpactsTooLate++; return false; }
        var index = 0;
        while (index < _count && _times[At(index)] < senderTime) index++;
        if (index < _count && _times[At(index)] == senderTime)
        {
            RemoteMonster.CopyState(state, _states[At(index)]);
            ImpactsInserted++;
            return true;
        }
        if (_count == Capacity)
        {
            // When full, an impact that would become the oldest entry would be evicted at once, so
            // it is rejected instead.
            if (index == 0) { ImpactsTooLate++; return false; }
            _start = At(1); _count--; index--;
        }
        // Shifts later entries up one slot to open position index.
        for (var i = _count; i > index; i--)
        {
            RemoteMonster.CopyState(_states[At(i - 1)], _states[At(i)]);
            _times[At(i)] = _times[At(i - 1)];
        }
        RemoteMonster.CopyState(state, _states[At(index)]);
        _times[At(index)] = senderTime;
        _count++;
        if (index == _count - 1) _newestReceivedAt = receivedAt;
        ImpactsInserted++;
        return true;
    }

    // <summary>False on empty buffer. fence clamps the clock so playback does not run past it.</summary>
    public bool Read(float now, float delay, MonsterState output, float fence = float.PositiveInfinity)
    {
        if (_count == 0) return false;
        if (!float.IsFinite(_newestReceivedAt)) _newestReceivedAt = now;
        var newest = _times[At(_count - 1)];
        if (Jitter != null) delay = Jitter.Delay(delay, now);
        // Target playback time: with newest 10.0, delay 0.1 and the newest sample received 0.05 s
        // ago, the target is 9.95, never past newest.
        var drainRate = System.Math.Min(newest, newest - System.Math.Clamp(delay, 0f, 0.5f)
            + System.Math.Max(0f, now - _newestReceivedAt));
        // dt is capped at 0.25 s so a long stall between reads does not jump the clock.
        var dt = _started ? System.Math.Clamp(now - _lastRead, 0f, 0.25f) : 0f;
        var previousClock = _clock;
        var wasStarted = _started;
        if (!_started) { _clock = drainRate; _started = true; }
        else
        {
            var advanced = _clock + dt;
            var rateError = drainRate - advanced;
            // Trailing the target by more than 0.75 s snaps to it; otherwise the gap closes
            // gradually: clock 9.90, dt 0.016 and target 9.95 give 9.916 plus 0.034 times 0.032,
            // about 9.917.
            if (rateError > 0.75f) advanced = drainRate;
            else advanced += rateError * System.Math.Min(1f, dt * 2f);
            // The clock never runs backward and never passes the newest sample.
            _clock = System.Math.Min(newest, System.Math.Max(_clock, advanced));
        }
        // The fence only applies when this read would cross it.
        if (wasStarted && previousClock < fence && _clock > fence)
        {
            _clock = fence;
            FencesApplied++;
        }
        _lastRead = now;
        // Starvation is only counted while data is fresh and the monster is actually moving
        // between closely spaced samples.
        if (_count >= 2 & wasStarted && now - _newestReceivedAt < 0.4f)
        {
            var newestIndex = At(_count - 1);
            var previousIndex = At(_count - 2);
            var dx = _states[newestIndex].X - _states[previousIndex].X;
            var dy = _states[newestIndex].Y - _states[previousIndex].Y;
            var dz = _states[newestIndex].Z - _states[previousIndex].Z;
            if (_times[newestIndex] - _times[previousIndex] <= 0.3f && dx * dx + dy * dy + dz * dz > 0.0001f)
            {
                var starving = _clock >= newest;
                if (starving) { StarvedSeconds += dt; if (!_starving) Starves++; }
                else PlayedSeconds += dt;
                _starving = starving;
            }
        }

        var prev = 0;
        while (prev + 1 < _count && _times[At(prev + 1)] <= _clock) prev++;
        var aIndex = At(prev);
        var bIndex = At(System.Math.Min(prev + 1, _count - 1));
        RemoteMonster.CopyState(_states[aIndex], output);
        if (aIndex == bIndex) return true;
        var t = System.Math.Clamp((_clock - _times[aIndex]) / (_times[bIndex] - _times[aIndex]), 0f, 1f);
        var b = _states[bIndex];
        output.X += (b.X - output.X) * t;
        output.Y += (b.Y - output.Y) * t;
        output.Z += (b.Z - output.Z) * t;
        // Wraps the yaw turn into the shortest arc: 350 to 10 gives -340, then +20.
        var turn = (b.Yaw - output.Yaw) % 360f;
        if (turn > 180f) turn -= 360f;
        else if (turn < -180f) turn += 360f;
        output.Yaw += turn * t;
        for (var i = 0; i < output.LayerCount && i < b.LayerCount; i++)
        {
            // Animation times only blend when both samples describe the same layer state.
            if (output.Layers[i].Hash != b.Layers[i].Hash ||
                output.Layers[i].Generation != b.Layers[i].Generation) continue;
            output.Layers[i].NormalizedTime += (b.Layers[i].NormalizedTime - output.Layers[i].NormalizedTime) * t;
        }
        for (var i = 0; i < output.ParamCount && i < b.ParamCount; i++)
        {
            if (output.Params[i].Hash != b.Params[i].Hash) continue;
            output.Params[i].Value += (b.Params[i].Value - output.Params[i].Value) * t;
        }
        return true;
    }

    public void Clear() { _start = _count = 0; _started = false; _newestReceivedAt = float.NaN; }
}
