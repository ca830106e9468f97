using System;

namespace AILimitCoop.Net {
    /// <summary>
    /// An event from somebody else's equipped ability, forwarded to another client.
    /// </summary>
    public sealed class AbilityProcMsg {
        public byte Sender, Target;          // who is doing it, and to whom
        public int LevelId;                  // the level it is happening in
        public int InstanceId;               // which monster it concerns
        public int Event;                    // which ability event fired
        public float X, Y, Z;                // where it lands

        public bool IsValid {
            // Level and event must be positive, while instance 0 is allowed; both peer ids must be
            // under 16, and NaN or infinite positions are refused.
            get { return LevelId > 0 && InstanceId >= 0 && Event > 0 && Sender < 16 && Target < 16
                && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z); }
        }

        public void Write(NetWriter w) {
            // An invalid message throws here rather than being sent.
            if (!IsValid) throw new FormatException("Invalid ability trigger");
            // Read starts after this tag, so the dispatcher must consume it first.
            w.Byte(77);
            w.Byte(Sender); w.Byte(Target);
            w.Int(LevelId); w.Int(InstanceId); w.Int(Event);
            w.Float(X); w.Float(Y); w.Float(Z);
        }

        public static AbilityProcMsg Read(NetReader r) {
            var m = new AbilityProcMsg {
                Sender = r.Byte(), Target = r.Byte(),
                LevelId = r.Int(), InstanceId = r.Int(), Event = r.Int(),
                X = r.Float(), Y = r.Float(), Z = r.Float(),
            };
            // Trailing bytes reject the message, so Read's field order and sizes must match Write
            // exactly.
            if (!m.IsValid || r.Remaining != 0) throw new FormatException("Invalid ability trigger");
            return m;
        }
    }
}
