/*
 * Defines the wire messages for boss presentation snapshots and boss progress, plus an estimator
 * of peer clock offsets from relayed timestamps. Each Write emits its message-type byte first, but
 * Read starts at the first field, so the type byte must already be consumed before Read is called.
 * Read throws FormatException on out-of-range fields or leftover bytes, so a malformed packet
 * never produces a half-built message.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

public sealed class BossPresentationMsg
{
    public const int MaxEntries = 32;
    public int Level;
    public ulong Epoch;
    public uint Revision, Generation, Subscription;
    public readonly List<(int Key, BossPresentationFlags Flags)> Entries = new();
    public bool Valid
    {
        get
        {
            // Level and Revision must be positive and Epoch non-zero. Each entry needs a
            // non-negative key and non-zero flags using only the two known bits. A duplicate key
            // fails because HashSet.Add returns false.
            if (Level <= 0 || Epoch == 0 || Revision == 0 || Entries.Count > MaxEntries) return false;
            var keys = new HashSet<int>();
            foreach (var e in Entries)
                if (e.Key < 0 || e.Flags == 0 || (e.Flags & ~(BossPresentationFlags.BossPerformance | BossPresentationFlags.CombatReady)) != 0 ||
                   !keys.Add(e.Key)) return false;
            return true;
        }
    }
    public void Write(NetWriter w)
    {
        w.Byte((byte)Msg.BossPresentation); w.Int(Level); w.ULong(Epoch); w.UInt(Revision);
        w.UInt(Generation); w.UInt(Subscription);
        // The entry count goes out as one byte, matching the single-byte read in Read.
        w.Byte((byte)Entries.Count);
        foreach (var e in Entries) { w.Int(e.Key); w.Byte((byte)e.Flags); }
    }
    public static BossPresentationMsg Read(NetReader r)
    {
        var m = new BossPresentationMsg { Level = r.Int(), Epoch = r.ULong(), Revision = r.UInt(),
                                          Generation = r.UInt(), Subscription = r.UInt() };
        int count = r.Byte();
        // The byte count can be up to 255, so it is checked against 32 before any entries are
        // read.
        if (count > MaxEntries) throw new FormatException("Too many boss presentation entries");
        for (int i = 0; i < count; i++) m.Entries.Add((r.Int(), (BossPresentationFlags)r.Byte()));
        // Valid is rerun on the parsed entries, and trailing bytes are rejected.
        if (!m.Valid || r.Remaining != 0) throw new FormatException("Invalid boss presentation snapshot");
        return m;
    }
    /// <summary>Accepts only a valid snapshot for the current subscription and generation. A snapshot
    /// for another level, epoch, subscription or generation than the current one replaces it; otherwise
    /// only a newer revision is taken.</summary>
    public static bool Accept(BossPresentationMsg current, BossPresentationMsg incoming, uint subscription, uint generation)
    {
        if (incoming == null || !incoming.Valid || subscription == 0 ||
            incoming.Subscription != subscription || incoming.Generation != generation) return false;
        // A change of level, epoch, subscription or generation replaces the current snapshot
        // whatever its revision.
        if (current == null || current.Level != incoming.Level || current.Epoch != incoming.Epoch ||
            current.Subscription != incoming.Subscription || current.Generation != incoming.Generation) return true;
        // When the identity matches, revision order alone decides whether the snapshot is taken.
        return WorldStateMsg.Newer(incoming.Revision, current.Revision);
    }
}
public sealed class BossProgressMsg
{
    public const int MaxEntries = 32;
    public int LevelId;
    public readonly List<int> DeadActors = new();
    public readonly List<(int Key, int State)> Interactive = new();
    public bool IsEmpty => DeadActors.Count == 0 && Interactive.Count == 0;
    public void Write(NetWriter w)
    {
        // Both lists are capped here, so each byte count written below cannot exceed 32.
        if (DeadActors.Count > MaxEntries || Interactive.Count > MaxEntries)
            throw new FormatException("Invalid boss progress size");
        w.Byte((byte)Msg.BossProgress); w.Int(LevelId);
        w.Byte((byte)DeadActors.Count); foreach (int k in DeadActors) w.Int(k);
        w.Byte((byte)Interactive.Count); foreach (var e in Interactive) { w.Int(e.Key); w.Int(e.State); }
    }
    public static BossProgressMsg Read(NetReader r)
    {
        var m = new BossProgressMsg { LevelId = r.Int() };
        int n = r.Byte();
        if (m.LevelId <= 0 || n > MaxEntries) throw new FormatException("Invalid boss progress level or size");
        // Dead-actor keys may be zero, but interactive keys below must be positive and their
        // states non-negative.
        for (int i = 0; i < n; i++) { int k = r.Int(); if (k < 0) throw new FormatException("Invalid boss progress actor"); m.DeadActors.Add(k); }
        int m2 = r.Byte(); if (m2 > MaxEntries) throw new FormatException("Invalid boss progress size");
        for (int i = 0; i < m2; i++) { int k = r.Int(), s = r.Int(); if (k <= 0 || s < 0) throw new FormatException("Invalid boss progress state"); m.Interactive.Add((k, s)); }
        if (r.Remaining != 0) throw new FormatException("Trailing boss progress data");
        return m;
    }
}

// One estimator per directed peer pair. Record the observed minimum of local receive time minus the
// sender timestamp carried by the relay, retaining the previous ten-second window as a filter floor.
public sealed class ClockOffsetEstimator
{
    public const float WindowSeconds = 10f;
    /// <summary>
    /// PositiveInfinity means a window has no sample yet, so any real offset replaces it.
    /// </summary>
    private sealed class Track { public float WindowStart; public double Current = double.PositiveInfinity, Previous = double.PositiveInfinity; }
    private readonly Dictionary<byte, Track> _tracks = new();

    public void Observe(byte peer, float localReceive, float senderTime)
    {
        if (!float.IsFinite(localReceive) || !float.IsFinite(senderTime)) return;
        // The first sample from a peer opens its window at that sample's receive time.
        if (!_tracks.TryGetValue(peer, out var track)) _tracks[peer] = track = new Track { WindowStart = localReceive };
        // A window rolls over only when a sample arrives. For example, with the window opened at
        // 3.0, a sample at 13.2 moves Current into Previous and opens a new window at 13.2.
        if (localReceive - track.WindowStart >= WindowSeconds)
        { track.Previous = track.Current; track.Current = double.PositiveInfinity; track.WindowStart = localReceive; }
        // The offset is clock difference plus transit time, so the smallest offset is the one with
        // the least delay.
        double offset = localReceive - (double)senderTime;
        if (offset < track.Current) track.Current = offset;
    }

    public float Offset(byte peer)
    {
        if (!_tracks.TryGetValue(peer, out var t)) return float.NaN;
        // Taking the lower of both windows keeps the old floor while a new window has few samples.
        // With no samples at all, the result is NaN.
        double value = Math.Min(t.Current, t.Previous);
        return double.IsPositiveInfinity(value) ? float.NaN : (float)value;
    }
    public float ExtraTransit(byte peer, float localReceive, float senderTime)
    { float offset = Offset(peer); return float.IsNaN(offset) ? float.NaN : localReceive - senderTime - offset; }
    public void Forget(byte peer) => _tracks.Remove(peer);
    public void Clear() => _tracks.Clear();
}
