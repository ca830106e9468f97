using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// A finisher message, on its own tag so an older host ignores it rather than
    /// mis-reading a hit report.
    /// </summary>
    public struct PvpFinisherMsg
    {
        public uint FinisherId;
        public byte AttackerPeerId;
        public byte VictimPeerId;
        public int LevelId;
        public PvpFinisherKind Kind;
        /// <summary>
        /// The hit that was parried. Zero for any finisher other than a riposte, which
        /// has no parry behind it.
        /// </summary>
        public uint ParriedHitId;
        public float Damage;
        /// <summary>
        /// Applied this long after the animation starts.
        /// </summary>
        public float StrikeDelay;
        public float PX, PY, PZ;
        public float Yaw;

        /// <summary>
        /// A riposte must name the parried hit, and every other kind must carry zero. Damage must
        /// lie in 0 to MaxDamage and the delay in 0 to MaxStrikeDelay.
        /// </summary>
        public bool IsValid =>
            FinisherId != 0 &&
            AttackerPeerId < 16 &&
            VictimPeerId < 16 &&
            AttackerPeerId != VictimPeerId &&
            LevelId > 0 &&
            (Kind == PvpFinisherKind.Riposte || Kind == PvpFinisherKind.Backstab || Kind == PvpFinisherKind.SyncBreak) &&
            (Kind == PvpFinisherKind.Riposte ? ParriedHitId != 0 : ParriedHitId == 0) &&
            float.IsFinite(Damage) && Damage >= 0f && Damage <= PvpFinisherRules.MaxDamage &&
            float.IsFinite(StrikeDelay) && StrikeDelay >= 0f && StrikeDelay <= PvpFinisherRules.MaxStrikeDelay &&
            float.IsFinite(PX) && float.IsFinite(PY) && float.IsFinite(PZ) &&
            float.IsFinite(Yaw);

        public void Write(NetWriter w)
        {
            // Write throws on the same test Read applies, so this side never emits a finisher the
            // receiver would refuse.
            if (!IsValid) throw new FormatException("Invalid PvP finisher");
            // Tag byte for this message; Read begins after it.
            w.Byte(79);
            w.UInt(FinisherId);
            w.Byte(AttackerPeerId); w.Byte(VictimPeerId); w.Int(LevelId);
            w.Byte((byte)Kind); w.UInt(ParriedHitId);
            w.Float(Damage);
            w.Float(StrikeDelay);
            w.Vec3(PX, PY, PZ);
            w.Float(Yaw);
        }

        public static PvpFinisherMsg Read(NetReader r)
        {
            var m = new PvpFinisherMsg
            {
                FinisherId = r.UInt(),
                AttackerPeerId = r.Byte(), VictimPeerId = r.Byte(), LevelId = r.Int(),
                Kind = (PvpFinisherKind)r.Byte(), ParriedHitId = r.UInt(),
                Damage = r.Float(),
                StrikeDelay = r.Float()
            };
            r.Vec3(out m.PX, out m.PY, out m.PZ);
            m.Yaw = r.Float();
            // A kind byte outside the three known kinds fails IsValid here.
            if (r.Remaining != 0 || !m.IsValid) throw new FormatException("Invalid PvP finisher");
            return m;
        }
    }
}
