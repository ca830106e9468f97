/*
 * Carries the host's optional stage pick for one level: the scene path and the arrival position.
 * Write truncates the path to 200 characters without validating anything else. Read rejects a
 * level of zero or less, an empty or overlong path, a non-finite coordinate and trailing bytes.
 */
namespace AILimitCoop.Net;

/// <summary>
/// Host's Swift Hunting optional stage pick, replacing the native exit for one level.
/// </summary>
public sealed class RogueTrialMsg
{
    public const int MaxPath = 200;
    
    public int LevelId;
    public string Path = "";
    public float X, Y, Z;

    /// <summary>
    /// Either no positive level or no path makes the pick empty.
    /// </summary>
    public bool IsEmpty => LevelId <= 0 || string.IsNullOrEmpty(Path);

    public void Write(NetWriter w)
    {
        w.Byte((byte)PacketType.RogueTrial);
        w.Int(LevelId);
        w.String(Path == null ? "" : (Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath)));
        w.Vec3(X, Y, Z);
    }

    public static RogueTrialMsg Read(NetReader r)
    {
        var m = new RogueTrialMsg { LevelId = r.Int(), Path = r.String() };
        r.Vec3(out m.X, out m.Y, out m.Z);
        if (m.LevelId <= 0 || string.IsNullOrEmpty(m.Path) || m.Path.Length > MaxPath
            || r.Remaining != 0 || !float.IsFinite(m.X) || !float.IsFinite(m.Y) || !float.IsFinite(m.Z))
            throw new System.FormatException("Invalid rogue trial");
        return m;
    }
}
