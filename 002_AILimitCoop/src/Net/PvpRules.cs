using System;

namespace AILimitCoop.Net;
public static class PvpRules
{
    /// <summary>
    /// Any one of these states takes a player out of PvP, even one who has opted in.
    /// </summary>
    private const PlayerFlags Unavailable = PlayerFlags.Dead | PlayerFlags.Hidden | PlayerFlags.Loading | PlayerFlags.Spectating;

    public static readonly PvpDamagePreset[] DamageMenuOrder =
    {
        PvpDamagePreset.Low,
        PvpDamagePreset.Standard,
        PvpDamagePreset.High,
        PvpDamagePreset.Full,
    };

    /// <summary>
    /// Seconds after the last PvP hit during which a death still counts as a PvP death.
    /// </summary>
    public const float DeathWindow = 3f;

    public const float DefenseWindow = 0.2f;

    public const float AimRange = 30f;

    public const float AimCone = 40f;

    public const float MinDamageScale = 0.05f;

    /// <summary>
    /// Ready needs the opt-in bit and none of the unavailable bits.
    /// </summary>
    public static bool Ready(PlayerFlags flags) => (flags & PlayerFlags.PvpOptIn) != 0 && (flags & Unavailable) == 0;

    /// <summary>
    /// Both players must be ready and on the same positive level. A null other player never fights.
    /// </summary>
    public static bool CanFight(bool hostAllows, PlayerFlags localFlags, int localLevel, PlayerStateMsg other) =>
        hostAllows && other != null && localLevel > 0 && other.LevelId == localLevel && Ready(localFlags) && Ready(other.Flags);

    /// <summary>
    /// For a hit at 10.0, a death at 12.5 counts and one at 13.1 does not. A clock that reads
    /// earlier than the hit, or a non-finite hit time, never counts.
    /// </summary>
    public static bool IsPvpDeath(bool lastDamageWasPvp, float lastDamageAt, float now) => lastDamageWasPvp
        && float.IsFinite(lastDamageAt) && now >= lastDamageAt && now - lastDamageAt <= DeathWindow;

    /// <summary>the Status build up a PvP hit delivered, finite and positive or nothing at all</summary>
    public static float StatusBuildUp(float value) => float.IsFinite(value) && value > 0f ? value : 0f;

    /// <summary>
    /// The negative id a remote player answers to: -1 for peer 0 down to -256 for peer 255.
    /// </summary>
    public static int CandidateId(byte peer) => -1 - peer;

    /// <summary>the interpolation delay a replica's spell hit resolves against, clamped when finite or the default otherwise</summary>
    public static float ResolveDelay(float interpolationDelay) =>
        float.IsFinite(interpolationDelay) ? Math.Clamp(interpolationDelay, MinDamageScale, 0.3f) : 0.1f;

    public static bool InAimCone(float fx, float fz, float dx, float dy, float dz, out float angle) => InAimCone(fx, fz, dx, dy, dz, AimRange, AimCone, out angle);

    /// <summary>
    /// Whether a point sits in front of the player — 3D range, horizontal cone.
    /// The candidate's height is deliberately not part of the cone: the arc is
    /// only formed with the ground plane, with the pitch flattened to zero —
    /// vertical offset can neither open the cone nor mark someone behind. The
    /// angle stays at 180 when the point is out of range or the directions are degenerate.
    /// </summary>
    public static bool InAimCone(float fx, float fz, float dx, float dy, float dz, float range, float cone, out float angle)
    {
        // The angle stays at 180 on every early return.
        angle = 180f;
        float dist = dx * dx + dy * dy + dz * dz;
        // The negated test also rejects a NaN distance. Anything under 0.1 m is on top of the
        // player and has no direction.
        if (!(dist <= range * range) || dist < 0.01f)
            return false;
        float forwardLen = MathF.Sqrt(fx * fx + fz * fz);
        float toLen = MathF.Sqrt(dx * dx + dz * dz);
        // A point within 0.05 m horizontally, such as one straight above or below, has no
        // horizontal direction to measure.
        if (!(forwardLen > 0.0001f) || !(toLen > MinDamageScale))
            return false;
        // The clamp keeps rounding just past ±1 from turning Acos into NaN.
        float cos = Math.Clamp((fx * dx + fz * dz) / (forwardLen * toLen), -1f, 1f);
        // For forward (0,1) and offset (1,1), cos is about 0.707 and the angle is 45, which is
        // outside the 40° cone.
        angle = MathF.Acos(cos) * (180f / MathF.PI);
        return angle <= cone;
    }

    /// <summary>a percentage from any source clamped to the legal range, NaN back to the default</summary>
    public static float ClampDamageScale(float value) => float.IsFinite(value) ? Math.Clamp(value, MinDamageScale, 1f) : 0.5f;

    /// <summary>whether a scale a peer reported is one anyone may honestly report, finite and in range</summary>
    public static bool ValidDamageScale(float value) => float.IsFinite(value) && value is >= MinDamageScale and <= 1f;

    /// <summary>
    /// The weapon and spell scales a preset means — the only mapping both ends consult, so the
    /// wire's numbers and the menu's tier can never disagree.
    /// </summary>
    public static PvpDamage DamageFor(PvpDamagePreset preset) => preset switch
    {
        PvpDamagePreset.Low => new PvpDamage(0.35f, DefenseWindow),
        PvpDamagePreset.High => new PvpDamage(0.75f, 0.5f),
        PvpDamagePreset.Full => new PvpDamage(1f, 1f),
        _ => new PvpDamage(0.5f, 0.3f),
    };

    /// <summary>
    /// The preset a pair of scales means, so a peer's report can be described in a word
    /// rather than two numbers. `null` when no preset matches the pair.
    /// </summary>
    public static PvpDamagePreset? PresetOf(in PvpDamage damage)
    {
        // Scales are compared exactly and the first match in menu order wins. Any pair that
        // differs from a preset's constants yields null.
        foreach (var preset in DamageMenuOrder)
        {
            var tier = DamageFor(preset);
            if (tier.Weapons == damage.Weapons && tier.Spells == damage.Spells)
                return preset;
        }
        return null;
    }

    /// <summary>
    /// Whether a hit on a PvP player comes from magic or a thrown item, judged by the
    /// damage source's name. Without a name, anything that is not melee counts as one.
    /// </summary>
    public static bool IsSpellOrItem(string damageSourceName, bool melee) =>
        string.IsNullOrEmpty(damageSourceName) ? !melee :
        damageSourceName.StartsWith("P_Magic", StringComparison.Ordinal) ||
        damageSourceName.StartsWith("P_Throw", StringComparison.Ordinal);

    /// <summary>
    /// Magic and thrown hits use the spell scale; everything else uses the weapon scale.
    /// </summary>
    public static float DamageScale(in PvpDamage damage, bool spellOrItem) => spellOrItem ? damage.Spells : damage.Weapons;

    /// <summary>
    /// Bool-taking overload for callers that only know whether the local player opted in.
    /// </summary>
    public static bool CanFight(bool hostAllows, bool localOptIn, int localLevel, PlayerStateMsg other) =>
        CanFight(hostAllows, localOptIn ? PlayerFlags.PvpOptIn : PlayerFlags.None, localLevel, other);
}
