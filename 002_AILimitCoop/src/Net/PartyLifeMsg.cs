/*
 * Writes and reads one party life event on the wire: a kind, peer, death id, level, position and
 * boss or drop ids, after the PartyLife id byte. Read starts after that id byte, which the caller
 * must already have consumed. It throws FormatException on any out-of-range field or trailing
 * byte.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>Structured player death/rest/boss notifications. All fields are bounded before use.</summary>
public sealed class PartyLifeMsg
{
    public PartyLifeKind Kind;
    public byte PeerId;
    public uint DeathId;
    public int LevelId;
    public float X, Y, Z;
    public int BossInstanceId, BossDefineId, DropDefineId;

    /// <summary>
    /// Joins the level, boss instance, boss define and drop define ids with colons, for example
    /// "5:12:300:40".
    /// </summary>
    public string RewardKey => $"{LevelId}:{BossInstanceId}:{BossDefineId}:{DropDefineId}";
    /// <summary>
    /// Depends on the declared order of PartyLifeKind: every kind up to Victory counts as a report.
    /// </summary>
    public bool IsReport => Kind <= PartyLifeKind.Victory;

    public void Write(NetWriter w)
    {
        w.Byte(NetMsg.PartyLife);
        // After the id byte the layout is kind, peer, u32 death, i32 level, three floats and three
        // i32 ids, 34 bytes in total.
        w.Byte((byte)Kind); w.Byte(PeerId); w.UInt(DeathId); w.Int(LevelId);
        w.Float(X); w.Float(Y); w.Float(Z);
        w.Int(BossInstanceId); w.Int(BossDefineId); w.Int(DropDefineId);
    }

    public static PartyLifeMsg Read(NetReader r)
    {
        var m = new PartyLifeMsg
        {
            Kind = (PartyLifeKind)r.Byte(), PeerId = r.Byte(), DeathId = r.UInt(), LevelId = r.Int(),
            X = r.Float(), Y = r.Float(), Z = r.Float(), BossInstanceId = r.Int(), BossDefineId = r.Int(), DropDefineId = r.Int()
        };
        // Rejects an unknown kind, a peer id of 16 or more, a negative level, and non-finite
        // coordinates or coordinates beyond ±100000. It also rejects a zero death id on anything
        // but Rest, and leftover bytes.
        if (m.Kind < PartyLifeKind.Down || m.Kind > PartyLifeKind.Vanish || m.PeerId >= 16 || m.LevelId < 0 ||
            !float.IsFinite(m.X) || !float.IsFinite(m.Y) || !float.IsFinite(m.Z) ||
            Math.Abs(m.X) > 100000f || Math.Abs(m.Y) > 100000f || Math.Abs(m.Z) > 100000f ||
            (m.Kind != PartyLifeKind.Rest && m.DeathId == 0 || r.Remaining != 0))
            throw new FormatException("Invalid party life message");
        return m;
    }
}
