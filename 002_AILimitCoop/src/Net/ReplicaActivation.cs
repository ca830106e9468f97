namespace AILimitCoop.Net;

/// <summary>
/// Whether a replica's presentation switches on: never while it is dead or hidden on the
/// simulator, otherwise once engaged or after it has moved more than two metres.
/// </summary>
public static class ReplicaActivation
{
    public const float MoveDistance = 2f;

    public static bool ShouldSwitchOn(
        bool engaged, float movedSqr, bool deadOnSimulator, bool hiddenOnSimulator) =>
        !deadOnSimulator && !hiddenOnSimulator && (engaged || movedSqr > MoveDistance * MoveDistance);
}
