/*
 * Simulates latency, jitter and loss for messages passed to Offer. Offer either declines and
 * returns false, so the caller handles the message as usual, or drops an unreliable message, or
 * stores a copy with a release time. Drain later hands due copies to a callback in order of
 * release time. Messages whose reliability is true or null are never released ahead of an earlier
 * one on the same connection, so jitter reorders only unreliable traffic, which is also the only
 * traffic subject to loss. Draws come from a seeded generator, so the same seed and call sequence
 * reproduce the same drops and delays.
 */
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>Injectable non-negative latency/jitter plus seeded unreliable-loss test shim.</summary>
public sealed class NetworkConditioner
{
    private struct Held
    {
        /// <summary>
        /// Reliable is null when the caller does not know it; null is treated like reliable for
        /// ordering and loss.
        /// </summary>
        public double ReleaseAt; public long Sequence; public int Connection; public byte[] Data;
        public int Length; public bool? Reliable;
    }

    private readonly List<Held> _held = new();
    private readonly Dictionary<int, double> _lastReliableRelease = new();
    private System.Random _random = new(20928);
    private long _sequence;
    public int Delayed, Dropped, Released;
    public const int MaxHeld = 8192;

    public float LatencyMs { get; private set; }
    public float JitterMs { get; private set; }
    public float LossPercent { get; private set; }
    public bool Enabled => LatencyMs > 0f || JitterMs > 0f || LossPercent > 0f;
    public int Holding => _held.Count;

    public void Configure(float latencyMs, float jitterMs, float lossPercent, int seed = 20928)
    {
        // Non-finite settings become 0, and values are clamped to at most 2000 ms latency, 1000 ms
        // jitter and 90% loss. Reseeding restarts the random sequence.
        LatencyMs = System.Math.Clamp(float.IsFinite(latencyMs) ? latencyMs : 0f, 0f, 2000f);
        JitterMs = System.Math.Clamp(float.IsFinite(jitterMs) ? jitterMs : 0f, 0f, 1000f);
        LossPercent = System.Math.Clamp(float.IsFinite(lossPercent) ? lossPercent : 0f, 0f, 90f);
        _random = new System.Random(seed);
    }

    /// <summary>Returns true when ownership moved to delayed delivery or local loss modelling.</summary>
    public bool Offer(double now, int connection, byte[] data, int length, bool? reliable)
    {
        if (!Enabled) return false;
        bool unreliable = reliable is false;
        if (unreliable && LossPercent > 0f && _random.NextDouble() * 100.0 < LossPercent)
        { Dropped++; return true; }
        // Once MaxHeld copies are pending, further messages pass through undelayed by returning
        // false.
        if (_held.Count >= MaxHeld) return false;
        // The delay is latency plus a uniform offset in ±JitterMs: a latency of 100 and jitter of
        // 30 give 0.07 to 0.13 s, and the next line floors negative totals at zero.
        double delay = LatencyMs / 1000.0 +
            (JitterMs > 0f ? (_random.NextDouble() * 2.0 - 1.0) * JitterMs / 1000.0 : 0.0);
        double release = now + System.Math.Max(0.0, delay);
        // This keeps ordered messages in sequence: a release of 0.20 following 0.25 on the same
        // connection is raised to 0.25.
        if (!unreliable)
        {
            if (_lastReliableRelease.TryGetValue(connection, out double last) && release < last)
                release = last;
            _lastReliableRelease[connection] = release;
        }
        // Copies the first length bytes so the caller can reuse its buffer once Offer returns.
        byte[] copy = new byte[length];
        System.Buffer.BlockCopy(data, 0, copy, 0, length);
        _held.Add(new Held { ReleaseAt = release, Sequence = _sequence++,
            Connection = connection, Data = copy, Length = length, Reliable = reliable });
        Delayed++;
        return true;
    }

    private readonly List<Held> _due = new();

    public void Drain(double now, System.Action<int, byte[], int, bool?> deliver)
    {
        if (_held.Count == 0) return;
        _due.Clear();
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet. The
        // sort then breaks ties in release time by Sequence, which is the Offer order.
        for (int i = _held.Count - 1; i >= 0; --i)
            if (_held[i].ReleaseAt <= now) { _due.Add(_held[i]); _held.RemoveAt(i); }
        if (_due.Count == 0) return;
        _due.Sort((a, b) => a.ReleaseAt != b.ReleaseAt
            ? a.ReleaseAt.CompareTo(b.ReleaseAt) : a.Sequence.CompareTo(b.Sequence));
        foreach (var held in _due) { Released++; deliver(held.Connection, held.Data, held.Length, held.Reliable); }
        _due.Clear();
    }

    /// <summary>
    /// Drops pending messages for the connection and its ordering floor, so a reused id starts with
    /// no delay carried over.
    /// </summary>
    public void ForgetConnection(int connection)
    { _held.RemoveAll(h => h.Connection == connection); _lastReliableRelease.Remove(connection); }

    /// <summary>
    /// Leaves the counters and the random generator as they are.
    /// </summary>
    public void Clear() { _held.Clear(); _lastReliableRelease.Clear(); }

    public string Diagnostics => Enabled
        ? $"netsim latency={LatencyMs:F0}ms jitter=±{JitterMs:F0}ms loss={LossPercent:F1}% (unreliable) holding={_held.Count} delayed={Delayed} dropped={Dropped}"
        : "netsim off";
}
