/*
 * Two fixed-layout messages for boss weak points: WeakPointHitMsg carries one client hit to the
 * host, and WeakPointStateMsg carries the host's part HP, positions and per-client acks back.
 * Write emits a type byte and then the fields. Read expects that byte to be consumed already and
 * reads the rest in the same order. Both validate on write and on read and throw FormatException
 * on bad values or leftover bytes, so a malformed message never yields an object.
 */
using System;
using System.Collections.Generic;
using AILimitCoop;

namespace AILimitCoop.Net
{
    // CP3: client -> host one-shot weak-point damage.
    public sealed class WeakPointHitMsg
    {
        /// <summary>
        /// 1 type byte, three 4-byte ints, the Kind, Index and Sender bytes, a 2-byte Seq and a
        /// 4-byte float: 1+12+3+2+4 = 22.
        /// </summary>
        public const int Size = 22;
        public const float MaxDamage = 1e6f;
        public int LevelId;
        public int InstanceId;
        public int DefineId;
        public WeakPointKind Kind;
        public byte Index;
        public byte Sender;
        public ushort Seq;
        public float Damage;

        public bool IsValid
        {
            get
            {
                // Only LevelId, Kind and Damage are checked; InstanceId, DefineId, Index and
                // Sender pass as they are.
                if (LevelId <= 0 || (Kind != WeakPointKind.Crystal && Kind != WeakPointKind.Shield1210 &&
                                     Kind != WeakPointKind.Execute && Kind != WeakPointKind.Part10551))
                {
                    return false;
                }
                // Damage must be finite and in (0, 1e6]; 0, negatives, NaN and infinity fail.
                return Single.IsFinite(Damage) && Damage > 0f && Damage <= MaxDamage;
            }
        }

        public void Write(NetWriter w)
        {
            if (!IsValid)
            {
                throw new FormatException("Invalid weak point hit");
            }
            w.Byte(69);
            w.Int(LevelId); w.Int(InstanceId); w.Int(DefineId); w.Byte((byte)Kind); w.Byte(Index);
            w.Byte(Sender); w.UShort(Seq); w.Float(Damage);
        }

        public static WeakPointHitMsg Read(NetReader r)
        {
            var m = new WeakPointHitMsg
            {
                LevelId = r.Int(), InstanceId = r.Int(), DefineId = r.Int(),
                Kind = (WeakPointKind)r.Byte(), Index = r.Byte(), Sender = r.Byte(),
                Seq = r.UShort(), Damage = r.Float(),
            };
            // Validity is checked before trailing bytes, so a bad field reports "Invalid" even
            // when extra data also follows.
            if (!m.IsValid)
            {
                throw new FormatException("Invalid weak point hit");
            }
            if (r.Remaining != 0)
            {
                throw new FormatException("Trailing weak point hit data");
            }
            return m;
        }
    }

    // CP3: host -> clients simulated boss weak-point state (HP, part set, ack).
    public sealed class WeakPointStateMsg
    {
        public const int MaxParts = 8;
        public const int AckSize = 3;
        /// <summary>
        /// Every field is one byte except the three ints: 6 + 12 = 18.
        /// </summary>
        public const int BaseSize = 18;        // Type + Level + InstanceId + DefineId + Simulator + WeakFlag + ExecOpen + PartCount + AckCount
        public const byte NoWeakFlag = 0xFF;

        public int LevelId;
        public int InstanceId;
        public int DefineId;
        public byte Simulator;
        public byte WeakFlag = NoWeakFlag;
        public bool ExecOpen;
        public readonly List<WeakPointPart> Parts = new List<WeakPointPart>();
        public readonly List<ValueTuple<byte, ushort>> Acks = new List<ValueTuple<byte, ushort>>();

        /// <summary>
        /// Each part is 3 bytes plus five 4-byte floats, 23 in all; each ack is a byte plus a
        /// ushort. Example: 2 parts and 1 ack give 18 + 46 + 3 = 67.
        /// </summary>
        public int Size { get { return BaseSize + 23 * Parts.Count + AckSize * Acks.Count; } }

        public bool IsValid
        {
            get
            {
                if (LevelId <= 0 || Parts.Count > MaxParts || Acks.Count > 16)
                {
                    return false;
                }
                foreach (var p in Parts)
                {
                    // Execute is accepted in a hit message but not as a part kind here.
                    if (p.Kind != WeakPointKind.Crystal && p.Kind != WeakPointKind.Shield1210 && p.Kind != WeakPointKind.Part10551)
                    {
                        return false;
                    }
                    if ((byte)p.State > 2 || !Single.IsFinite(p.Hp) || !Single.IsFinite(p.MaxHp) ||
                        p.Hp < 0f || p.MaxHp < 0f || !Single.IsFinite(p.X) || !Single.IsFinite(p.Y) || !Single.IsFinite(p.Z))
                    {
                        return false;
                    }
                }
                foreach (var a in Acks)
                {
                    // Ack peers must be 0..15, and at most 16 acks are allowed.
                    if (a.Item1 >= 16)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // Sender seq for a given client peer, or false if the client has no pending hit in this state.
        public bool TryAck(byte peer, out ushort seq)
        {
            // If a peer appears twice, the first entry wins.
            foreach (var ack in Acks)
            {
                if (ack.Item1 == peer)
                {
                    seq = ack.Item2;
                    return true;
                }
            }
            seq = 0;
            return false;
        }

        public void Write(NetWriter w)
        {
            if (!IsValid)
            {
                throw new FormatException("Invalid weak point state");
            }
            w.Byte(70);
            w.Int(LevelId); w.Int(InstanceId); w.Int(DefineId); w.Byte(Simulator); w.Byte(WeakFlag);
            w.Bool(ExecOpen);
            w.Byte((byte)Parts.Count);
            foreach (var p in Parts)
            {
                w.Byte((byte)p.Kind); w.Byte(p.Index); w.Byte((byte)p.State);
                w.Float(p.Hp); w.Float(p.MaxHp); w.Float(p.X); w.Float(p.Y); w.Float(p.Z);
            }
            w.Byte((byte)Acks.Count);
            foreach (var a in Acks)
            {
                w.Byte(a.Item1); w.UShort(a.Item2);
            }
        }

        public static WeakPointStateMsg Read(NetReader r)
        {
            var m = new WeakPointStateMsg
            {
                LevelId = r.Int(), InstanceId = r.Int(), DefineId = r.Int(), Simulator = r.Byte(),
                WeakFlag = r.Byte(), ExecOpen = r.Bool(),
            };
            int parts = r.Byte();
            // Each count is checked as soon as its byte is read, before any entries are read.
            if (parts > MaxParts)
            {
                throw new FormatException("Invalid weak point parts");
            }
            for (int i = 0; i < parts; i++)
            {
                m.Parts.Add(new WeakPointPart
                {
                    Kind = (WeakPointKind)r.Byte(), Index = r.Byte(), State = (WeakPointPartState)r.Byte(),
                    Hp = r.Float(), MaxHp = r.Float(), X = r.Float(), Y = r.Float(), Z = r.Float(),
                });
            }
            int acks = r.Byte();
            if (acks > 16)
            {
                throw new FormatException("Invalid weak point acks");
            }
            for (int i = 0; i < acks; i++)
            {
                m.Acks.Add(new ValueTuple<byte, ushort>(r.Byte(), r.UShort()));
            }
            // Part kinds, states and finite values are checked only after the whole message has
            // been read.
            if (!m.IsValid)
            {
                throw new FormatException("Invalid weak point state");
            }
            if (r.Remaining != 0)
            {
                throw new FormatException("Trailing weak point state data");
            }
            return m;
        }
    }
}
