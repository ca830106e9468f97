namespace AILimitCoop.Net;

/// <summary>
/// Which party respawn variants may play the local branch wake. Only revival at rest
/// plays it; every other variant keeps its current presentation.
/// </summary>
public static class RespawnPresentationPolicy
{
    public static bool PlaysBranchWake(PartyLifeKind kind) => kind == PartyLifeKind.ReviveAtRest;

    /// <summary>
    /// Dedup a plain at-rest revival so a retransmission of its one life change does not replay the
    /// presentation — id zero never plays.
    /// </summary>
    public static bool ShouldPlay(PartyLifeKind kind, uint deathId, bool active, uint activeToken)
    {
        if (!PlaysBranchWake(kind) || deathId is 0u)
        {
            return false;
        }

        // The wake is skipped only while a presentation for this same death id is active. Any
        // other id, or nothing active, plays.
        return !(active && activeToken == deathId);
    }
}
