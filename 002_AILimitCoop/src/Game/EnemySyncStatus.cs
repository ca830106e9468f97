/*
 * Builds a single diagnostic line for enemy sync by joining counters from HitRelay, RemoteMonster
 * and the runtime's monster client and authority, followed by the teammate trigger description and
 * the two reach diagnostic strings.
 */
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>The compact diagnostic line for enemy sync.</summary>
public static class EnemySyncStatus
{
    public static string Describe(CoopRuntime? rt)
    {
        // With no runtime, a fixed placeholder is returned.
        if (rt == null) return "enemySync(none)";
        // Absent triggers print a placeholder so the line keeps its shape.
        return
            $"enemySync(invincibleRefused={HitRelay.InvincibleRefused} dodgeRewards={HitRelay.DodgeRewards} " +
            $"activations={RemoteMonster.ActivationsMirrored} localOnly={rt.MonsterClient.LocalOnlyCount} " +
            $"claims={rt.Authority.LocalClaimCount} unclaimedSeen={rt.Authority.UnclaimedSeen} " +
            $"joinerReturned={rt.MonsterClient.JoinerStandInsReturned}) " +
            (rt.Triggers?.Describe() ?? "teammateTriggers(none)") + " " +
            HitRelay.ReachDiagnostics + " " + ReachEnvelope.Diagnostics;
    }
}
