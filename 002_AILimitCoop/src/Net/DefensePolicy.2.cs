/*
 * Decides whether a relayed hit result is replaced by a local verdict. Only a Normal result for a
 * known attack on a melee or bullet-factory path is re-judged against local defence checks.
 */
namespace AILimitCoop.Net;

public static class DefensePolicy
{
    // Defence stages, stored as a byte everywhere since that is what the wire carries.
    public const byte StageNone = 0, StageShield = 1, StageParry = 2, StageShieldGetHit = 3;
    public const float BounceOffTime = 0.9f;
    public static bool ShieldStage(byte stage) => stage == StageShield || stage == StageShieldGetHit;
    public static bool ParryStage(byte stage) => stage == StageParry;
    public static bool Guarding(byte stage) => ShieldStage(stage) || ParryStage(stage);
    public static bool Reevaluates(AttackPath path) => path is AttackPath.Melee or AttackPath.BulletFactory;
    public static bool Reclassifiable(byte relayed, in AttackDefense attack, AttackPath path)
        => relayed == FightTypes.Normal && attack.Known && Reevaluates(path);
    public static byte Classify(byte relayed, in AttackDefense attack, AttackPath path, in DefenseChecks checks)
    {
        if (!Reclassifiable(relayed, attack, path)) return relayed;
        // Parry is checked first, so it wins over any shield outcome.
        if (attack.Parryable && checks.Parry) return FightTypes.ParrySuccess;
        // A shield-skipping attack or a failed shield check counts as an ordinary hit.
        if (attack.SkipsShield || !checks.Shield) return FightTypes.Normal;
        return checks.Bounce ? FightTypes.BounceOff : FightTypes.ThroughShield;
    }
    /// <summary>
    /// The attacker reacts only when the verdict changed and the new type counts as a reaction for
    /// this path.
    /// </summary>
    public static bool NeedsAttackerReaction(byte relayed, byte corrected, AttackPath path)
        => corrected != relayed && GhostHitResultMsg.IsReaction(corrected, path);
}
