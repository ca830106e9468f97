namespace AILimitCoop.Net
{
    /// <summary>
    /// The first byte of every packet. The numbers the message classes write as literals are
    /// fixed here; the others only have to be unique, since both ends run the same build.
    /// </summary>
    public enum MsgId : byte
    {
        Hello = 1,
        Welcome = 2,
        Reject = 3,
        PeerJoined = 4,
        PeerLeft = 5,
        JoinWaiting = 6,
        Ping = 7,
        Pong = 8,
        Chat = 9,
        PlayerState = 10,
        PlayerEquip = 11,
        PlayerFx = 12,
        PlayerProjectile = 13,
        PingTable = 14,
        MonsterBatch = 20,
        MonsterOwner = 21,
        MonsterEvent = 22,
        MonsterFx = 23,
        MonsterHit = 24,
        MonsterHitReturn = 25,
        SceneReset = 26,
        BossReward = 27,
        GhostHit = 28,
        GhostHitResult = 29,
        PartyLife = 30,
        SummonSpawn = 31,
        WorldSubscribe = 40,
        WorldRequest = 41,
        WorldState = 42,
        RogueLayout = 43,
        RogueTrial = 44,
        RogueStage = 45,
        RoomClear = 46,
        RogueRun = 47,
        EncounterReport = 50,
        EncounterState = 51,
        BossPresentation = 52,
        BossProgress = 54,
        PlayerWorldFx = 59,
        PlayerWorldFxMove = 62,
        CutsceneVote = 63,
        PvpHit = 64,
        PvpResult = 65,
        GuardianFight = 68,
        WeakPointHit = 69,
        WeakPointState = 70,
        PlayerWorldFxLine = 71,
        BossShow = 72,
        Marker = 73,
        AllySpell = 75,
        PhotoPose = 76,
        AbilityProc = 77,
        PlayerWorldFxAnim = 78,
        PvpFinisher = 79,
        PvpBroken = 80,
    }

    /// <summary>The same ids as bytes, under the names the message classes write.</summary>
    public static class NetMsg
    {
        public const byte Chat = (byte)MsgId.Chat;
        public const byte Fx = (byte)MsgId.MonsterFx;
        public const byte GhostHit = (byte)MsgId.GhostHit;
        public const byte GhostHitResult = (byte)MsgId.GhostHitResult;
        public const byte Hit = (byte)MsgId.MonsterHit;
        public const byte MonsterBatch = (byte)MsgId.MonsterBatch;
        public const byte MonsterEvent = (byte)MsgId.MonsterEvent;
        public const byte MonsterOwner = (byte)MsgId.MonsterOwner;
        public const byte PartyLife = (byte)MsgId.PartyLife;
        public const byte PhotoPose = (byte)MsgId.PhotoPose;
        public const byte Ping = (byte)MsgId.Ping;
        public const byte PingReply = (byte)MsgId.Pong;
        public const byte PingTable = (byte)MsgId.PingTable;
        public const byte PlayerFx = (byte)MsgId.PlayerFx;
        public const byte PlayerProjectile = (byte)MsgId.PlayerProjectile;
        public const byte PlayerWorldFxAnim = (byte)MsgId.PlayerWorldFxAnim;
        public const byte SceneReset = (byte)MsgId.SceneReset;
    }

    /// <summary>The wire protocol's version (Hello and the Steam lobby carry it) and the rogue-mode ids.</summary>
    public static class PacketType
    {
        public const int ProtocolVersion = 48;
        public const byte RogueLayout = (byte)MsgId.RogueLayout;
        public const byte RogueRun = (byte)MsgId.RogueRun;
        public const byte RogueStage = (byte)MsgId.RogueStage;
        public const byte RogueTrial = (byte)MsgId.RogueTrial;
        public const byte RoomClear = (byte)MsgId.RoomClear;
    }

    public static class NetMessages
    {
        /// <summary>Peer ids run 0 (the host) to 15.</summary>
        public const int MaxPeers = 16;
    }
}
