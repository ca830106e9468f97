/*
 * Batches the current world-space end points of effect lines for one peer and level, keyed by
 * effect id and path index. It uses the same tag-then-fields layout as the other effect messages
 * and has a wrapping sequence number.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>Where one hero's lightning arcs currently end, in world space.</summary>
    public sealed class PlayerWorldFxLineMsg
    {
        public const int MaxEntries = 32;

        /// <summary>Longest polyline stored per effect.</summary>
        public const int MaxPathsPerEffect = 8;

        public byte PeerId;
        public int LevelId;
        public ushort Sequence;
        public readonly List<Entry> Entries = new List<Entry>();
        public struct Entry
        {
            public int EffectId;
            public byte Path;
            public float X, Y, Z;
        }

        public void Write(NetWriter w)
        {
            w.Byte(71);
            w.Byte(PeerId); w.Int(LevelId); w.UShort(Sequence);
            // Entries past 32 are dropped, so the count fits the byte that Read checks against
            // MaxEntries.
            int count = Math.Min(Entries.Count, MaxEntries);
            w.Byte((byte)count);
            for (int index = 0; index < count; index++)
            {
                var e = Entries[index];
                w.Int(e.EffectId);
                w.Byte(e.Path);
                w.Float(e.X); w.Float(e.Y); w.Float(e.Z);
            }
        }

        public static PlayerWorldFxLineMsg Read(NetReader r)
        {
            var message = new PlayerWorldFxLineMsg { PeerId = r.Byte(), LevelId = r.Int(), Sequence = r.UShort() };
            int count = r.Byte();
            if (count > MaxEntries) throw new FormatException("Too many world effect line ends");
            for (int index = 0; index < count; index++)
                message.Entries.Add(new Entry { EffectId = r.Int(), Path = r.Byte(), X = r.Float(), Y = r.Float(), Z = r.Float() });
            // Refusing trailing bytes catches a sender whose entry layout differs, since each
            // entry must be exactly an int, a byte and three floats.
            if (r.Remaining != 0) throw new FormatException("Trailing world effect line data");
            return message;
        }

        public bool IsValid
        {
            get
            {
                if (LevelId <= 0 || Entries.Count == 0) return false;
                foreach (var e in Entries)
                {
                    // Path must be 0 to 7, below MaxPathsPerEffect. One bad entry or any zero
                    // EffectId rejects the whole batch.
                    if (e.EffectId == 0 || e.Path >= MaxPathsPerEffect) return false;
                    if (!float.IsFinite(e.X) || !float.IsFinite(e.Y) || !float.IsFinite(e.Z)) return false;
                }
                return true;
            }
        }
    }
}
