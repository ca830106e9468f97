using System;
using System.Collections.Generic;

namespace AILimitCoop.Net {
    /// <summary>
    /// A monster one player's game summoned (or a helper it shares), so the others spawn the same
    /// one; with Gone set it only says that summon is gone. The host keeps the live ones in its
    /// SummonRegistry for players who arrive later.
    /// </summary>
    public sealed class SummonSpawnMsg {
        public const int MaxCompanions = 8;

        public byte Simulator;               // the player whose game runs it
        public int LevelId, InstanceId;      // InstanceId lies in the simulator's SummonIds band
        public int SummonDefine, MonsterDefine;
        public int SummonerId, LeaderId;     // the monster that summoned it, and the group's leader
        public float X, Y, Z, RotX, RotY, RotZ;
        public SummonFlags Flags;
        public readonly List<int> Companions = new List<int>();

        public bool Gone => (Flags & SummonFlags.Gone) != 0;
        public bool Helper => (Flags & SummonFlags.Helper) != 0;
        public bool NoRecord => (Flags & SummonFlags.NoRecord) != 0;

        public bool IsValid {
            // The level must be positive and the id inside a player's band; at most eight
            // companions, and NaN or infinite placements are refused.
            get { return LevelId > 0 && SummonIds.IsBand(InstanceId) && Simulator < NetMessages.MaxPeers
                && Companions.Count <= MaxCompanions
                && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z)
                && float.IsFinite(RotX) && float.IsFinite(RotY) && float.IsFinite(RotZ); }
        }

        /// <summary>The notice that a summon of a level is gone.</summary>
        public static SummonSpawnMsg GoneOf(int level, int id, byte simulator) =>
            new SummonSpawnMsg { LevelId = level, InstanceId = id, Simulator = simulator, Flags = SummonFlags.Gone };

        public SummonSpawnMsg Clone() {
            var c = new SummonSpawnMsg {
                Simulator = Simulator, LevelId = LevelId, InstanceId = InstanceId,
                SummonDefine = SummonDefine, MonsterDefine = MonsterDefine,
                SummonerId = SummonerId, LeaderId = LeaderId,
                X = X, Y = Y, Z = Z, RotX = RotX, RotY = RotY, RotZ = RotZ, Flags = Flags,
            };
            c.Companions.AddRange(Companions);
            return c;
        }

        public void Write(NetWriter w) {
            // An invalid message throws here rather than being sent.
            if (!IsValid) throw new FormatException("Invalid summon");
            w.Byte((byte)MsgId.SummonSpawn);
            w.Byte(Simulator);
            w.Int(LevelId); w.Int(InstanceId);
            w.Int(SummonDefine); w.Int(MonsterDefine); w.Int(SummonerId); w.Int(LeaderId);
            w.Vec3(X, Y, Z); w.Vec3(RotX, RotY, RotZ);
            w.Byte((byte)Flags);
            w.Byte((byte)Companions.Count);
            foreach (int c in Companions) w.Int(c);
        }

        /// <summary>Reads after the tag byte. An invalid message or trailing bytes reject it.</summary>
        public static SummonSpawnMsg Read(NetReader r) {
            var m = new SummonSpawnMsg {
                Simulator = r.Byte(),
                LevelId = r.Int(), InstanceId = r.Int(),
                SummonDefine = r.Int(), MonsterDefine = r.Int(), SummonerId = r.Int(), LeaderId = r.Int(),
            };
            r.Vec3(out m.X, out m.Y, out m.Z); r.Vec3(out m.RotX, out m.RotY, out m.RotZ);
            m.Flags = (SummonFlags)r.Byte();
            int count = r.Byte();
            // The count is checked before reading, so at most eight ids are read.
            if (count > MaxCompanions) throw new FormatException("Invalid summon companions");
            for (int i = 0; i < count; i++) m.Companions.Add(r.Int());
            if (!m.IsValid || r.Remaining != 0) throw new FormatException("Invalid summon");
            return m;
        }
    }
}
