namespace AILimitCoop.Net;

/// <remarks>
/// A strike is applied to the shown health bar immediately, without waiting
/// for a round trip. It settles against the authority's next health frames;
/// a strike left unanswered past its deadline is dropped and pauses further
/// predictions for a while.
/// </remarks>
public sealed class HealthPrediction
{
    public const float MinRoundTrip = 0.08f;
    public const float Grace = 0.5f;
    public const float PauseAfterMiss = 4f;
    /// <summary>
    /// Static, so these counters sum over every instance.
    /// </summary>
    public static int Predicted, Confirmed, Unanswered;

    private struct Hit
    {
        public float Damage;
        public float Until;
    }

    private readonly List<Hit> _hits = new();
    private float _last = float.NaN;
    private float _pausedUntil = float.NegativeInfinity;

    public bool Pending => _hits.Count > 0;

    public void Strike(float damage, float roundTrip, float now)
    {
        if (!(damage > 0f) || !float.IsFinite(damage)) return;
        // A round trip below 0.08 s, or NaN, gets no prediction.
        if (!(roundTrip >= MinRoundTrip)) return;
        if (now < _pausedUntil) return;
        if (_hits.Count >= 32) return;
        // At most 32 pending. The deadline is now + min(rtt, 2) + 0.5: rtt 0.3 at t=10 expires at
        // 10.8.
        _hits.Add(new Hit { Damage = damage, Until = now + Math.Min(roundTrip, 2f) + Grace });
        Predicted++;
    }

    /// <summary>Fold one authority health frame into the bar.</summary>
    public float Show(float simulated, float now)
    {
        // Only a fall from the previous frame settles strikes; the first frame after Clear just
        // sets the baseline.
        if (float.IsFinite(_last) && simulated < _last)
        {
            float drop = _last - simulated;
            while (drop > 0f && _hits.Count > 0)
            {
                Hit h = _hits[0];
                // A drop under half the oldest strike only shrinks it; otherwise the strike is
                // confirmed and the rest carries on. Strikes 10,10 with drop 12: first confirmed,
                // second becomes 8.
                if (drop < h.Damage * 0.5f)
                {
                    h.Damage -= drop;
                    _hits[0] = h;
                    break;
                }
                _hits.RemoveAt(0);
                Confirmed++;
                drop -= h.Damage;
            }
        }
        _last = simulated;
        // Only expired strikes at the front are dropped, and each one pauses new strikes for 4 s.
        while (_hits.Count > 0 && now >= _hits[0].Until)
        {
            _hits.RemoveAt(0);
            Unanswered++;
            _pausedUntil = now + PauseAfterMiss;
        }
        float shown = simulated;
        foreach (Hit h in _hits) shown -= h.Damage;
        // While strikes are pending the bar never shows below min(1, simulated): simulated 5 with
        // 20 pending shows 1.
        return _hits.Count > 0 ? Math.Max(Math.Min(1f, simulated), shown) : simulated;
    }

    public void Clear()
    {
        // The miss pause and the counters survive Clear.
        _hits.Clear();
        _last = float.NaN;
    }
}
