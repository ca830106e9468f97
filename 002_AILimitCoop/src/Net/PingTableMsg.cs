/*
 * Carries up to 16 peer and round-trip-time pairs, written as a count byte and then a peer byte
 * and a u16 millisecond value for each pair. Add filters and clamps entries, and Read rejects any
 * entry that Add would have altered.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>Per-slot smoothed application-level RTT, broadcast by the host to the roster.</summary>
public sealed class PingTableMsg
{
    public const int MaxMs = 9999;
    public int Count;
    public readonly byte[] Peers = new byte[16];
    public readonly ushort[] Ms = new ushort[16];

    public void Add(byte peer, int ms)
    {
        // Drops the entry without error when the table is full, the peer id is 16 or more, or ms
        // is not positive. Larger values are clamped, so 12000 is stored as 9999.
        if (Count >= Peers.Length || peer >= 16 || ms <= 0) return;
        Peers[Count] = peer;
        Ms[Count] = (ushort)Math.Min(ms, MaxMs);
        Count++;
    }

    public void Write(NetWriter w)
    {
        w.Byte(NetMsg.PingTable);
        w.Byte((byte)Count);
        for (int i = 0; i < Count; i++) { w.Byte(Peers[i]); w.UShort(Ms[i]); }
    }

    public static PingTableMsg Read(NetReader r)
    {
        var m = new PingTableMsg();
        int n = r.Byte();
        if (n > 16) throw new FormatException("Invalid ping table");
        for (int i = 0; i < n; i++)
        {
            byte peer = r.Byte();
            ushort ms = r.UShort();
            // Zero or over-limit values throw here instead of being silently dropped or clamped by
            // Add. Duplicate peers are not rejected.
            if (peer >= 16 || ms == 0 || ms > MaxMs) throw new FormatException("Invalid ping table");
            m.Add(peer, ms);
        }
        if (r.Remaining != 0) throw new FormatException("Invalid ping table");
        return m;
    }
}
