namespace AILimitCoop.Game;

/// <summary>
/// Damage a kill dealt, keyed by monster instance id and kept for a short time, so a later
/// frame for the same kill can reuse it instead of reporting its own figure.
/// </summary>
public sealed class ExecutionLedger
{
    public const float LifetimeSeconds = 6f;
    readonly Dictionary<long, (float Damage, float Expires)> _pending = new();
    public int Count => _pending.Count;
    /// <summary>
    /// Adding the same monster again replaces its damage and restarts its lifetime.
    /// </summary>
    public void Add(long monster, float damage, float now) => _pending[monster] = (damage, now + LifetimeSeconds);
    public bool TryGet(long monster, float now, out float damage)
    {
        damage = 0f;
        if (!_pending.TryGetValue(monster, out var entry)) return false;
        // Expired entries are only removed when read; unread ones stay until Remove or Clear.
        if (now > entry.Expires) { _pending.Remove(monster); return false; }
        damage = entry.Damage;
        return true;
    }
    public void Remove(long monster) => _pending.Remove(monster);
    public void Clear() => _pending.Clear();
}
