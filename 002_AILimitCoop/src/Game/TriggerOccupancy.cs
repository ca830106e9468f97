using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// Which teammates stand in one trigger, so a trigger fires once when a teammate steps in,
/// not on every poll while they stay.
/// </summary>
public sealed class TriggerOccupancy
{
    private readonly HashSet<byte> _inside = new();

    /// <summary>Records where the peer is; true only when the peer has just stepped in.</summary>
    public bool Update(byte peer, bool inside)
    {
        if (inside) return _inside.Add(peer);
        _inside.Remove(peer);
        return false;
    }

    /// <summary>Forgets peers no longer present, so they count as stepping in again when they return.</summary>
    public void Retain(HashSet<byte> present) => _inside.RemoveWhere(p => !present.Contains(p));

    public void Clear() => _inside.Clear();
}
