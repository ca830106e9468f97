using System;

namespace AILimitCoop.Net
{
    // The kinds the messages carry. Where a message checks a range (Kind >= A && Kind <= B), the
    // values it accepts are declared between those two, so keep that order.

    /// <summary>Sent as one byte in PlayerStateMsg.</summary>
    [Flags]
    public enum PlayerFlags : byte
    {
        None = 0,
        Dead = 1,
        Hidden = 2,
        InCombat = 4,
        Loading = 8,
        PvpOptIn = 16,
        Spectating = 32,
        WeaponDrawn = 64,
        ClientSideHits = 128,
    }

    /// <summary>Sent as one byte in each monster record.</summary>
    [Flags]
    public enum MonsterFlags : byte
    {
        None = 0,
        Dead = 1,
        DeathStream = 2,
        Engaged = 4,
        HealthLocked = 8,
        Hidden = 16,
        Invincible = 32,
        Sleeping = 64,
        Weak = 128,
    }

    /// <summary>
    /// What a boss's presentation holds: its health bar shown, its arena door shut. Valid accepts
    /// Invincible and Unbreakable, which are the same two bits.
    /// </summary>
    [Flags]
    public enum BossPresentationFlags : byte
    {
        None = 0,
        Bar = 1,
        Door = 2,
        Invincible = Bar,
        Unbreakable = Door,
    }

    [Flags]
    public enum SummonFlags : byte
    {
        None = 0,
        /// <summary>The game keeps no record of it (the game's dontRemove).</summary>
        NoRecord = 1,
        /// <summary>A player's own helper: it leaves with that player and never changes hands.</summary>
        Helper = 2,
        /// <summary>The summon is gone; the message only says so.</summary>
        Gone = 4,
    }

    /// <summary>Boss show kinds; BossShowMsg accepts WarningSound to EventString.</summary>
    public enum BossShowKind : byte
    {
        WarningSound = 1,
        Grab,
        Capture,
        Grabbed,
        Held,
        Released,
        Kill,
        EventString,
    }

    /// <summary>Why a waiting hit was dropped. Counters are sized by the number of values.</summary>
    public enum CancelReason : byte
    {
        None,
        LevelChanged,
        VictimChanged,
        VictimDied,
        MonsterGone,
    }

    /// <summary>Why a hit was applied without a presentation frame. Counters are sized by the number of values.</summary>
    public enum FallbackReason : byte
    {
        None,
        NoImpactTime,
        NoReplica,
        TimelineChanged,
        HistoryExpired,
        Timeout,
        QueueFull,
    }

    /// <summary>How a relayed hit was timed. Immediate is the name the reach check uses for OnTime.</summary>
    public enum HitOutcome : byte
    {
        OnTime,
        Late,
        Fallback,
        Cancelled,
        Immediate = OnTime,
    }

    /// <summary>
    /// A victim's reaction judged against the forwarded hit. Counters are indexed by value, so
    /// the values run from 0 without gaps; Accepted is the name HitRelay tests for Accept.
    /// </summary>
    public enum ReactionVerdict : byte
    {
        Accept,
        UnknownHit,
        WrongInstance,
        WrongLevel,
        WrongPath,
        EncounterChanged,
        Expired,
        OwnershipChanged,
        ActorReplaced,
        ActorDead,
        Duplicate,
        Accepted = Accept,
    }

    /// <summary>CutsceneVoteMsg accepts Watching to Skipped; Watching, Vote and Ended come from guests.</summary>
    public enum CutsceneVoteKind : byte
    {
        Watching = 1,
        Vote,
        Ended,
        Tally,
        Skip,
        Skipped,
    }

    /// <summary>In the order the co-op menu cycles them.</summary>
    public enum DifficultyPreset
    {
        Balanced,
        Hard,
        Challenge,
        Custom,
    }

    /// <summary>In the order the co-op menu cycles them.</summary>
    public enum PvpDamagePreset
    {
        Low,
        Standard,
        High,
        Full,
    }

    public enum ReachCheckMode
    {
        On,
        Off,
        /// <summary>Judged and logged, never refused.</summary>
        LogOnly,
    }

    /// <summary>Why the reach check was not applied to a hit. Counters are sized by the number of values.</summary>
    public enum ReachSkip : byte
    {
        None,
        Off,
        NoShape,
        Fallback,
        NoPosition,
        Guarded,
        Teleport,
        FenceDisagree,
    }

    /// <summary>A guest's report on a boss encounter; Failed is the last valid one.</summary>
    public enum EncounterReportKind : byte
    {
        Subscribe,
        Watching,
        Vote,
        Ready,
        Failed,
    }

    /// <summary>A boss encounter's stage; Aborted is the last valid one. Idle and Pending are the same first stage.</summary>
    public enum EncounterStage : byte
    {
        Idle,
        Preparing,
        Intro,
        Combat,
        Transition,
        Defeated,
        Aborted,
        Pending = Idle,
    }

    public enum FxAction : byte
    {
        Effect,
        Sound,
        TrailStart,
        TrailStop,
        Cancel,
    }

    /// <summary>
    /// A guardian fight message; SmallStart to BigEnd is the range a message may carry (every
    /// kind here).
    /// </summary>
    public enum GuardianFightKind : byte
    {
        Start = 1,
        Count,
        Reset,
        End,
        Grant,
        Request,
        SmallStart = Start,
        BigEnd = Request,
    }

    public enum MarkerKind : byte
    {
        Spot,
        Enemy,
    }

    public enum MonsterEventKind : byte
    {
        Died = 1,
    }

    public enum MonsterFxKind : byte
    {
        Effect,
        Attack,
        Cancel,
        Projectile,
        Active,
        Animator,
    }

    /// <summary>
    /// A projectile's life. Monster effects accept up to End, player projectiles up to Destroy:
    /// Create and Destroy are the player projectiles' names for Start and End.
    /// </summary>
    public enum ProjectilePhase : byte
    {
        Start,
        Move,
        End,
        Create = Start,
        Destroy = End,
    }

    /// <summary>
    /// The party-life kinds. Guests report Down to Victory; the host answers with the revivals.
    /// A message accepts Down to Vanish.
    /// </summary>
    public enum PartyLifeKind : byte
    {
        Down = 1,
        Alive,
        Rest,
        Victory,
        ReviveAtRest,
        ReviveAfterBoss,
        ReviveAfterVictory,
        Vanish,
    }

    public enum PhaseActorSetup
    {
        Unavailable,
        Loading,
        Loaded,
    }

    public enum SetupVerdict
    {
        Ready,
        Waiting,
        Failed,
    }

    public enum PvpFinisherKind : byte
    {
        Backstab = 1,
        Riposte,
        SyncBreak,
    }

    /// <summary>PvpResultMsg accepts 1 to 3.</summary>
    public enum PvpOutcome : byte
    {
        Defeated = 1,
        BouncedOff,
        Parried,
    }

    public enum RoomClearKind : byte
    {
        BossRushRoom = 1,
        RogueRoom,
    }

    public enum WeakPointKind : byte
    {
        Crystal,
        Shield1210,
        Part10551,
        Execute,
    }

    /// <summary>WeakPointStateMsg accepts 0 to 2.</summary>
    public enum WeakPointPartState : byte
    {
        Normal,
        Down,
        Broken,
    }

    /// <summary>SharedWorld compares the byte with 1, 2 and 3.</summary>
    public enum WorldKind : byte
    {
        Door = 1,
        Lever = 2,
        Lift = 3,
    }

    /// <summary>The HasValue byte of a nullable box position, as HitBoxRaw holds it.</summary>
    public static class ReachBoxcastRelation
    {
        public const byte Absent = 0;
        public const byte Present = 1;
    }
}
