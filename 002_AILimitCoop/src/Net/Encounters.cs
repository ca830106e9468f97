using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Actor-independent and per-hit policy decisions.
    /// </summary>
    public static class GhostPerception
    {
        /// <summary>Analog-stick movement (the wire carries magnitude only).</summary>
        public const float NoisySpeed = 3f;
        public const float HearInterval = 1f;
        public const float TreeCheckInterval = 1f;

        /// <summary>
        /// A newly entered Circle camp steals primary from an existing camper,
        /// but a second camper can never oust a settled one.
        /// </summary>
        public static bool CircleHandoff(bool currentInside, bool challengerInside) { return challengerInside && !currentInside; }
        public static bool KeepForCircle(bool currentInside, bool challengerInside) { return currentInside && !challengerInside; }

        /// <summary>
        /// Horizontal hearing within the auditory distance (at most 200 m) for
        /// movement at or above NoisySpeed, limited to a 10 m vertical band.
        /// </summary>
        public static bool Hears(float dx, float dy, float dz, float auditoryDistance, float speed)
        {
            // NaN or infinite input never counts as heard.
            if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz) || !float.IsFinite(speed)) return false;
            // The negated comparison also rejects a NaN distance.
            if (!(auditoryDistance > 0f) || auditoryDistance > 200f) return false;
            if (speed < 3f) return false;
            // Horizontal range is compared squared to avoid a square root; height must lie
            // strictly within 10 either way.
            return dx * dx + dz * dz <= auditoryDistance * auditoryDistance && dy < 10f && dy > -10f;
        }
        /// <summary>
        /// Physics speed from two adjacent authority-clock snapshots. Tiny
        /// intervals are held because quantization and bounded jitter can turn
        /// a negligible micrometre into an enormous spurious velocity.
        /// </summary>
        public static float HorizontalSpeed(float dx, float dz, float seconds)
        {
            // Below 0.05 s, or a NaN interval, speed reads as 0; e.g. 0.001 over 0.01 s would give
            // 0.1 m/s.
            if (!(seconds >= 0.05f) || !float.IsFinite(dx) || !float.IsFinite(dz)) return 0f;
            float v = (float)Math.Sqrt(dx * dx + dz * dz) / seconds;
            // Speeds of 50 or more are treated as teleports and read as 0.
            return float.IsFinite(v) && v < 50f ? v : 0f;
        }
    }

    /// <summary>
    /// Per-id replay clock for periodic perception checks such as hearing and tree scan.
    /// It needs no Unity state.
    /// </summary>
    public sealed class PerceptionThrottle
    {
        readonly float _interval;
        readonly Dictionary<int, float> _next = new Dictionary<int, float>();
        public PerceptionThrottle(float interval) { _interval = interval; }
        public bool TryTake(int id, float now)
        {
            float next;
            // An id not seen yet is always allowed; a refused call does not push the next time
            // back.
            if (_next.TryGetValue(id, out next) && now < next) return false;
            _next[id] = now + _interval;
            return true;
        }
        public void Forget(int id) { _next.Remove(id); }
        public void Clear() { _next.Clear(); }
        public int Count { get { return _next.Count; } }
    }

    /// <summary>Epoch guard for Guardian replies: matching the epoch alone
    /// would let a delayed reply through, so only newer epochs are accepted
    /// for the current level.</summary>
    public sealed class GuardianEpochGate
    {
        int _level = -1;
        ushort _epoch;
        bool _has;
        /// <summary>The newest epoch observed for the current level.</summary>
        public ushort Last { get { return _epoch; } }
        /// <summary>
        /// Wraparound comparison: a counts as newer when it is 1..32767 ahead of b, e.g. 2 is newer
        /// than 65535.
        /// </summary>
        public static bool Newer(ushort a, ushort b) { unchecked { ushort d = (ushort)(a - b); return d != 0 && d < 32768; } }
        public bool Accept(int level, ushort epoch)
        {
            if (!_has || level != _level)
            {
                // First message after a level change adopts its epoch: a fight
                // already running when the game was entered must not be dropped.
                _has = true; _level = level; _epoch = epoch;
                return true;
            }
            // An equal epoch is refused too, so a repeated reply is dropped.
            if (!Newer(epoch, _epoch)) return false;
            _epoch = epoch;
            return true;
        }
        public void Clear() { _has = false; _level = -1; _epoch = 0; }
    }
    /// <summary>
    /// How a client arrived at a hit verdict: the outcome, any fallback or
    /// cancel reason, the frame it was decided on versus the current frame,
    /// and the timing observed at receipt and at resolution.
    /// </summary>
    public struct HitResolution
    {
        public HitOutcome Outcome;
        public FallbackReason Fallback;
        public CancelReason Cancel;
        public int DecidingFrame;
        public int CurrentFrame;
        public float Held;
        public float LeadAtReceipt;
        public float LeadAtResolution;

        /// <summary>
        /// True when the verdict came from a recorded earlier frame rather than the current one.
        /// </summary>
        public bool UsesHistory { get { return DecidingFrame != CurrentFrame; } }
    }

}
