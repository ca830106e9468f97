/*
 * Wire messages for visible game effects started by a remote player. PlayerWorldFxMsg starts or
 * ends one effect and carries its address text, a six-float placement and attach text.
 * PlayerWorldFxMoveMsg sends batched position and rotation updates for effects, ordered by a
 * wrapping sequence number. Each Write emits a tag byte and then the fields in the exact order the
 * matching Read takes them, so Read begins at the peer id and the tag must be consumed before it
 * is called. Read rejects only wire-shape problems such as count, length and trailing bytes, and
 * IsValid is a separate content check.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>Continuous moves for up to a few dozen attached game effects.</summary>
    public sealed class PlayerWorldFxMoveMsg
    {
        public const int MaxEntries = 24;

        public byte PeerId;
        public int LevelId;
        public ushort Sequence;
        public float Time;
        public readonly List<Entry> Entries = new List<Entry>();
        public struct Entry
        {
            public int EffectId;
            public float X, Y, Z;
            public float Pitch, Yaw, Roll;
        }

        public void Write(NetWriter w)
        {
            w.Byte(62);
            w.Byte(PeerId); w.Int(LevelId); w.UShort(Sequence); w.Float(Time);
            // Entries past MaxEntries are dropped rather than sent, so the count fits in one byte
            // and stays within what Read accepts.
            int count = Math.Min(Entries.Count, MaxEntries);
            w.Byte((byte)count);
            for (int index = 0; index < count; index++)
            {
                var e = Entries[index];
                w.Int(e.EffectId);
                w.Float(e.X); w.Float(e.Y); w.Float(e.Z);
                w.Float(e.Pitch); w.Float(e.Yaw); w.Float(e.Roll);
            }
        }

        public static PlayerWorldFxMoveMsg Read(NetReader r)
        {
            var message = new PlayerWorldFxMoveMsg
            {
                PeerId = r.Byte(), LevelId = r.Int(), Sequence = r.UShort(), Time = r.Float()
            };
            int count = r.Byte();
            // This is checked before the loop, so a count above 24 is refused before any entry is
            // read.
            if (count > MaxEntries) throw new FormatException("Too many world effect moves");
            for (int index = 0; index < count; index++)
                message.Entries.Add(new Entry
                {
                    EffectId = r.Int(), X = r.Float(), Y = r.Float(), Z = r.Float(),
                    Pitch = r.Float(), Yaw = r.Float(), Roll = r.Float()
                });
            // Any leftover byte means the sender's layout differs, so the whole message is refused
            // rather than partly used.
            if (r.Remaining != 0) throw new FormatException("Trailing world effect move data");
            return message;
        }

        public bool IsValid
        {
            get
            {
                // Read does not call this, so a decoded message still has to pass here before it
                // is applied.
                if (LevelId <= 0 || Entries.Count == 0 || !float.IsFinite(Time)) return false;
                foreach (var e in Entries)
                {
                    if (e.EffectId == 0) return false;
                    if (!float.IsFinite(e.X) || !float.IsFinite(e.Y) || !float.IsFinite(e.Z) ||
                        !float.IsFinite(e.Pitch) || !float.IsFinite(e.Yaw) || !float.IsFinite(e.Roll))
                        return false;
                }
                return true;
            }
        }

        // One datagram must not be applied later than a newer one: a move can span seconds.
        public static bool IsStale(ushort next, ushort last)
        {
            // The ushort difference is cast to short so the comparison survives wrap. With last
            // 65530 and next 10, next - last is -65520, which as a short is 16, so next counts as
            // newer. With last 5 and next 3 the diff is -2 and the datagram is stale. A diff at or
            // below -1000 is treated as a restart and accepted.
            int diff = (short)(next - last);
            return diff <= 0 && diff > -1000;
        }
    }

    /// <summary>A visible game effect created by a remote player.</summary>
    public sealed class PlayerWorldFxMsg
    {
        public const int MaxText = 200;

        public byte PeerId;
        public int LevelId;
        public int EffectId;
        public bool End;
        public string Address = "";
        public readonly float[] Placement = new float[6];
        public bool Attached;
        public string Attach = "";

        public void Write(NetWriter w)
        {
            w.Byte(59);
            w.Byte(PeerId); w.Int(LevelId); w.Int(EffectId); w.Bool(End);
            w.String(Clip(Address));
            for (int i = 0; i < Placement.Length; i++) w.Float(Placement[i]);
            w.Bool(Attached); w.String(Clip(Attach));
        }

        public static PlayerWorldFxMsg Read(NetReader r)
        {
            var message = new PlayerWorldFxMsg
            {
                PeerId = r.Byte(), LevelId = r.Int(), EffectId = r.Int(),
                End = r.Bool(), Address = r.String()
            };
            for (int i = 0; i < message.Placement.Length; i++) message.Placement[i] = r.Float();
            message.Attached = r.Bool(); message.Attach = r.String();
            if (r.Remaining != 0) throw new FormatException("Trailing player world fx data");
            // These text limits match the Clip that Write applies, so a sender that goes through
            // Write never trips this check.
            if (message.Address.Length > MaxText || message.Attach.Length > MaxText)
                throw new FormatException("Player world fx text too long");
            return message;
        }

        public bool IsValid
        {
            get
            {
                if (LevelId <= 0 || EffectId == 0) return false;
                if (!End && string.IsNullOrEmpty(Address)) return false;
                for (int i = 0; i < Placement.Length; i++) if (!float.IsFinite(Placement[i])) return false;
                return true;
            }
        }

        /// <summary>
        /// Truncates to MaxText characters and turns null into an empty string, so Write never
        /// sends null text.
        /// </summary>
        private static string Clip(string s) => s != null && s.Length > MaxText ? s.Substring(0, MaxText) : s ?? "";
    }
}
