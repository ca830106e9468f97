using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Receive-side ordering and duplicate suppression for a level's state
    /// stream. UDP and the Steam relay may both duplicate or reorder packets,
    /// so a snapshot is accepted only when its revision or owner changed or
    /// its time moved forward.
    /// </summary>
    public sealed class StateStreamGate
    {
        /// <summary>
        /// Keyed per level and monster, so the same monster id in two levels is tracked separately.
        /// </summary>
        private readonly Dictionary<(int level, int monster), (int revision, byte owner, float time)> _last = new();

        public bool Accept(int level, int monster, int revision, byte owner, float time)
        {
            // NaN, infinite or negative times are rejected outright and never stored.
            if (!float.IsFinite(time) || time < 0f)
            {
                return false;
            }

            var key = (level, monster);
            // A snapshot with a new revision or owner is accepted even when its time is older;
            // only an unchanged revision and owner require time to move forward.
            if (_last.TryGetValue(key, out var previous)
                && previous.revision == revision
                && previous.owner == owner
                && time <= previous.time)
            {
                return false;
            }

            _last[key] = (revision, owner, time);
            return true;
        }

        public void Clear() => _last.Clear();

        /// <summary>16-bit wraparound, defined by the signed distance between
        /// two sequence numbers. Zero means duplicate; half-range ahead is
        /// ambiguous and is rejected rather than applied as an old backlog.</summary>
        public static bool IsNewer(ushort incoming, ushort previous)
        {
            // Unsigned subtraction wraps, e.g. incoming 2 after previous 65534 gives distance 4,
            // which counts as newer.
            var distance = (ushort)(incoming - previous);
            // Distance 0x8000 or more counts as older, so exactly half the range apart is never
            // newer.
            return distance != 0 && distance < 0x8000;
        }
    }
}
