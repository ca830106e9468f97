/*
 * Value key pairing a simulator byte with an epoch, compared field by field so equal pairs match
 * and hash alike.
 */
using System;

namespace AILimitCoop.Net;

public readonly struct TimelineId : IEquatable<TimelineId>
{
    public readonly byte Simulator;
    public readonly int Epoch;

    public TimelineId(byte simulator, int epoch)
    {
        Simulator = simulator;
        Epoch = epoch;
    }

    public bool Equals(TimelineId other) => Simulator == other.Simulator && Epoch == other.Epoch;

    public override bool Equals(object? obj) =>
        obj is TimelineId other && Equals(other);

    /// <summary>
    /// Mixes both fields, for example simulator 2 and epoch 5 give 794 ^ 5 = 799.
    /// </summary>
    public override int GetHashCode() => (Simulator * 397) ^ Epoch;

    public override string ToString() => $"peer {Simulator} epoch {Epoch}";
}
