/*
 * WorldStateMsg carries one door, lever or lift state together with versioning fields and validity
 * rules. Write refuses invalid messages, then writes a 42 byte, the common header and, for lifts
 * only, a motion block. Read starts at Level, so it does not consume that leading byte.
 * WorldStateBook keeps the latest accepted message per object for one level and subscription, and
 * a newer epoch discards everything stored.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>Dynamic static-level switch/door state, including lift motion.</summary>
public struct WorldStateMsg
{
    /// <summary>
    /// Value is 0 or 1 for doors and levers and a floor from 1 to 256 for lifts.
    /// </summary>
    public int Level, ObjectId, Value,
               LastFloor, StoredState;
    public WorldKind Kind;
    /// <summary>
    /// Epoch, Revision and Sequence must be nonzero for Valid. Generation and Subscription are
    /// checked as nonzero only in Read, and Motion must be nonzero for lifts.
    /// </summary>
    public uint Generation, Subscription, Epoch, Revision, Sequence, Motion, AckRequest;
    public bool Working, Up;
    public float X, Y, Z, StartX, StartY, StartZ,
                 Timer, Duration, StartDelay, EndDelay;

    /// <summary>Wraparound-safe monotonic comparison for wire revisions.</summary>
    public static bool Newer(uint a, uint b) => unchecked((int)(a - b)) > 0;

    /// <summary>Finite, bounded contract shared by singles and snapshots.</summary>
    public static bool ValidObject(int level, int id, WorldKind kind, int value)
    {
        // Negative level or id is rejected, and any kind other than the three listed falls through
        // to false.
        if (level < 0 || id < 0) return false;
        if (kind == WorldKind.Door || kind == WorldKind.Lever) return value is >= 0 and <= 1;
        // For example, a lift with Value 0 or 257 is invalid.
        return kind == WorldKind.Lift && value is >= 1 and <= 256;
    }

    /// <summary>Finite, bounded contract shared by singles and snapshots.</summary>
    public bool Valid => ValidObject(Level, ObjectId, Kind, Value)
        && Epoch != 0u && Revision != 0u && Sequence != 0u
        && (Kind != WorldKind.Lift || (
            LastFloor is >= 1 and <= 256 && StoredState is >= 0 and <= 256 && Motion != 0u
            && FinitePosition(X, Y, Z) && FinitePosition(StartX, StartY, StartZ) && float.IsFinite(Timer)
            && Timer is >= 0f and <= 86400f && float.IsFinite(Duration) && Duration > 0f && Duration <= 86400f
            && float.IsFinite(StartDelay) && Math.Abs(StartDelay) <= 3600f
            && float.IsFinite(EndDelay) && Math.Abs(EndDelay) <= 3600f));

    /// <summary>
    /// Each coordinate must be finite with a magnitude strictly below one million.
    /// </summary>
    private static bool FinitePosition(float x, float y, float z)
        => float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
           && Math.Abs(x) < 1_000_000f && Math.Abs(y) < 1_000_000f && Math.Abs(z) < 1_000_000f;

    public void Write(NetWriter w)
    {
        // Throws before writing anything, so an invalid message leaves no partial record.
        if (!Valid) throw new FormatException("Invalid world state");
        w.Byte(42); w.Int(Level); w.Int(ObjectId); w.Byte((byte)Kind);
        w.Int(Value); w.UInt(Generation); w.UInt(Subscription); w.UInt(Epoch); w.UInt(Revision);
        w.UInt(Sequence); w.UInt(AckRequest);
        // Doors and levers end after AckRequest; only lifts carry the motion block.
        if (Kind != WorldKind.Lift) return;
        w.UInt(Motion); w.Int(LastFloor); w.Int(StoredState);
        // Working is bit 1 and Up is bit 2; Read rejects any other bits.
        w.Byte((byte)((Working ? 1 : 0) | (Up ? 2 : 0)));
        w.Float(X); w.Float(Y); w.Float(Z); w.Float(StartX); w.Float(StartY); w.Float(StartZ);
        w.Float(Timer); w.Float(Duration); w.Float(StartDelay); w.Float(EndDelay);
    }
    public static WorldStateMsg Read(NetReader r)
    {
        // Field order must mirror Write after its leading byte.
        var m = new WorldStateMsg { Level = r.Int(), ObjectId = r.Int(), Kind = (WorldKind)r.Byte(),
            Value = r.Int(), Generation = r.UInt(), Subscription = r.UInt(), Epoch = r.UInt(),
            Revision = r.UInt(), Sequence = r.UInt(), AckRequest = r.UInt() };
        if (m.Kind == WorldKind.Lift)
        {
            m.Motion = r.UInt(); m.LastFloor = r.Int(); m.StoredState = r.Int();
            byte flags = r.Byte(); if (flags > 3) throw new FormatException("Invalid lift flags");
            m.Working = (flags & 1) != 0; m.Up = (flags & 2) != 0;
            m.X = r.Float(); m.Y = r.Float(); m.Z = r.Float(); m.StartX = r.Float(); m.StartY = r.Float();
            m.StartZ = r.Float(); m.Timer = r.Float(); m.Duration = r.Float(); m.StartDelay = r.Float(); m.EndDelay = r.Float();
        }
        // Leftover bytes, or a zero Generation or Subscription, reject the whole message.
        if (!m.Valid || m.Generation == 0 || m.Subscription == 0 || r.Remaining != 0)
            throw new FormatException("Invalid world state");
        return m;
    }
}
/// <summary>
/// Versioned world book. Dictionary alone cannot reject old snapshots after a low-quality
/// epoch change or partially applied newer snapshot.
/// </summary>
public sealed class WorldStateBook
{
    /// <summary>
    /// Stays -1 until Begin. While Subscription is zero, Accept rejects everything.
    /// </summary>
    public int Level { get; private set; } = -1;
    public uint Subscription { get; private set; }
    public uint Epoch { get; private set; }
    public int Count => _states.Count;
    public IEnumerable<WorldStateMsg> States => _states.Values;
    readonly Dictionary<int, WorldStateMsg> _states = new();

    public void Begin(int level, uint subscription)
    {
        // Epoch 0 lets the first valid epoch be adopted without comparison.
        Level = level; Subscription = subscription; Epoch = 0; _states.Clear();
    }

    public bool TryGet(int id, out WorldStateMsg state) => _states.TryGetValue(id, out state);

    /// <summary>Accept only current subscription/epoch, newest sequence, and no object downgrade.</summary>
    public bool Accept(WorldStateMsg m)
    {
        if (!m.Valid || m.Level != Level || m.Subscription != Subscription || Subscription == 0) return false;
        if (Epoch != m.Epoch)
        {
            // An older epoch is rejected. A newer one clears every stored object, so all objects
            // must be re-sent under it.
            if (Epoch != 0 && !WorldStateMsg.Newer(m.Epoch, Epoch)) return false;
            Epoch = m.Epoch; _states.Clear();
        }
        if (_states.TryGetValue(m.ObjectId, out var old))
        {
            // A per-generation Kind is immutable; changing it is protocol corruption.
            if (old.Kind != m.Kind || !WorldStateMsg.Newer(m.Sequence, old.Sequence)
                || (old.Revision != m.Revision && !WorldStateMsg.Newer(m.Revision, old.Revision))) return false;
        }
        else
        {
            // Bound the number of tracked objects.
            if (_states.Count >= 8192) return false;
        }
        // Replaces the stored state for that object in full.
        _states[m.ObjectId] = m;
        return true;
    }
}
