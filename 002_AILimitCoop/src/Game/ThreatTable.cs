namespace AILimitCoop.Game;

/// <summary>
/// One monster's threat per player (peer id). Damage, sight and a native fight add threat, which
/// fades over time; Choose picks the target among the players the monster may pursue. A committed
/// target is kept for a short hold and until a challenger clearly leads, so the monster does not
/// flip between two players every tick. 255 means no player.
/// </summary>
public sealed class ThreatTable
{
    public const byte None = 255;
    /// <summary>Share of threat that fades per second: 10 falls to 1 in about 23 s.</summary>
    private const float DecayPerSecond = 0.1f;
    /// <summary>A score that has faded below this is forgotten.</summary>
    private const float ForgetBelow = 0.05f;
    /// <summary>How long a committed target is kept against any challenger.</summary>
    public const float HoldSeconds = 2f;
    /// <summary>After the hold, a challenger needs this many times the target's threat.</summary>
    public const float SwitchMargin = 1.25f;

    private readonly Dictionary<byte, float> _scores = new();
    private readonly List<byte> _peers = new();
    private float _committedAt = float.NegativeInfinity;

    /// <summary>The target last committed as the monster's native target.</summary>
    public byte Current { get; private set; } = None;

    public float Score(byte peer) => _scores.TryGetValue(peer, out var s) ? s : 0f;

    public void Add(byte peer, float amount)
    {
        if (amount <= 0f) return;
        _scores[peer] = Score(peer) + amount;
    }

    public void Decay(float dt)
    {
        if (dt <= 0f || _scores.Count == 0) return;
        float keep = MathF.Exp(-DecayPerSecond * dt);
        _peers.Clear();
        _peers.AddRange(_scores.Keys);
        foreach (var peer in _peers)
        {
            float s = _scores[peer] * keep;
            if (s < ForgetBelow) _scores.Remove(peer);
            else _scores[peer] = s;
        }
    }

    /// <summary>
    /// The eligible player with the most threat (the current target on a tie), or None. The current
    /// target stays while it is eligible and either inside its hold or not outscored by the margin.
    /// </summary>
    public byte Choose(List<byte> eligible, float now)
    {
        byte best = None;
        float bestScore = -1f;
        foreach (var peer in eligible)
        {
            float s = Score(peer);
            if (s > bestScore || (s == bestScore && peer == Current)) { best = peer; bestScore = s; }
        }
        if (best == None || best == Current || Current == None || !eligible.Contains(Current))
            return best;
        if (now - _committedAt < HoldSeconds || bestScore < Score(Current) * SwitchMargin)
            return Current;
        return best;
    }

    public void Commit(byte peer, float now)
    {
        Current = peer;
        _committedAt = now;
    }

    public void Clear()
    {
        _scores.Clear();
        Current = None;
        _committedAt = float.NegativeInfinity;
    }
}
