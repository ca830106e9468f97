using System;
using System.Collections.Generic;

namespace AILimitCoop.Net {
    public sealed class LossEstimator {
        /// <summary>The time constant, in seconds, over which the counts decay.</summary>
        public const float Window = 15f;
        /// <summary>
        /// Percent reads 0 until the decayed total reaches this.
        /// </summary>
        public const int MinSamples = 20;

        float _typical;       // seconds; what a healthy gap looks like
        float _got, _lost;    // decayed counts of arrived and inferred-missing updates
        float _at = float.NaN;          // when the counts were last decayed
        float _lastSenderTime = float.NaN;

        public void Arrived(float senderTime, float now) {
            if (!float.IsFinite(senderTime) || !float.IsFinite(now)) return;
            float gap = senderTime - _lastSenderTime;
            // _lastSenderTime starts as NaN, which makes the first gap NaN too.
            bool first = !float.IsFinite(_lastSenderTime);
            _lastSenderTime = senderTime;
            // The first of a run has no gap, and a gap this long is a break, not a lossy link.
            if (first || !(gap > 0f) || gap > 10f) return;
            if (float.IsFinite(_at) && now > _at) {
                // After one Window of 15 seconds the counts are kept at about 37%.
                float keep = (float)Math.Exp(-(now - _at) / Window);
                _got *= keep;
                _lost *= keep;
            }
            _at = now;
            // The first usable gap seeds the typical spacing.
            if (_typical <= 0f) { _typical = gap; }
            if (gap > 1.6f * _typical) {
                // ceil() would add a whole update where only part of one was late.
                _lost += Math.Min(8f, (float)Math.Round(gap / _typical) - 1f);
            } else {
                // Only normal gaps move the typical spacing, 10% at a time, so losses don't
                // inflate it.
                _typical += (gap - _typical) * 0.1f;
            }
            // The arrival itself always counts once.
            _got++;
        }

        public float Percent {
            get { return _got + _lost < MinSamples ? 0f : 100f * _lost / (_got + _lost); }
        }

        public void Reset() { _typical = _got = _lost = 0f; _at = _lastSenderTime = float.NaN; }
    }

    /// <summary>
    /// A stream's playback delay, raised to the largest recent arrival gap and decaying slowly
    /// back towards the configured value.
    /// </summary>
    public sealed class AdaptiveDelay {
        public const float Margin = 0.02f;
        public const float Max = 0.3f;
        public const float DecayPerSecond = 0.015f;    // about 20 s to clear a single spike

        // Gaps beyond these are the sender's own respacing or a break, not jitter.
        public const float StreamGap = 0.30f;
        public const float IgnoreGap = 0.60f;

        float _need;
        float _at = float.NaN;
        public int Raises;

        public float Need { get { return _need; } }

        void Decay(float now) {
            // A 0.3 s need falls by 0.015 each second and is gone after 20 seconds.
            if (float.IsFinite(_at) && now > _at) _need = Math.Max(0f, _need - (now - _at) * DecayPerSecond);
            if (float.IsFinite(now)) _at = now;
        }

        public void Observe(float senderGap, float receiveGap, float now) {
            if (!(senderGap > 0f) || senderGap > StreamGap) return;        // the sender's own respacing
            if (!(receiveGap >= 0f) || receiveGap > IgnoreGap) return;     // a break, not jitter
            Decay(now);
            // Only a larger gap raises the need; Raises counts those steps.
            if (receiveGap > _need) { _need = receiveGap; Raises++; }
        }

        public float Delay(float configured, float now) {
            // When disabled, or with a configured value that isn't positive, it passes through
            // unchanged.
            if (!Enabled || !float.IsFinite(configured) || configured <= 0f) return configured;
            Decay(now);
            // Never below the configured value: a need of 0.12 with 0.1 configured gives 0.14, and
            // a large need is capped at 0.3.
            return Math.Max(configured, Math.Min(Max, _need + Margin));
        }

        /// <summary>
        /// One estimate per stream, keyed by the stream's sender.
        /// </summary>
        static readonly Dictionary<byte, AdaptiveDelay> _monsterStreams =
            new Dictionary<byte, AdaptiveDelay>();

        /// <summary>On by default.</summary>
        public static bool Enabled = true;

        public static AdaptiveDelay ForMonstersOf(byte peer) {
            AdaptiveDelay a;
            // Created on first use and kept until ForgetAll.
            if (!_monsterStreams.TryGetValue(peer, out a)) _monsterStreams[peer] = a = new AdaptiveDelay();
            return a;
        }

        public static void ForgetAll() { _monsterStreams.Clear(); }

        public static string Describe() {
            var sb = new System.Text.StringBuilder("adaptiveDelay=" + (Enabled ? "on" : "off"));
            foreach (var kv in _monsterStreams)
                sb.AppendFormat(" enemiesOf{0}={1:F0}ms/raises{2}", kv.Key, kv.Value._need * 1000f, kv.Value.Raises);
            return sb.ToString();
        }
    }
}
