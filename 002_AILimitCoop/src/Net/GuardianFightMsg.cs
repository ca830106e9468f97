/*
 * Carries a snapshot of a guardian fight: level, lifecycle epoch, fight kind, dead count, running
 * flag, owner byte and up to eight alive enemy ids. Write refuses an invalid message and Read
 * refuses an oversized count, invalid fields or trailing bytes, so both ends enforce the same
 * limits.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Guardian fight snapshot. Epoch and AliveIds together identify the
    /// current enemies, since enemy ids repeat across attempts.
    /// </summary>
    public sealed class GuardianFightMsg
    {
        public int LevelId;
        public ushort Epoch;                    // changes on guardian lifecycle advance
        public GuardianFightKind Kind;
        public byte DeadCount;
        public bool Running;
        public byte Owner = 255;
        public const int MaxIds = 8;
        /// <summary>
        /// Covers the type byte, LevelId, Epoch, the four single-byte fields and the id count; each
        /// id adds 4. Example: three ids give 12 + 12 = 24.
        /// </summary>
        public const int BaseSize = 12;
        public readonly System.Collections.Generic.List<int> AliveIds = new System.Collections.Generic.List<int>();
        public int Size { get { return BaseSize + 4 * AliveIds.Count; } }
        /// <summary>
        /// Kind must be 1 to 6; 0 and anything above 6 are rejected.
        /// </summary>
        public bool IsValid { get { return LevelId > 0 && (byte)Kind >= 1 && (byte)Kind <= 6 && AliveIds.Count <= MaxIds; } }
        public GuardianFightMsg Clone()
        {
            var c = new GuardianFightMsg { LevelId = LevelId, Epoch = Epoch, Kind = Kind, DeadCount = DeadCount,
                Running = Running, Owner = Owner };
            c.AliveIds.AddRange(AliveIds);
            return c;
        }
        public void Write(NetWriter w)
        {
            if (!IsValid) throw new System.FormatException("Invalid guardian fight");
            w.Byte((byte)NetMessageType.GuardianFight);
            w.Int(LevelId); w.UShort(Epoch); w.Byte((byte)Kind); w.Byte(DeadCount);
            w.Byte(Running ? (byte)1 : (byte)0); w.Byte(Owner); w.Byte((byte)AliveIds.Count);
            foreach (var id in AliveIds) w.Int(id);
        }
        /// <summary>
        /// Read does not consume the type byte that Write emits.
        /// </summary>
        public static GuardianFightMsg Read(NetReader r)
        {
            var m = new GuardianFightMsg { LevelId = r.Int(), Epoch = r.UShort(), Kind = (GuardianFightKind)r.Byte(),
                DeadCount = r.Byte(), Running = r.Byte() != 0, Owner = r.Byte() };
            int count = r.Byte();
            // The count is checked before any id is read, so no more than eight ids are ever
            // parsed.
            if (count > MaxIds) throw new System.FormatException("Invalid guardian fight ids");
            for (int i = 0; i < count; i++) m.AliveIds.Add(r.Int());
            if (!m.IsValid) throw new System.FormatException("Invalid guardian fight");
            if (r.Remaining != 0) throw new System.FormatException("Trailing guardian fight data");
            return m;
        }
    }
}
