namespace AILimitCoop;

/// <summary>
/// The parts of a frame's co-op work that SessionPerformance times, in the order Update marks
/// them. FrameGap is the time between two frames and Menu the overlay's drawing.
/// </summary>
public enum CoopWork
{
    Menu,
    Input,
    Network,
    Life,
    LocalState,
    Ghosts,
    MonsterSend,
    MonsterReceive,
    Threat,
    Rewards,
    PlayerFx,
    Rogue,
    FrameGap,
    Other
}
