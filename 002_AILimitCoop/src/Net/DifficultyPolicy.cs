using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>Party scaling per extra player: enemy HP, boss HP and break resistance, each clamped
/// to the range 0..2.</summary>
public readonly struct DifficultySettings
{
    public readonly float EnemyHp;
    public readonly float BossHp;
    public readonly float BreakResist;
    public DifficultySettings(float enemyHp, float bossHp, float breakResist)
    { EnemyHp = CoopDifficulty.ClampHp(enemyHp); BossHp = CoopDifficulty.ClampHp(bossHp); BreakResist = CoopDifficulty.ClampBreak(breakResist); }
    public override string ToString()
        => $"enemies +{EnemyHp * 100f:0}%, bosses +{BossHp * 100f:0}% HP per extra player, break resistance {BreakResist:0.##}";
}

public static class CoopDifficulty
{
    public const float MaxHpPerPlayer = 2.0f;
    public const float MaxBreakResist = 2.0f;

    /// <summary>
    /// A non-finite HP setting falls back to 0.5 rather than to a range bound.
    /// </summary>
    public static float ClampHp(float value) => float.IsFinite(value) ? Math.Clamp(value, 0f, 2f) : 0.5f;
    public static float ClampBreak(float value) => float.IsFinite(value) ? Math.Clamp(value, 0f, 2f) : 0f;
    // Validation, unlike clamping, rejects non-finite and out-of-range values.
    public static bool ValidHp(float value)    => float.IsFinite(value) && value >= 0f && value <= 2f;
    public static bool ValidBreak(float value) => float.IsFinite(value) && value >= 0f && value <= 2f;

    public static DifficultySettings For(DifficultyPreset preset, float customEnemyHp, float customBossHp, float customBreak)
    {
        DifficultySettings result;
        switch (preset)
        {
            case DifficultyPreset.Hard:      result = new DifficultySettings(1.00f, 1.50f, 1.00f); break;
            case DifficultyPreset.Challenge: result = new DifficultySettings(1.50f, 2.00f, 1.50f); break;
            case DifficultyPreset.Custom:    result = new DifficultySettings(customEnemyHp, customBossHp, customBreak); break;
            default:                         result = new DifficultySettings(0.75f, 1.00f, 0.50f); break; // Balanced
        }
        return result;
    }

    // ----- party scaling -----

    // Each player past the first adds perExtra of the base HP.
    public static float HpMultiplier(int players, float perExtra)
        => 1f + (Math.Clamp(players, 1, 16) - 1) * ClampHp(float.IsFinite(perExtra) ? perExtra : 0f);

    // Break force is divided by one plus the resistance for each player past the first.
    public static float BreakScale(int players, float resist)
    {
        int n = Math.Clamp(players, 1, 16);
        float r = float.IsFinite(resist) ? Math.Clamp(resist, 0f, 2f) : 0f;
        // e.g. 3 players at resistance 0.5 give 1 / (1 + 0.5*2) = 0.5, halving break force.
        return 1f / (1f + r * (n - 1));
    }

    /// <summary>How many players are in <paramref name="level"/>: this player plus every other player
    /// whose level matches. A player whose level is not known yet, or a level that is not set here,
    /// counts as present. Capped at 16.</summary>
    public static int PlayersInLevel(int level, IEnumerable<int?> otherPlayersLevels)
    {
        int n = 1;   // this player
        if (otherPlayersLevels is not null)
            foreach (int? theirs in otherPlayersLevels)
                if (!theirs.HasValue || theirs.Value <= 0 || level <= 0 || theirs.Value == level) n++;
        return Math.Min(n, 16);
    }

    public static readonly DifficultyPreset[] MenuOrder =
        { DifficultyPreset.Balanced, DifficultyPreset.Hard, DifficultyPreset.Challenge, DifficultyPreset.Custom };
}

public sealed class CutsceneVoteMsg
{
    public byte PeerId;   // meaningful when the host receives it; ignored on host-originated state
    public int LevelId, Timeline;
    public CutsceneVoteKind Kind;
    public byte Votes, Watching;

    public void Write(NetWriter w)
    {
        w.Byte((byte)Msg.CutsceneVote); w.Byte(PeerId); w.Int(LevelId); w.Int(Timeline);
        w.Byte((byte)Kind); w.Byte(Votes); w.Byte(Watching);
    }
    public static CutsceneVoteMsg Read(NetReader r)
    {
        var m = new CutsceneVoteMsg();
        m.PeerId = r.Byte(); m.LevelId = r.Int(); m.Timeline = r.Int(); m.Kind = (CutsceneVoteKind)r.Byte();
        m.Votes = r.Byte(); m.Watching = r.Byte();
        // Any bytes left over reject the whole message instead of being ignored.
        if (r.Remaining != 0) throw new FormatException("Trailing cutscene vote data");
        return m;
    }
    /// <summary>
    /// Counts up to 16 match the party size cap used for scaling.
    /// </summary>
    public bool IsValid => LevelId > 0 && Timeline > 0 && Kind is >= CutsceneVoteKind.Watching and <= CutsceneVoteKind.Aborted &&
        Votes <= 16 && Watching <= 16;
    public static bool FromClient(CutsceneVoteKind kind) => kind is CutsceneVoteKind.Watching or CutsceneVoteKind.Vote or CutsceneVoteKind.Ended;
}

public static class FightTypes
{
    // Hit result types, as the byte values carried on the wire.
    public const byte Normal = 0, ParrySuccess = 1, ShieldSuccess = 2, Magic = 3, BounceOff = 4,
                      ThroughShield = 5, ShieldParryBullet = 6;

    public static bool IsDefensive(byte t)
        => t == ParrySuccess || t == ShieldSuccess || t == BounceOff || t == ThroughShield || t == ShieldParryBullet;
}

/// <summary>The attack's defensive permissions. Flags 0 means nothing was known, and the answer
/// stays whatever the relayed result said.</summary>
public struct AttackDefense
{
    public const byte HasParams = 1, SkipShield = 2, CanParry = 4;
    public byte Flags;
    public int ParryCheckLevel, AttackLevel;
    public bool Known => (Flags & HasParams) != 0;
    public bool SkipsShield => (Flags & SkipShield) != 0;
    public bool Parryable => (Flags & CanParry) != 0;
}
