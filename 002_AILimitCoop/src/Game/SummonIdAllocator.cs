using System;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// Hands out instance ids for this player's shared summons, in this player's band
/// (<see cref="SummonIds"/>). The sequence starts at a seeded random point, so a game
/// restarted in the same session does not reuse the ids it handed out just before.
/// </summary>
public sealed class SummonIdAllocator
{
    private int _sequence;

    public SummonIdAllocator(int seed)
    {
        _sequence = new Random(seed).Next(1, SummonIds.BandSize);
    }

    /// <summary>The next id in that peer's band; the sequence wraps from 99,999 back to 1.</summary>
    public int Next(byte peer)
    {
        int id = SummonIds.Make(peer, _sequence);
        _sequence = _sequence >= SummonIds.BandSize - 1 ? 1 : _sequence + 1;
        return id;
    }
}
