/*
 * Announces a cleared room, either a boss rush room identified by its boss index or a rogue room
 * identified by its scene path. Both fields are always written in a fixed order, so Read parses
 * them without branching on the kind and then validates.
 */
namespace AILimitCoop.Net;

public sealed class RoomClearMsg
{
    public const int MaxPath = 200;
    
    public int LevelId;
    public RoomClearKind Kind;
    public int RushBoss;
    public string Path = "";

    /// <summary>
    /// Any kind other than the two listed is invalid, and a boss rush room only needs a
    /// non-negative boss index, ignoring the path.
    /// </summary>
    public bool IsValid => LevelId > 0 && (Kind == RoomClearKind.BossRushRoom
        ? RushBoss >= 0
        : Kind == RoomClearKind.RogueRoom && !string.IsNullOrEmpty(Path) && Path.Length <= MaxPath);

    /// <summary>
    /// For example, boss 3 gives "rush:3", and a path "a/b" gives "rogue:a/b".
    /// </summary>
    public string Key => Kind == RoomClearKind.BossRushRoom ? "rush:" + RushBoss : "rogue:" + Path;

    public void Write(NetWriter w)
    {
        w.Byte((byte)PacketType.RoomClear);
        w.Int(LevelId);
        w.Byte((byte)Kind);
        w.Int(RushBoss);
        w.String(Path == null ? "" : (Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath)));
    }

    public static RoomClearMsg Read(NetReader r)
    {
        var m = new RoomClearMsg { LevelId = r.Int(), Kind = (RoomClearKind)r.Byte(), RushBoss = r.Int(), Path = r.String() };
        if (!m.IsValid || r.Remaining != 0) throw new System.FormatException("Invalid room clear");
        return m;
    }
}
