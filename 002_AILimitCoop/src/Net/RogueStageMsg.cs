namespace AILimitCoop.Net;

/// <summary>
/// One host's stage handoff: the level, the transfer to take, the stage, the scene
/// path to transition into and the arrival spot.
/// </summary>
public sealed class RogueStageMsg
{
    public const int MaxPath = 200;
    
    public int LevelId;
    public int TransferId;
    public int Stage;
    public string Path = "";
    public float X, Y, Z;

    /// <summary>
    /// Stage must fit in one byte, and the arrival spot must be finite.
    /// </summary>
    public bool IsValid => LevelId > 0 && TransferId > 0 && Stage is >= 0 and < 256 && !string.IsNullOrEmpty(Path)
        && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

    public void Write(NetWriter w)
    {
        w.Byte((byte)PacketType.RogueStage);
        w.Int(LevelId);
        w.Int(TransferId);
        // An out-of-range stage is sent as 0 or 255.
        w.Byte((byte)System.Math.Clamp(Stage, 0, 255));
        // Paths over 200 characters are cut to fit the reader's limit.
        w.String(Path == null ? "" : (Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath)));
        w.Vec3(X, Y, Z);
    }

    public static RogueStageMsg Read(NetReader r)
    {
        var m = new RogueStageMsg { LevelId = r.Int(), TransferId = r.Int(), Stage = r.Byte(), Path = r.String() };
        r.Vec3(out m.X, out m.Y, out m.Z);
        // IsValid does not check the path length, so the read tests it separately.
        if (!m.IsValid || m.Path.Length > MaxPath || r.Remaining != 0)
            throw new System.FormatException("Invalid rogue stage exit");
        return m;
    }
}
