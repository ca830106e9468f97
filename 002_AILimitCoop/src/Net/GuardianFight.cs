/*
 * Carries guardian fight state as a tagged wire message with up to eight alive ids.
 * GuardianEpochGate lets through only epochs that are newer per level.
 */
namespace AILimitCoop.Net;

public sealed class GuardianFightMsg
{
    public const int MaxIds = 8;
    /// <summary>
    /// 1 tag byte + 4 level + 2 epoch + 1 kind + 1 dead count + 1 running + 1 owner + 1 id count =
    /// 12, plus 4 per id.
    /// </summary>
    public const int BaseSize = 12;

    public int LevelId;
    public ushort Epoch;
    public GuardianFightKind Kind;
    public byte DeadCount;
    public bool Running;
    public byte Owner = 0xFF;
    public readonly List<int> AliveIds = new();
    public int Size => BaseSize + 4 * AliveIds.Count;
    public bool IsValid => LevelId > 0 && Kind >= GuardianFightKind.SmallStart
        && Kind <= GuardianFightKind.BigEnd && AliveIds.Count <= MaxIds;

    public GuardianFightMsg Clone()
    {
        GuardianFightMsg clone = new()
        { LevelId = LevelId, Epoch = Epoch, Kind = Kind, DeadCount = DeadCount, Running = Running, Owner = Owner };
        clone.AliveIds.AddRange(AliveIds);
        return clone;
    }

    public void Write(NetWriter w)
    {
        // Writing validates first, so the id count always fits the byte written below.
        if (!IsValid) throw new FormatException("Invalid guardian fight");
        w.Byte(68);
        w.Int(LevelId); w.UShort(Epoch); w.Byte((byte)Kind); w.Byte(DeadCount);
        w.Byte(Running ? (byte)1 : (byte)0); w.Byte(Owner);
        w.Byte((byte)AliveIds.Count);
        foreach (int id in AliveIds) w.Int(id);
    }

    public static GuardianFightMsg Read(NetReader r)
    {
        GuardianFightMsg m = new()
        { LevelId = r.Int(), Epoch = r.UShort(), Kind = (GuardianFightKind)r.Byte(),
            DeadCount = r.Byte(), Running = r.Byte() != 0, Owner = r.Byte() };
        int count = r.Byte();
        // Checked before reading so that a bad count cannot read past eight ids.
        if (count > MaxIds) throw new FormatException("Invalid guardian fight ids");
        for (int i = 0; i < count; i++) m.AliveIds.Add(r.Int());
        if (!m.IsValid) throw new FormatException("Invalid guardian fight");
        if (r.Remaining != 0) throw new FormatException("Trailing guardian fight data");
        return m;
    }
}

public sealed class GuardianEpochGate
{
    private ushort _epoch;
    private int _level = -1;
    private bool _has;

    public ushort Last => _epoch;
    /// <summary>
    /// Wraparound comparison: a=2 and b=65535 give a difference of 3, so a is newer. Equal values
    /// are never newer.
    /// </summary>
    public static bool Newer(ushort a, ushort b) => unchecked((ushort)(a - b)) is not 0 and < 32768;

    public bool Accept(int level, ushort epoch)
    {
        // The first update, or any update for a different level, is taken whatever its epoch.
        if (!_has || level != _level)
        {
            _has = true; _level = level; _epoch = epoch; return true;
        }
        if (!Newer(epoch, _epoch)) return false;
        _epoch = epoch;
        return true;
    }

    public void Clear()
    {
        _has = false;
        _level = -1;
        _epoch = 0;
    }
}
