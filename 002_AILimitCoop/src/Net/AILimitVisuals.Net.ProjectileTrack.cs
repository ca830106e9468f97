/*
 * Keeps a short, strictly time-ordered list of poses for one projectile and gives the pose to draw
 * at a given clock. Between samples it interpolates position linearly and angles by the shortest
 * turn. Past the newest sample it pushes position along the last step for at most 0.2 seconds.
 * Finished says when the track can be dropped: at an explicit End, or one second after the newest
 * sample.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>Presentation samples of one authoritative projectile, interpolated by clock
    /// and extrapolated briefly past the newest sample.</summary>
    public sealed class ProjectileTrack
    {
        public const int MaxSamples = 96;
        public const float MaxHold = 1.0f;
        public const float MaxExtrapolation = 0.200f;

        private readonly List<(float time, Pose pose)> _samples = new List<(float, Pose)>();
        public float End { get; set; } = float.NaN;
        public int Count => _samples.Count;
        public float Start => _samples.Count == 0 ? float.NaN : _samples[0].time;
        public float Newest => _samples.Count == 0 ? float.NaN : _samples[_samples.Count - 1].time;

        public void Add(float time, float[] placement)
        {
            if (!float.IsFinite(time) || placement == null || placement.Length < 6) return;
            // Duplicate datagrams carry the same simulation time, and later receipts
            // may be older, so never replace an equal estimate or regress to an older one.
            if (_samples.Count > 0 && time <= Newest) return;
            // At 96 samples the oldest one is dropped, which moves Start forward and makes earlier
            // clocks unanswerable.
            if (_samples.Count >= MaxSamples) _samples.RemoveAt(0);
            _samples.Add((time, new Pose
            {
                X = placement[0], Y = placement[1], Z = placement[2],
                Pitch = placement[3], Yaw = placement[4], Roll = placement[5]
            }));
        }

        public bool Finished(float clock)
        {
            if (_samples.Count == 0) return true;
            // A set End takes priority. Otherwise the track lingers MaxHold past its newest
            // sample, so with a newest sample at 3.0 it finishes once the clock passes 4.0.
            return float.IsFinite(End) ? clock >= End : clock > Newest + MaxHold;
        }

        public bool TryPose(float clock, out Pose pose)
        {
            pose = default;
            if (_samples.Count == 0 || !float.IsFinite(clock) || clock < Start) return false;
            int last = _samples.Count - 1;
            if (clock >= _samples[last].time)
            {
                pose = _samples[last].pose;
                if (last == 0) return true;
                var previous = _samples[last - 1];
                float span = _samples[last].time - previous.time;
                // Example: samples at 1.0 with X 0 and at 1.1 with X 1, at clock 1.5. The amount
                // is capped to 0.2 and the scale is 2, so X becomes 3. Rotation is held, not
                // extrapolated.
                float amount = Math.Min(clock - _samples[last].time, MaxExtrapolation);
                if (span > 0.0001f && amount > 0f)
                {
                    float scale = amount / span;
                    pose.X += (pose.X - previous.pose.X) * scale;
                    pose.Y += (pose.Y - previous.pose.Y) * scale;
                    pose.Z += (pose.Z - previous.pose.Z) * scale;
                }
                return true;
            }
            int next = 1;
            while (_samples[next].time < clock) next++;
            var a = _samples[next - 1];
            var b = _samples[next];
            float t = (clock - a.time) / Math.Max(b.time - a.time, 0.0001f);
            pose = new Pose
            {
                X = a.pose.X + (b.pose.X - a.pose.X) * t,
                Y = a.pose.Y + (b.pose.Y - a.pose.Y) * t,
                Z = a.pose.Z + (b.pose.Z - a.pose.Z) * t,
                Pitch = LerpAngle(a.pose.Pitch, b.pose.Pitch, t),
                Yaw = LerpAngle(a.pose.Yaw, b.pose.Yaw, t),
                Roll = LerpAngle(a.pose.Roll, b.pose.Roll, t)
            };
            return true;
        }

        private static float LerpAngle(float a, float b, float t)
        {
            // The C# remainder keeps the sign of b - a, so both directions need folding. From 350
            // to 10 gives -340, which folds to 20, so halfway is 360 rather than being wrapped to
            // 0.
            float delta = (b - a) % 360f;
            if (delta > 180f) delta -= 360f;
            else if (delta < -180f) delta += 360f;
            return a + delta * t;
        }

        public struct Pose { public float X, Y, Z, Pitch, Yaw, Roll; }
    }
}
