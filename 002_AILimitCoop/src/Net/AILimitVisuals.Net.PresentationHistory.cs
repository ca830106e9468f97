using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Identifies one writer of a history. Two ids are equal only when both simulator and epoch
    /// match.
    /// </summary>
    public readonly struct TimelineId : IEquatable<TimelineId>
    {
        public readonly byte Simulator;
        public readonly int Epoch;
        public TimelineId(byte simulator, int epoch)
        {
            Simulator = simulator;
            Epoch = epoch;
        }
        public bool Equals(TimelineId other) => Simulator == other.Simulator && Epoch == other.Epoch;
        public override bool Equals(object obj) => obj is TimelineId other && Equals(other);
        public override int GetHashCode() => (int)Simulator * 397 ^ Epoch;
        public override string ToString() => $"peer {Simulator} epoch {Epoch}";
    }

    /// <summary>Rendered clock and facts keyed by the host's fixed-step lockstep frame. Only one
    /// simulator is recorded at a time (its epoch), and frames come out strictly increasing.</summary>
    public sealed class PresentationHistory
    {
        public const int Capacity = 512;
        public enum Crossing : byte { Empty, NotYet, Found, TooOld }

        /// <summary>
        /// Parallel ring buffers. _next is the slot written next, and the oldest sample sits _count
        /// slots behind it.
        /// </summary>
        private readonly int[] _frames = new int[Capacity];
        private readonly float[] _clocks = new float[Capacity];
        private readonly float[] _xs = new float[Capacity];
        private readonly float[] _ys = new float[Capacity];
        private readonly float[] _zs = new float[Capacity];
        private readonly float[] _yaws = new float[Capacity];
        private int _next;
        private int _count;

        public TimelineId Timeline { get; private set; }
        public bool HasTimeline { get; private set; }
        public int Count => _count;
        /// <summary>
        /// NaN and -1 stand for an empty history.
        /// </summary>
        public float LatestClock => _count == 0 ? float.NaN : _clocks[(_next - 1 + Capacity) % Capacity];
        public int LatestFrame => _count == 0 ? -1 : _frames[(_next - 1 + Capacity) % Capacity];

        /// <summary>Adopts whoever is simulating now; a different writer drops the old samples.</summary>
        public bool Adopt(TimelineId timeline)
        {
            // The same timeline keeps its samples. The result is true only when an earlier
            // timeline is replaced; a first adoption returns false.
            if (HasTimeline && Timeline.Equals(timeline)) return false;
            bool changed = HasTimeline;
            Timeline = timeline;
            HasTimeline = true;
            _next = _count = 0;
            return changed;
        }

        public void Clear()
        {
            _next = _count = 0;
            HasTimeline = false;
        }

        /// <summary>Rendered clock of a lockstep frame; the position it carries is NaN.</summary>
        public void Record(int frame, float clock)
        {
            Record(frame, clock, float.NaN, float.NaN, float.NaN, float.NaN);
        }

        /// <summary>World position of a lockstep frame; duplicate clocks combine by maximum. A frame
        /// that reports earlier than the one before it is a clock reset, not history to keep.</summary>
        public void Record(int frame, float clock, float x, float y, float z)
        {
            Record(frame, clock, x, y, z, float.NaN);
        }

        /// <summary>Yaw joins the position.</summary>
        public void Record(int frame, float clock, float x, float y, float z, float yaw)
        {
            // A non-finite clock is ignored entirely, so no NaN clock can enter the history.
            if (!float.IsFinite(clock)) return;
            if (_count > 0)
            {
                int last = (_next - 1 + Capacity) % Capacity;
                // A frame earlier than the newest wipes the history, and this sample becomes the
                // first one. A later frame with an older clock is raised to the previous clock, so
                // clocks never decrease.
                if (frame < _frames[last]) { _next = _count = 0; }
                else if (frame == _frames[last])
                {
                    // The clock keeps the larger value. Position and yaw take the newest call's
                    // values, NaN included, so a clock-only call clears them.
                    _clocks[last] = Math.Max(_clocks[last], clock);
                    _xs[last] = x; _ys[last] = y; _zs[last] = z; _yaws[last] = yaw;
                    return;
                }
                else if (clock < _clocks[last]) clock = _clocks[last];
            }
            _frames[_next] = frame;
            _clocks[_next] = clock;
            _xs[_next] = x;
            _ys[_next] = y;
            _zs[_next] = z;
            _yaws[_next] = yaw;
            _next = (_next + 1) % Capacity;
            // Once full, each new sample overwrites the oldest.
            if (_count < Capacity) _count++;
        }

        /// <summary>The recorded position of <paramref name="frame"/>, if the frame has a sample
        /// and it carried a position.</summary>
        public bool TryPosition(int frame, out float x, out float y, out float z)
        {
            x = y = z = float.NaN;
            // Walks from newest to oldest. Frames strictly increase, so the search stops at the
            // first older frame.
            for (int missed = 1; missed <= _count; missed++)
            {
                int slot = (_next - missed + Capacity) % Capacity;
                int sampled = _frames[slot];
                if (sampled == frame)
                {
                    // A clock-only sample holds NaN position and reports no position.
                    if (!float.IsFinite(_xs[slot]) || !float.IsFinite(_ys[slot]) || !float.IsFinite(_zs[slot]))
                        return false;
                    x = _xs[slot];
                    y = _ys[slot];
                    z = _zs[slot];
                    return true;
                }
                if (sampled < frame) return false;
            }
            return false;
        }

        /// <summary>The recorded yaw of <paramref name="frame"/>, if it carried one.</summary>
        public bool TryYaw(int frame, out float yaw)
        {
            yaw = float.NaN;
            for (int missed = 1; missed <= _count; missed++)
            {
                int slot = (_next - missed + Capacity) % Capacity;
                int sampled = _frames[slot];
                if (sampled == frame)
                {
                    // A sample recorded without yaw holds NaN and reports none.
                    if (!float.IsFinite(_yaws[slot])) return false;
                    yaw = _yaws[slot];
                    return true;
                }
                if (sampled < frame) return false;
            }
            return false;
        }

        /// <summary>Earliest frame whose recorded clock has reached the sender's. Samples too old
        /// to still hold it are named separately, so a guest can resync without inventing a delay.
        /// Clocks are non-decreasing (enforced by <see cref="Record(int, float, float, float, float, float)"/>),
        /// so a newest sample below the sender's clock proves nothing has crossed yet.</summary>
        public Crossing FirstFrameReaching(float senderTime, out int frame)
        {
            frame = -1;
            if (_count == 0) return Crossing.Empty;
            int last = (_next - 1 + Capacity) % Capacity;
            // Clocks never decrease, so a newest clock below the sender's means no sample has
            // reached it.
            if (_clocks[last] < senderTime) return Crossing.NotYet;
            int first = (_next - _count + Capacity) % Capacity;
            // A full buffer whose oldest sample already reached the clock may have overwritten the
            // true crossing. With fewer samples, the oldest is the real first, and the loop
            // returns it.
            if (_clocks[first] >= senderTime && _count == Capacity) return Crossing.TooOld;
            for (int skipped = 0; skipped < _count; skipped++)
            {
                int slot = (first + skipped) % Capacity;
                if (_clocks[slot] >= senderTime)
                {
                    frame = _frames[slot];
                    return Crossing.Found;
                }
            }
            // Reached only when senderTime is NaN, because every comparison with NaN is false.
            return Crossing.NotYet;
        }
    }
}
