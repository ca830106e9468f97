/*
 * Runs one cooperative multiplayer session over a pluggable transport, in either the host role or
 * the client role. The host accepts connections, runs the Hello/Welcome handshake and assigns peer
 * ids and generations. It then relays each client's packets to the others, after replacing the
 * claimed sender with the peer bound to the connection; a client talks only to the host. Poll
 * drives the session each frame: it pumps the transport, drains held packets, retries rewards,
 * redelivers summons and guardian fights, enforces timeouts and pings. Incoming bytes pass through
 * OnTransportReceived into HandleAsHost or HandleAsClient, which check each message against the
 * sender's latest player state before raising an event. Most senders share one NetWriter, so each
 * message must be sent before the next one is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AILimitCoop.Util;

namespace AILimitCoop.Net;

public sealed class Session
{
    /// <summary>
    /// Packs this peer's own monster states into batches; each finished batch goes to
    /// SendOutgoingMonsterBatch, which on the host sends to the peers in _outgoingMonsterTargets.
    /// </summary>
    private readonly MonsterBatchBuilder _outgoingMonsters;
    /// <summary>
    /// Packs states the host accepted from one client for the other clients; batches go to
    /// SendRelayedMonsterBatch, which reads _relayedMonsterTargets, filled by HandleMonsterBatch
    /// just before and cleared right after.
    /// </summary>
    private readonly MonsterBatchBuilder _relayedMonsters;
    /// <summary>
    /// Gate called with (level, authority revision, simulator peer, instance id).
    /// HandleMonsterBatch accepts every monster when this is unset, but the ghost hit and monster
    /// effect paths compare the result with true, so there an unset gate refuses.
    /// </summary>
    public Func<int, int, byte, int, bool>? CanAcceptMonsterState;
    /// <summary>
    /// Per-monster epoch for (level, instance) handed to the stream gate; when unset, the batch's
    /// authority revision is used instead.
    /// </summary>
    public Func<int, int, int>? MonsterAuthorityEpoch;
    /// <summary>
    /// Given a peer's reported level and layout, says whether that peer counts as separated;
    /// ApplyBuild then shadows its level with -2.
    /// </summary>
    public Func<int, int, bool>? SeparateBuild;
    /// <summary>
    /// Null whenever no session is active; Leave and a failed Host or Join put it back to null, and
    /// many methods stop early on that.
    /// </summary>
    private INetTransport? _transport;
    /// <summary>
    /// Time Join started, compared with HandshakeTimeout by Poll while the client is still
    /// Connecting.
    /// </summary>
    private float _connectStartedAt;
    /// <summary>
    /// Poll sends the client's next ping once more than two seconds have passed since this time.
    /// </summary>
    private float _lastPingSent;
    /// <summary>
    /// Last sequence number used by SendPlayerState; receivers test it with StateStreamGate.IsNewer
    /// in StorePlayerState.
    /// </summary>
    private ushort _stateSeq;
    /// <summary>
    /// Set only while Poll drains the conditioner, so OnTransportReceived handles those packets
    /// instead of offering them to the conditioner again.
    /// </summary>
    private bool _drainingConditioner;
    /// <summary>
    /// Seconds a client may stay Connecting, and a host may keep a connection that has not sent
    /// Hello, before Poll gives up on it.
    /// </summary>
    public const float HandshakeTimeout = 15f;
    /// <summary>
    /// Minimum gap in seconds between relays of one sender's player state to one peer on another
    /// level; tracked per pair in _farRelayAt.
    /// </summary>
    private const double FarRelayInterval = 0.5;
    public const float GuardianDeliveryInterval = 1f;
    /// <summary>
    /// Copy of the guardian fight the host last published; DeliverGuardianFight sends it and
    /// ClearGuardianFight drops it.
    /// </summary>
    private GuardianFightMsg? _guardianLatest;
    /// <summary>
    /// Bumped on every publish; a peer whose _guardianDelivered entry holds an older version or
    /// another level is sent the fight again.
    /// </summary>
    private int _guardianVersion;
    /// <summary>
    /// Earliest time TickGuardians runs again; it advances by GuardianDeliveryInterval each time it
    /// runs.
    /// </summary>
    private float _nextGuardianDelivery;
    public const float SummonDeliveryInterval = 1f;
    /// <summary>
    /// Earliest time TickSummons redelivers again; it advances by SummonDeliveryInterval each time
    /// it runs.
    /// </summary>
    private float _nextSummonDelivery;
    /// <summary>
    /// Builds the 16 reusable states HandleMonsterBatch decodes into; SendMonsterStates cuts
    /// outgoing lists into chunks of the same size.
    /// </summary>
    private static MonsterState[] CreateMonsterScratch()
    {
        var result = new MonsterState[16];
        for (var i = 0; i < result.Length; i++) result[i] = new MonsterState();
        return result;
    }

/// <summary>
/// The host draws its own from NextGeneration, a client takes the one in Welcome, and Leave resets
/// it to 0. A client ignores world, encounter and presentation messages whose generation differs.
/// </summary>
public uint LocalGeneration { get; private set; }

    /// <summary>
    /// Advances the slot's counter and returns it, skipping 0 on wraparound: a counter at
    /// 4294967295 wraps to 0 and is bumped straight to 1. Zero never names a live peer, which lets
    /// a client refuse PeerJoined with generation 0. Counters are never reset, so a reused id
    /// always gets a generation different from its previous holder's.
    /// </summary>
    private uint NextGeneration(byte id)
    {
        ref var generation = ref _generations[id];
        var next = unchecked(generation + 1);
        generation = next;
        if (next == 0) _generations[id]++;
        return _generations[id];
    }
    public SessionRole Role { get; private set; } = SessionRole.None;
    public SessionState State { get; private set; }
    public string StatusText { get; private set; } = "Not in a session.";

    public byte LocalPeerId { get; private set; } = NetLimits.InvalidPeerId;
    private string _localName = "Player";
    /// <summary>
    /// Every assignment is registered with LogPrivacy, as are the names peers report later.
    /// </summary>
    public string LocalName { get => _localName; set { _localName = value; LogPrivacy.RegisterName(value); } }
    public ulong LocalSteamId { get; set; }
    private int _maxPlayers = 4;
    /// <summary>
    /// Clamped to 2..NetLimits.MaxPeers, so setting 1 gives 2. Host passes MaxPlayers - 1 to the
    /// transport as the client count, and the Hello handler refuses once peers plus the host reach
    /// this value.
    /// </summary>
    public int MaxPlayers { get => _maxPlayers; set => _maxPlayers = Math.Clamp(value, 2, NetLimits.MaxPeers); }
    /// <summary>
    /// The Configured values matter only when hosting: Host copies them, clamped, into the
    /// effective properties, a client takes the effective ones from Welcome, and Leave zeroes them.
    /// </summary>
    public float ConfiguredEnemyHpPerExtraPlayer { get; set; } = 0.5f;

    public float ConfiguredBreakResistPerExtraPlayer { get; set; }
    public float EnemyHpPerExtraPlayer { get; private set; }

    public float ConfiguredBossHpPerExtraPlayer { get; set; } = 0.5f;
    public float BossHpPerExtraPlayer { get; private set; }
    public float BreakResistPerExtraPlayer { get; private set; }
    public bool ConfiguredSyncWeakPoints { get; set; }
    public bool SyncWeakPoints { get; private set; }

    /// <summary>
    /// The host freezes this into PvpAllowed at Host; clients receive the effective value in
    /// Welcome.
    /// </summary>
    public bool ConfiguredAllowPvp { get; set; } = true;
    public PvpDamage ConfiguredPvpDamage { get; set; } = PvpRules.DamageFor(PvpDamagePreset.Standard);
    public PvpDamage PvpDamage { get; private set; } = PvpRules.DamageFor(PvpDamagePreset.Standard);
    public bool PvpAllowed { get; private set; }
    public bool LocalPvp { get; private set; }
    public event Action<bool>? OnLocalPvpChanged;
    /// <summary>
    /// Turning PvP on needs a connected session whose rules allow it; turning it off always
    /// succeeds. Returns true when the requested value is in effect and raises OnLocalPvpChanged
    /// only on an actual change.
    /// </summary>
    public bool SetLocalPvp(bool on)
    {
        if (on && (!IsConnected || !PvpAllowed)) return false;
        if (LocalPvp == on) return true;
        LocalPvp = on;
        OnLocalPvpChanged?.Invoke(on);
        return true;
    }
    /// <summary>
    /// Reads the opt-in flag from the peer's latest player state; a peer with no state yet never
    /// counts as willing.
    /// </summary>
    public bool PeerWantsPvp(Peer? peer) => PvpAllowed && peer?.LastState != null
        && (peer.LastState.Flags & PlayerFlags.PvpOptIn) != 0;
    /// <summary>
    /// Refuses unless connected, then leaves the decision to PvpRules.CanFight with the session
    /// rule, local opt-in, local level and the peer's latest state.
    /// </summary>
    public bool CanFight(Peer? peer, int localLevel)
        => IsConnected && PvpRules.CanFight(PvpAllowed, LocalPvp, localLevel, peer?.LastState);

    /// <summary>
    /// OnTransportReceived offers every packet to it; held packets come back through the same
    /// receive path when Poll drains them. Leave clears it, and a disconnect forgets that
    /// connection's packets.
    /// </summary>
    public NetworkConditioner Conditioner { get; } = new();

    public INetTransport? Transport => _transport;
    /// <summary>
    /// Reset to true by each Join; cleared after a Reject or when an established host connection
    /// drops, but not when an attempt fails or times out while connecting.
    /// </summary>
    public bool AllowAutoJoinRetry { get; private set; } = true;

    /// <summary>
    /// Seconds since this Session was created, from a Stopwatch; every timestamp and deadline in
    /// this class uses it.
    /// </summary>
    public float Now => (float)_clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Prefers the transport's RTT; if that is negative, falls back to the ping-smoothed
    /// _hostRttSeconds, so 0.048 s becomes 48 ms. Returns -1 on the host, before a host connection
    /// exists, or with no estimate at all.
    /// </summary>
    public int HostRttMs
    {
        get
        {
            if (Role != SessionRole.Client || _hostConnId < 0) return -1;
            var rtt = _transport?.GetRttMs(_hostConnId) ?? -1;
            if (rtt >= 0) return rtt;
            return _hostRttSeconds > 0f ? (int)Math.Round((double)(_hostRttSeconds * 1000f)) : -1;
        }
    }
    public float HostRttSeconds => _hostRttSeconds;
    public bool IsActive => Role != SessionRole.None;
    public bool IsHost => Role == SessionRole.Host;
    public bool IsClient => Role == SessionRole.Client;
    public bool IsConnected => State == SessionState.Connected;
    public IReadOnlyList<Peer> Peers => _peerList;
    public SteamBanList SteamBans { get; }

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly NetworkDiagnostics _diagnostics = new();

    public NetworkDiagnostics Diagnostics => _diagnostics;
    /// <summary>
    /// The same clock as Now but in double precision, used for every diagnostics timestamp and the
    /// conditioner.
    /// </summary>
    private double DiagnosticNow => _clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Shared writer for most outgoing messages; every sender resets it first, so its contents must
    /// go out before another message is written.
    /// </summary>
    private readonly NetWriter _writer = new(4096);
    private readonly NetReader _reader = new();
    /// <summary>
    /// Three views of the same peers: by id, by connection for peers whose ConnectionId is
    /// non-negative, and a join-ordered list. AddPeer and RemovePeer keep them in step; the local
    /// player is in none of them.
    /// </summary>
    private readonly Dictionary<byte, Peer> _peers = [];
    private readonly Dictionary<int, Peer> _peersByConn = [];
    private readonly List<Peer> _peerList = [];

    /// <summary>
    /// Client only: the host's connection, set in OnTransportConnected; -1 otherwise, and
    /// SendToHost drops messages while it is negative.
    /// </summary>
    private int _hostConnId = -1;
    /// <summary>
    /// Smoothed round trip from ping and pong, in seconds; non-positive means no sample yet.
    /// </summary>
    private float _hostRttSeconds = -1f;
    /// <summary>
    /// Host only: connections awaiting Hello; Hello removes the entry and Poll disconnects entries
    /// older than HandshakeTimeout.
    /// </summary>
    private readonly Dictionary<int, float> _pendingHandshakes = []; // connId->time accepted
    /// <summary>
    /// Host only: kicked connections with the time Poll forces Disconnect; OnTransportReceived
    /// ignores everything from a listed connection, and the disconnect event removes the entry.
    /// </summary>
    private readonly Dictionary<int, float> _closingConnections = []; // connId->force deadline
    /// <summary>
    /// Generation counter per peer slot, indexed by peer id and kept across sessions.
    /// </summary>
    private readonly uint[] _generations = new uint[NetLimits.MaxPeers];

    /// <summary>
    /// Reused to decode each incoming player state; StorePlayerState copies it into the peer's own
    /// LastState, so no peer keeps this object.
    /// </summary>
    private readonly PlayerStateMsg _stateScratch = new();
    /// <summary>
    /// Scratch ids gathered while enumerating a dictionary in Poll, since the dictionary cannot be
    /// changed during the enumeration.
    /// </summary>
    private readonly List<int> _tmpIds = [];

    /// <summary>
    /// Per-monster freshness gate used by HandleMonsterBatch; Leave clears it.
    /// </summary>
    private readonly StateStreamGate _monsterGate = new();
    /// <summary>
    /// Holds the re-encoded accepted batch, which _monsterReader reads back for OnMonsterBatch.
    /// </summary>
    private readonly NetWriter _monsterWriter = new(4096);
    private readonly NetReader _monsterReader = new();
    private readonly MonsterState[] _monsterScratch = CreateMonsterScratch();
    private readonly List<Peer> _outgoingMonsterTargets = new(NetLimits.MaxPeers - 1);
    private readonly List<Peer> _relayedMonsterTargets = new(NetLimits.MaxPeers - 1);

    /// <summary>
    /// Keys of boss rewards sent or received this session; every path adds the key and acts only on
    /// its first sighting, so repeats are dropped.
    /// </summary>
    private readonly HashSet<string> _bossRewards = [];
    /// <summary>
    /// Earliest time the next state of a sender may go to a given receiver on another level, keyed
    /// by (sender, receiver).
    /// </summary>
    private readonly Dictionary<(byte Peer, byte Target), double> _farRelayAt = [];
    /// <summary>
    /// Host only: each peer's encounter subscription, keeping the Peer object so a newer peer in
    /// the same slot does not inherit it.
    /// </summary>
    private readonly Dictionary<byte, (Peer Peer, int Level, uint Subscription)> _encounterSubscriptions = [];
    private readonly NetWriter _encounterWriter = new(256);
    /// <summary>
    /// One reward packet waiting for the transport to accept it, with its own copy of the bytes and
    /// the next retry time.
    /// </summary>
    private sealed class PendingReward
    {
        public int Connection;
        public byte[] Packet = [];
        public float RetryAt;
    }
    /// <summary>
    /// Keyed by connection and reward key, so one reward is queued at most once per connection; a
    /// second request for the same pair is ignored even if its bytes differ.
    /// </summary>
    private readonly Dictionary<(int Connection, string Key), PendingReward> _pendingRewards = [];
    private readonly List<(int Connection, string Key)> _rewardRetries = [];
    public int PendingRewardDeliveries => _pendingRewards.Count;

    /// <summary>Sends a reward packet now, or retries it every half second while the
    /// transport does not accept it. A reward already queued for the connection is kept.</summary>
    private void QueueReward(int connection, string key, byte[] packet)
    {
        if (_pendingRewards.ContainsKey((connection, key))) return;
        // The entry is added before the first send: if the transport refuses, it stays for
        // RetryRewards half a second later; if it accepts, it is removed at once.
        var pending = new PendingReward { Connection = connection, Packet = packet, RetryAt = Now + 0.5f };
        _pendingRewards.Add((connection, key), pending);
        if (SendPacket(connection, packet, packet.Length, true).LocallyAccepted)
            _pendingRewards.Remove((connection, key));
    }
    /// <summary>
    /// A client's only recipient is the host. The host queues to each connected peer except
    /// exceptConnection, which the relay path uses to skip the peer the reward came from.
    /// </summary>
    private void QueueRewardForRecipients(string key, byte[] packet, int exceptConnection = -1)
    {
        if (IsClient)
        {
            if (_hostConnId >= 0) QueueReward(_hostConnId, key, packet);
            return;
        }
        foreach (var peer in _peerList)
            if (peer.ConnectionId >= 0 && peer.ConnectionId != exceptConnection) QueueReward(peer.ConnectionId, key, packet);
    }
    /// <summary>
    /// Resends at most 8 due rewards per call and reschedules each half a second out whether it is
    /// accepted or not. Due keys are copied to _rewardRetries first, since the dictionary cannot be
    /// changed while it is enumerated.
    /// </summary>
    private void RetryRewards(float now)
    {
        if (_pendingRewards.Count == 0) return;
        _rewardRetries.Clear();
        foreach (var pending in _pendingRewards)
            if (now >= pending.Value.RetryAt && _rewardRetries.Count < 8)
                _rewardRetries.Add(pending.Key);
        foreach (var key in _rewardRetries)
        {
            if (!_pendingRewards.TryGetValue(key, out var pending)) continue;
            pending.RetryAt = now + 0.5f;
            if (SendPacket(pending.Connection, pending.Packet, pending.Packet.Length, true).LocallyAccepted)
                _pendingRewards.Remove(key);
        }
    }
    /// <summary>
    /// Drops every queued reward for one connection, on disconnect or peer removal, gathering keys
    /// in _rewardRetries before removing them.
    /// </summary>
    private void RemovePendingRewards(int connection)
    {
        _rewardRetries.Clear();
        foreach (var key in _pendingRewards.Keys)
            if (key.Connection == connection) _rewardRetries.Add(key);
        foreach (var key in _rewardRetries) _pendingRewards.Remove(key);
    }

    /// <summary>
    /// A separate writer for boss presentation snapshots, kept apart from _writer.
    /// </summary>
    private readonly NetWriter _presentationWriter = new(256);

    /// <summary>
    /// The host adds, removes and redelivers entries here; RemovePeer forgets a departing peer,
    /// SendSceneReset clears a level, and Leave empties it.
    /// </summary>
    public readonly SummonRegistry Summons = new();
    /// <summary>
    /// (peer id, level) pairs handed to Summons.Deliver; the level is -1 for a peer without a state
    /// under 5 s old.
    /// </summary>
    private readonly List<(byte Peer, int Level)> _summonPeers = [];
    public event Action<SummonSpawnMsg>? OnSummonSpawn;
    /// <summary>
    /// Counts helper summons removed because their summoner left the session.
    /// </summary>
    public int HelpersDroppedWithPlayer { get; private set; }

    /// <summary>
    /// Host only: each peer's latest world subscription, with the Peer object so a newer peer in
    /// the same slot does not inherit it.
    /// </summary>
    private readonly Dictionary<byte, (Peer Peer, WorldSubscribeMsg Subscription)> _worldSubscriptions = [];
    private readonly NetWriter _worldWriter = new(128);
    public event Action<Peer>? OnWorldSubscribe;
    public event Action<Peer, WorldRequestMsg>? OnWorldRequest;
    public event Action<WorldStateMsg>? OnWorldState;

    /// <summary>
    /// Sent in Hello and Welcome and compared by BuildsDiffer; a value containing "?" never
    /// triggers the mismatch warning.
    /// </summary>
    public static string LocalGameBuild = "";

    /// <summary>
    /// Without a ban list a SteamBanList is built with null. Each batch builder sends through its
    /// own callback, which keeps host-originated and relayed batches on separate target lists.
    /// </summary>
    public Session(SteamBanList? steamBans = null)
    {
        SteamBans = steamBans ?? new SteamBanList(null);
        _outgoingMonsters = new MonsterBatchBuilder(SendOutgoingMonsterBatch, 1100);
        _relayedMonsters = new MonsterBatchBuilder(SendRelayedMonsterBatch, 1100);
    }

    public event Action? OnSessionStarted;
    public event Action<string>? OnSessionEnded;
    public event Action<Peer>? OnPeerJoined;
    public event Action<Peer>? OnPeerLeft;
    /// <summary>True while we tear down because the session is ending. A listener must not
    /// react to a peer departing during that teardown.</summary>
    public bool Ending { get; private set; }

    public event Action<Peer, PlayerStateMsg>? OnPlayerState;
    public event Action<Peer, PlayerEquipMsg>? OnPlayerEquip;
    /// <summary>
    /// Arguments are level, send time, state count and a reader positioned at the first state; the
    /// reader is reused for the next batch.
    /// </summary>
    public event Action<int, float, int, NetReader>? OnMonsterBatch;

    /// <summary>The host says who owns the monsters of one map.</summary>
    public event Action<int, int, int, NetReader>? OnMonsterOwner;
    public event Action<Peer, MonsterHitMsg>? OnMonsterHit;
    public event Action<GhostHitMsg>? OnGhostHit;
    public event Action<GhostHitResultMsg>? OnGhostHitResult;
    public event Action<PvpHitMsg>? OnPvpHit;
    public event Action<PvpResultMsg>? OnPvpResult;
    public event Action<MonsterEventMsg>? OnMonsterEvent;
    public event Action<MonsterFxMsg>? OnMonsterFx;
    public event Action<BossProgressMsg>? OnBossProgress;
    public event Action<PlayerFxMsg>? OnPlayerFx;
    public event Action<PlayerProjectileMsg>? OnPlayerProjectile;
    public event Action<PlayerWorldFxMsg>? OnPlayerWorldFx;
    public event Action<PlayerWorldFxMoveMsg>? OnPlayerWorldFxMove;
    public event Action<CutsceneVoteMsg>? OnCutsceneVote;
    public event Action<RogueLayoutMsg>? OnRogueLayout;
    public event Action<RogueTrialMsg>? OnRogueTrial;
    public event Action<RogueStageMsg>? OnRogueStage;
    public event Action<RoomClearMsg>? OnRoomClear;
    public event Action<RogueRunMsg>? OnRogueRun;
    public event Action<string, string>? OnGameBuildMismatch;
    public event Action<SceneResetMsg>? OnSceneReset;
    public event Action<BossRewardMsg>? OnBossReward;
    public event Action<PartyLifeMsg>? OnPartyLife;
    public event Action? OnJoinedAsClient;
    public event Action<Peer, string>? OnChat;
    /// <summary>
    /// The local player is never in the map, so asking for LocalPeerId returns null.
    /// </summary>
    public Peer? GetPeer(byte id) => _peers.TryGetValue(id, out var p) ? p : null;

    /// <summary>Logs the session's network diagnostics on demand. <see cref="Leave"/> logs
    /// it automatically once a connection has been recorded.</summary>
    public void LogNetworkDiagnostics() => Diagnostics.LogReport(DiagnosticNow);

    /// <summary>Builds are compared only when both sides sent a known, non-empty identifier.</summary>
    public static bool BuildsDiffer(string? theirs, string? ours)
        => !string.IsNullOrEmpty(theirs) && !string.IsNullOrEmpty(ours) && !theirs.Contains("?")
            && !ours.Contains("?") && !string.Equals(theirs, ours, StringComparison.Ordinal);

    /// <summary>
    /// Leaves any earlier session first. The ban list loads and becomes the transport's blocklist
    /// before StartHost, and events are subscribed before listening starts. If StartHost fails, the
    /// subscription and transport are undone and State becomes Failed. On success the configured
    /// settings are frozen into the effective values Welcome sends; a non-finite enemy HP setting
    /// becomes 0.5, and 3 is clamped to 2.
    /// </summary>
    public bool Host(INetTransport transport, int port)
    {
        Leave(reason: "restart");
        _diagnostics.Reset(DiagnosticNow);
        // Load the Steam ID ban list before listening starts, so no handshake in flight gets in.
        if (transport is ISteamIdentityTransport identified)
        {
            if (!SteamBans.Reload())
            {
                State = SessionState.Failed;
                StatusText = "Couldn't read the bans file in BepInEx/config. Fix or delete it to host.";
                Log.Error("[Session] " + StatusText + " " + SteamBans.LoadError);
                return false;
            }
            identified.IsSteamIdBlocked = SteamBans.Contains;
        }
        _transport = transport;
        Subscribe();
        if (!_transport.StartHost(port, MaxPlayers - 1))
        {
            Unsubscribe(); _transport = null;
            State = SessionState.Failed;
            StatusText = "Couldn't host. Is another program using the port?";
            return false;
        }
        Role = SessionRole.Host;
        EnemyHpPerExtraPlayer = float.IsFinite(ConfiguredEnemyHpPerExtraPlayer)
            ? Math.Clamp(ConfiguredEnemyHpPerExtraPlayer, 0f, 2f)
            : 0.5f;
        BossHpPerExtraPlayer = CoopDifficulty.ClampHp(ConfiguredBossHpPerExtraPlayer);
        BreakResistPerExtraPlayer = CoopDifficulty.ClampBreak(ConfiguredBreakResistPerExtraPlayer);
        PvpAllowed = ConfiguredAllowPvp;
        SyncWeakPoints = ConfiguredSyncWeakPoints;
        PvpDamage = ConfiguredPvpDamage;
        LocalPvp = false;
        State = SessionState.Connected;
        LocalPeerId = NetLimits.HostPeerId;
        // The host takes NetLimits.HostPeerId and a fresh generation for it, which Welcome lists
        // as the host's peer info.
        LocalGeneration = NextGeneration(LocalPeerId);
        StatusText = "Hosting " + transport.LocalEndpointDescription;
        Log.Msg("[Session] Hosting (" + transport.Name + ")");
        OnSessionStarted?.Invoke();
        return true;
    }

    /// <summary>
    /// Enters the client role and Connecting before Connect, so events and Poll's timeout see them;
    /// Hello goes out only once the transport reports the connection. If Connect fails, everything
    /// set here is rolled back and State is Failed. OnSessionStarted fires on success, before the
    /// host has answered.
    /// </summary>
    public bool Join(INetTransport transport, string address, int defaultPort)
    {
        Leave(reason: "restart");
        _diagnostics.Reset(DiagnosticNow);
        AllowAutoJoinRetry = true;
        _transport = transport;
        Role = SessionRole.Client;
        State = SessionState.Connecting;
        _connectStartedAt = Now;
        StatusText = "Connecting to " + address + "...";
        Subscribe();
        if (!_transport.Connect(address, defaultPort))
        {
            Unsubscribe(); _transport = null; _hostConnId = -1; Role = SessionRole.None;
            State = SessionState.Failed;
            StatusText = "Couldn't start the connection.";
            return false;
        }
        Log.Msg("[Session] " + StatusText);
        OnSessionStarted?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns at once when nothing is active, so repeat calls do nothing. Peers are removed over a
    /// copy because RemovePeer edits the list, and the finally clears Ending even if a listener
    /// throws. Then the transport is unsubscribed and stopped with its exceptions swallowed, every
    /// per-session table is cleared and the effective settings are zeroed. OnSessionEnded fires
    /// only if a role was active.
    /// </summary>
    public void Leave(string reason = "left")
    {
        if (Role == SessionRole.None && _transport == null) return;
        var wasActive = Role != SessionRole.None;
        // A report is written only if any connection was recorded since the last reset.
        if (_diagnostics.Connections.Count > 0) _diagnostics.LogReport(DiagnosticNow);
        Ending = true;
        try { foreach (var peer in _peerList.ToArray()) RemovePeer(peer, reason); }
        finally { Ending = false; }
        Unsubscribe();
        try { _transport?.Stop(); } catch { }
        _transport = null;
        _hostConnId = -1;
        _pendingHandshakes.Clear();
        _closingConnections.Clear();
        Conditioner.Clear();
        _monsterGate.Clear();
        _routedHits.Clear(); _routeOrder.Clear();
        _ghostHits.Clear(); _ghostHitOrder.Clear();
        _pvpHits.Clear(); _pvpHitOrder.Clear();
        _bossRewards.Clear();
        _pendingRewards.Clear();
        _worldSubscriptions.Clear();
        _encounterSubscriptions.Clear();
        Summons.Clear();
        ClearGuardianFight();
        Role = SessionRole.None;
        EnemyHpPerExtraPlayer = 0f;
        BossHpPerExtraPlayer = 0f;
        BreakResistPerExtraPlayer = 0f;
        PvpAllowed = false;
        SyncWeakPoints = false;
        // Raises the change event only when PvP was on, matching SetLocalPvp.
        if (LocalPvp) { LocalPvp = false; OnLocalPvpChanged?.Invoke(false); }
        State = SessionState.Idle;
        LocalPeerId = NetLimits.InvalidPeerId;
        LocalGeneration = 0;
        StatusText = "Not in a session.";
        if (wasActive)
        {
            Log.Msg("[Session] Session ended (" + reason + ")");
            OnSessionEnded?.Invoke(reason);
        }
    }

    /// <summary>
    /// Callers set _transport first; Unsubscribe tolerates a null transport.
    /// </summary>
    private void Subscribe()
    {
        _transport!.Connected += OnTransportConnected;
        _transport.Disconnected += OnTransportDisconnected;
        _transport.Received += OnTransportReceived;
    }
    private void Unsubscribe()
    {
        if (_transport == null) return;
        _transport.Connected -= OnTransportConnected;
        _transport.Disconnected -= OnTransportDisconnected;
        _transport.Received -= OnTransportReceived;
    }

    /// <summary>
    /// Pumps the transport first, so connect, disconnect and receive handlers run inside it; any of
    /// them can end the session, hence the null checks after the poll and after draining. The
    /// remaining steps share one Now: reward retries, summon and guardian redelivery, host forced
    /// disconnects and handshake timeouts, then the client connect timeout and ping, then per-peer
    /// RTT and diagnostics.
    /// </summary>
    public void Poll()
    {
        if (_transport == null) return;
        var diagnosticStart = DiagnosticNow;
        try { _transport.Poll(); }
        catch (Exception ex) { Log.Error("[Session] transport poll", ex); }
        _diagnostics.ObservePoll(diagnosticStart, DiagnosticNow);
        if (_transport == null) return;   // lost the connection inside the poll
        // Packets whose hold has elapsed run through the same receive path as on the wire.
        // The flag stops a packet re-sorting itself back into the queue as it is delivered.
        if (Conditioner.Holding > 0)
        {
            _drainingConditioner = true;
            try { Conditioner.Drain(DiagnosticNow, OnTransportReceived); }
            finally { _drainingConditioner = false; }
            if (_transport == null) return;   // a delivered packet can end the session
        }

        var now = Now;
        RetryRewards(now);
        TickSummons(now);
        TickGuardians(now);

        // host: finish forced disconnects
        if (Role == SessionRole.Host && _closingConnections.Count > 0)
        {
            _tmpIds.Clear();
            foreach (var kv in _closingConnections) if (now >= kv.Value) _tmpIds.Add(kv.Key);
            // Moving the deadline to infinity stops later Polls from calling Disconnect again for
            // this id; the Disconnected event removes the entry.
            foreach (var id in _tmpIds) { _closingConnections[id] = float.PositiveInfinity; _transport.Disconnect(id); }
        }

        // client: connection timeout
        if (Role == SessionRole.Client && State == SessionState.Connecting
            && now - _connectStartedAt > HandshakeTimeout)
        {
            // Leave resets State to Idle, so Failed and the message are set after it.
            Leave("connection timed out");
            State = SessionState.Failed;
            StatusText = "Couldn't reach the host. Check the address and that they are hosting.";
        }

        // host: drop connections that never finished the handshake
        if (Role == SessionRole.Host && _pendingHandshakes.Count > 0)
        {
            _tmpIds.Clear();
            foreach (var kv in _pendingHandshakes)
                if (now - kv.Value > HandshakeTimeout) _tmpIds.Add(kv.Key);
            // Removed from the pending set before Disconnect, so a later Hello from that
            // connection finds neither a pending entry nor a peer and is ignored.
            foreach (var id in _tmpIds) { Log.Warn($"[Session] Handshake timeout for connection {id}"); _pendingHandshakes.Remove(id); _transport.Disconnect(id); }
        }

        // client ping
        if (Role == SessionRole.Client && State == SessionState.Connected
            && now - _lastPingSent > 2f)
        {
            // Unreliable; the host echoes the send time and the Pong handler turns it into a
            // round-trip sample.
            _lastPingSent = now;
            _writer.Reset();
            new PingMsg { SendTime = now }.Write(_writer, false);
            SendToHost(_writer, false);
        }
        // Refresh per-peer RTT.
        foreach (var p in _peerList)
            if (p.ConnectionId >= 0) p.RttMs = p.ConnectionId == _hostConnId
                    ? HostRttMs : _transport?.GetRttMs(p.ConnectionId) ?? -1;
        _diagnostics.Tick(DiagnosticNow, _transport, Role == SessionRole.Client ? _hostConnId : -1, HostRttMs);
    }

    /// <summary>
    /// Diagnostics for a reused connection id are reset first. A client binds the connection as the
    /// host's and sends Hello reliably; a host only notes the time so Poll can time out a
    /// connection that stays silent.
    /// </summary>
    private void OnTransportConnected(int connId)
    {
        _diagnostics.RemoveConnection(connId);
        _diagnostics.Connection(connId).LogicalPeer = Role == SessionRole.Client ? NetLimits.HostPeerId : -1;
        if (Role == SessionRole.Client)
        {
            _hostConnId = connId;
            StatusText = "Connected. Joining...";
            _writer.Reset();
            new HelloMsg { Version = NetLimits.Version, Name = LocalName, SteamId = LocalSteamId, GameBuild = LocalGameBuild }.Write(_writer);
            SendToHost(_writer, true);
        }
        else if (Role == SessionRole.Host)
        {
            _pendingHandshakes[connId] = Now;
        }
    }

    /// <summary>
    /// Held packets and queued rewards for the connection are dropped first so none is delivered or
    /// retried afterwards. A client cares only about the host connection, whose loss ends the
    /// session as Failed. On the host the connection leaves the closing and pending tables; if it
    /// belonged to a peer, that peer is removed and all remaining clients get PeerLeft with its
    /// generation.
    /// </summary>
    private void OnTransportDisconnected(int connId, string reason)
    {
        Conditioner.ForgetConnection(connId);
        RemovePendingRewards(connId);
        if (_diagnostics.Connections.Count > 0) _diagnostics.LogReport(DiagnosticNow);
        _diagnostics.RemoveConnection(connId);
        if (Role == SessionRole.Client)
        {
            if (connId == _hostConnId)
            {
                // Checked before Leave, which resets State; only a drop after joining disables
                // auto retry.
                if (IsConnected) AllowAutoJoinRetry = false;
                Leave("disconnected: " + reason);
                State = SessionState.Failed;
                StatusText = SessionText.EndedNotice("disconnected: " + reason, false);
            }
            return;
        }
        if (Role == SessionRole.Host)
        {
            _closingConnections.Remove(connId);
            _pendingHandshakes.Remove(connId);
            if (_peersByConn.TryGetValue(connId, out var peer))
            {
                RemovePeer(peer, reason);
                _writer.Reset();
                new PeerLeftMsg { PeerId = peer.Id, Generation = peer.Generation }.Write(_writer);
                BroadcastToClients(_writer, reliable: true, exceptConn: -1);
            }
        }
    }

    /// <summary>
    /// A closing connection's packets are ignored, an empty packet is dropped, and outside a drain
    /// the conditioner may take the packet. Otherwise the first byte is read as the message id and
    /// the role picks a handler. Handler exceptions go to diagnostics with a FormatException flag
    /// and are logged only when diagnostics allow it, so one bad peer cannot flood the log.
    /// </summary>
    private void OnTransportReceived(int connId, byte[] data, int len, bool? reliable)
    {
        // Closing is terminal for this connection: nothing it still delivers is handled.
        if (_closingConnections.ContainsKey(connId)) return;
        if (len < 1) return;
        // The conditioner may hold the packet and deliver it later from Poll.
        if (!_drainingConditioner && Conditioner.Offer(DiagnosticNow, connId, data, len, reliable)) return;
        _diagnostics.Received(connId, data[0], len, reliable, DiagnosticNow);
        _reader.Reset(data, 0, len);
        var id = (MsgId)_reader.Byte();
        try
        {
            if (Role == SessionRole.Host) HandleAsHost(connId, id, data, len, reliable);
            else if (Role == SessionRole.Client) HandleAsClient(connId, id, data, len);
        }
        catch (Exception ex)
        {
            if (_diagnostics.ReceiveError(connId, (byte)id, reliable,
                    ex is FormatException,
                    DiagnosticNow))
                Log.Error($"[Session] handling {id} from conn {connId} (receive errors rate-limited; see [Net types])", ex);
        }
    }

    /// <summary>
    /// The sender is found by connection, never from the packet. Hello is the only message handled
    /// from a connection without a peer. Before relaying, the host writes the sender's id into byte
    /// 1 of the raw packet, which these formats use for the peer id, so a client cannot speak for
    /// another peer.
    /// </summary>
    private void HandleAsHost(int connId, MsgId id, byte[] raw, int len, bool? receivedReliable)
    {
        _peersByConn.TryGetValue(connId, out var sender);

        if (id == MsgId.Hello)
        {
            // A Hello counts only while the connection is awaiting its handshake or already
            // belongs to a peer; one arriving after a timeout is ignored.
            if (sender == null && !_pendingHandshakes.ContainsKey(connId)) return;
            // Whoever connected proves they own this Steam account.
            ulong steamId = 0;
            // The account is checked before the Hello body is parsed; a Steam ID of 0 means the
            // transport could not verify one.
            if (_transport is ISteamIdentityTransport identified)
            {
                steamId = identified.GetSteamId(connId);
                if (steamId == 0 || SteamBans.Contains(steamId))
                {
                    Reject(connId,
                        steamId == 0
                            ? "your Steam account could not be verified"
                            : "Banned by host");
                    return;
                }
            }
            var hello = HelloMsg.Read(_reader);
            // Once Hello is read the handshake is over either way, so the pending entry goes
            // before the version and capacity checks, each of which rejects and disconnects.
            _pendingHandshakes.Remove(connId);
            // A joined peer's repeated Hello is read for framing and then ignored.
            if (sender != null) return;
            if (hello.Version != NetLimits.Version) { Reject(connId, $"the host has a different version of the mod (protocol {NetLimits.Version}, yours {hello.Version})"); return; }
            // With MaxPlayers 4, two joined clients give 3 and the third is admitted; three give 4
            // and the next is refused.
            if (_peers.Count + 1 >= MaxPlayers) { Reject(connId, "the session is full"); return; }
            var newId = AllocatePeerId();
            if (newId == NetLimits.InvalidPeerId) { Reject(connId, "no player slot is free"); return; }

            // The generation comes from the slot's counter, so a peer reusing a freed id does not
            // match stale PeerLeft or state messages meant for the previous holder. A blank name
            // falls back to "Player" plus the id.
            var peer = new Peer
            {
                Id = newId,
                Generation = NextGeneration(newId),
                Name = string.IsNullOrWhiteSpace(hello.Name) ? $"Player{newId}" : hello.Name,
                SteamId = steamId,
                ConnectionId = connId,
                HandshakeDone = true,
                ConnectedAt = Now,
            };
            // Built before AddPeer, so the list holds the host and earlier peers but not the
            // newcomer.
            var welcome = new WelcomeMsg
            {
                YourPeerId = newId,
                YourGeneration = peer.Generation,
                HostName = LocalName,
                EnemyHpPerExtraPlayer = EnemyHpPerExtraPlayer,
                BossHpPerExtraPlayer = BossHpPerExtraPlayer,
                BreakResistPerExtraPlayer = BreakResistPerExtraPlayer,
                PvpAllowed = PvpAllowed,
                PvpWeaponDamage = PvpDamage.Weapons,
                PvpSpellDamage = PvpDamage.Spells,
                Peers = [new PeerInfo
                {
                    PeerId = NetLimits.HostPeerId,
                    Generation = LocalGeneration,
                    Name = LocalName,
                    SteamId = LocalSteamId,
                }],
                GameBuild = LocalGameBuild,
                SyncWeakPoints = SyncWeakPoints,
            };
            foreach (var p in _peerList)
                welcome.Peers.Add(new PeerInfo { PeerId = p.Id, Generation = p.Generation, Name = p.Name, SteamId = p.SteamId });

            _writer.Reset();
            welcome.Write(_writer);
            // Best effort; a lost Welcome ends in the client's connection timeout.
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);

            // Other clients learn of the newcomer; its own connection is excluded because Welcome
            // already told it.
            _writer.Reset();
            new PeerJoinedMsg { Peer = new PeerInfo { PeerId = newId, Generation = peer.Generation, Name = peer.Name, SteamId = peer.SteamId } }.Write(_writer);
            BroadcastToClients(_writer, reliable: true, exceptConn: connId);

            AddPeer(peer);
            Log.Msg($"[Session] peer {newId} joined ({_transport!.DescribeConnection(connId)})");
            // A build difference means different asset keys, so cross-game effects by key
            // may miss a client: warn both players instead of letting it pass quietly.
            // Builds that could not be determined are not held against anyone.
            if (BuildsDiffer(hello.GameBuild, LocalGameBuild))
            {
                Log.Warn($"[Session] peer {newId} runs a different game build ({hello.GameBuild}) from this host ({LocalGameBuild}). "
                    + "Effects that travel by the game's own asset keys may not appear for one of you; update both games.");
                OnGameBuildMismatch?.Invoke(hello.GameBuild, LocalGameBuild);
            }
            return;
        }

        if (sender == null) return;
        switch (id)
        {
            case MsgId.PlayerState:
            {
                _stateScratch.ReadInto(_reader);
                // A state with extra bytes counts as malformed; OnTransportReceived catches the
                // FormatException.
                if (_reader.Remaining != 0) throw new FormatException("Trailing bytes in player state");
                // The peer id is taken from the connection, not the packet.
                if (_stateScratch.PeerId != sender.Id) { _stateScratch.PeerId = sender.Id; raw[1] = sender.Id; }
                // Relay and event happen only for a state that passed the generation and sequence
                // checks. The relay throttle uses the reported level, not the -2 shadow ApplyBuild
                // may set.
                if (StorePlayerState(sender, _stateScratch))
                {
                    RelayPlayerState(raw, len, connId, sender.Id, _stateScratch.ReportedLevelId);
                    OnPlayerState?.Invoke(sender, sender.LastState!);
                }
                break;
            }

            case MsgId.PlayerEquip:
            {
                // Equipment is stored on the peer, a non-blank name replaces the peer's, and the
                // packet goes to the other clients reliably with its peer byte overwritten.
                var msg = PlayerEquipMsg.Read(_reader);
                msg.PeerId = sender.Id; raw[1] = sender.Id;
                sender.Equip = msg; sender.HasEquip = true;
                if (!string.IsNullOrWhiteSpace(msg.Name))
                {
                    LogPrivacy.RegisterName(msg.Name);
                    sender.Name = msg.Name;
                }
                RelayToOtherClients(raw, len, connId, reliable: true);
                OnPlayerEquip?.Invoke(sender, msg);
                break;
            }

            case MsgId.PlayerFx:
            {
                var msg = PlayerFxMsg.Read(_reader);
                // receivedReliable is null when the transport cannot tell; only a packet known to
                // be unreliable is refused. The effect must name the level of the sender's latest
                // state.
                if (receivedReliable != false
                    && sender.LastState?.LevelId == msg.LevelId && msg.IsValid)
                {
                    msg.PeerId = sender.Id; raw[1] = sender.Id;
                    RelayToOtherClients(raw, len, connId, reliable: true);
                    OnPlayerFx?.Invoke(msg);
                }
                break;
            }
            case MsgId.PlayerProjectile:
            {
                var msg = PlayerProjectileMsg.Read(_reader);
                if (receivedReliable != false
                    && sender.LastState?.LevelId == msg.LevelId && msg.IsValid)
                {
                    msg.PeerId = sender.Id; raw[1] = sender.Id;
                    RelayToOtherClients(raw, len, connId, reliable: true);
                    OnPlayerProjectile?.Invoke(msg);
                }
                break;
            }
            case MsgId.PlayerWorldFx:
            {
                var msg = PlayerWorldFxMsg.Read(_reader);
                if (receivedReliable != false
                    && sender.LastState?.LevelId == msg.LevelId && msg.IsValid)
                {
                    msg.PeerId = sender.Id; raw[1] = sender.Id;
                    RelayToOtherClients(raw, len, connId, reliable: true);
                    OnPlayerWorldFx?.Invoke(msg);
                }
                break;
            }
            case MsgId.PlayerWorldFxMove:
            {
                var msg = PlayerWorldFxMoveMsg.Read(_reader);
                // Movement updates are accepted on any channel and relayed unreliably, unlike the
                // one-off effects above.
                if (sender.LastState?.LevelId == msg.LevelId && msg.IsValid)
                {
                    msg.PeerId = sender.Id; raw[1] = sender.Id;
                    RelayToOtherClients(raw, len, connId, reliable: false);
                    OnPlayerWorldFxMove?.Invoke(msg);
                }
                break;
            }

            case MsgId.CutsceneVote:
            {
                var msg = CutsceneVoteMsg.Read(_reader);
                // Only vote kinds a client may send are accepted, and the host does not relay
                // them.
                if (receivedReliable != false && sender.LastState?.LevelId == msg.LevelId && msg.IsValid
                    && CutsceneVoteMsg.FromClient(msg.Kind))
                {
                    msg.PeerId = sender.Id;
                    OnCutsceneVote?.Invoke(msg);
                }
                break;
            }

            case MsgId.MonsterBatch:
                HandleMonsterBatch(sender, receivedReliable);
                break;

            case MsgId.MonsterHit:
            {
                var msg = MonsterHitMsg.Read(_reader);
                // The attacker is always the sending peer, whatever the packet said.
                msg.AttackerPeerId = sender.Id;
                OnMonsterHit?.Invoke(sender, msg);   // the host applies it to its own world
                break;
            }

            case MsgId.MonsterHitReturn:
            {
                // A client returns a hit the host routed to it in SendMonsterHitTo. It is honoured
                // only if that client was the recorded target and fewer than 4 routings were made,
                // and the host then applies the stored hit itself.
                var sim = _reader.Byte(); var hid = _reader.UInt();
                if (_routedHits.TryGetValue((sim, hid), out var routed)
                    && routed.Peer == sender.Id && routed.Attempts < 4)
                    OnMonsterHit?.Invoke(HitAttacker(sim), routed.Hit);   // NOT relayed again
                break;
            }

            case MsgId.GhostHit:
            {
                var msg = GhostHitMsg.Read(_reader);
                // Refused when unreliable, about another level than the sender's, or when the
                // sender's state is 5 s or more old. The sender becomes the simulator; a hit aimed
                // at the sender itself, or one the authority gate refuses, is dropped.
                if (receivedReliable == false
                    || sender.LastState?.LevelId != msg.LevelId
                    || Now - sender.LastStateReceivedAt >= 5f) break;
                msg.SimulatorPeerId = sender.Id;
                if (msg.VictimPeerId != sender.Id && CanAcceptMonsterState?.Invoke(
                        msg.LevelId, msg.AuthorityRevision, sender.Id, msg.InstanceId) == true)
                    RouteGhostHit(msg);
                break;
            }

            case MsgId.PvpHit:
            {
                var msg = PvpHitMsg.Read(_reader);
                // The sender is recorded as attacker and must have opted in; RoutePvpHit checks
                // the victim.
                if (receivedReliable != false
                    && sender.LastState?.LevelId == msg.LevelId
                    && Now - sender.LastStateReceivedAt < 5f)
                {
                    msg.AttackerPeerId = sender.Id;
                    if (msg.VictimPeerId != sender.Id && PeerWantsPvp(sender)) RoutePvpHit(msg);
                }
                break;
            }

            case MsgId.PvpResult:
            {
                var msg = PvpResultMsg.Read(_reader);
                if (receivedReliable != false)
                {
                    // The sender is the victim reporting the outcome; it goes back to the attacker
                    // unless it names the sender itself.
                    msg.VictimPeerId = sender.Id;
                    if (msg.AttackerPeerId != sender.Id) RoutePvpResult(msg);
                }
                break;
            }

            case MsgId.GhostHitResult:
            {
                var msg = GhostHitResultMsg.Read(_reader);
                if (receivedReliable != false)
                {
                    // The sender is the victim; the result goes to the named simulator if the
                    // authority gate still accepts that simulator for the monster.
                    msg.VictimPeerId = sender.Id;
                    if (msg.SimulatorPeerId != sender.Id && CanAcceptMonsterState?.Invoke(
                            msg.LevelId, msg.AuthorityRevision, msg.SimulatorPeerId, msg.InstanceId) == true)
                        RouteGhostHitResult(msg);
                }
                break;
            }

            case MsgId.MonsterFx:
            {
                // Monster animations/effects are ordered presentation events and travel reliably.
                var msg = MonsterFxMsg.Read(_reader);
                if (receivedReliable != false
                    && sender.LastState?.LevelId == msg.LevelId && msg.IsValid
                    && CanAcceptMonsterState?.Invoke(msg.LevelId, msg.AuthorityRevision, sender.Id, msg.InstanceId) == true)
                {
                    msg.SimulatorPeerId = sender.Id;
                    RelayMonsterFx(msg, sender.ConnectionId);
                    OnMonsterFx?.Invoke(msg);
                }
                break;
            }

            case MsgId.BossProgress:
            {
                // Boss progress is accepted only from the sender's own level, reliably.
                var progress = BossProgressMsg.Read(_reader);
                if (receivedReliable != false && sender.LastState?.LevelId == progress.LevelId && !progress.IsEmpty)
                {
                    RelayBossProgress(progress, sender.ConnectionId);
                    OnBossProgress?.Invoke(progress);
                }
                break;
            }

            case MsgId.RogueLayout:
            {
                // Relay a client contribution without echoing it back to its sender.
                var layout = RogueLayoutMsg.Read(_reader);
                if (receivedReliable != false && !layout.IsEmpty)
                {
                    RelayRogueLayout(layout, sender.ConnectionId);
                    OnRogueLayout?.Invoke(layout);
                }
                break;
            }

            case MsgId.RogueTrial:
            {
                var trial = RogueTrialMsg.Read(_reader);
                // Trial, stage and room-clear reports from a peer on a separated build are neither
                // relayed nor applied.
                if (receivedReliable != false && !trial.IsEmpty && !IsApart(sender))
                {
                    RelayRogueTrial(trial, sender.ConnectionId);
                    OnRogueTrial?.Invoke(trial);
                }
                break;
            }

            case MsgId.RogueStage:
            {
                var stage = RogueStageMsg.Read(_reader);
                if (receivedReliable != false && !IsApart(sender))
                {
                    RelayRogueStage(stage, sender.ConnectionId);
                    OnRogueStage?.Invoke(stage);
                }
                break;
            }

            case MsgId.RoomClear:
            {
                var clear = RoomClearMsg.Read(_reader);
                if (receivedReliable != false && clear.IsValid && !IsApart(sender))
                {
                    RelayRoomClear(clear, sender.ConnectionId);
                    OnRoomClear?.Invoke(clear);
                }
                break;
            }

            case MsgId.SummonSpawn:
                ReceiveSummonFromClient(sender, receivedReliable);
                break;

            case MsgId.GuardianFight:
                ReceiveGuardianFromClient(sender);
                break;

            case MsgId.WeakPointHit:
                ReceiveWeakPointHitFromClient(sender, receivedReliable);
                break;

            case MsgId.WeakPointState:
                ReceiveWeakPointStateFromClient(sender, receivedReliable);
                break;

            case MsgId.RogueRun:
                RogueRunMsg.Read(_reader);      // a client's is never acted on; read for framing
                break;

            case MsgId.WorldSubscribe:
                ReceiveWorldSubscribe(sender, receivedReliable);
                break;

            case MsgId.EncounterReport:
                ReceiveEncounterReport(sender, receivedReliable);
                break;

            case MsgId.WorldRequest:
                ReceiveWorldRequest(sender, receivedReliable);
                break;

            case MsgId.PartyLife:
            {
                // Accepted only as the peer's own report for its own level; not echoed.
                var msg = PartyLifeMsg.Read(_reader);
                if (receivedReliable != false && msg.IsReport && sender.LastState is { } lifeState
                    && msg.LevelId == lifeState.LevelId)
                {
                    msg.PeerId = sender.Id;
                    OnPartyLife?.Invoke(msg);
                }
                break;
            }

            case MsgId.BossReward:
            {
                var reward = BossRewardMsg.Read(_reader);
                // Only epoch-0 rewards about the sender's current level, with a state under 5 s
                // old, and a first-seen key are accepted. The key enters _bossRewards here, so
                // later copies from any peer are dropped. The bytes are copied because the queued
                // entry keeps them for retries, and the sender's connection is skipped.
                if (receivedReliable != false && reward.EncounterEpoch == 0 && sender.LastState is { } rewardState
                    && Now - sender.LastStateReceivedAt < 5f
                    && reward.LevelId == rewardState.LevelId
                    && _bossRewards.Add(reward.Key))
                {
                    var noticeBytes = new byte[len];
                    Array.Copy(raw, noticeBytes, len);
                    QueueRewardForRecipients(reward.Key, noticeBytes, connId);
                    OnBossReward?.Invoke(reward);
                }
                break;
            }

            case MsgId.Chat:
            {
                var msg = ChatMsg.Read(_reader);
                // The sender id overwrites the packet's before the reliable relay, like the other
                // relayed messages.
                msg.PeerId = sender.Id; raw[1] = sender.Id;
                RelayToOtherClients(raw, len, connId, reliable: true);
                OnChat?.Invoke(sender, msg.Text);
                break;
            }

            case MsgId.Ping:
            {
                // Answered on the connection it came from, unreliably, carrying the client's own
                // send time back.
                var msg = PingMsg.Read(_reader);
                _writer.Reset();
                msg.Write(_writer, true);
                SendPacket(connId, _writer.Buffer, _writer.Length, reliable: false);
                break;
            }

            default:
                Log.Debug($"[Session] host ignoring {id} from {sender}");
                break;
        }
    }

    /// <summary>
    /// Sends the reason reliably and disconnects at once; unlike Kick there is no grace period
    /// before Disconnect.
    /// </summary>
    private void Reject(int connId, string reason)
    {
        Log.Warn($"[Session] Rejecting connection {connId}: {reason}");
        _writer.Reset();
        new RejectMsg { Reason = reason }.Write(_writer);
        SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);
        _transport!.Disconnect(connId);
    }

    /// <summary>Eligible peer, known connection, and the host's live peer map.</summary>
    public bool CanKick(Peer? peer)
        => IsHost && peer is not null && peer.Id != LocalPeerId && peer.ConnectionId >= 0
           && GetPeer(peer.Id) == peer;

    /// <summary>True when the transport can identify the peer's Steam account, which a
    /// ban matches on. Platforms without Steam fall back to kick.</summary>
    public bool CanBan(Peer? peer)
        => CanKick(peer) && _transport is ISteamIdentityTransport t
           && t.GetSteamId(peer!.ConnectionId) != 0;

    /// <summary>Kicks, and with <paramref name="ban"/> bans, the peer: they leave now and any
    /// reconnect on that Steam ID is refused at the handshake until the host unbans. On the host only.</summary>
    public bool Kick(Peer? peer, bool ban = false)
    {
        // Refused unless CanKick holds, and CanBan too for a ban; the ban is recorded before
        // anything is sent. The connection is marked closing with a 0.5 s deadline, so its packets
        // are ignored and Poll forces the disconnect if the peer is still there. The Reject goes
        // first so the client learns the reason, then the peer is removed and everyone gets
        // PeerLeft.
        if (!CanKick(peer) || (ban && !CanBan(peer))) return false;
        if (ban) SteamBans.Ban(((ISteamIdentityTransport)_transport!).GetSteamId(peer!.ConnectionId), peer.Name);
        var reason = ban ? "Banned by host" : "Kicked by host";
        var connId = peer!.ConnectionId;
        // Closing is terminal: packets from this connection are no longer handled.
        _closingConnections[connId] = Now + 0.5f;
        _pendingHandshakes.Remove(connId);
        _writer.Reset();
        new RejectMsg { Reason = reason }.Write(_writer);
        SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);
        RemovePeer(peer, reason);
        _writer.Reset();
        new PeerLeftMsg { PeerId = peer.Id, Generation = peer.Generation }.Write(_writer);
        BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        return true;
    }

    /// <summary>
    /// Refused on a client; allowed on the host and while no session is active.
    /// </summary>
    public bool Unban(ulong steamId) => Role != SessionRole.Client && SteamBans.Unban(steamId);

    /// <summary>
    /// Returns the lowest free id from 1 up to NetLimits.MaxPeers - 1, so with 1 and 3 taken the
    /// result is 2; id 0 is never handed out here, and InvalidPeerId means every slot is in use.
    /// </summary>
    private byte AllocatePeerId()
    {
        for (byte i = 1; i < NetLimits.MaxPeers; i++) if (!_peers.ContainsKey(i)) return i;
        return NetLimits.InvalidPeerId;
    }

    private void HandleAsClient(int connId, MsgId id, byte[] raw, int len)
    {
        // Only packets from the host connection are read; until Connected, only Welcome and Reject
        // get through.
        if (connId != _hostConnId) return;
        if (!IsConnected && id != MsgId.Welcome && id != MsgId.Reject) return;

        switch (id)
        {
            case MsgId.Welcome:
            {
                // A second Welcome after joining is ignored.
                if (State != SessionState.Connecting) break;
                var msg = WelcomeMsg.Read(_reader);
                // Session rules are taken as the host sent them; the host clamped them when it
                // started hosting.
                EnemyHpPerExtraPlayer = msg.EnemyHpPerExtraPlayer;
                BossHpPerExtraPlayer = msg.BossHpPerExtraPlayer;
                BreakResistPerExtraPlayer = msg.BreakResistPerExtraPlayer;
                PvpAllowed = msg.PvpAllowed;
                SyncWeakPoints = msg.SyncWeakPoints;
                PvpDamage = new PvpDamage(msg.PvpWeaponDamage, msg.PvpSpellDamage);
                LocalPvp = false;
                LocalPeerId = msg.YourPeerId;
                LocalGeneration = msg.YourGeneration;
                State = SessionState.Connected;
                LogPrivacy.RegisterName(msg.HostName);
                StatusText = "Connected to " + msg.HostName;
                Log.Msg($"[Session] Connected to the host as peer {msg.YourPeerId}");
                // Cross-game asset keys only work between identical builds, so a mismatch is
                // announced on both machines instead of only on the one that noticed it.
                if (BuildsDiffer(msg.GameBuild, LocalGameBuild))
                {
                    Log.Warn($"[Session] the host runs a different game build ({msg.GameBuild}) from this game ({LocalGameBuild}). "
                        + "Effects that travel by the game's own asset keys may not appear for one of you; update both games.");
                    OnGameBuildMismatch?.Invoke(msg.GameBuild, LocalGameBuild);
                }
                // Every listed peer except ourselves is added, the host included, with
                // HandshakeDone set because the host vouches for them.
                foreach (var p in msg.Peers)
                    if (p.PeerId != LocalPeerId) AddPeer(new Peer { Id = p.PeerId, Generation = p.Generation, Name = p.Name, SteamId = p.SteamId, HandshakeDone = true, ConnectedAt = Now });
                OnJoinedAsClient?.Invoke();
                break;
            }
            case MsgId.Reject:
            {
                var msg = RejectMsg.Read(_reader);
                // Auto retry is disabled before Leave, which resets State to Idle; Failed and the
                // refusal text are set after it.
                AllowAutoJoinRetry = false;
                Log.Error("[Session] Join rejected: " + msg.Reason);
                Leave(reason: "rejected: " + msg.Reason);
                State = SessionState.Failed;
                StatusText = SessionText.Refusal(msg.Reason);
                break;
            }

            case MsgId.PeerJoined:
            {
                var msg = PeerJoinedMsg.Read(_reader);
                // Refuses ids that are ourselves, the host or out of range, generation 0, and
                // packets with trailing bytes.
                if (msg.Peer.PeerId != LocalPeerId && msg.Peer.PeerId != NetLimits.HostPeerId
                    && msg.Peer.PeerId < NetLimits.MaxPeers && msg.Peer.Generation != 0 && _reader.Remaining == 0)
                    AddPeer(new Peer { Id = msg.Peer.PeerId, Generation = msg.Peer.Generation, Name = msg.Peer.Name, SteamId = msg.Peer.SteamId, HandshakeDone = true, ConnectedAt = Now });
                break;
            }

            case MsgId.PeerLeft:
            {
                var msg = PeerLeftMsg.Read(_reader);
                // A PeerLeft for another generation is ignored, so a late notice cannot remove a
                // player who has since rejoined in the same slot.
                if (_peers.TryGetValue(msg.PeerId, out var existing) && existing.Generation == msg.Generation)
                    RemovePeer(existing, "left");
                break;
            }

            case MsgId.PlayerState:
            {
                _stateScratch.ReadInto(_reader);
                if (_reader.Remaining != 0) throw new FormatException("Trailing bytes in player state");
                // States about ourselves or about unknown peers are dropped; no peer is created
                // here.
                var peer = EnsurePeer(_stateScratch.PeerId);
                if (peer != null && StorePlayerState(peer, _stateScratch)) OnPlayerState?.Invoke(peer, peer.LastState!);
                break;
            }

            case MsgId.PlayerEquip:
            {
                var msg = PlayerEquipMsg.Read(_reader);
                var peer = EnsurePeer(msg.PeerId);
                if (peer != null)
                {
                    peer.Equip = msg; peer.HasEquip = true;
                    if (!string.IsNullOrWhiteSpace(msg.Name)) { LogPrivacy.RegisterName(msg.Name); peer.Name = msg.Name; }
                    OnPlayerEquip?.Invoke(peer, msg);
                }
                break;
            }

            case MsgId.PlayerFx:
            {
                var msg = PlayerFxMsg.Read(_reader);
                if (msg.PeerId != LocalPeerId && msg.IsValid) OnPlayerFx?.Invoke(msg);
                break;
            }
            case MsgId.PlayerWorldFx:
            {
                var msg = PlayerWorldFxMsg.Read(_reader);
                if (msg.PeerId != LocalPeerId && msg.IsValid) OnPlayerWorldFx?.Invoke(msg);
                break;
            }
            case MsgId.PlayerWorldFxMove:
            {
                var msg = PlayerWorldFxMoveMsg.Read(_reader);
                if (msg.PeerId != LocalPeerId && msg.IsValid) OnPlayerWorldFxMove?.Invoke(msg);
                break;
            }
            case MsgId.CutsceneVote:
            {
                var msg = CutsceneVoteMsg.Read(_reader);
                // Only votes from the host, of a kind a client may not send, are applied.
                if (msg.PeerId == NetLimits.HostPeerId && msg.IsValid && !CutsceneVoteMsg.FromClient(msg.Kind))
                    OnCutsceneVote?.Invoke(msg);
                break;
            }
            case MsgId.PlayerProjectile:
            {
                var msg = PlayerProjectileMsg.Read(_reader);
                if (msg.PeerId != LocalPeerId && msg.IsValid) OnPlayerProjectile?.Invoke(msg);
                break;
            }

            case MsgId.MonsterBatch:
                // No sender is passed, so HandleMonsterBatch keeps the header's authority id,
                // which the host already replaced when relaying.
                HandleMonsterBatch(null, default(bool?));
                break;

            case MsgId.MonsterOwner:
            {
                // The header is read here and the reader, positioned at the entries, goes to the
                // listener.
                MonsterOwnerMsg.ReadHeader(_reader, out var level, out var count, out var revision);
                OnMonsterOwner?.Invoke(level, count, revision, _reader);
                break;
            }

            case MsgId.MonsterHit:
            {
                var msg = MonsterHitMsg.Read(_reader);
                // The attacker may be ourselves, for which HitAttacker builds a local Peer.
                OnMonsterHit?.Invoke(HitAttacker(msg.AttackerPeerId), msg);
                break;
            }

            case MsgId.MonsterEvent:
            {
                // Level-wide events from the host's world; ignored when the host is apart.
                var msg = MonsterEventMsg.Read(_reader);
                if (!FromApartHost(msg.LevelId)) OnMonsterEvent?.Invoke(msg);
                break;
            }

            case MsgId.GhostHit:
            {
                var msg = GhostHitMsg.Read(_reader);
                // Applied only for hits on us from another simulator that the authority gate
                // accepts, and each (simulator, hit id) only once.
                if (msg.VictimPeerId == LocalPeerId && msg.SimulatorPeerId != LocalPeerId
                    && CanAcceptMonsterState?.Invoke(msg.LevelId, msg.AuthorityRevision, msg.SimulatorPeerId, msg.InstanceId) == true
                    && RememberGhostHit(msg))
                    OnGhostHit?.Invoke(msg);
                break;
            }
            case MsgId.GhostHitResult:
            {
                var msg = GhostHitResultMsg.Read(_reader);
                if (msg.SimulatorPeerId == LocalPeerId && msg.VictimPeerId != LocalPeerId)
                    OnGhostHitResult?.Invoke(msg);
                break;
            }

            case MsgId.PvpHit:
            {
                var msg = PvpHitMsg.Read(_reader);
                if (msg.VictimPeerId == LocalPeerId && msg.AttackerPeerId != LocalPeerId
                    && RememberPvpHit(msg)) OnPvpHit?.Invoke(msg);
                break;
            }
            case MsgId.PvpResult:
            {
                var msg = PvpResultMsg.Read(_reader);
                if (msg.AttackerPeerId == LocalPeerId && msg.VictimPeerId != LocalPeerId)
                    OnPvpResult?.Invoke(msg);
                break;
            }

            case MsgId.MonsterFx:
            {
                var msg = MonsterFxMsg.Read(_reader);
                if (msg.SimulatorPeerId != LocalPeerId && msg.IsValid) OnMonsterFx?.Invoke(msg);
                break;
            }

            case MsgId.BossProgress:
            {
                var progress = BossProgressMsg.Read(_reader);
                if (!progress.IsEmpty) OnBossProgress?.Invoke(progress);
                break;
            }

            case MsgId.RogueLayout:
            {
                var layout = RogueLayoutMsg.Read(_reader);
                if (!layout.IsEmpty) OnRogueLayout?.Invoke(layout);
                break;
            }

            case MsgId.RogueTrial:
            {
                var trial = RogueTrialMsg.Read(_reader);
                if (!trial.IsEmpty && !FromApartHost(trial.LevelId)) OnRogueTrial?.Invoke(trial);
                break;
            }

            case MsgId.RogueStage:
            {
                var stage = RogueStageMsg.Read(_reader);
                if (!FromApartHost(stage.LevelId)) OnRogueStage?.Invoke(stage);
                break;
            }

            case MsgId.RoomClear:
            {
                var clear = RoomClearMsg.Read(_reader);
                if (clear.IsValid && !FromApartHost(clear.LevelId)) OnRoomClear?.Invoke(clear);
                break;
            }

            case MsgId.SummonSpawn:
                ReceiveSummonFromHost();
                break;

            case MsgId.GuardianFight:
                ReceiveGuardianFromHost();
                break;

            case MsgId.WeakPointHit:
                ReceiveWeakPointHitFromHost();
                break;

            case MsgId.WeakPointState:
                ReceiveWeakPointStateFromHost();
                break;

            case MsgId.RogueRun:
                OnRogueRun?.Invoke(RogueRunMsg.Read(_reader));
                break;

            case MsgId.SceneReset:
            {
                var msg = SceneResetMsg.Read(_reader);
                // A client apart from the host does not follow its scene changes.
                if (!FromApartHost(msg.LevelId)) OnSceneReset?.Invoke(msg);
                break;
            }

            case MsgId.WorldState:
            {
                var msg = WorldStateMsg.Read(_reader);
                // Carries the generation the host knows for us; one addressed to an earlier holder
                // of our slot is ignored.
                if (msg.Generation == LocalGeneration) OnWorldState?.Invoke(msg);
                break;
            }

            case MsgId.EncounterState:
            {
                var msg = EncounterState.Read(_reader);
                if (msg.Generation == LocalGeneration) OnEncounterState?.Invoke(msg);
                break;
            }
            case MsgId.BossPresentation:
                ReceiveBossPresentation();
                break;

            case MsgId.PartyLife:
            {
                var msg = PartyLifeMsg.Read(_reader);
                // Only the host's verdict about us is applied, never a report.
                if (!msg.IsReport && msg.PeerId == LocalPeerId) OnPartyLife?.Invoke(msg);
                break;
            }

            case MsgId.BossReward:
            {
                var reward = BossRewardMsg.Read(_reader);
                // The same key seen again, from any path, is dropped.
                if (_bossRewards.Add(reward.Key)) OnBossReward?.Invoke(reward);
                break;
            }

            case MsgId.Chat:
            {
                var msg = ChatMsg.Read(_reader);
                var peer = EnsurePeer(msg.PeerId);
                if (peer != null) OnChat?.Invoke(peer, msg.Text);
                break;
            }

            case MsgId.Pong:
            {
                var msg = PingMsg.Read(_reader);
                // Samples outside 0 to 5 s, or not finite, are discarded. The first is taken as
                // is; later ones blend 70/30 with the estimate, so 0.100 s then a 0.200 s sample
                // gives 0.130 s.
                var rtt = Now - msg.SendTime;
                if (float.IsFinite(rtt) && rtt >= 0 && rtt < 5f)
                    _hostRttSeconds = _hostRttSeconds <= 0f ? rtt : _hostRttSeconds * 0.7f + rtt * 0.3f;
                break;
            }

            default:
                Log.Debug($"[Session] client ignoring {id}");
                break;
        }
    }

    /// <summary>
    /// Looks up an existing peer only, returning null for ourselves or an id outside the peer
    /// range.
    /// </summary>
    private Peer? EnsurePeer(byte id)
    {
        if (id == LocalPeerId || id >= NetLimits.MaxPeers) return null;
        return _peers.TryGetValue(id, out var p) ? p : null;
    }

    /// <summary>
    /// The same id and generation only refreshes the name and Steam ID, without a join event.
    /// Otherwise generations are compared with unsigned wraparound: a difference of 2^31 or more
    /// means the newcomer is older and ignored (existing 5, incoming 3 gives 4294967294). Any
    /// smaller difference removes the existing peer as replaced first (incoming 7 replaces 5). Only
    /// peers with a connection enter the connection map and diagnostics.
    /// </summary>
    private void AddPeer(Peer peer)
    {
        if (_peers.TryGetValue(peer.Id, out var existing))
        {
            // Same generation is idempotent relay/handshake redelivery.
            if (existing.Generation == peer.Generation)
            {
                LogPrivacy.RegisterName(peer.Name);
                existing.Name = peer.Name; existing.SteamId = peer.SteamId;
                return;
            }
            // Stale join/snapshot after a newer peer+generation: ignore, do not tear them down.
            if (peer.Generation - existing.Generation >= 2147483648u) return;
            RemovePeer(existing, "replaced");
        }
        LogPrivacy.RegisterName(peer.Name);
        _peers[peer.Id] = peer;
        if (peer.ConnectionId >= 0) _peersByConn[peer.ConnectionId] = peer;
        _peerList.Add(peer);
        if (peer.ConnectionId >= 0) _diagnostics.Connection(peer.ConnectionId).LogicalPeer = peer.Id;
        OnPeerJoined?.Invoke(peer);
    }

    /// <summary>
    /// Does nothing if the id is not in _peers, so removing twice is harmless. It drops everything
    /// tied to the peer: queued rewards, diagnostics, the connection map, summons, helpers it
    /// summoned (on the host) and its guardian delivery record. OnPeerLeft fires last.
    /// </summary>
    private void RemovePeer(Peer peer, string reason)
    {
        if (!_peers.Remove(peer.Id)) return;
        if (peer.ConnectionId >= 0) RemovePendingRewards(peer.ConnectionId);
        _diagnostics.RemovePeer(peer.Id);
        if (peer.ConnectionId >= 0) _peersByConn.Remove(peer.ConnectionId);
        _peerList.Remove(peer);
        Summons.ForgetPeer(peer.Id);
        DropHelpersOf(peer.Id);
        _guardianDelivered.Remove(peer.Id);
        Log.Msg($"[Session] {peer} left ({reason})");
        OnPeerLeft?.Invoke(peer);
    }

    /// <summary>
    /// Refuses a state with another generation or an unusable send time. The first state allocates
    /// LastState; later ones must pass StateStreamGate.IsNewer against the stored sequence, else
    /// diagnostics count it stale and false is returned. An accepted state is copied in, stamped
    /// and run through ApplyBuild; callers relay and raise events only on true.
    /// </summary>
    private bool StorePlayerState(Peer peer, PlayerStateMsg incoming)
    {
        if (incoming.Generation != peer.Generation
            || !float.IsFinite(incoming.SendTime) || incoming.SendTime < 0)
            return false;
        if (peer.LastState == null)
            peer.LastState = new PlayerStateMsg();
        else if (peer.LastStateReceivedAt >= 0f && !StateStreamGate.IsNewer(incoming.Seq, peer.LastState.Seq))
        {
            _diagnostics.Snapshot(peer.Id, MsgId.PlayerState,
                DiagnosticNow, 0, 1, 0, 0, 0);
            return false;
        }   // never move a peer backward

        peer.LastState.CopyFrom(incoming);
        peer.LastStateReceivedAt = Now;
        ApplyBuild(peer);
        _diagnostics.Snapshot(peer.Id, MsgId.PlayerState, DiagnosticNow, 1, 0, 0, 0, 0);
        return true;
    }

    /// <summary>Shadows the peer's reported level for monster and scene purposes when
    /// they run a build separated from the host's.</summary>
    private void ApplyBuild(Peer peer)
    {
        var state = peer.LastState;
        if (state == null) return;
        // -2 marks a separated peer for IsApart, and level comparisons against LevelId then fail
        // unless a message names -2, which keeps such a peer out of level-scoped traffic.
        state.LevelId = SeparateBuild?.Invoke(state.ReportedLevelId, state.Layout) is true
            ? -2 : state.ReportedLevelId;
    }

    /// <summary>Refreshes every peer's shadow level when the separation rule changes, so
    /// peers who are already connected follow a rule set after they arrived.</summary>
    public void RefreshBuilds()
    {
        for (var i = 0; i < _peerList.Count; i++) ApplyBuild(_peerList[i]);
    }

    /// <summary>True when the peer is on a build separated from the host's.</summary>
    public static bool IsApart(Peer? peer) => peer?.LastState?.LevelId == -2;

    /// <summary>True when this client sees the host (peer 0) on a separated build.</summary>
    public bool HostApart => IsClient && IsApart(GetPeer(NetLimits.HostPeerId));

    /// <summary>True when the host is apart and a message about <paramref name="level"/>
    /// concerns the host's reported level; such messages are ignored.</summary>
    private bool FromApartHost(int level)
        => HostApart && GetPeer(NetLimits.HostPeerId)!.LastState!.ReportedLevelId == level;

    /// <summary>The attributed attacker of a hit; a stand-in for the local player when it is us.</summary>
    private Peer? HitAttacker(byte id)
        => id == LocalPeerId ? new Peer { Id = id, Name = LocalName, HandshakeDone = true } : GetPeer(id);
    /// <summary>
    /// Hits the host routed to a client, keyed by (attacker id, hit id), with the target and
    /// routing count; _routeOrder keeps insertion order so entries past 4096 are dropped oldest
    /// first.
    /// </summary>
    private readonly Dictionary<(byte Sim, uint Id), (MonsterHitMsg Hit, byte Peer, int Attempts)> _routedHits = [];
    private readonly Queue<(byte, uint)> _routeOrder = new();

    /// <summary>
    /// On the host the batch must come from the sender's current level, and the sender becomes the
    /// authority. Every state is checked by the authority gate and then by the freshness gate;
    /// survivors are re-encoded into _monsterWriter. The host relays them to the other recipients
    /// on that level, and the listener reads the same re-encoded bytes.
    /// </summary>
    private void HandleMonsterBatch(Peer? from, bool? receivedReliable = null)
    {
        MonsterBatchMsg.ReadHeader(_reader, out var levelId, out var sendTime, out var count,
            out var authorityPeerId, out var authorityRevision);
        if (IsHost)
        {
            // The host knows which peer it came from; never trust the claimed id.
            authorityPeerId = from!.Id;
            // Only ever accepted from the peer's own current scene.
            if (from.LastState == null)
            {
                _diagnostics.Snapshot(authorityPeerId, MsgId.MonsterBatch,
                    DiagnosticNow, 0, 0, 0, count, 0);
                return;
            }
            if (from.LastState.LevelId != levelId)
            {
                _diagnostics.Snapshot(authorityPeerId, MsgId.MonsterBatch,
                    DiagnosticNow, 0, 0, 0, 0, count);
                return;
            }
        }

        // Decode first, gating each monster independently.
        // One old monster must not block newer healthy ones.
        var plannedAccepted = 0;
        var stale = 0;
        var rejected = 0;
        // Refused states decode into the slot the next state reuses, so accepted ones end up
        // packed at the front of _monsterScratch.
        for (var i = 0; i < count; i++)
        {
            var state = _monsterScratch[plannedAccepted];
            state.ReadInto(_reader);
            if (CanAcceptMonsterState != null
                && !CanAcceptMonsterState(levelId, authorityRevision, authorityPeerId, state.InstanceId))
            {
                rejected++;
                continue;
            }
            var epoch = MonsterAuthorityEpoch?.Invoke(levelId, state.InstanceId) ?? authorityRevision;
            if (!_monsterGate.Accept(levelId, state.InstanceId, epoch, authorityPeerId, sendTime))
            {
                stale++;
                continue;
            }
            plannedAccepted++;
        }
        var accepted = plannedAccepted;
        _diagnostics.Snapshot(authorityPeerId, MsgId.MonsterBatch,
            DiagnosticNow, accepted, stale, rejected, 0, 0);
        if (accepted == 0) return;   // this batch was entirely old news

        // Re-encode only the states the gate accepted; relaying the original payload
        // wholesale would undo the gate on the receivers.
        _monsterWriter.Reset();
        MonsterBatchMsg.WriteHeader(_monsterWriter,
            levelId, sendTime, accepted, authorityPeerId, authorityRevision);
        // Reliable if the batch arrived reliably or any accepted state has a flag that requires
        // it.
        var reliable = receivedReliable == true;
        for (var i = 0; i < accepted; i++)
        {
            _monsterScratch[i].Write(_monsterWriter);
            reliable |= MonsterBatchMsg.RequiresReliable(_monsterScratch[i].Flags);
        }
        if (IsHost)
        {
            // Targets are peers on the level with a fresh state, minus the sender; the finally
            // clears them so a throwing send leaves no stale list for the next batch.
            _relayedMonsterTargets.Clear();
            foreach (var peer in _peerList)
                if (peer.ConnectionId != from!.ConnectionId && IsMonsterRecipient(peer, levelId))
                    _relayedMonsterTargets.Add(peer);
            try
            {
                if (_relayedMonsterTargets.Count > 0)
                {
                    _relayedMonsters.Begin(levelId, sendTime, authorityPeerId, authorityRevision, reliable);
                    for (var i = 0; i < accepted; i++) _relayedMonsters.Add(_monsterScratch[i]);
                    _relayedMonsters.Flush();
                }
            }
            finally
            {
                _relayedMonsterTargets.Clear();
            }
        }

        // Apply the accepted states locally.
        _monsterReader.Reset(_monsterWriter.Buffer, 0, _monsterWriter.Length);
        // Skips the id byte WriteHeader put first, as OnTransportReceived does for wire packets,
        // so the listener reads exactly what the network would deliver.
        _monsterReader.Byte();
        MonsterBatchMsg.ReadHeader(_monsterReader, out var relayedLevel, out var relayedSendTime,
            out var relayedCount, out var relayedAuthorityPeerId, out var relayedAuthorityRevision);
        OnMonsterBatch?.Invoke(relayedLevel, relayedSendTime, relayedCount, _monsterReader);
    }

    public void ReturnMonsterHit(MonsterHitMsg hit)
    {
        // Identifies the hit only by attacker id and hit id; the host applies the hit it stored.
        if (!IsClient || !IsConnected) return;
        _writer.Reset();
        _writer.Byte((byte)MsgId.MonsterHitReturn);
        _writer.Byte(hit.AttackerPeerId);
        _writer.UInt(hit.HitId);
        SendToHost(_writer, reliable: true);
    }

    // ------------------------------------------------------------------ send

    /// <summary>Busy-versus-refused for callers deciding whether to retry later;
    /// both send nothing, and the diagnostics keep them apart.</summary>
    private SendResult SendPacket(int connection, byte[] data, int length, bool reliable)
    {
        SendResult result;
        // A missing transport gives NotConnected and a throwing Send gives Error, so callers
        // always get a result; every attempt is recorded with its first byte as the message id.
        try { result = _transport?.Send(connection, data, length, reliable) ?? new SendResult(SendStatus.NotConnected, reliable); }
        catch { result = new SendResult(SendStatus.Error, reliable); }
        _diagnostics.Sent(connection, length > 0 ? data[0] : (byte)0, length, reliable, result, DiagnosticNow);
        return result;
    }

    /// <summary>
    /// A peer receives a level's monster traffic only while it has a connection and its latest
    /// state, under 5 s old, names that level.
    /// </summary>
    private bool IsMonsterRecipient(Peer peer, int levelId)
        => peer.LastState != null && peer.LastState.LevelId == levelId
           && Now - peer.LastStateReceivedAt < 5f && peer.ConnectionId >= 0;

    /// <summary>How many peers currently receive the monsters of <paramref name="levelId"/>;
    /// a client counts every peer.</summary>
    public int MonsterRecipientCount(int levelId)
    {
        // A client counts every known peer, the host included.
        if (!IsHost) return _peerList.Count;
        var n = 0;
        foreach (var p in _peerList) if (IsMonsterRecipient(p, levelId)) n++;
        return n;
    }

    /// <summary>Sends the simulator's changed monsters as validated multi-state packets.</summary>
    public void SendMonsterStates(int levelId, float sendTime, int revision, IReadOnlyList<MonsterState> states)
    {
        // Host targets are fixed once per call. The list is cut into chunks of 16, one batch each,
        // so 40 states go out as 16, 16 and 8, and a chunk is reliable if any of its states needs
        // it. A client sends every batch to the host.
        if (!IsConnected || states == null) return;
        _outgoingMonsterTargets.Clear();
        if (IsHost)
        {
            foreach (var peer in _peerList)
                if (IsMonsterRecipient(peer, levelId)) _outgoingMonsterTargets.Add(peer);
        }
        for (var i = 0; i < states.Count; i += 16)
        {
            var end = Math.Min(i + 16, states.Count);
            var reliable = false;
            for (var j = i; j < end; j++) reliable |= MonsterBatchMsg.RequiresReliable(states[j].Flags);
            _outgoingMonsters.Begin(levelId, sendTime, LocalPeerId, revision, reliable);
            for (var j = i; j < end; j++) _outgoingMonsters.Add(states[j]);
            _outgoingMonsters.Flush();
        }
    }

    private void SendOutgoingMonsterBatch(NetWriter writer, bool reliable)
    {
        if (IsHost)
        {
            foreach (var peer in _outgoingMonsterTargets)
                SendPacket(peer.ConnectionId, writer.Buffer, writer.Length, reliable);
        }
        else SendToHost(writer, reliable);
    }

    private void SendRelayedMonsterBatch(NetWriter writer, bool reliable)
    {
        foreach (var peer in _relayedMonsterTargets)
            SendPacket(peer.ConnectionId, writer.Buffer, writer.Length, reliable);
    }

    /// <summary>
    /// Drops the message silently while no host connection is known.
    /// </summary>
    private void SendToHost(NetWriter w, bool reliable)
    {
        if (_hostConnId < 0) return;
        SendPacket(_hostConnId, w.Buffer, w.Length, reliable);
    }

    private void BroadcastToClients(NetWriter w, bool reliable, int exceptConn)
    {
        foreach (var p in _peerList)
            if (p.ConnectionId >= 0 && p.ConnectionId != exceptConn)
                SendPacket(p.ConnectionId, w.Buffer, w.Length, reliable);
    }

    /// <summary>
    /// The host has just read a peer's state; pass it on to everyone else. A peer on
    /// another level gets it at most once per <see cref="FarRelayInterval"/>.
    /// </summary>
    private void RelayPlayerState(byte[] raw, int len, int exceptConn, byte sender, int level)
    {
        // Peers on the sender's level, or without a reported level, get every state. For a peer
        // elsewhere, with the 0.5 s interval, states at 0.0, 0.2 and 0.6 s pass at 0.0 and 0.6 s.
        // Always unreliable.
        double now = Now;
        foreach (var p in _peerList)
        {
            if (p.ConnectionId < 0 || p.ConnectionId == exceptConn) continue;
            var other = p.LastState?.ReportedLevelId ?? int.MinValue;
            if (other != int.MinValue && other != level)
            {
                var key = (sender, p.Id);
                if (_farRelayAt.TryGetValue(key, out var allowed) && now < allowed) continue;   // this one waits
                _farRelayAt[key] = now + FarRelayInterval;
            }
            SendPacket(p.ConnectionId, raw, len, reliable: false);
        }
    }

    /// <summary>One-to-others relay of an already-encoded packet (host only).</summary>
    private void RelayToOtherClients(byte[] raw, int len, int exceptConn, bool reliable)
    {
        foreach (var p in _peerList)
            if (p.ConnectionId >= 0 && p.ConnectionId != exceptConn)
                SendPacket(p.ConnectionId, raw, len, reliable);
    }

    // ------------------------------ convenience senders (called by Net)

    public void SendPlayerState(PlayerStateMsg state)
    {
        if (!IsConnected) return;
        state.PeerId = LocalPeerId;
        state.Generation = LocalGeneration;
        // Each send takes a new stream position.
        state.Seq = unchecked((ushort)(_stateSeq + 1));
        _stateSeq = state.Seq;
        state.SendTime = Now;
        _writer.Reset();
        state.Write(_writer);
        if (Role == SessionRole.Host)
        {
            BroadcastToClients(_writer, reliable: false, exceptConn: -1);
        }
        else
        {
            SendToHost(_writer, reliable: false);
        }
    }

    public void SendPlayerEquip(PlayerEquipMsg equip)
    {
        if (!IsConnected) return;
        // The host broadcasts its own equipment; a client sends it to the host, which records and
        // relays it.
        equip.PeerId = LocalPeerId;
        _writer.Reset();
        equip.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, true, -1);
        else SendToHost(_writer, reliable: true);
    }

    public void SendPlayerFx(PlayerFxMsg fx)
    {
        // The host broadcasts its own effects; a client sends them to the host, which checks their
        // level and relays them. Both reliable.
        if (!IsConnected || fx == null) return;
        fx.PeerId = LocalPeerId;
        _writer.Reset();
        fx.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        else SendToHost(_writer, reliable: true);
    }
    public void SendPlayerProjectile(PlayerProjectileMsg pp)
    {
        if (!IsConnected || pp == null) return;
        pp.PeerId = LocalPeerId;
        _writer.Reset();
        pp.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        else SendToHost(_writer, reliable: true);
    }
    public void SendPlayerWorldFx(PlayerWorldFxMsg pw)
    {
        if (!IsConnected || pw == null) return;
        pw.PeerId = LocalPeerId; _writer.Reset(); pw.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        else SendToHost(_writer, reliable: true);
    }
    public void SendPlayerWorldFxMove(PlayerWorldFxMoveMsg mv)
    {
        // An empty update is not sent; movement goes unreliably.
        if (!IsConnected || mv == null || mv.Entries.Count == 0) return;
        mv.PeerId = LocalPeerId;
        _writer.Reset();
        mv.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: false, exceptConn: -1);
        else SendToHost(_writer, reliable: false);
    }

    public void SendCutsceneVote(CutsceneVoteMsg cv)
    {
        if (!IsConnected || cv == null) return;
        cv.PeerId = LocalPeerId;
        _writer.Reset();
        cv.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        else SendToHost(_writer, reliable: true);
    }

    public void SendChat(string text)
    {
        if (!IsConnected || string.IsNullOrWhiteSpace(text)) return;
        _writer.Reset();
        new ChatMsg { PeerId = LocalPeerId, Text = text }.Write(_writer);
        if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        else SendToHost(_writer, reliable: true);
    }

    public void SendMonsterHit(MonsterHitMsg hit)
    {
        if (Role != SessionRole.Client || !IsConnected) return;
        _writer.Reset();
        hit.Write(_writer);
        SendToHost(_writer, reliable: true);   // unique damage/kill; never transport-dropped
    }

    // A hit on a player by a monster simulated elsewhere is routed to that player.
    public void SendGhostHit(Peer target, GhostHitMsg hit)
    {
        // We are the simulator. The host routes the hit directly; a client sends it to the host,
        // which checks it before routing.
        if (!IsConnected || target == null || target.Id == LocalPeerId) return;
        hit.SimulatorPeerId = LocalPeerId;
        hit.VictimPeerId = target.Id;
        if (IsHost) RouteGhostHit(hit);
        else { _writer.Reset(); hit.Write(_writer); SendToHost(_writer, true); }
    }

    public void SendGhostHitResult(GhostHitResultMsg result)
    {
        // Sent by the victim back to the simulator; refused when we simulated the hit ourselves.
        if (!IsConnected || result.SimulatorPeerId == LocalPeerId) return;
        result.VictimPeerId = LocalPeerId;
        if (IsHost) RouteGhostHitResult(result);
        else { _writer.Reset(); result.Write(_writer); SendToHost(_writer, true); }
    }

    private void RouteGhostHitResult(GhostHitResultMsg result)
    {
        // The host applies a result for itself locally and otherwise forwards it to the
        // simulator's connection.
        if (result.SimulatorPeerId == LocalPeerId) { OnGhostHitResult?.Invoke(result); return; }
        var simulator = GetPeer(result.SimulatorPeerId);
        if (simulator == null || simulator.ConnectionId < 0) return;
        _writer.Reset(); result.Write(_writer);
        SendPacket(simulator.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendPvpHit(Peer target, PvpHitMsg hit)
    {
        // Requires our own opt-in; the host checks the victim side in RoutePvpHit.
        if (!IsConnected || target == null || target.Id == LocalPeerId || !LocalPvp) return;
        hit.AttackerPeerId = LocalPeerId;
        hit.VictimPeerId = target.Id;
        if (IsHost) RoutePvpHit(hit);
        else { _writer.Reset(); hit.Write(_writer); SendToHost(_writer, true); }
    }

    public void SendPvpResult(PvpResultMsg result)
    {
        if (!IsConnected || result.AttackerPeerId == LocalPeerId) return;
        result.VictimPeerId = LocalPeerId;
        if (IsHost) RoutePvpResult(result);
        else { _writer.Reset(); result.Write(_writer); SendToHost(_writer, true); }
    }
    private void RoutePvpHit(PvpHitMsg hit)
    {
        // Needs the session rule and the attacker's consent: the host's own opt-in or a client's
        // flag. A hit on the host also needs the host's opt-in; a hit on a client needs it
        // connected, opted in and fresh on the hit's level. Duplicates are dropped only after
        // these checks.
        if (!PvpAllowed) return;
        var attackerConsent = hit.AttackerPeerId == LocalPeerId
            ? LocalPvp : PeerWantsPvp(GetPeer(hit.AttackerPeerId));
        if (!attackerConsent) return;
        if (hit.VictimPeerId == LocalPeerId)
        {
            if (LocalPvp && RememberPvpHit(hit)) OnPvpHit?.Invoke(hit);
            return;
        }
        var receiver = GetPeer(hit.VictimPeerId);
        if (receiver == null || receiver.ConnectionId < 0 || receiver.LastState?.LevelId != hit.LevelId
            || Now - receiver.LastStateReceivedAt >= 5f
            || !PeerWantsPvp(receiver) || !RememberPvpHit(hit)) return;
        _writer.Reset(); hit.Write(_writer);
        SendPacket(receiver.ConnectionId, _writer.Buffer, _writer.Length, true);
    }
    private void RoutePvpResult(PvpResultMsg result)
    {
        // A result for the host is applied locally; otherwise it goes to the attacker's
        // connection.
        if (result.AttackerPeerId == LocalPeerId) { OnPvpResult?.Invoke(result); return; }
        var attacker = GetPeer(result.AttackerPeerId);
        if (attacker == null || attacker.ConnectionId < 0) return;
        _writer.Reset(); result.Write(_writer);
        SendPacket(attacker.ConnectionId, _writer.Buffer, _writer.Length, true);
    }
    /// <summary>
    /// Seen PvP and ghost hit keys with insertion queues that bound them to 1024 and 4096 entries.
    /// </summary>
    private readonly HashSet<(byte Peer, uint Id)> _pvpHits = [];
    private readonly Queue<(byte Peer, uint Id)> _pvpHitOrder = new();

    private readonly HashSet<(byte Peer, uint Id)> _ghostHits = [];
    private readonly Queue<(byte Peer, uint Id)> _ghostHitOrder = new();
    private bool RememberPvpHit(PvpHitMsg hit)
    {
        // Returns false for a pair already held; past 1024 keys the oldest are forgotten first.
        var key = (hit.AttackerPeerId, hit.HitId);
        if (!_pvpHits.Add(key)) return false;
        _pvpHitOrder.Enqueue(key);
        while (_pvpHitOrder.Count > 1024) _pvpHits.Remove(_pvpHitOrder.Dequeue());
        return true;
    }
    private bool RememberGhostHit(GhostHitMsg hit)
    {
        var key = (hit.SimulatorPeerId, hit.HitId);
        if (!_ghostHits.Add(key)) return false;
        _ghostHitOrder.Enqueue(key);
        while (_ghostHitOrder.Count > 4096) _ghostHits.Remove(_ghostHitOrder.Dequeue());
        return true;
    }
    private void RouteGhostHit(GhostHitMsg hit)
    {
        // A hit on another peer needs that victim connected and fresh on the hit's level; a hit on
        // the host skips those checks. Remembering happens after validation, so a refused hit is
        // not recorded.
        var victim = GetPeer(hit.VictimPeerId);
        if (hit.VictimPeerId != LocalPeerId && (victim == null || victim.ConnectionId < 0
            || victim.LastState?.LevelId != hit.LevelId || Now - victim.LastStateReceivedAt >= 5f)) return;
        if (!RememberGhostHit(hit)) return;
        if (hit.VictimPeerId == LocalPeerId)
        {
            OnGhostHit?.Invoke(hit);
            return;
        }
        _writer.Reset(); hit.Write(_writer);
        SendPacket(victim!.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendMonsterFx(MonsterFxMsg fx)
    {
        if (!IsConnected || fx == null) return;
        fx.SimulatorPeerId = LocalPeerId;
        if (IsHost) RelayMonsterFx(fx, -1);
        else { _writer.Reset(); fx.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    private void RelayMonsterFx(MonsterFxMsg fx, int exceptConn)
    {
        // exceptConn -1 sends to every recipient on the level; relaying a client's effect passes
        // the source connection.
        _writer.Reset(); fx.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && IsMonsterRecipient(p, fx.LevelId))
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendBossProgress(BossProgressMsg progress)
    {
        if (!IsConnected || progress == null || progress.IsEmpty) return;
        if (IsHost) RelayBossProgress(progress, -1);
        else { _writer.Reset(); progress.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    private void RelayBossProgress(BossProgressMsg progress, int exceptConn)
    {
        // Boss progress goes only to peers receiving that level's monsters.
        _writer.Reset(); progress.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && IsMonsterRecipient(p, progress.LevelId))
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendRogueLayout(RogueLayoutMsg layout)
    {
        if (!IsConnected || layout == null || layout.IsEmpty) return;
        if (IsHost) RelayRogueLayout(layout, -1);
        else { _writer.Reset(); layout.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    /// <summary>Sends a layout to one peer only, instead of broadcasting it (host only).</summary>
    public bool SendRogueLayoutTo(Peer? peer, RogueLayoutMsg layout)
    {
        if (!IsConnected || !IsHost || peer == null || peer.ConnectionId < 0
            || layout == null || layout.IsEmpty) return false;
        _writer.Reset();
        layout.Write(_writer);
        SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, reliable: true);
        return true;
    }

    private void RelayRogueLayout(RogueLayoutMsg layout, int exceptConn)
    {
        // Unlike monster traffic, layout, trial, stage and room-clear messages go to every
        // connected peer whatever its level.
        _writer.Reset(); layout.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && p.ConnectionId >= 0)
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendRogueTrial(RogueTrialMsg trial)
    {
        if (!IsConnected || trial == null || trial.IsEmpty) return;
        if (IsHost) RelayRogueTrial(trial, -1);
        else { _writer.Reset(); trial.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    private void RelayRogueTrial(RogueTrialMsg trial, int exceptConn)
    {
        _writer.Reset(); trial.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && p.ConnectionId >= 0)
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendRogueStage(RogueStageMsg stage)
    {
        if (!IsConnected || stage == null || !stage.IsValid) return;
        if (IsHost) RelayRogueStage(stage, -1);
        else { _writer.Reset(); stage.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    private void RelayRogueStage(RogueStageMsg stage, int exceptConn)
    {
        _writer.Reset(); stage.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && p.ConnectionId >= 0)
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendRoomClear(RoomClearMsg clear)
    {
        if (!IsConnected || clear == null || !clear.IsValid) return;
        if (IsHost) RelayRoomClear(clear, -1);
        else { _writer.Reset(); clear.Write(_writer); SendToHost(_writer, reliable: true); }
    }

    /// <summary>The host's run boundary, sent to every client.</summary>
    public void SendRogueRun(RogueRunMsg run)
    {
        // Host only, to every connected client.
        if (!IsConnected || !IsHost || run == null || !run.IsValid) return;
        _writer.Reset(); run.Write(_writer);
        foreach (var peer in _peerList)
            if (peer.ConnectionId >= 0) SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    private void RelayRoomClear(RoomClearMsg clear, int exceptConn)
    {
        _writer.Reset(); clear.Write(_writer);
        foreach (var p in _peerList)
            if (p.ConnectionId != exceptConn && p.ConnectionId >= 0)
                SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    public void SendMonsterEvent(MonsterEventMsg ev)
    {
        // Host only; clients drop these when the host is on a separated build.
        if (Role != SessionRole.Host) return;
        _writer.Reset();
        ev.Write(_writer);
        BroadcastToClients(_writer, reliable: true, exceptConn: -1);
    }

    public void SendSceneReset(SceneResetMsg msg)
    {
        if (Role != SessionRole.Host) return;
        // A scene reset takes everything the departed level summoned with it.
        Summons.ClearLevel(msg.LevelId);
        _writer.Reset();
        msg.Write(_writer);
        BroadcastToClients(_writer, reliable: true, exceptConn: -1);
    }

    public void SendBossReward(BossRewardMsg reward)
    {
        // A key already seen is not sent again. ToArray copies the bytes, because the pending
        // reward outlives the shared writer's next reset.
        if (!IsConnected || _bossRewards.Contains(reward.Key)) return;
        _writer.Reset(); reward.Write(_writer);
        _bossRewards.Add(reward.Key);
        QueueRewardForRecipients(reward.Key, _writer.ToArray());
    }

    /// <summary>Publishes a player's own life state. A client reports only itself to the
    /// host; the host applies its own state locally and sends a client's state to that
    /// client. Reliable, small, last-wins.</summary>
    public void SendPartyLife(PartyLifeMsg life)
    {
        if (!IsConnected) return;
        if (IsClient && !life.IsReport) return;   // a client never originates the host's state
        if (life.IsReport) life.PeerId = LocalPeerId;   // own report: bind to who we are
        if (IsHost && life.PeerId == LocalPeerId) { OnPartyLife?.Invoke(life); return; }  // the host's own state: apply, never send
        _writer.Reset(); life.Write(_writer);
        if (IsClient) SendToHost(_writer, reliable: true);
        else { var p = GetPeer(life.PeerId); if (p is { ConnectionId: >= 0 }) SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true); }
    }

    public void FlushToHost(bool reliable)
    {
        // Sends whatever the shared writer holds, normally written after BeginMessage; any other
        // send in between resets it first.
        if (Role != SessionRole.Client) return;
        SendToHost(_writer, reliable);
    }

    public void SendMonsterHitTo(Peer target, MonsterHitMsg msg)
    {
        // Records the hit under (attacker, hit id) with its target and a count that grows with
        // each resend of that key: first send 1, third send 3. A MonsterHitReturn from that target
        // is honoured while the count is below 4.
        if (!IsHost || target == null || target.ConnectionId < 0) return;
        var key = (msg.AttackerPeerId, msg.HitId);
        var attempts = _routedHits.TryGetValue(key, out var previous) ? previous.Attempts + 1 : 1;
        if (!_routedHits.ContainsKey(key)) _routeOrder.Enqueue(key);
        _routedHits[key] = (msg, target.Id, attempts);
        while (_routeOrder.Count > 4096) _routedHits.Remove(_routeOrder.Dequeue());
        _writer.Reset(); msg.Write(_writer);
        SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    /// <summary>Announces who owns the monsters on one map (host only).</summary>
    public void SendMonsterOwners(int levelId, List<KeyValuePair<int, byte>> owned, int revision = 0)
    {
        if (Role != SessionRole.Host) return;
        // More than 4096 entries throws instead of sending.
        if (owned.Count > 4096) throw new InvalidOperationException("Monster owner table exceeds limit");
        var count = owned.Count;
            _writer.Reset();
            MonsterOwnerMsg.WriteHeader(_writer, levelId, count, revision);
            for (int i = 0; i < count; i++)
                MonsterOwnerMsg.WriteEntry(_writer, owned[i].Key, owned[i].Value);
        BroadcastToClients(_writer, reliable: true, exceptConn: -1);
    }

    /// <summary>Raw access for code that writes its own payload. The host picks the
    /// recipient with <see cref="FlushTo"/>.</summary>
    public NetWriter BeginMessage() { _writer.Reset(); return _writer; }

    public void FlushTo(Peer? target, bool reliable)
    {
        // Sends the shared writer's contents to one peer; a peer without a connection gets
        // nothing.
        if (target == null || target.ConnectionId < 0) return;
        SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, reliable);
    }

    /// <summary>A client's encounter report, accepted by the host for the client's current
    /// subscription and level.</summary>
    public event Action<Peer, EncounterReport>? OnEncounterReport;

    /// <summary>The host's encounter state, addressed per generation and subscription.</summary>
    public event Action<EncounterState>? OnEncounterState;

    private void ReceiveEncounterReport(Peer peer, bool? reliable)
    {
        // Must be reliable, for the peer's current generation and from a peer ready on that level.
        // The default kind subscribes and is stored unless this same peer holds a different
        // subscription the new one is not newer than. Other kinds pass only with exactly the
        // stored peer, level and subscription.
        var report = EncounterReport.Read(_reader);
        if (reliable == false || report.Generation != peer.Generation || !WorldPeerReady(peer, report.Level)) return;
        if (report.Kind == default)
        {
            if (_encounterSubscriptions.TryGetValue(peer.Id, out var current) && current.Peer == peer
                && report.Subscription != current.Subscription && !WorldStateMsg.Newer(report.Subscription, current.Subscription)) return;
            _encounterSubscriptions[peer.Id] = (peer, report.Level, report.Subscription);
        }
        else if (!_encounterSubscriptions.TryGetValue(peer.Id, out var subscribed) || subscribed.Peer != peer
                 || subscribed.Level != report.Level || subscribed.Subscription != report.Subscription) return;
        OnEncounterReport?.Invoke(peer, report);
    }

    public bool SendEncounterReport(EncounterReport m)
    {
        if (!IsClient || !IsConnected) return false;
        // Our generation is stamped before validation; the result is whether the transport took
        // the packet, with no retry.
        m.Generation = LocalGeneration;
        if (!m.Valid) return false;
        _encounterWriter.Reset();
        m.Write(_encounterWriter);
        return SendPacket(_hostConnId, _encounterWriter.Buffer, _encounterWriter.Length, true).LocallyAccepted;
    }

    public void SendEncounterState(EncounterState snapshot, byte target = 255)
    {
        if (!IsHost || !IsConnected || !snapshot.Valid) return;
        // Each eligible peer gets its own copy stamped with its generation and subscription;
        // target 255 means all peers.
        foreach (var p in _peerList)
        {
            if (target != 255 && p.Id != target) continue;
            if (!WorldPeerReady(p, snapshot.Level) || !_encounterSubscriptions.TryGetValue(p.Id, out var sub)
                || sub.Peer != p || sub.Level != snapshot.Level) continue;
            var copy = snapshot.Copy();
            copy.Generation = p.Generation;
            copy.Subscription = sub.Subscription;
            _encounterWriter.Reset();
            copy.Write(_encounterWriter);
            SendPacket(p.ConnectionId, _encounterWriter.Buffer, _encounterWriter.Length, true);
        }
    }

    public event Action<GuardianFightMsg>? OnGuardianFight;

    public int GuardianFightsSent { get; private set; }

    private readonly Dictionary<byte, (int Level, int Version)> _guardianDelivered = [];

    public void PublishGuardianFight(GuardianFightMsg msg)
    {
        if (!IsHost || msg == null || !msg.IsValid) return;
        // A clone, so later changes by the caller do not alter what is redelivered; the new
        // version makes every recipient due again.
        _guardianLatest = msg.Clone();
        _guardianVersion++;
        DeliverGuardianFight();
    }

    public void ClearGuardianFight()
    {
        _guardianLatest = null;
        _guardianDelivered.Clear();
    }

    private void DeliverGuardianFight()
    {
        // Sends to each recipient on the fight's level that has not yet received this version
        // there, and records the delivery.
        if (!IsHost || _transport == null || _guardianLatest == null) return;
        var level = _guardianLatest.LevelId;
        foreach (var p in _peerList)
        {
            if (!IsMonsterRecipient(p, level)) continue;
            if (_guardianDelivered.TryGetValue(p.Id, out var delivered)
                && delivered.Level == level && delivered.Version == _guardianVersion) continue;
            _writer.Reset();
            _guardianLatest.Write(_writer);
            SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
            _guardianDelivered[p.Id] = (level, _guardianVersion);
            GuardianFightsSent++;
        }
    }

    private void TickGuardians(float now)
    {
        if (!IsHost || _guardianLatest == null || now < _nextGuardianDelivery) return;
        _nextGuardianDelivery = now + GuardianDeliveryInterval;
        // Forgets deliveries to peers no longer on the delivered level, so they are sent the fight
        // again once they return.
        foreach (var p in _peerList)
            if (_guardianDelivered.TryGetValue(p.Id, out var delivered) && !IsMonsterRecipient(p, delivered.Level))
                _guardianDelivered.Remove(p.Id);
        DeliverGuardianFight();
    }

    private void ReceiveGuardianFromHost()
    {
        var msg = GuardianFightMsg.Read(_reader);
        if (!FromApartHost(msg.LevelId)) OnGuardianFight?.Invoke(msg);
    }

    public event Action<byte, GuardianFightMsg>? OnGuardianRequest;
    public int GuardianRequestsSent { get; private set; }

    public void RequestGuardianFight(int level)
    {
        // Only a connected client may request, and only for a positive level.
        if (!IsConnected || !IsClient || level <= 0) return;
        _writer.Reset();
        new GuardianFightMsg { LevelId = level, Kind = GuardianFightKind.Request }.Write(_writer);
        SendToHost(_writer, true);
        GuardianRequestsSent++;
    }

    public event Action<byte, GuardianFightMsg>? OnGuardianFromOwner;

    public void SendGuardianFightToHost(GuardianFightMsg msg)
    {
        if (!IsConnected || !IsClient || msg == null || !msg.IsValid) return;
        _writer.Reset();
        msg.Write(_writer);
        SendToHost(_writer, true);
        GuardianFightsSent++;
    }

    private void ReceiveGuardianFromClient(Peer? from)
    {
        var msg = GuardianFightMsg.Read(_reader);
        // Refused from a separated peer or about another level than the sender's. Requests go to
        // the listener; other kinds except Grant pass only when the sender names itself as owner.
        if (from == null || IsApart(from) || from.LastState?.LevelId != msg.LevelId) return;
        if (msg.Kind == GuardianFightKind.Request)
        {
            OnGuardianRequest?.Invoke(from.Id, msg);
            return;
        }
        if (msg.Kind != GuardianFightKind.Grant && msg.Owner == from.Id) OnGuardianFromOwner?.Invoke(from.Id, msg);
    }

    public event Action<BossPresentationMsg>? OnBossPresentation;

    /// <summary>
    /// The snapshot itself is stamped per peer; if it is invalid after stamping, the loop ends for
    /// all remaining peers.
    /// </summary>
    public void SendBossPresentation(BossPresentationMsg snapshot, byte target = 255)
    {
        if (!IsHost || !IsConnected || snapshot == null) return;
        foreach (var p in _peerList)
        {
            if (target != 255 && p.Id != target) continue;
            if (!WorldPeerReady(p, snapshot.Level) || !_encounterSubscriptions.TryGetValue(p.Id, out var sub)
                || sub.Peer != p || sub.Level != snapshot.Level) continue;
            snapshot.Generation = p.Generation;
            snapshot.Subscription = sub.Subscription;
            if (!snapshot.Valid) return;
            _presentationWriter.Reset();
            snapshot.Write(_presentationWriter);
            SendPacket(p.ConnectionId, _presentationWriter.Buffer, _presentationWriter.Length, true);
        }
    }

    private void ReceiveBossPresentation()
    {
        var msg = BossPresentationMsg.Read(_reader);
        if (msg.Generation == LocalGeneration) OnBossPresentation?.Invoke(msg);
    }

    public void SendSummonSpawn(SummonSpawnMsg msg)
    {
        // We are the simulator. The host removes or adds the summon in the registry and delivers
        // at once; a client sends it to the host.
        if (!IsConnected || msg == null || !msg.IsValid) return;
        msg.Simulator = LocalPeerId;
        if (IsHost)
        {
            if (msg.Gone)
            {
                SendSummonGone(msg, Summons.Remove(msg.LevelId, msg.InstanceId, LocalPeerId));
                return;
            }
            if (Summons.Add(msg)) DeliverSummons();
            return;
        }
        _writer.Reset();
        msg.Write(_writer);
        SendToHost(_writer, true);
    }

    /// <summary>
    /// Pairs each connected peer with its fresh level, or -1, and lets the registry choose what to
    /// send through SendSummonTo.
    /// </summary>
    public void DeliverSummons()
    {
        if (!IsHost || _transport == null || Summons.Count == 0) return;
        _summonPeers.Clear();
        var now = Now;
        foreach (var p in _peerList)
            if (p.ConnectionId >= 0)
                _summonPeers.Add((p.Id, p.LastState == null || now - p.LastStateReceivedAt >= 5f ? -1 : p.LastState.LevelId));
        Summons.Deliver(_summonPeers, SendSummonTo);
    }

    private void SendSummonTo(byte peerId, SummonSpawnMsg msg)
    {
        var peer = GetPeer(peerId);
        if (peer == null || peer.ConnectionId < 0) return;
        _writer.Reset();
        msg.Write(_writer);
        SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
    }

    private void SendSummonGone(SummonSpawnMsg gone, List<byte>? to)
    {
        // A null list from the registry means no removal was made, so nothing is sent.
        if (to == null) return;
        foreach (var peerId in to) SendSummonTo(peerId, gone);
    }

    private void DropHelpersOf(byte peer)
    {
        // Each helper removed is announced to its recipients, counted, and raised locally as a
        // removal.
        if (!IsHost) return;
        foreach (var (gone, to) in Summons.RemoveHelpersOf(peer))
        {
            SendSummonGone(gone, to);
            HelpersDroppedWithPlayer++;
            OnSummonSpawn?.Invoke(gone);
        }
    }

    private void TickSummons(float now)
    {
        // Runs at most once per SummonDeliveryInterval.
        if (!IsHost || now < _nextSummonDelivery) return;
        _nextSummonDelivery = now + SummonDeliveryInterval;
        DeliverSummons();
    }

    private void ReceiveSummonFromClient(Peer from, bool? reliable)
    {
        // A removal is forwarded only when Summons.Remove, given the sender's id, returns a
        // recipient list. A spawn must be on the sender's level, with an instance id
        // SummonIds.PeerOf attributes to the sender; a newly added one is delivered at once.
        var msg = SummonSpawnMsg.Read(_reader);
        if (reliable == false) return;
        msg.Simulator = from.Id;
        if (msg.Gone)
        {
            var to = Summons.Remove(msg.LevelId, msg.InstanceId, from.Id);
            if (to == null) return;
            SendSummonGone(msg, to);
            OnSummonSpawn?.Invoke(msg);
            return;
        }
        if (from.LastState == null || from.LastState.LevelId != msg.LevelId || SummonIds.PeerOf(msg.InstanceId) != from.Id) return;
        if (!Summons.Add(msg)) return;
        DeliverSummons();
        OnSummonSpawn?.Invoke(msg);
    }

    private void ReceiveSummonFromHost()
    {
        var msg = SummonSpawnMsg.Read(_reader);
        // Dropped when the host is apart and the summon is on its reported level.
        if (!FromApartHost(msg.LevelId)) OnSummonSpawn?.Invoke(msg);
    }

    public event Action<WeakPointHitMsg>? OnWeakPointHit;
    public event Action<WeakPointStateMsg>? OnWeakPointState;
    public int WeakPointHitsRouted { get; private set; }

    public void SendWeakPointHit(WeakPointHitMsg msg)
    {
        // The host applies its own hit locally; a client sends it to the host.
        if (!IsConnected || msg == null || !msg.IsValid) return;
        msg.Sender = LocalPeerId;
        if (IsHost)
        {
            OnWeakPointHit?.Invoke(msg);
            return;
        }
        _writer.Reset();
        msg.Write(_writer);
        SendToHost(_writer, true);
    }

    public void SendWeakPointHitTo(byte peerId, WeakPointHitMsg msg)
    {
        // Sent only to a peer currently receiving that level's monsters, and counted.
        if (!IsHost || msg == null || !msg.IsValid) return;
        var peer = GetPeer(peerId);
        if (peer == null || peer.ConnectionId < 0 || !IsMonsterRecipient(peer, msg.LevelId)) return;
        _writer.Reset();
        msg.Write(_writer);
        SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        WeakPointHitsRouted++;
    }

    public void SendWeakPointState(WeakPointStateMsg msg)
    {
        if (!IsConnected || msg == null || !msg.IsValid) return;
        // We are the simulator; the host relays to every recipient on the level, a client sends it
        // to the host.
        msg.Simulator = LocalPeerId;
        if (IsHost)
        {
            RelayWeakPointState(msg, -1);
            return;
        }
        _writer.Reset();
        msg.Write(_writer);
        SendToHost(_writer, true);
    }

    private void RelayWeakPointState(WeakPointStateMsg msg, int exceptConn)
    {
        // The message is re-encoded for each recipient.
        foreach (var p in _peerList)
        {
            if (p.ConnectionId == exceptConn || !IsMonsterRecipient(p, msg.LevelId)) continue;
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(p.ConnectionId, _writer.Buffer, _writer.Length, true);
        }
    }

    private void ReceiveWeakPointHitFromClient(Peer from, bool? reliable)
    {
        var msg = WeakPointHitMsg.Read(_reader);
        // The sender becomes the hit's sender; it must be reliable and on the sender's level.
        if (reliable == false || from.LastState == null || from.LastState.LevelId != msg.LevelId) return;
        msg.Sender = from.Id;
        OnWeakPointHit?.Invoke(msg);
    }

    private void ReceiveWeakPointHitFromHost()
    {
        var msg = WeakPointHitMsg.Read(_reader);
        if (!FromApartHost(msg.LevelId)) OnWeakPointHit?.Invoke(msg);
    }

    private void ReceiveWeakPointStateFromClient(Peer from, bool? reliable)
    {
        var msg = WeakPointStateMsg.Read(_reader);
        // Also refused from a separated peer; accepted states go to the other recipients and the
        // listener.
        if (reliable == false || from.LastState == null || from.LastState.LevelId != msg.LevelId || IsApart(from)) return;
        msg.Simulator = from.Id;
        RelayWeakPointState(msg, from.ConnectionId);
        OnWeakPointState?.Invoke(msg);
    }

    private void ReceiveWeakPointStateFromHost()
    {
        var msg = WeakPointStateMsg.Read(_reader);
        if (!FromApartHost(msg.LevelId)) OnWeakPointState?.Invoke(msg);
    }

    /// <summary>
    /// A peer is ready for world traffic on a level once its handshake is done, its state under 5 s
    /// old names that level, and it is not loading.
    /// </summary>
    private bool WorldPeerReady(Peer peer, int level)
        => peer.HandshakeDone && peer.LastState != null && peer.LastState.LevelId == level
           && (peer.LastState.Flags & PlayerFlags.Loading) == 0 && Now - peer.LastStateReceivedAt < 5f;

    private void ReceiveWorldSubscribe(Peer peer, bool? reliable)
    {
        var msg = WorldSubscribeMsg.Read(_reader);
        // Needs reliability, the peer's current generation and readiness on the level. A
        // subscription equal to or newer than the stored one, by WorldStateMsg.Newer, replaces it.
        if (reliable == false || msg.Generation != peer.Generation || !WorldPeerReady(peer, msg.Level)) return;
        if (_worldSubscriptions.TryGetValue(peer.Id, out var current) && current.Peer == peer
            && msg.Subscription != current.Subscription.Subscription
            && !WorldStateMsg.Newer(msg.Subscription, current.Subscription.Subscription)) return;
        _worldSubscriptions[peer.Id] = (peer, msg);
        OnWorldSubscribe?.Invoke(peer);
    }

    private void ReceiveWorldRequest(Peer peer, bool? reliable)
    {
        var msg = WorldRequestMsg.Read(_reader);
        // Also refused from a dead or spectating peer, or without a subscription that matches the
        // stored one exactly in number and level.
        if (reliable == false || msg.Generation != peer.Generation || !WorldPeerReady(peer, msg.Level)
            || (peer.LastState!.Flags & (PlayerFlags.Dead | PlayerFlags.Spectating)) != 0
            || !_worldSubscriptions.TryGetValue(peer.Id, out var current) || current.Peer != peer
            || msg.Subscription != current.Subscription.Subscription || msg.Level != current.Subscription.Level) return;
        OnWorldRequest?.Invoke(peer, msg);
    }

    public bool SubscribeWorld(int level, uint subscription)
    {
        // Subscription 0 and negative levels are refused; the result is whether the transport took
        // the packet.
        if (!IsClient || !IsConnected || subscription == 0 || level < 0) return false;
        _worldWriter.Reset();
        new WorldSubscribeMsg { Level = level, Subscription = subscription, Generation = LocalGeneration }.Write(_worldWriter);
        return SendPacket(_hostConnId, _worldWriter.Buffer, _worldWriter.Length, true).LocallyAccepted;
    }

    public bool RequestWorld(WorldRequestMsg m)
    {
        if (!IsClient || !IsConnected) return false;
        m.Generation = LocalGeneration;
        _worldWriter.Reset();
        m.Write(_worldWriter);
        return SendPacket(_hostConnId, _worldWriter.Buffer, _worldWriter.Length, true).LocallyAccepted;
    }

    public void SendWorldState(WorldStateMsg m, bool reliable, byte target = 255)
    {
        // Stamps the caller's message per peer with its generation and subscription; target 255
        // means all peers, and the caller picks reliability.
        if (!IsHost || !IsConnected || !m.Valid) return;
        foreach (var p in _peerList)
        {
            if (target != 255 && p.Id != target) continue;
            if (!WorldPeerReady(p, m.Level) || !_worldSubscriptions.TryGetValue(p.Id, out var sub)
                || sub.Peer != p || sub.Subscription.Level != m.Level) continue;
            m.Generation = p.Generation;
            m.Subscription = sub.Subscription.Subscription;
            _worldWriter.Reset();
            m.Write(_worldWriter);
            SendPacket(p.ConnectionId, _worldWriter.Buffer, _worldWriter.Length, reliable);
        }
    }
}
