/*
 * Buffers timestamped monster snapshots from a remote sender in a 16-slot ring ordered by sender
 * time, and plays them back behind a delay. Push appends only strictly newer samples, and clears
 * the ring first when the position jumps more than 8 units. PushImpact splices a sample into its
 * sorted place, or overwrites one with the same time. Read moves a playback clock toward the
 * newest sample minus the delay, never backward or past the newest, then blends the two samples
 * around it into the caller's state.
 */
using AILimitCoop.Net;
using System;

namespace AILimitCoop.Game;

public sealed class MonsterPlayback
{
    private const int Capacity = 16;
    private readonly MonsterState[] _states = new MonsterState[Capacity];
    private readonly float[] _times = new float[Capacity];
    private int _start, _count;
    /// <summary>
    /// _newestReceivedAt is the local receive time of the newest sample; NaN means unknown until
    /// the next Read fills it in with that call's time.
    /// </summary>
    private float _clock, _lastRead, _newestReceivedAt = float.NaN;
    private bool _started;
    public int ImpactsInserted, ImpactsTooLate, FencesApplied;
    public int Count => _count;
    public float Clock => _started ? _clock : float.NaN;
    public bool AtNewest => _count > 0 && _started && _clock >= _times[At(_count - 1)];
    public MonsterPlayback() { for (int i = 0; i < Capacity; i++) _states[i] = new MonsterState(); }
    private int At(int offset) => (_start + offset) % Capacity;
    public void Push(MonsterState state, float senderTime, float receivedAt = float.NaN)
    {
        if (!float.IsFinite(senderTime)) return;
        if (_count > 0)
        {
            var i = At(_count - 1);
            if (senderTime <= _times[i]) return;
            var a = _states[i];
            float dx = state.X - a.X, dy = state.Y - a.Y, dz = state.Z - a.Z;
            // A squared distance over 64 means more than 8 units from the last sample, so that
            // jump is not blended across.
            if (dx * dx + dy * dy + dz * dz > 64f) Clear();
        }
        // When the ring is full, the oldest slot is released before appending.
        if (_count == Capacity) { _start = At(1); _count--; }
        var j = At(_count++);
        RemoteMonster.CopyState(state, _states[j]); _times[j] = senderTime; _newestReceivedAt = receivedAt;
    }
    public bool PushImpact(MonsterState state, float senderTime, float receivedAt)
    {
        if (state == null || !float.IsFinite(senderTime)) return false;
        if (_started && senderTime < _clock) { ImpactsTooLate++; return false; }
        int pos = 0; while (pos < _count && _times[At(pos)] < senderTime) pos++;
        if (pos < _count && _times[At(pos)] == senderTime)
        {
            RemoteMonster.CopyState(state, _states[At(pos)]); ImpactsInserted++; return true;
        }
        if (_count == Capacity)
        {
            // If the impact belongs before everything we still know about, drop the impact.
            // Otherwise drop the oldest live sample to keep the ring bounded.
            if (pos == 0) { ImpactsTooLate++; return false; }
            // pos shifts down one because the oldest sample has just left the ring.
            _start = At(1); _count--; pos--;
        }
        for (int i = _count; i > pos; i--)
        {
            RemoteMonster.CopyState(_states[At(i - 1)], _states[At(i)]); _times[At(i)] = _times[At(i - 1)];
        }
        RemoteMonster.CopyState(state, _states[At(pos)]); _times[At(pos)] = senderTime; _count++;
        // The newest receive time changes only when the impact became the newest sample.
        if (pos == _count - 1) _newestReceivedAt = receivedAt;
        ImpactsInserted++;
        return true;
    }
    public bool Read(float now, float delay, MonsterState output, float fence = float.PositiveInfinity)
    {
        if (_count == 0) return false;
        if (!float.IsFinite(_newestReceivedAt)) _newestReceivedAt = now;
        float newest = _times[At(_count - 1)];
        // If packets stop for a moment, keep playing a small buffer of known motion and then a
        // briefly held final state. Do not extrapolate the monster into a confident guess.
        float advance = MathF.Min(newest, newest - Math.Clamp(delay, 0f, 0.5f) + MathF.Max(0f, now - _newestReceivedAt));
        float dt = _started ? MathF.Max(0f, MathF.Min(0.25f, now - _lastRead)) : 0f;
        float oldClock = _clock; bool startedBeforeRead = _started;
        if (!_started) { _clock = advance; _started = true; }
        else
        {
            // The clock closes the gap at twice dt per second, so at dt 0.016 about 3% of the
            // error is closed this frame.
            float rate = MathF.Min(1f, dt * 2f);
            float target = _clock + dt;
            float error = advance - target;
            // A malformed clock value from the sender or a long render stall should not release
            // the buffered monster thousands of seconds into the future.
            if (error > 0.75f) target = advance;
            else target += error * rate;
            // The clock only moves forward and never past the newest sample.
            _clock = MathF.Min(newest, MathF.Max(_clock, target));
        }
        if (startedBeforeRead && oldClock < fence && _clock > fence) { _clock = fence; FencesApplied++; }
        _lastRead = now;
        // a is the last sample at or before the clock, or 0 when the clock precedes every sample,
        // in which case t clamps to 0.
        int a = 0; while (a + 1 < _count && _times[At(a + 1)] <= _clock) a++;
        int ai = At(a), bi = At(Math.Min(a + 1, _count - 1));
        RemoteMonster.CopyState(_states[ai], output);
        if (ai == bi) return true;
        float t = (_clock - _times[ai]) / (_times[bi] - _times[ai]); t = Math.Clamp(t, 0f, 1f);
        var b = _states[bi]; output.X += (b.X - output.X) * t; output.Y += (b.Y - output.Y) * t; output.Z += (b.Z - output.Z) * t;
        // This takes the shortest turn: from 350 to 10, the raw difference of -340 becomes +20.
        float yaw = (b.Yaw - output.Yaw) % 360f; if (yaw > 180f) yaw -= 360f; else if (yaw < -180f) yaw += 360f;
        output.Yaw += yaw * t;
        // Layers and params blend only when their identifiers match in both samples; otherwise the
        // older sample's value is kept.
        for (int i = 0; i < output.LayerCount && i < b.LayerCount; i++) if (output.Layers[i].Hash == b.Layers[i].Hash && output.Layers[i].Generation == b.Layers[i].Generation)
            output.Layers[i].NormalizedTime += (b.Layers[i].NormalizedTime - output.Layers[i].NormalizedTime) * t;
        for (int i = 0; i < output.ParamCount && i < b.ParamCount; i++) if (output.Params[i].Hash == b.Params[i].Hash)
            output.Params[i].Value += (b.Params[i].Value - output.Params[i].Value) * t;
        return true;
    }
    public void Clear() { _start = _count = 0; _started = false; _newestReceivedAt = float.NaN; }
}
