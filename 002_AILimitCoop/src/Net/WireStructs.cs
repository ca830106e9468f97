namespace AILimitCoop.Net
{
    /// <summary>
    /// A monster hitbox's fields as read from the game: its capsule, and its current and last
    /// box positions, each with the HasValue byte of its nullable (see ReachBoxcastRelation).
    /// </summary>
    public struct HitBoxRaw
    {
        public float HalfHeight, Radius;
        public byte CurrentHasValue, LastHasValue;
        public float CX, CY, CZ;
        public float LX, LY, LZ;
    }

    /// <summary>The guards a player had up against one attacker. ParryHurtbox 255 means no parry.</summary>
    public struct DefenseChecks
    {
        public bool Parry, Shield, Bounce;
        public byte ParryHurtbox;
    }

    /// <summary>A monster hit forwarded to its victim, kept to judge the victim's reaction.</summary>
    public struct ForwardedHit
    {
        public byte VictimPeer;
        public uint HitId;
        public int LevelId, InstanceId, OwnerEpoch;
        public ulong EncounterEpoch;
        public uint EncounterAttempt;
        public long Actor;
        public AttackPath Path;
        public float ForwardedAt;
        public float PX, PY, PZ, AdX, AdY, AdZ;
        public byte HurtboxIndex;
    }

    /// <summary>What a monster's replica presents, for a hit waiting on it.</summary>
    public struct PresentationView
    {
        public bool HasReplica, TimelineMatches;
        public float Clock;
        public PresentationHistory.Crossing Crossing;
        public int PresentedFrame;
    }

    /// <summary>One item of a boss reward; Type is the game's item kind (0 to 10).</summary>
    public struct RewardItem
    {
        public byte Type;
        public int Id, Count, SkillId;
    }

    /// <summary>One weak point of a boss as its simulator sees it.</summary>
    public struct WeakPointPart
    {
        public WeakPointKind Kind;
        public byte Index;
        public float Hp, MaxHp;
        public WeakPointPartState State;
        public float X, Y, Z;
    }
}
