/*
 * Serializes a skill effect launch: the peer, level, effect and parent names cut to 200
 * characters, a world flag, a delay and nine placement floats. Read checks only trailing data and
 * text length. Finite values, the delay range and a non-empty effect are checked by IsValid, which
 * callers must test themselves.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>
/// One remote player's skill launch effect: the effect name, its parent, its
/// placement, whether it is anchored in world space (<see cref="World"/>) and
/// the delay before a world-space spawn (-1 = default).
/// </summary>
public sealed class PlayerFxMsg
{
    public const int MaxText = 200;
    public byte PeerId;
    public int LevelId;
    public string Effect = "";
    public string Parent = "";
    public readonly float[] Placement = new float[9];
    public bool World;
    public float WorldDelay;

    public void Write(NetWriter w)
    {
        w.Byte(NetMsg.PlayerFx);
        w.Byte(PeerId);
        w.Int(LevelId);
        // Names are cut to MaxText characters before writing, so the length check in Read accepts
        // anything this writer produced.
        w.String(Clip(Effect));
        w.String(Clip(Parent));
        w.Bool(World);
        w.Float(WorldDelay);
        foreach (float f in Placement) w.Float(f);
    }

    public static PlayerFxMsg Read(NetReader r)
    {
        var m = new PlayerFxMsg { PeerId = r.Byte(), LevelId = r.Int(), Effect = r.String()!, Parent = r.String()!, World = r.Bool(), WorldDelay = r.Float() };
        for (int i = 0; i < m.Placement.Length; i++) m.Placement[i] = r.Float();
        // Trailing bytes are checked before text length, so a message with both problems reports
        // trailing data.
        if (r.Remaining != 0) throw new FormatException("Trailing player fx data");
        if (m.Effect.Length > MaxText || m.Parent.Length > MaxText) throw new FormatException("Player fx text too long");
        return m;
    }
    public bool IsValid
    {
        get
        {
            // The delay must lie between -1 and 30, and every placement float must be finite.
            if (string.IsNullOrEmpty(Effect) || !float.IsFinite(WorldDelay) || WorldDelay < -1f || WorldDelay > 30f) return false;
            foreach (float f in Placement) if (!float.IsFinite(f)) return false;
            return true;
        }
    }

    /// <summary>
    /// Null becomes empty, and longer strings keep their first 200 characters.
    /// </summary>
    private static string Clip(string? s) { return s != null && s.Length > MaxText ? s[..MaxText] : s ?? ""; }
}
