/*
 * Maps a monster id to its finishing-blow damage with an expiry. Adding again for the same monster
 * overwrites the damage and restarts the 6-second lifetime.
 */
using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// Bounded record of one awarded finishing blow per monster. Entries expire after
/// <see cref="LifetimeSeconds"/>.
/// </summary>
public sealed class ExecutionLedger {
    public const float LifetimeSeconds = 6f;
    private readonly Dictionary<long, (float Damage, float Until)> _pending = new();
    public int Count => _pending.Count;

    public void Add(long monster, float damage, float now)
        => _pending[monster] = (damage, now + LifetimeSeconds);

    public bool TryGet(long monster, float now, out float damage) {
        damage = 0f;
        if (!_pending.TryGetValue(monster, out var entry)) return false;
        // An expired entry is removed when it is read. An entry added at time 10 is still returned
        // at exactly 16 and dropped after that.
        if (now > entry.Until) { _pending.Remove(monster); return false; }
        damage = entry.Damage; return true;
    }
    public void Remove(long monster) => _pending.Remove(monster);
    public void Clear() => _pending.Clear();
}
