/*
 * Wire messages for player-versus-player hits. PvpHitMsg (tag 64) carries an attacker's strike
 * with its offsets, optional final-attack and native-attack blocks and defense values.
 * PvpResultMsg (tag 65) carries an outcome keyed by hit id, attacker, victim and level. Each Read
 * starts at the field after the tag, reads everything and validates once, so a message is either
 * returned whole or rejected with a FormatException. PvpDamage holds two damage scales, each
 * passed through PvpRules.ClampDamageScale on construction.
 */
namespace AILimitCoop.Net
{
    /// <summary>
    /// A successful local strike, as evidence for the defender's screen. It carries the
    /// attacker's <see cref="FinalAttackInfoData"/> fact and, where the host holds it, the
    /// native attack the damage was tested on.
    /// </summary>
    public struct PvpHitMsg
    {
        public uint HitId;
        public byte AttackerPeerId;
        public byte VictimPeerId;
        public int LevelId;
        public byte HurtboxIndex;
        public byte FightType;
        public float AdX, AdY, AdZ;           // per-hit offset on the attacker
        public float BdX, BdY, BdZ;           // per-hit offset on the defender
        public float PX, PY, PZ;
        public bool HasFinal;
        public FinalAttackInfoData Final;

        public byte DefenseFlags;
        public int ParryCheckLevel;
        public int AttackLevel;
        public AttackPath Path;
        /// <summary>Present once the host holds the attack its damage was tested on.</summary>
        public bool HasNative;
        public NativeAttackData Native;
        /// <summary>The attacker's parry direction at the frame of the judged attack.</summary>
        public float ParryDirX, ParryDirY, ParryDirZ;

        /// <summary>
        /// This is rebuilt on every access from the three flat fields, which are what travel on the
        /// wire.
        /// </summary>
        public AttackDefense Defense => new()
        {
            Flags = DefenseFlags,
            ParryCheckLevel = ParryCheckLevel,
            AttackLevel = AttackLevel
        };

        public void Write(NetWriter w)
        {
            w.Byte(64);
            w.UInt(HitId);
            w.Byte(AttackerPeerId); w.Byte(VictimPeerId); w.Int(LevelId);
            w.Byte(HurtboxIndex); w.Byte(FightType);
            w.Vec3(AdX, AdY, AdZ); w.Vec3(BdX, BdY, BdZ); w.Vec3(PX, PY, PZ);
            w.Bool(HasFinal);
            // Each optional block comes after its presence flag, and Read uses that flag to decide
            // whether to decode the block, so the flag and the block must stay in this order.
            if (HasFinal) Final.Write(w);
            w.Byte(DefenseFlags);
            w.Int(ParryCheckLevel);
            w.Int(AttackLevel);
            w.Byte((byte)Path);
            w.Bool(HasNative);
            if (HasNative) Native.Write(w);
            w.Vec3(ParryDirX, ParryDirY, ParryDirZ);
        }

        public static PvpHitMsg Read(NetReader r)
        {
            var message = new PvpHitMsg
            {
                HitId = r.UInt(), AttackerPeerId = r.Byte(), VictimPeerId = r.Byte(), LevelId = r.Int(),
                HurtboxIndex = r.Byte(), FightType = r.Byte()
            };
            r.Vec3(out message.AdX, out message.AdY, out message.AdZ);
            r.Vec3(out message.BdX, out message.BdY, out message.BdZ);
            r.Vec3(out message.PX, out message.PY, out message.PZ);
            message.HasFinal = r.Bool();
            if (message.HasFinal) message.Final = FinalAttackInfoData.Read(r);
            message.DefenseFlags = r.Byte();
            message.ParryCheckLevel = r.Int();
            message.AttackLevel = r.Int();
            // Path is read as a raw byte cast to the enum, and values above 4 are caught in the
            // check below rather than here.
            message.Path = (AttackPath)r.Byte();
            message.HasNative = r.Bool();
            if (message.HasNative) message.Native = NativeAttackData.Read(r);
            r.Vec3(out message.ParryDirX, out message.ParryDirY, out message.ParryDirZ);
            // Validation runs only after the last field, so the trailing-byte test also covers the
            // optional blocks. A zero hit id is refused, and so is a hit with neither a final nor
            // a native block.
            if (r.Remaining != 0 || message.HitId == 0 || message.AttackerPeerId >= 16 ||
                message.VictimPeerId >= 16 || message.AttackerPeerId == message.VictimPeerId ||
                message.LevelId <= 0 || (byte)message.Path > 4 ||
                (!message.HasFinal && !message.HasNative) ||
                !IsFinite(message.AdX, message.AdY, message.AdZ, message.BdX, message.BdY, message.BdZ,
                    message.PX, message.PY, message.PZ, message.ParryDirX, message.ParryDirY, message.ParryDirZ) ||
                (message.HasNative && !message.Native.IsFinite) ||
                (message.HasFinal && !message.Final.IsFinite))
                throw new System.FormatException("Invalid PvP hit");
            return message;
        }

        /// <summary>
        /// Returns true for an empty list. Here it is always given all twelve vector components.
        /// </summary>
        private static bool IsFinite(params float[] values)
        {
            foreach (float value in values)
                if (!float.IsFinite(value)) return false;
            return true;
        }
    }

    public struct PvpResultMsg
    {
        public uint HitId;
        public byte AttackerPeerId;
        public byte VictimPeerId;
        public int LevelId;
        public PvpOutcome Outcome;
        public byte HurtboxIndex;

        public void Write(NetWriter w)
        {
            w.Byte(65);
            w.UInt(HitId); w.Byte(AttackerPeerId); w.Byte(VictimPeerId); w.Int(LevelId);
            w.Byte((byte)Outcome); w.Byte(HurtboxIndex);
        }

        public static PvpResultMsg Read(NetReader r)
        {
            var message = new PvpResultMsg
            {
                HitId = r.UInt(), AttackerPeerId = r.Byte(), VictimPeerId = r.Byte(), LevelId = r.Int(),
                Outcome = (PvpOutcome)r.Byte(), HurtboxIndex = r.Byte()
            };
            if (r.Remaining != 0 || message.HitId == 0 ||
                message.AttackerPeerId >= 16 || message.VictimPeerId >= 16 ||
                message.AttackerPeerId == message.VictimPeerId || message.LevelId <= 0 ||
                (byte)message.Outcome < 1 ||
                (byte)message.Outcome > 3)
                throw new System.FormatException("Invalid PvP result");
            return message;
        }
    }

    /// <summary>Host-authoritative PvP damage, as separate scales for weapons and for
    /// spells and items.</summary>
    public readonly struct PvpDamage
    {
        /// <summary>
        /// Weapons and Spells hold the clamped scales, never the raw constructor arguments.
        /// </summary>
        public readonly float Weapons;
        public readonly float Spells;

        public PvpDamage(float weapons, float spells)
        {
            Weapons = PvpRules.ClampDamageScale(weapons);
            Spells = PvpRules.ClampDamageScale(spells);
        }

        /// <summary>
        /// Scales print as whole percentages, so a scale of 0.5 shows as 50%.
        /// </summary>
        public override string ToString() => $"weapons {Weapons * 100f:0}%, spells and items {Spells * 100f:0}%";
    }
}
