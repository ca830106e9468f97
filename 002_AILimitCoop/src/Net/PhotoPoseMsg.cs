using System;

namespace AILimitCoop.Net;

/// <summary>
/// One remote player's photo mode: which clip is playing and how far through it
/// they are, so every client can show the avatar at that same moment.
/// </summary>
public sealed class PhotoPoseMsg
{
    /// <summary>Longest clip name accepted on the wire.</summary>
    public const int MaxClip = 64;

    public int LevelId;
    /// <summary>Name of the clip being played; empty = leaving the pose.</summary>
    public string Clip = "";
    /// <summary>0..1, synced continuously while the pose is held.</summary>
    public float Moment;
    public bool WeaponsHidden;
    public byte Sender;

    /// <summary>
    /// MaxClip counts UTF-16 chars, not encoded bytes. Checked on both Write and Read, so an
    /// invalid pose is never sent or accepted.
    /// </summary>
    public bool IsValid => Clip != null && Clip.Length <= MaxClip && float.IsFinite(Moment) && Moment >= 0f && Moment <= 1f && Sender < 16;
    public void Write(NetWriter w)
    {
        if (!IsValid) throw new FormatException("Invalid photo pose");
        w.Byte(NetMsg.PhotoPose);
        w.Int(LevelId);
        w.String(Clip);
        w.Float(Moment);
        w.Bool(WeaponsHidden);
        w.Byte(Sender);
    }

    public static PhotoPoseMsg Read(NetReader r)
    {
        var m = new PhotoPoseMsg { LevelId = r.Int() };
        // Null and empty are indistinguishable on the wire, and both mean leaving the pose.
        m.Clip = r.String() ?? "";
        m.Moment = r.Float();
        m.WeaponsHidden = r.Byte() != 0;
        m.Sender = r.Byte();
        if (!m.IsValid || r.Remaining != 0) throw new FormatException("Invalid photo pose");
        return m;
    }
}
