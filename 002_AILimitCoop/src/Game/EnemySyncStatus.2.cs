/*
 * Formats one line of enemy-sync counters from the hit relay, remote monsters, the monster client,
 * the authority and the teammate triggers, or a placeholder when there is no runtime.
 */
namespace AILimitCoop.Game;

/// <summary>Compact close-session/runtime evidence for the owned enemy gameplay systems.</summary>
public static class EnemySyncStatus {
    public static string Describe(CoopRuntime? rt) => rt == null ? "enemySync(none)" :
        $"enemySync(invincibleRefused={HitRelay.InvincibleRefused} dodgeRewards={HitRelay.DodgeRewards} " +
        $"activations={RemoteMonster.ActivationsMirrored} localOnly={rt.MonsterClient.LocalOnlyCount} " +
        $"claims={rt.Authority.LocalClaimCount} unclaimedSeen={rt.Authority.UnclaimedSeen} " +
        $"joinerReturned={rt.MonsterClient.JoinerStandInsReturned}) " +
        (rt.Triggers?.Describe() ?? "teammateTriggers(none)");
}
