/*
 * Serializes a player projectile event: the peer, level, projectile id, phase, an address cut to
 * 200 characters, the sender's time and six placement floats. Read rejects unknown phases,
 * trailing bytes and over-long addresses. IsValid adds the checks for a finite non-negative time,
 * finite placement values and a non-empty address on Create, and callers must test it themselves.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>
/// One remote player's projectile lifecycle event. The address is what another
/// client spawns its own copy from; Time is the origin's clock at the publish.
/// </summary>
public sealed class PlayerProjectileMsg
{
    public const int MaxText = 200;
    public byte PeerId;
    public int LevelId;
    public int ProjectileId;
    public ProjectilePhase Phase;
    public string Address = "";
    public readonly float[] Placement = new float[6];
    public float Time;

    public void Write(NetWriter w)
    {
        w.Byte(NetMsg.PlayerProjectile);
        w.Byte(PeerId);
        w.Int(LevelId);
        w.Int(ProjectileId);
        w.Byte((byte)Phase);
        // The address is cut before writing, so Read's length limit never rejects this writer's
        // output.
        w.String(Clip(Address));
        w.Float(Time);
        foreach (float f in Placement) w.Float(f);
    }

    public static PlayerProjectileMsg Read(NetReader r)
    {
        var m = new PlayerProjectileMsg { PeerId = r.Byte(), LevelId = r.Int(), ProjectileId = r.Int() };
        byte phase = r.Byte();
        // Depends on Destroy being the highest ProjectilePhase value, so every byte above it is an
        // unknown phase.
        if (phase > (byte)ProjectilePhase.Destroy) throw new FormatException("Unknown player projectile phase");
        m.Phase = (ProjectilePhase)phase;
        m.Address = r.String()!;
        m.Time = r.Float();
        for (int i = 0; i < m.Placement.Length; i++) m.Placement[i] = r.Float();
        if (r.Remaining != 0) throw new FormatException("Trailing player projectile data");
        if (m.Address.Length > MaxText) throw new FormatException("Player projectile address too long");
        return m;
    }

    public bool IsValid
    {
        get
        {
            if (!float.IsFinite(Time) || Time < 0f) return false;
            // Only Create needs an address, since that is the phase another client spawns from.
            // Other phases may carry an empty one.
            if (Phase == ProjectilePhase.Create && string.IsNullOrEmpty(Address)) return false;
            foreach (float f in Placement) if (!float.IsFinite(f)) return false;
            return true;
        }
    }

    /// <summary>
    /// Null becomes empty, and longer addresses keep their first 200 characters.
    /// </summary>
    private static string Clip(string? s) => s is null ? "" : s.Length > MaxText ? s[..MaxText] : s;
}
