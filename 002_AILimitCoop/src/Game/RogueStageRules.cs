namespace AILimitCoop.Game;

/// <summary>
/// The pure rules of following a teammate's stage exit.
/// </summary>
public static class RogueStageRules
{
    /// <summary>How long a stood-up player is given to settle before going through.</summary>
    public const float StandUpSeconds = 3f;

    /// <summary>How long the follow waits for the teammate's maps of the next level.</summary>
    public const float MapsWaitSeconds = 8f;

    /// <summary>Whether the follow still waits for the teammate's maps.</summary>
    public static bool WaitForMaps(bool awaitingMaps, float secondsSinceStandUp) =>
        awaitingMaps && secondsSinceStandUp < MapsWaitSeconds;

    /// <summary>
    /// How this game reacts to a teammate's stage exit: only an exit out of this game's own level,
    /// towards a later level of the run, applies; a standing player is told of it, a spectating one
    /// follows.
    /// </summary>
    public static Reaction Decide(int exitLevel, int currentLevel, bool loading, bool spectating,
        int targetLevel, bool alreadyFollowing)
    {
        // Only an exit out of the level this game is in counts, and never during a load or a
        // follow already under way.
        if (exitLevel <= 0 || loading || exitLevel != currentLevel || alreadyFollowing)
            return Reaction.Ignore;
        // An exit whose target is not a later run level, or loops back to this level, is ignored,
        // including an unknown transfer that resolves to level 0.
        if (!RogueLayoutSync.IsLaterRunLevel(targetLevel) || targetLevel == currentLevel)
            return Reaction.Ignore;
        return spectating ? Reaction.Follow : Reaction.Notify;
    }

    /// <summary>
    /// Ignore is the default: anything not shown to apply is left alone.
    /// </summary>
    public enum Reaction
    {
        Ignore,
        Notify,
        Follow
    }
}
