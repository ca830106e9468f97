using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>Locally sent weak-point damage not yet acknowledged. Acking a
    /// seq clears that hit and every older one; hits expire after Expiry
    /// seconds.</summary>
    public sealed class WeakPointPending
    {
        public int Count => _hits.Count;

        public static bool SeqNewer(ushort a, ushort b) => GuardianEpochGate.Newer(a, b);

        public void Add(ushort seq, float damage, float now)
        {
            if (Single.IsFinite(damage) && damage > 0)
                _hits.Add((seq, damage, now));
        }

        /// <summary>
        /// Removes seq itself and every hit that SeqNewer does not rank newer than it.
        /// </summary>
        public void Ack(ushort seq)
            => _hits.RemoveAll(h => h.Seq == seq || !SeqNewer(h.Seq, seq));

        public void Expire(float now) => _hits.RemoveAll(h => now - h.At > Expiry);

        public float Sum(float now)
        {
            float sum = 0;
            foreach (var h in _hits)
                if (now - h.At <= Expiry)
                    sum += h.Damage;
            return sum;
        }

        public void Clear() => _hits.Clear();

        /// <summary>Simulator HP minus the pending, clamped to [0, max] (max not positive: no ceiling). Non-finite simulator HP yields 0.</summary>
        public static float Predict(float simulatorHp, float pending, float max)
        {
            if (!Single.IsFinite(simulatorHp))
            {
                return 0;
            }
            // With simulator HP 500 and max 400: pending 120 gives 380, pending 600 gives 0, and
            // pending 0 gives 400.
            var hp = simulatorHp - (Single.IsFinite(pending) && pending > 0 ? pending : 0f);
            if (hp < 0) hp = 0;
            if (Single.IsFinite(max) && max > 0 && hp > max) hp = max;
            return hp;
        }

        /// <summary>How far hp lies below the sentinel, capped at Sentinel;
        /// 0 when hp is non-finite or not below the sentinel.</summary>
        public static float SentinelDrop(float sentinel, float hp)
            => !Single.IsFinite(hp) || !(hp < sentinel) ? 0 : Math.Min(sentinel - hp, Sentinel);

        /// <summary>
        /// SentinelDrop(Sentinel, 999700) returns 300; any hp at or above the sentinel returns 0.
        /// </summary>
        public const float Sentinel = 1e6f;

        public const float Expiry = 5f;
        private readonly List<(ushort Seq, float Damage, float At)> _hits = new List<(ushort, float, float)>();
    }
}
