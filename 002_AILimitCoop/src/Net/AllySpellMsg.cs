/*
 * Serializes an ally spell cast for other clients. Write emits tag byte 75 and then the fields,
 * while Read starts at LevelId, so the reader must already be past the tag. Both sides apply the
 * same IsValid check.
 */
using System;

namespace AILimitCoop.Net {
    public sealed class AllySpellMsg {
        public int LevelId;
        public byte Kind;
        public float X, Y, Z;      // where the spell is aimed
        public float Power;        // the spell's strength
        public byte Sender;        // who cast it

        public bool IsValid {
            get {
                // Only kinds 1 and 2 are accepted, and Power must be finite within 0 to 1000.
                // Sender below 16 matches the peer-id range used elsewhere.
                return LevelId > 0 && (Kind == 1 || Kind == 2)
                    && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z)
                    && float.IsFinite(Power) && Power >= 0f && Power <= 1000f
                    && Sender < 16;
            }
        }

        public void Write(NetWriter w) {
            if (!IsValid) throw new FormatException("Invalid ally spell");
            w.Byte(75);
            w.Int(LevelId); w.Byte(Kind);
            w.Float(X); w.Float(Y); w.Float(Z);
            w.Float(Power); w.Byte(Sender);
        }

        public static AllySpellMsg Read(NetReader r) {
            var m = new AllySpellMsg {
                LevelId = r.Int(), Kind = r.Byte(),
                X = r.Float(), Y = r.Float(), Z = r.Float(),
                Power = r.Float(), Sender = r.Byte(),
            };
            // Leftover bytes also reject the message, so a longer or mismatched payload is never
            // half-read.
            if (!m.IsValid || r.Remaining != 0) throw new FormatException("Invalid ally spell");
            return m;
        }
    }
}
