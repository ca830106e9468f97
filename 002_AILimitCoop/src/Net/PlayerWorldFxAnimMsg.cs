using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Replicates a player's world-space skill visuals by animator state: for each
/// effect, the animator slot, controller, hashed state and normalized time, so the
/// receiver can drive its own copy to the same point, plus a bounded local offset
/// and rotation.
/// </summary>
public sealed class PlayerWorldFxAnimMsg
{
    public const int MaxEntries = 16;
    /// <summary>Animator slots one effect may use.</summary>
    public const int MaxAnimatorsPerEffect = 8;

    public byte PeerId;
    public int LevelId;
    public readonly List<Entry> Entries = new();

    public struct Entry
    {
        public int EffectId;
        public byte Animator;
        public int Controller;
        public int StateHash;
        public float NormalizedTime;
        /// <summary>Position of the effect at the sampled state.</summary>
        public float PX, PY, PZ;
        /// <summary>Rotation of the effect at the sampled state.</summary>
        public float RX, RY, RZ;
    }

    public void Write(NetWriter w)
    {
        w.Byte(NetMsg.PlayerWorldFxAnim);
        w.Byte(PeerId);
        w.Int(LevelId);
        // Entries past MaxEntries are dropped silently on send, while Read throws on a count above
        // 16.
        int n = Math.Min(Entries.Count, MaxEntries);
        w.Byte((byte)n);
        for (int i = 0; i < n; i++)
        {
            var e = Entries[i];
            w.Int(e.EffectId);
            w.Byte(e.Animator);
            w.Int(e.Controller);
            w.Int(e.StateHash);
            w.Float(e.NormalizedTime);
            w.Float(e.PX); w.Float(e.PY); w.Float(e.PZ);
            w.Float(e.RX); w.Float(e.RY); w.Float(e.RZ);
        }
    }

    public static PlayerWorldFxAnimMsg Read(NetReader r)
    {
        var m = new PlayerWorldFxAnimMsg { PeerId = r.Byte(), LevelId = r.Int() };
        int n = r.Byte();
        // Each entry is 41 bytes after a 7-byte header, so a full message is at most 663 bytes.
        if (n > MaxEntries) throw new FormatException("Too many world effect animator states");
        for (int i = 0; i < n; i++)
            m.Entries.Add(new Entry {
                EffectId = r.Int(), Animator = r.Byte(), Controller = r.Int(), StateHash = r.Int(), NormalizedTime = r.Float(),
                PX = r.Float(), PY = r.Float(), PZ = r.Float(), RX = r.Float(), RY = r.Float(), RZ = r.Float() });
        if (r.Remaining != 0) throw new FormatException("Trailing world effect animator data");
        return m;
    }

    public bool IsValid
    {
        get
        {
            // Unlike party life messages, level 0 is rejected here, and an empty entry list is
            // invalid.
            if (LevelId <= 0 || Entries.Count == 0 || Entries.Count > MaxEntries) return false;
            foreach (var e in Entries)
            {
                if (e.EffectId == 0 || e.Animator >= MaxAnimatorsPerEffect || e.StateHash == 0) return false;
                // Normalized time above 1 is accepted, up to 10000.
                if (!float.IsFinite(e.NormalizedTime) || e.NormalizedTime < 0f || e.NormalizedTime > 10000f) return false;
                if (!float.IsFinite(e.PX) || !float.IsFinite(e.PY) || !float.IsFinite(e.PZ)) return false;
                if (!float.IsFinite(e.RX) || !float.IsFinite(e.RY) || !float.IsFinite(e.RZ)) return false;
                // Only the offset is bounded, to ±50 on each axis. Rotation just has to be finite.
                if (Math.Abs(e.PX) > 50f || Math.Abs(e.PY) > 50f || Math.Abs(e.PZ) > 50f) return false;
            }
            return true;
        }
    }
}
