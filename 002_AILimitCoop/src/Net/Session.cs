using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace AILimitCoop.Net
{
    /// One shared session in one process. The mod client uses it as a host or
    /// as a client, so a host sends its own gameplay state to the process it
    /// talks to the same way a client does.
    public sealed class Session
    {
        public const float PingInterval = 0.25f;
        public const float HandshakeTimeout = 15f;
        public const float SteamHandshakeTimeout = 45f;
        public const float SteamSlowJoinNotice = 12f;
        public const float ApprovalTimeout = 60f;
        public const float ApprovalWaitTimeout = 75f;
        public const float ApprovalKeepalive = 5f;
        public const float GuardianDeliveryInterval = 1f;
        public const float SummonDeliveryInterval = 1f;

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly NetWriter _writer = new NetWriter(4096);
        private readonly NetReader _reader = new NetReader();
        private readonly Dictionary<byte, Peer> _peers = new();
        private readonly Dictionary<int, Peer> _peersByConn = new();
        private readonly List<Peer> _peerList = new();
        private readonly Dictionary<int, float> _pendingHandshakes = new();
        private readonly Dictionary<int, float> _closingConnections = new();
        private readonly PlayerStateMsg _stateScratch = new();
        private readonly List<int> _tmpIds = new();
        private readonly StateStreamGate _monsterGate = new();
        private readonly NetWriter _monsterWriter = new(4096);
        private readonly NetReader _monsterReader = new();
        private readonly MonsterState[] _monsterScratch = CreateMonsterScratch();
        private INetTransport _transport;
        private int _hostConnId = -1;
        private float _connectStartedAt;
        private float _hostRttSeconds = -1;
        private float _lastPingSent;
        private float _lastPingTableSent;
        private ushort _stateSeq;
        private bool _drainingConditioner;

        /// Whether a monster update for a level, revision, simulator and instance may be applied.
        public Func<int, int, byte, int, bool> CanAcceptMonsterState;
        /// The authority epoch held for a monster of a level, if any.
        public Func<int, int, int> MonsterAuthorityEpoch;
        /// Whether a reported level and layout belong to a separate build of that level.
        public Func<int, int, bool> SeparateBuild;

        /// Who approves a newcomer. Returning true keeps it waiting for the
        /// host's own answer instead of reaching the party on its own.
        public Func<ulong, bool> NeedsApproval { get; set; }
        /// The host's lock. A locked party takes no new player, approval or not.
        public bool Locked { get; set; }

        /// The newcomers the host has been asked about and not yet answered.
        public IReadOnlyList<JoinRequest> JoinRequests => _joinRequests;
        public event Action<JoinRequest> OnJoinRequest;
        public SteamBanList SteamBans { get; }

        public NetworkConditioner Conditioner { get; } = new();
        private readonly List<JoinRequest> _joinRequests = new();
        /// False once a join was refused or a connected session dropped, so
        /// the same address is not joined again on its own.
        public bool AllowAutoJoinRetry { get; private set; } = true;

        private double DiagnosticNow => _clock.Elapsed.TotalSeconds;
        public NetworkDiagnostics Diagnostics { get; } = new();

        /// Bosses whose reward has already been handed out on this side, so
        /// a reward relayed back does not repeat.
        private readonly HashSet<string> _bossRewards = new();


        private readonly Dictionary<(byte, uint), (MonsterHitMsg Hit, byte ReturnPeer, int Passes)> _routedHits = new();
        private readonly Queue<(byte, uint)> _routeOrder = new();
        private readonly HashSet<(byte, uint)> _ghostHits = new();
        private readonly Queue<(byte, uint)> _ghostHitOrder = new();
        private readonly HashSet<(byte, uint)> _pvpHits = new();
        private readonly Queue<(byte, uint)> _pvpHitOrder = new();
        private readonly UrgentRepeats _urgent = new();
        // Per sender and receiver, so limiting one far relay does not hold back another.
        private readonly Dictionary<(byte, byte), double> _farRelayAt = new();
        // Encounter subscriptions each guest has reported, keyed by peer id.
        private readonly Dictionary<byte, (Peer Peer, int Level, uint Subscription)> _encounterSubscriptions = new();
        private readonly NetWriter _encounterWriter = new(256);
        private readonly Dictionary<byte, (int Level, int Version)> _guardianDelivered = new();
        private readonly NetWriter _presentationWriter = new(256);
        private readonly HashSet<(byte, uint)> _pvpFinishers = new();
        private readonly Queue<(byte, uint)> _pvpFinisherOrder = new();
        private sealed class PendingReward
        {
            public int Connection;
            public byte[] Packet;
            public float RetryAt;
        }
        private readonly Dictionary<(int, string), PendingReward> _pendingRewards = new();
        private readonly List<(int, string)> _rewardRetries = new();
        public readonly SummonRegistry Summons = new();
        private readonly List<(byte, int)> _summonPeers = new();
        /// What each guest has asked to read. The peer is kept with it, so a
        /// stale entry from an earlier connection cannot answer for the
        /// current one.
        private readonly Dictionary<byte, (Peer Peer, WorldSubscribeMsg Message)> _worldSubscriptions = new();
        private readonly NetWriter _worldWriter = new(128);

        private static MonsterState[] CreateMonsterScratch()
        {
            var states = new MonsterState[16];
            for (int i = 0; i < states.Length; i++) states[i] = new MonsterState();
            return states;
        }

        /// This side's own incarnation, fresh each time the session is made.
        public uint LocalGeneration { get; private set; }

        private uint NextGeneration(byte id)
        {
            // 0 is reserved as never sent; counting past it wraps to a fresh value.
            uint next = _generations[id] + 1;
            _generations[id] = next;
            if (next == 0) _generations[id]++;
            return _generations[id];
        }

        /// Each player slot's own counter.
        private readonly uint[] _generations = new uint[16];

        public SessionRole Role { get; private set; }
        public SessionState State { get; private set; } = SessionState.Idle;
        /// What the last attempt came to, shown in the configuration screen.
        public string StatusText { get; private set; } = "Not in a session.";
        public byte LocalPeerId { get; private set; } = 255;
        private string _localName = "Player";

        /// The name shown next to the player's character. The host's own name
        /// seeds this when the session starts.
        /// Registers the name as it is set, so the log privacy filter knows it
        /// at once.
        public string LocalName
        {
            get => _localName;
            set { _localName = value; Util.LogPrivacy.RegisterName(value); }
        }
        /// This player's Steam identity, or 0 when the active transport or
        /// launch context has no verified Steam account.
        public ulong LocalSteamId { get; set; }
        private int _maxPlayers = 4;
        public int MaxPlayers
        {
            get => _maxPlayers;
            set => _maxPlayers = Math.Clamp(value, 2, 16);
        }
        public float ConfiguredEnemyHpPerExtraPlayer { get; set; } = 0.5f;
        public float EnemyHpPerExtraPlayer { get; private set; }
        public float ConfiguredBreakResistPerExtraPlayer { get; set; }
        public float ConfiguredBossHpPerExtraPlayer { get; set; } = 0.5f;
        public float BossHpPerExtraPlayer { get; private set; }
        public float BreakResistPerExtraPlayer { get; private set; }
        public bool ConfiguredAllowPvp { get; set; } = true;
        /// True once this run agreed to let players fight each other. PvP is
        /// fixed at host time, like the HP bonus, so a guest cannot turn it on
        /// mid-run.
        public bool PvpAllowed { get; private set; }
        /// The opt-in. PvP only happens when both sides set it and the run
        /// agreed to it.
        public bool LocalPvp { get; private set; }
        public event Action<bool> OnLocalPvpChanged;

        /// Returns false rather than silently ignoring the request when the
        /// run did not agree to PvP, so a caller can tell why the toggle did
        /// nothing and say so instead of behaving as if it had worked.
        public bool SetLocalPvp(bool on)
        {
            if (on && (!IsConnected || !PvpAllowed)) return false;
            if (LocalPvp == on) return true;
            LocalPvp = on;
            OnLocalPvpChanged?.Invoke(on);
            return true;
        }

        /// What the host has chosen for the run. It is set when the host
        /// starts and arrives with the welcome on a guest.
        public bool SyncWeakPoints { get; private set; }
        public bool ConfiguredSyncWeakPoints { get; set; }

        public PvpDamage PvpDamage { get; private set; } = PvpRules.DamageFor(PvpDamagePreset.Standard);
        public PvpDamage ConfiguredPvpDamage { get; set; } = PvpRules.DamageFor(PvpDamagePreset.Standard);

        /// The peer opted in and the run allows it. Used to decide whether
        /// hitting a player is worth sending at all.
        public bool PeerWantsPvp(Peer peer)
            => PvpAllowed && (peer?.LastState is { } s) && (s.Flags & PlayerFlags.PvpOptIn) != 0;

        /// Whether this player may fight the peer here. The rule itself lives
        /// in PvpRules, so a new place means one change.
        public bool CanFight(Peer peer, int localLevel)
            => IsConnected && PvpRules.CanFight(PvpAllowed, LocalPvp, localLevel, peer?.LastState);
        public INetTransport Transport => _transport;
        public float Now => (float)_clock.Elapsed.TotalSeconds;
        /// Round-trip time to the host, in ms. -1 when there is none, or none
        /// measured yet.
        public int HostRttMs
        {
            get
            {
                if (Role != SessionRole.Client || _hostConnId < 0) return -1;
                int t = _transport?.GetRttMs(_hostConnId) ?? -1;
                return t >= 0 ? t : (_hostRttSeconds > 0 ? (int)Math.Round(_hostRttSeconds * 1000f) : -1);
            }
        }
        public float HostRttSeconds => _hostRttSeconds;
        /// Share of the host's replies that went missing, as a percentage;
        /// 0 when this side is not a client.
        private readonly LossEstimator _hostLink = new();
        public int HostLossPercent
            => Role == SessionRole.Client ? (int)Math.Round(_hostLink.Percent) : 0;
        public bool IsActive => Role != SessionRole.None;
        public bool IsHost => Role == SessionRole.Host;
        public bool IsClient => Role == SessionRole.Client;
        public bool IsConnected => State == SessionState.Connected;
        public IReadOnlyList<Peer> Peers => _peerList;

        public Session(SteamBanList steamBans = null)
        {
            SteamBans = steamBans ?? new(null);
            _outgoingMonsters = new MonsterBatchBuilder(SendOutgoingMonsterBatch, 1100);
            _relayedMonsters = new MonsterBatchBuilder(SendRelayedMonsterBatch, 1100);
        }
        public event Action OnSessionStarted;
        public event Action<string> OnSessionEnded;
        public event Action<Peer> OnPeerJoined;
        public event Action<Peer> OnPeerLeft;
        /// True while Leave announces each departure, so whatever came of it
        /// is told once instead of once per player.
        public bool Ending { get; private set; }

        public event Action<Peer, PlayerStateMsg> OnPlayerState;
        public event Action<Peer, PlayerEquipMsg> OnPlayerEquip;
        public event Action<int, float, int, NetReader> OnMonsterBatch;
        public event Action<int, int, int, NetReader> OnMonsterOwner;
        public event Action<Peer, MonsterHitMsg> OnMonsterHit;
        public event Action<GhostHitMsg> OnGhostHit;
        public event Action<GhostHitResultMsg> OnGhostHitResult;
        public event Action<PvpHitMsg> OnPvpHit;
        public event Action<PvpResultMsg> OnPvpResult;
        public event Action<MonsterEventMsg> OnMonsterEvent;
        public event Action<MonsterFxMsg> OnMonsterFx;
        public event Action<BossProgressMsg> OnBossProgress;
        public event Action<PlayerFxMsg> OnPlayerFx;
        public event Action<PlayerProjectileMsg> OnPlayerProjectile;
        public event Action<PlayerWorldFxMsg> OnPlayerWorldFx;
        public event Action<PlayerWorldFxMoveMsg> OnPlayerWorldFxMove;
        public event Action<PlayerWorldFxLineMsg> OnPlayerWorldFxLine;
        public event Action<PlayerWorldFxAnimMsg> OnPlayerWorldFxAnim;
        public event Action<CutsceneVoteMsg> OnCutsceneVote;
        public event Action<RogueLayoutMsg> OnRogueLayout;
        public event Action<RogueTrialMsg> OnRogueTrial;
        public event Action<RogueStageMsg> OnRogueStage;
        public event Action<RoomClearMsg> OnRoomClear;
        public event Action<RogueRunMsg> OnRogueRun;
        /// A peer's game build differs from ours.
        public event Action<string, string> OnGameBuildMismatch;
        public static string LocalGameBuild = "";
        public static bool BuildsDiffer(string theirs, string ours)
            => !string.IsNullOrEmpty(theirs) && !string.IsNullOrEmpty(ours)
               && !theirs.Contains('?') && !ours.Contains('?')
               && !string.Equals(theirs, ours, StringComparison.Ordinal);
        public event Action<SceneResetMsg> OnSceneReset;
        public event Action<BossRewardMsg> OnBossReward;
        public event Action<PartyLifeMsg> OnPartyLife;
        public event Action OnJoinedAsClient;
        public event Action<Peer, string> OnChat;

        public Peer GetPeer(byte id) => _peers.TryGetValue(id, out var p) ? p : null;

        public void LogNetworkDiagnostics() => Diagnostics.LogReport(DiagnosticNow);

        /// Starts hosting through the installed transport.
        public bool Host(INetTransport transport, int port)
        {
            Leave("restart");
            Diagnostics.Reset(DiagnosticNow);
            if (transport is ISteamIdentityTransport steam)
            {
                if (!SteamBans.Reload())
                {
                    State = SessionState.Failed;
                    StatusText = "Couldn't read the bans file in BepInEx/config. Fix or delete it to host.";
                    Util.Log.Error("[Session] " + StatusText + " " + SteamBans.LoadError);
                    return false;
                }
                steam.IsSteamIdBlocked = SteamBans.Contains;
            }
            _transport = transport;
            Subscribe();
            // One connection beyond the party, so the session itself can tell a newcomer it is full.
            if (!_transport.StartHost(port, MaxPlayers))
            {
                Unsubscribe();
                _transport = null;
                State = SessionState.Failed;
                StatusText = transport is SteamP2PTransport
                    ? "Couldn't host over Steam. Check that Steam is running and you're signed in."
                    : SessionText.HostPortBusy(port);
                return false;
            }
            Role = SessionRole.Host;
            Locked = false;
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
            LocalPeerId = 0;
            LocalGeneration = NextGeneration(LocalPeerId);
            StatusText = transport is SteamP2PTransport
                ? "Hosting over Steam. Friends can join from Steam. Others need your join code (click it to copy)."
                : SessionText.HostingDirect(transport.LocalEndpointDescription, port);
            Util.Log.Msg($"[Session] Hosting ({transport.Name})");
            OnSessionStarted?.Invoke();
            return true;
        }

        /// Connects to a process through the installed transport.
        public bool Join(INetTransport transport, string address, int defaultPort)
        {
            Leave("restart");
            Diagnostics.Reset(DiagnosticNow);
            AllowAutoJoinRetry = true;
            _transport = transport;
            Role = SessionRole.Client;
            State = SessionState.Connecting;
            _connectStartedAt = Now;
            _slowJoinNoticeShown = false;
            _waitingForHost = false;
            StatusText = "Connecting...";
            Subscribe();
            bool connectStarted = _transport.Connect(address, defaultPort);
            if (!connectStarted)
            {
                Unsubscribe();
                _transport = null;
                _hostConnId = -1;
                Role = SessionRole.None;
                State = SessionState.Failed;
                StatusText = transport is SteamP2PTransport
                    ? "Couldn't start the Steam connection. Check that Steam is running and you're signed in."
                    : "Couldn't read that address. Use address:port, for example 192.168.1.5:7777.";
                return false;
            }
            Util.Log.Msg("[Session] " + StatusText);
            OnSessionStarted?.Invoke();
            return true;
        }

        public void Leave(string reason = "left")
        {
            if (Role == SessionRole.None && _transport == null) return;
            bool wasActive = Role != SessionRole.None;
            if (Diagnostics.Connections.Count > 0) Diagnostics.LogReport(DiagnosticNow);
            Ending = true;
            try
            {
                foreach (var peer in _peerList.ToArray()) RemovePeer(peer, reason);
            }
            finally
            {
                Ending = false;
            }
            Unsubscribe();
            try { _transport?.Stop(); } catch { }
            _transport = null;
            _hostConnId = -1;
            _pendingHandshakes.Clear();
            _joinRequests.Clear();
            _waitingForHost = false;
            _closingConnections.Clear();
            Conditioner.Clear();
            _monsterGate.Clear();
            _routedHits.Clear(); _routeOrder.Clear(); _ghostHits.Clear(); _urgent.Clear(); _ghostHitOrder.Clear(); _pvpHits.Clear(); _pvpHitOrder.Clear(); _bossRewards.Clear();
            _pendingRewards.Clear();
            _worldSubscriptions.Clear();
            _encounterSubscriptions.Clear();
            Summons.Clear();
            ClearGuardianFight();
            Role = SessionRole.None;
            EnemyHpPerExtraPlayer = 0;
            BossHpPerExtraPlayer = 0;
            BreakResistPerExtraPlayer = 0;
            PvpAllowed = false;
            SyncWeakPoints = false;
            if (LocalPvp) { LocalPvp = false; OnLocalPvpChanged?.Invoke(false); }
            State = SessionState.Idle;
            LocalPeerId = 255;
            LocalGeneration = 0;
            StatusText = "Not in a session.";
            if (wasActive)
            {
                Util.Log.Msg($"[Session] Session ended ({reason})");
                OnSessionEnded?.Invoke(reason);
            }
        }

        private void Subscribe()
        {
            _transport.Connected += OnTransportConnected;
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

        /// Called from the Unity tick.
        public void Poll()
        {
            if (_transport == null) return;
            double receivedAt = DiagnosticNow;
            try { _transport.Poll(); } catch (Exception e) { Util.Log.Error("[Session] transport poll", e); }
            Diagnostics.ObservePoll(receivedAt, DiagnosticNow);
            if (_transport == null) return;
            if (Conditioner.Holding > 0)
            {
                _drainingConditioner = true;
                try { Conditioner.Drain(DiagnosticNow, OnTransportReceived); }
                finally { _drainingConditioner = false; }
                if (_transport == null) return;
            }
            float now = Now;
            // Repeats of urgent packets go out unreliably.
            _urgent.Tick(DiagnosticNow, _sendSpare ??= (conn, data, len) => SendPacket(conn, data, len, false));
            RetryRewards(now);
            TickSummons(now);
            TickGuardians(now);
            if (Role == SessionRole.Host && _closingConnections.Count > 0)
            {
                _tmpIds.Clear();
                foreach (var kv in _closingConnections)
                    if (now >= kv.Value) _tmpIds.Add(kv.Key);
                foreach (int id in _tmpIds)
                { _closingConnections[id] = float.PositiveInfinity; _transport.Disconnect(id); }
            }

            bool viaSteam = _transport is SteamP2PTransport;
            // Say once when a join over Steam has taken long and what to expect,
            // so the wait is not mistaken for the mod having stopped responding.
            if (Role == SessionRole.Client && State == SessionState.Connecting
                && viaSteam && !_slowJoinNoticeShown && now - _connectStartedAt > SteamSlowJoinNotice)
            {
                _slowJoinNoticeShown = true;
                StatusText = "Still connecting through Steam. This can take up to a minute between different networks.";
                Util.Log.Msg("[Session] join over Steam still waiting for the host after "
                             + SteamSlowJoinNotice.ToString() + " s");
            }
            if (Role == SessionRole.Client && State == SessionState.Connecting)
            {
                float limit = _waitingForHost ? ApprovalWaitTimeout : viaSteam ? SteamHandshakeTimeout : HandshakeTimeout;
                if (now - _connectStartedAt > limit)
                {
                    int steamError = 0;
                    try
                    {
                        if (_hostConnId >= 0 && _transport is ITransportDiagnostics diagnostics
                            && diagnostics.TryGetPeerStatus(_hostConnId, out var status))
                        {
                            steamError = status.SessionError;
                            Util.Log.Warn($"[Session] Join timed out over {_transport.Name}: active={status.Active} connecting={status.Connecting} relay={status.UsingRelay} queued={status.QueuedPackets} p2pError={status.SessionError}");
                        }
                        else Util.Log.Warn($"[Session] Join timed out over {_transport?.Name}: the host never answered");
                    } catch { }
                    Leave("connection timed out");
                    State = SessionState.Failed;
                    StatusText = SessionText.NoAnswer(viaSteam, steamError);
                }
            }
            // A waiting newcomer is reminded every few seconds that the wait goes on.
            if (now >= _nextApprovalKeepalive)
            {
                _nextApprovalKeepalive = now + ApprovalKeepalive;
                if (Role == SessionRole.Host)
                {
                    foreach (var r in _joinRequests) SendJoinWaiting(r.ConnectionId);
                }
                else if (Role == SessionRole.Client && State == SessionState.Connecting
                         && _waitingForHost && _hostConnId >= 0)
                {
                    SendJoinWaiting(_hostConnId);
                }
            }
            // A newcomer the host never answers is refused rather than left open.
            for (int i = _joinRequests.Count - 1; i >= 0; i--)
            {
                if (now - _joinRequests[i].Since <= ApprovalTimeout) continue;
                var r = _joinRequests[i]; _joinRequests.RemoveAt(i);
                Util.Log.Msg("[Session] a join request went unanswered");
                RejectSoon(r.ConnectionId, "the host didn't answer your request to join");
            }

            if (Role == SessionRole.Host && _pendingHandshakes.Count > 0)
            {
                _tmpIds.Clear();
                foreach (var kv in _pendingHandshakes)
                    if (now - kv.Value > HandshakeTimeout) _tmpIds.Add(kv.Key);
                foreach (int id in _tmpIds)
                {
                    Util.Log.Warn($"[Session] Handshake timeout for connection {id}");
                    _pendingHandshakes.Remove(id);
                    _transport.Disconnect(id);
                }
            }

            if (Role == SessionRole.Client && State == SessionState.Connected
                && now - _lastPingSent >= PingInterval)
            {
                _lastPingSent = now - _lastPingSent < 0.5f ? _lastPingSent + PingInterval : now;
                _writer.Reset();
                int rtt = HostRttMs;
                new PingMsg { SendTime = now, RttMs = (ushort)Math.Clamp(rtt, 0, 9999) }.Write(_writer);
                SendToHost(_writer, reliable: false);
            }

            // Refresh everyone's RTT. The host measures each client directly;
            // the client takes the rest from the table below.
            foreach (var peer in _peerList)
            {
                if (peer.ConnectionId < 0) continue;
                if (peer.ConnectionId == _hostConnId)
                {
                    // This client's own link to the host, which is the number
                    // everyone else reads for it once the host relays the table.
                    peer.RttMs = HostRttMs;
                }
                else
                {
                    int rtt = _transport?.GetRttMs(peer.ConnectionId) ?? -1;
                    peer.RttMs = rtt > 0 ? rtt : peer.ReportedRttMs;
                }
            }

            if (Role == SessionRole.Host && _peerList.Count >= 2 && now - _lastPingTableSent > 2.0f)
            {
                _lastPingTableSent = now;
                var table = new PingTableMsg();
                foreach (var peer in _peerList)
                    if (peer.HandshakeDone) table.Add(peer.Id, peer.RttMs);
                if (table.Count > 0)
                {
                    _writer.Reset();
                    table.Write(_writer);
                    foreach (var peer in _peerList)
                        if (peer.HandshakeDone && peer.ConnectionId >= 0)
                            SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, false);
                }
            }
            Diagnostics.Tick(DiagnosticNow, _transport, Role == SessionRole.Client ? _hostConnId : -1, HostRttMs);
        }

        private void OnTransportConnected(int connId)
        {
            Diagnostics.RemoveConnection(connId);
            Diagnostics.Connection(connId).LogicalPeer = Role == SessionRole.Client ? 0 : -1;
            if (Role == SessionRole.Client)
            {
                _hostConnId = connId;
                StatusText = "Connected. Joining...";
                _writer.Reset();
                new HelloMsg { Version = 48, Name = LocalName, SteamId = LocalSteamId, GameBuild = LocalGameBuild }.Write(_writer);
                SendToHost(_writer, reliable: true);
            }
            else if (Role == SessionRole.Host)
            {
                _pendingHandshakes[connId] = Now;
            }
        }

        private void OnTransportDisconnected(int connId, string reason)
        {
            Conditioner.ForgetConnection(connId);
            _urgent.Forget(connId);
            RemovePendingRewards(connId);
            if (Diagnostics.Connections.Count > 0) Diagnostics.LogReport(DiagnosticNow);
            Diagnostics.RemoveConnection(connId);
            if (Role == SessionRole.Client)
            {
                if (connId == _hostConnId)
                {
                    if (IsConnected) AllowAutoJoinRetry = false;
                    Leave("disconnected: " + reason);
                    State = SessionState.Failed;
                    StatusText = SessionText.EndedNotice("disconnected: " + reason, false);
                }
            }
            else if (Role == SessionRole.Host)
            {
                _closingConnections.Remove(connId);
                _pendingHandshakes.Remove(connId);
                if (FindRequest(connId) is { } asked) _joinRequests.Remove(asked);
                if (_peersByConn.TryGetValue(connId, out var peer))
                {
                    RemovePeer(peer, reason);
                    _writer.Reset();
                    new PeerLeftMsg { PeerId = peer.Id, Generation = peer.Generation }.Write(_writer);
                    BroadcastToClients(_writer, reliable: true, exceptConn: -1);
                }
            }
        }

        private void OnTransportReceived(int connId, byte[] data, int len, bool? reliable)
        {
            if (_closingConnections.ContainsKey(connId)) return;
            if (len < 1) return;
            if (!_drainingConditioner && Conditioner.Offer(DiagnosticNow, connId, data, len, reliable)) return;
            Diagnostics.Received(connId, data[0], len, reliable, DiagnosticNow);
            _reader.Reset(data, 0, len);
            var id = (MsgId)_reader.Byte();
            try
            {
                if (Role == SessionRole.Host) HandleAsHost(connId, id, data, len, reliable);
                else if (Role == SessionRole.Client) HandleAsClient(connId, id, data, len, reliable);
            }
            catch (Exception ex)
            {
                bool malformed = ex is FormatException;
                if (Diagnostics.ReceiveError(connId, (byte)id, reliable, malformed, DiagnosticNow))
                    Util.Log.Error($"[Session] handling {id} from conn {connId} (receive errors rate-limited; see [Net types])", ex);
            }
        }

        private void HandleAsHost(int connId, MsgId id, byte[] raw, int len, bool? receivedReliable)
        {
            _peersByConn.TryGetValue(connId, out var from);

            if (id == MsgId.Hello)
            {
                if (from == null && !_pendingHandshakes.ContainsKey(connId)) return;
                ulong connectionSteamId = 0;
                if (_transport is ISteamIdentityTransport steam)
                {
                    connectionSteamId = steam.GetSteamId(connId);
                    if (connectionSteamId == 0 || SteamBans.Contains(connectionSteamId))
                    {
                        Reject(connId, connectionSteamId == 0
                            ? "your Steam account could not be verified" : "Banned by host");
                        return;
                    }
                }
                var hello = HelloMsg.Read(_reader);
                _pendingHandshakes.Remove(connId);
                if (from != null) return;

                if (hello.Version != 48)
                {
                    Reject(connId, $"the host has a different version of the mod (protocol 48, yours {hello.Version})");
                    return;
                }
                if (_peers.Count + 1 >= MaxPlayers)
                {
                    Reject(connId, "the session is full");
                    return;
                }
                if (Locked)
                {
                    RejectSoon(connId, "the host locked the game");
                    return;
                }
                if (NeedsApproval?.Invoke(connectionSteamId) == true)
                {
                    // Re-checked: the transport repeats the message until it is
                    // answered, and a second copy must not ask twice.
                    if (FindRequest(connId) != null) return;
                    var request = new JoinRequest
                    {
                        ConnectionId = connId,
                        SteamId = connectionSteamId,
                        Since = Now,
                        Hello = hello,
                        Name = string.IsNullOrWhiteSpace(hello.Name) ? "Player" : hello.Name
                    };
                    _joinRequests.Add(request);
                    SendJoinWaiting(connId, reliable: true);
                    Util.Log.Msg("[Session] a join request is waiting for the host's answer");
                    OnJoinRequest?.Invoke(request);
                    return;
                }
                AcceptJoin(connId, hello, connectionSteamId);
                return;
            }

            if (from == null) return;
            HandleHostMessage(connId, from, id, raw, len, receivedReliable);
        }

        /// Tells a waiting newcomer that someone has been asked, so it keeps
        /// waiting instead of trying again or giving up.
        private void SendJoinWaiting(int connId, bool reliable = false)
        {
            _writer.Reset();
            _writer.Byte((byte)MsgId.JoinWaiting);
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: reliable);
        }

        private JoinRequest FindRequest(int connId)
        {
            foreach (var r in _joinRequests) if (r.ConnectionId == connId) return r;
            return null;
        }

        /// The host's answer to a request left waiting. Declining names the
        /// refusal rather than leaving it to time out.
        public bool AnswerJoin(JoinRequest request, bool accept)
        {
            if (!IsHost || request == null || !_joinRequests.Remove(request)) return false;
            if (!accept) { RejectSoon(request.ConnectionId, "the host declined your request to join"); return true; }
            if (_peers.Count + 1 >= MaxPlayers) { Reject(request.ConnectionId, "the session is full"); return true; }
            AcceptJoin(request.ConnectionId, request.Hello, request.SteamId);
            return true;
        }

        private void AcceptJoin(int connId, HelloMsg hello, ulong verifiedSteamId)
        {

            byte id = AllocatePeerId();
            if (id == 255) { Reject(connId, "no player slot is free"); return; }

            var peer = new Peer { Id = id, Generation = NextGeneration(id), Name = string.IsNullOrWhiteSpace(hello.Name) ? $"Player{id}" : hello.Name, SteamId = verifiedSteamId, ConnectionId = connId, HandshakeDone = true, ConnectedAt = Now };

            var welcome = new WelcomeMsg
            {
                YourPeerId = id,
                YourGeneration = peer.Generation,
                HostName = LocalName,
                EnemyHpPerExtraPlayer = EnemyHpPerExtraPlayer,
                BossHpPerExtraPlayer = BossHpPerExtraPlayer,
                BreakResistPerExtraPlayer = BreakResistPerExtraPlayer,
                PvpAllowed = PvpAllowed,
                PvpWeaponDamage = PvpDamage.Weapons,
                PvpSpellDamage = PvpDamage.Spells,
                Peers = new List<PeerInfo>(),
                GameBuild = LocalGameBuild,
                SyncWeakPoints = SyncWeakPoints
            };
            welcome.Peers.Add(new PeerInfo { PeerId = LocalPeerId, Generation = LocalGeneration, Name = LocalName, SteamId = LocalSteamId });
            foreach (var p in _peerList)
                welcome.Peers.Add(new PeerInfo { PeerId = p.Id, Generation = p.Generation, Name = p.Name, SteamId = p.SteamId });

            _writer.Reset();
            welcome.Write(_writer);
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);

            _writer.Reset();
            new PeerJoinedMsg { Peer = new PeerInfo { PeerId = id, Generation = peer.Generation, Name = peer.Name, SteamId = peer.SteamId } }.Write(_writer);
            BroadcastToClients(_writer, reliable: true, exceptConn: connId);

            AddPeer(peer);
            Util.Log.Msg($"[Session] peer {id} joined ({_transport.DescribeConnection(connId)})");
            // The welcome above already went out; this only says, so the
            // mismatch is visible to the host who is running the session.
            if (BuildsDiffer(hello.GameBuild, LocalGameBuild))
            {
                Util.Log.Warn($"[Session] peer {id} runs a different game build ({hello.GameBuild}) from this host ({LocalGameBuild}). "
                             + "Effects that travel by the game's own asset keys may not appear for one of you; update both games.");
                OnGameBuildMismatch?.Invoke(hello.GameBuild, LocalGameBuild);
            }
        }

        private void HandleHostMessage(int connId, Peer from, MsgId id, byte[] raw, int len,
            bool? receivedReliable)
        {
            switch (id)
            {
                case MsgId.PlayerState:
                    {
                        _stateScratch.ReadInto(_reader);
                        if (_reader.Remaining != 0) throw new FormatException("Trailing bytes in player state");
                        if (_stateScratch.PeerId != from.Id)
                        {
                            _stateScratch.PeerId = from.Id;
                            raw[1] = from.Id;
                        }
                        if (StorePlayerState(from, _stateScratch))
                        {
                            RelayPlayerState(raw, len, connId, from.Id, _stateScratch.ReportedLevelId);
                            OnPlayerState?.Invoke(from, from.LastState);
                        }
                        break;
                    }
                case MsgId.PlayerEquip:
                    {
                        var msg = PlayerEquipMsg.Read(_reader);
                        msg.PeerId = from.Id;
                        raw[1] = from.Id;
                        from.Equip = msg;
                        from.HasEquip = true;
                        if (!string.IsNullOrWhiteSpace(msg.Name))
                        {
                            Util.LogPrivacy.RegisterName(msg.Name);
                            from.Name = msg.Name;
                        }
                        RelayToOtherClients(raw, len, connId, reliable: true);
                        OnPlayerEquip?.Invoke(from, msg);
                        break;
                    }
                case MsgId.PlayerFx:
                    {
                        var msg = PlayerFxMsg.Read(_reader);
                        if (receivedReliable != false && from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            // Relayed reliably, since an effect is a one-off event.
                            RelayToOtherClients(raw, len, connId, reliable: true);
                            OnPlayerFx?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.PlayerProjectile:
                    {
                        var msg = PlayerProjectileMsg.Read(_reader);
                        if (receivedReliable != false && from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            RelayToOtherClients(raw, len, connId, reliable: true);
                            OnPlayerProjectile?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.PlayerWorldFx:
                    {
                        var msg = PlayerWorldFxMsg.Read(_reader);
                        if (receivedReliable != false && from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            RelayToOtherClients(raw, len, connId, reliable: true);
                            OnPlayerWorldFx?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.PlayerWorldFxMove:
                    {
                        var msg = PlayerWorldFxMoveMsg.Read(_reader);
                        if (from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            RelayToOtherClients(raw, len, connId, reliable: false);
                            OnPlayerWorldFxMove?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.PlayerWorldFxLine:
                    {
                        var msg = PlayerWorldFxLineMsg.Read(_reader);
                        if (from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            RelayToOtherClients(raw, len, connId, reliable: false);
                            OnPlayerWorldFxLine?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.PlayerWorldFxAnim:
                    {
                        var msg = PlayerWorldFxAnimMsg.Read(_reader);
                        if (receivedReliable != false && from.LastState != null && from.LastState.LevelId == msg.LevelId && msg.IsValid)
                        {
                            msg.PeerId = from.Id;
                            raw[1] = from.Id;
                            RelayToOtherClients(raw, len, connId, reliable: true);
                            OnPlayerWorldFxAnim?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.CutsceneVote:
                    {
                        var msg = CutsceneVoteMsg.Read(_reader);
                        // A guest's vote goes to the host alone; relaying it to the
                        // guests who did not send it would loop the same vote forever.
                        if (receivedReliable != false && from.LastState != null
                            && from.LastState.LevelId == msg.LevelId && msg.IsValid
                            && CutsceneVoteMsg.FromClient(msg.Kind))
                        {
                            msg.PeerId = from.Id;
                            OnCutsceneVote?.Invoke(msg);
                        }
                        break;

                    }
                case MsgId.MonsterBatch:
                    HandleMonsterBatch(from, receivedReliable);
                    break;
                case MsgId.MonsterHit:
                    {
                        var hit = MonsterHitMsg.Read(_reader);
                        hit.AttackerPeerId = from.Id;
                        hit.Spare = receivedReliable == false;
                        OnMonsterHit?.Invoke(from, hit);
                        break;
                    }
                case MsgId.MonsterHitReturn:
                    {
                        byte attacker = _reader.Byte();
                        uint hitId = _reader.UInt();
                        // The return is accepted only from the process that owns the
                        // current route for that attacker and hit.
                        if (_routedHits.TryGetValue((attacker, hitId), out var route)
                            && route.ReturnPeer == from.Id && route.Passes < 4)
                            OnMonsterHit?.Invoke(HitAttacker(attacker), route.Hit);
                        break;
                    }
                case MsgId.GhostHit:
                    {
                        var hit = GhostHitMsg.Read(_reader);
                        if (from.LastState != null && from.LastState.LevelId == hit.LevelId && Now - from.LastStateReceivedAt < 5f)
                        {
                            hit.SimulatorPeerId = from.Id;
                            if (hit.VictimPeerId != from.Id && CanAcceptMonsterState?.Invoke(hit.LevelId, hit.AuthorityRevision, from.Id, hit.InstanceId) == true)
                                RouteGhostHit(hit, receivedReliable == false);
                        }
                        break;
                    }
                case MsgId.PvpHit:
                    {
                        var hit = PvpHitMsg.Read(_reader);
                        if (from.LastState != null && from.LastState.LevelId == hit.LevelId
                            && Now - from.LastStateReceivedAt < 5f)
                        {
                            hit.AttackerPeerId = from.Id;
                            if (hit.VictimPeerId != from.Id && PeerWantsPvp(from))
                                RoutePvpHit(hit);
                        }
                        break;
                    }
                case MsgId.PvpResult:
                    {
                        var result = PvpResultMsg.Read(_reader);
                        // Only the victim's process reports the result, so it is
                        // routed back to the attacker.
                        if (receivedReliable != false)
                        {
                            result.VictimPeerId = from.Id;
                            if (result.AttackerPeerId != from.Id)
                                RoutePvpResult(result);
                        }
                        break;
                    }
                case MsgId.GhostHitResult:
                    {
                        var r = GhostHitResultMsg.Read(_reader);
                        r.VictimPeerId = from.Id;
                        if (r.SimulatorPeerId != from.Id
                            && CanAcceptMonsterState?.Invoke(r.LevelId, r.AuthorityRevision, r.SimulatorPeerId, r.InstanceId) == true)
                            RouteGhostHitResult(r, receivedReliable == false);
                        break;
                    }
                case MsgId.MonsterFx:
                    {
                        var fx = MonsterFxMsg.Read(_reader);
                        if (receivedReliable != false && from.LastState != null && from.LastState.LevelId == fx.LevelId && fx.IsValid)
                        {
                            fx.SimulatorPeerId = from.Id;
                            if (CanAcceptMonsterState?.Invoke(fx.LevelId, fx.AuthorityRevision, from.Id, fx.InstanceId) == true)
                            { RelayMonsterFx(fx, from.ConnectionId); OnMonsterFx?.Invoke(fx); }
                        }
                        break;
                    }
                case MsgId.BossProgress:
                    {
                        var progress = BossProgressMsg.Read(_reader);
                        if (receivedReliable != false
                            && from.LastState != null
                            && from.LastState.LevelId == progress.LevelId
                            && !progress.IsEmpty)
                        {
                            RelayBossProgress(progress, from.ConnectionId);
                            OnBossProgress?.Invoke(progress);
                        }
                        break;
                    }
                case MsgId.RogueLayout:
                    {
                        var layout = RogueLayoutMsg.Read(_reader);
                        if (receivedReliable != false && !layout.IsEmpty)
                        {
                            RelayRogueLayout(layout, from.ConnectionId);
                            OnRogueLayout?.Invoke(layout);
                        }
                        break;
                    }
                case MsgId.RogueTrial:
                    {
                        var trial = RogueTrialMsg.Read(_reader);
                        if (receivedReliable != false && !trial.IsEmpty && !IsApart(from))
                        {
                            RelayRogueTrial(trial, from.ConnectionId);
                            OnRogueTrial?.Invoke(trial);
                        }
                        break;
                    }
                case MsgId.RogueStage:
                    {
                        var stage = RogueStageMsg.Read(_reader);
                        if (receivedReliable != false && !IsApart(from))
                        {
                            RelayRogueStage(stage, from.ConnectionId);
                            OnRogueStage?.Invoke(stage);
                        }
                        break;
                    }
                case MsgId.RoomClear:
                    {
                        var clear = RoomClearMsg.Read(_reader);
                        if (receivedReliable != false && clear.IsValid && !IsApart(from))
                        {
                            RelayRoomClear(clear, from.ConnectionId);
                            OnRoomClear?.Invoke(clear);
                        }
                        break;
                    }
                case MsgId.SummonSpawn:
                    ReceiveSummonFromClient(from, receivedReliable);
                    break;
                case MsgId.GuardianFight:
                    ReceiveGuardianFromClient(from);
                    break;
                case MsgId.WeakPointHit:
                    ReceiveWeakPointHitFromClient(from, receivedReliable);
                    break;
                case MsgId.WeakPointState:
                    ReceiveWeakPointStateFromClient(from, receivedReliable);
                    break;
                case MsgId.Marker:
                    ReceiveMarkerFromClient(from, receivedReliable);
                    break;
                case MsgId.AbilityProc:
                    ReceiveAbilityProcFromClient(from, receivedReliable);
                    break;
                case MsgId.PhotoPose:
                    ReceivePhotoPoseFromClient(from, receivedReliable);
                    break;
                case MsgId.PvpFinisher:
                    ReceivePvpFinisherFromClient(from, receivedReliable);
                    break;
                case MsgId.PvpBroken:
                    ReceivePvpBrokenFromClient(from, receivedReliable);
                    break;
                case MsgId.AllySpell:
                    ReceiveAllySpellFromClient(from, receivedReliable);
                    break;
                case MsgId.BossShow:
                    ReceiveBossShowFromClient(from, receivedReliable);
                    break;
                case MsgId.RogueRun:
                    RogueRunMsg.Read(_reader);
                    break;
                case MsgId.WorldSubscribe:
                    ReceiveWorldSubscribe(from, receivedReliable);
                    break;
                case MsgId.EncounterReport:
                    ReceiveEncounterReport(from, receivedReliable);
                    break;
                case MsgId.WorldRequest:
                    ReceiveWorldRequest(from, receivedReliable);
                    break;
                case MsgId.PartyLife:
                    {
                        var msg = PartyLifeMsg.Read(_reader);
                        if (receivedReliable != false && msg.IsReport && from.LastState != null && msg.LevelId == from.LastState.LevelId)
                        {
                            msg.PeerId = from.Id;
                            OnPartyLife?.Invoke(msg);
                        }
                        break;
                    }
                case MsgId.BossReward:
                    {
                        var reward = BossRewardMsg.Read(_reader);
                        // Rewards are level-local: a guest's report counts only when
                        // its latest state is fresh and on that same level. An
                        // encounter epoch on a guest's own report is refused.
                        if (receivedReliable != false && reward.EncounterEpoch == 0
                            && from.LastState != null
                            && Now - from.LastStateReceivedAt < 5f
                            && reward.LevelId == from.LastState.LevelId && _bossRewards.Add(reward.Key))
                        {
                            var rewardPacket = new byte[len];
                            Array.Copy(raw, rewardPacket, len);
                            QueueRewardForRecipients(reward.Key, rewardPacket, connId);
                            OnBossReward?.Invoke(reward);
                        }
                        break;
                    }
                case MsgId.Chat:
                    {
                        var msg = ChatMsg.Read(_reader);
                        msg.PeerId = from.Id;
                        raw[1] = from.Id;
                        RelayToOtherClients(raw, len, connId, reliable: true);
                        OnChat?.Invoke(from, msg.Text);
                        break;
                    }
                case MsgId.Ping:
                    {
                        var ping = PingMsg.Read(_reader);
                        if (ping.RttMs > 0 && ping.RttMs <= 9999) from.ReportedRttMs = ping.RttMs;
                        from.Link.Arrived(ping.SendTime, Now);
                        _writer.Reset();
                        ping.Write(_writer, isPong: true);
                        SendPacket(connId, _writer.Buffer, _writer.Length, reliable: false);
                        break;
                    }
                default:
                    Util.Log.Debug($"[Session] host ignoring {id} from {from}");
                    break;
            }
        }

        private void RejectSoon(int connId, string reason)
        {
            Util.Log.Warn($"[Session] Rejecting connection {connId}: {reason}");
            _closingConnections[connId] = Now + 0.5f;
            _writer.Reset();
            new RejectMsg { Reason = reason }.Write(_writer);
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);
        }

        private void Reject(int connId, string reason)
        {
            Util.Log.Warn($"[Session] Rejecting connection {connId}: {reason}");
            _writer.Reset();
            new RejectMsg { Reason = reason }.Write(_writer);
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);
            // Closed half a second later, as RejectSoon and Kick do: closing at once drops the
            // reason still queued, and the newcomer never learns why.
            _closingConnections[connId] = Now + 0.5f;
        }

        /// Whether the host may remove this peer.
        public bool CanKick(Peer peer)
            => IsHost && peer != null && peer.Id != LocalPeerId && peer.ConnectionId >= 0 && ReferenceEquals(GetPeer(peer.Id), peer);

        public bool CanBan(Peer peer)
            => CanKick(peer) && _transport is ISteamIdentityTransport steam && steam.GetSteamId(peer.ConnectionId) != 0;

        public bool Kick(Peer peer, bool ban = false)
        {
            if (!CanKick(peer) || (ban && !CanBan(peer))) return false;
            if (ban) SteamBans.Ban(((ISteamIdentityTransport)_transport).GetSteamId(peer.ConnectionId), peer.Name);
            string reason = ban ? "Banned by host" : "Kicked by host";
            int connId = peer.ConnectionId;
            _closingConnections[connId] = Now + 0.5f; _pendingHandshakes.Remove(connId);
            _writer.Reset(); new RejectMsg { Reason = reason }.Write(_writer);
            SendPacket(connId, _writer.Buffer, _writer.Length, reliable: true);
            RemovePeer(peer, reason);
            // Tell the others now, without waiting for the removed client's
            // departure.
            _writer.Reset(); new PeerLeftMsg { PeerId = peer.Id, Generation = peer.Generation }.Write(_writer);
            BroadcastToClients(_writer, reliable: true, exceptConn: -1);
            return true;
        }

        /// Removes a Steam id from the ban list.
        public bool Unban(ulong steamId) => !IsClient && SteamBans.Unban(steamId);

        private byte AllocatePeerId()
        {
            // Slot 0 is the host.
            for (byte i = 1; i < 16; i++)
                if (!_peers.ContainsKey(i)) return i;
            return 255;
        }

        private void HandleAsClient(int connId, MsgId id, byte[] raw, int len, bool? reliable)
        {
            // Only ever talk to the host.
            if (connId != _hostConnId) return;
            if (!IsConnected && id != MsgId.Welcome && id != MsgId.Reject && id != MsgId.JoinWaiting) return;

            switch (id)
            {
                case MsgId.Welcome:
                    {
                        if (State != SessionState.Connecting) break;
                        var welcome = WelcomeMsg.Read(_reader);
                        EnemyHpPerExtraPlayer = welcome.EnemyHpPerExtraPlayer;
                        BossHpPerExtraPlayer = welcome.BossHpPerExtraPlayer;
                        BreakResistPerExtraPlayer = welcome.BreakResistPerExtraPlayer;
                        PvpAllowed = welcome.PvpAllowed;
                        SyncWeakPoints = welcome.SyncWeakPoints;
                        PvpDamage = new PvpDamage(welcome.PvpWeaponDamage, welcome.PvpSpellDamage);
                        LocalPvp = false;
                        LocalPeerId = welcome.YourPeerId;
                        LocalGeneration = welcome.YourGeneration;
                        State = SessionState.Connected;
                        Util.LogPrivacy.RegisterName(welcome.HostName);
                        StatusText = "Connected to " + welcome.HostName;
                        Util.Log.Msg($"[Session] Connected to the host as peer {welcome.YourPeerId}");
                        if (BuildsDiffer(welcome.GameBuild, LocalGameBuild))
                        {
                            Util.Log.Warn($"[Session] the host runs a different game build ({welcome.GameBuild}) from this game ({LocalGameBuild}). "
                                         + "Effects that travel by the game's own asset keys may not appear for one of you; update both games.");
                            OnGameBuildMismatch?.Invoke(welcome.GameBuild, LocalGameBuild);
                        }
                        foreach (var info in welcome.Peers)
                        {
                            if (info.PeerId == LocalPeerId) continue;
                            AddPeer(new Peer { Id = info.PeerId, Generation = info.Generation, Name = info.Name, SteamId = info.SteamId, HandshakeDone = true, ConnectedAt = Now });
                        }
                        OnJoinedAsClient?.Invoke();
                        break;
                    }
                case MsgId.JoinWaiting:
                    // Being asked to wait for the host's approval.
                    if (State == SessionState.Connecting && !_waitingForHost)
                    {
                        _waitingForHost = true;
                        _connectStartedAt = Now;       // the wait has its own clock now
                        _slowJoinNoticeShown = true;   // the wait states itself, not the join
                        StatusText = "Waiting for the host to let you in.";
                        Util.Log.Msg("[Session] the host was asked to let this player in");
                    }
                    break;
                case MsgId.Reject:
                    {
                        var rej = RejectMsg.Read(_reader);
                        AllowAutoJoinRetry = false;
                        Util.Log.Error("[Session] Join rejected: " + rej.Reason);
                        Leave("rejected: " + rej.Reason);
                        State = SessionState.Failed;
                        StatusText = SessionText.Refusal(rej.Reason);
                        break;
                    }
                case MsgId.PeerJoined:
                    {
                        var joined = PeerJoinedMsg.Read(_reader);
                        if (joined.Peer.PeerId != LocalPeerId && joined.Peer.PeerId != 0
                            && joined.Peer.PeerId < 16 && joined.Peer.Generation != 0
                            && _reader.Remaining == 0)
                            AddPeer(new Peer { Id = joined.Peer.PeerId, Generation = joined.Peer.Generation, Name = joined.Peer.Name, SteamId = joined.Peer.SteamId, HandshakeDone = true, ConnectedAt = Now });
                        break;
                    }
                case MsgId.PeerLeft:
                    {
                        var left = PeerLeftMsg.Read(_reader);
                        if (_peers.TryGetValue(left.PeerId, out var p) && p.Generation == left.Generation) RemovePeer(p, "left");
                        break;
                    }
                case MsgId.PlayerState:
                    {
                        _stateScratch.ReadInto(_reader);
                        if (_reader.Remaining != 0) throw new FormatException("Trailing bytes in player state");
                        var peer = EnsurePeer(_stateScratch.PeerId);
                        if (peer != null && StorePlayerState(peer, _stateScratch)) OnPlayerState?.Invoke(peer, peer.LastState);
                        break;
                    }
                case MsgId.PlayerEquip:
                    {
                        var msg = PlayerEquipMsg.Read(_reader);
                        var peer = EnsurePeer(msg.PeerId);
                        if (peer != null)
                        {
                            peer.Equip = msg;
                            peer.HasEquip = true;
                            if (!string.IsNullOrWhiteSpace(msg.Name))
                            {
                                Util.LogPrivacy.RegisterName(msg.Name);
                                peer.Name = msg.Name;
                            }
                            OnPlayerEquip?.Invoke(peer, msg);
                        }
                        break;
                    }
                case MsgId.PlayerFx:
                    {
                        var msg = PlayerFxMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerFx?.Invoke(msg);
                        break;
                    }
                case MsgId.PlayerWorldFx:
                    {
                        var msg = PlayerWorldFxMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerWorldFx?.Invoke(msg);
                        break;
                    }
                case MsgId.PlayerWorldFxMove:
                    {
                        var msg = PlayerWorldFxMoveMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerWorldFxMove?.Invoke(msg);
                        break;
                    }
                case MsgId.PlayerWorldFxLine:
                    {
                        var msg = PlayerWorldFxLineMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerWorldFxLine?.Invoke(msg);
                        break;
                    }
                case MsgId.PlayerWorldFxAnim:
                    {
                        var msg = PlayerWorldFxAnimMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerWorldFxAnim?.Invoke(msg);
                        break;
                    }
                case MsgId.CutsceneVote:
                    {
                        var msg = CutsceneVoteMsg.Read(_reader);
                        // The result comes from the host alone, so a vote claiming
                        // to be from any other peer is not believed.
                        if (msg.PeerId == 0 && msg.IsValid && !CutsceneVoteMsg.FromClient(msg.Kind))
                            OnCutsceneVote?.Invoke(msg);
                        break;
                    }
                case MsgId.PlayerProjectile:
                    {
                        var msg = PlayerProjectileMsg.Read(_reader);
                        if (msg.PeerId != LocalPeerId && msg.IsValid)
                            OnPlayerProjectile?.Invoke(msg);
                        break;
                    }
                case MsgId.MonsterBatch:
                    HandleMonsterBatch(null);
                    break;
                case MsgId.MonsterOwner:
                    {
                        MonsterOwnerMsg.ReadHeader(_reader, out int lvl, out int cnt, out int rev);
                        OnMonsterOwner?.Invoke(lvl, cnt, rev, _reader);
                        break;
                    }
                case MsgId.MonsterHit:
                    {
                        var hit = MonsterHitMsg.Read(_reader);
                        OnMonsterHit?.Invoke(HitAttacker(hit.AttackerPeerId), hit);
                        break;
                    }
                case MsgId.MonsterEvent:
                    {
                        var ev = MonsterEventMsg.Read(_reader);
                        if (!FromApartHost(ev.LevelId)) OnMonsterEvent?.Invoke(ev);
                        break;
                    }
                case MsgId.MonsterFx:
                    {
                        var fx = MonsterFxMsg.Read(_reader);
                        if (fx.SimulatorPeerId != LocalPeerId && fx.IsValid) OnMonsterFx?.Invoke(fx);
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
                case MsgId.Marker:
                    ReceiveMarkerFromHost();
                    break;
                case MsgId.AbilityProc:
                    ReceiveAbilityProcFromHost();
                    break;
                case MsgId.PhotoPose:
                    ReceivePhotoPoseFromHost();
                    break;
                case MsgId.PvpFinisher:
                    ReceivePvpFinisherFromHost();
                    break;
                case MsgId.PvpBroken:
                    ReceivePvpBrokenFromHost();
                    break;
                case MsgId.AllySpell:
                    ReceiveAllySpellFromHost();
                    break;
                case MsgId.BossShow:
                    ReceiveBossShowFromHost();
                    break;
                case MsgId.RogueRun:
                    OnRogueRun?.Invoke(RogueRunMsg.Read(_reader));
                    break;
                case MsgId.SceneReset:
                    {
                        var msg = SceneResetMsg.Read(_reader);
                        // Ignored when it comes from a host that is apart on that
                        // same level.
                        if (!FromApartHost(msg.LevelId))
                            OnSceneReset?.Invoke(msg);
                        break;
                    }
                case MsgId.WorldState:
                    {
                        var ws = WorldStateMsg.Read(_reader);
                        if (ws.Generation == LocalGeneration) OnWorldState?.Invoke(ws);
                        break;
                    }
                case MsgId.EncounterState:
                    {
                        var es = EncounterState.Read(_reader);
                        if (es.Generation == LocalGeneration) OnEncounterState?.Invoke(es);
                        break;
                    }
                case MsgId.BossPresentation:
                    ReceiveBossPresentation();
                    break;
                case MsgId.PartyLife:
                    {
                        var msg = PartyLifeMsg.Read(_reader);
                        if (!msg.IsReport && msg.PeerId == LocalPeerId) OnPartyLife?.Invoke(msg);
                        break;
                    }
                case MsgId.GhostHit:
                    {
                        var hit = GhostHitMsg.Read(_reader);
                        if (hit.VictimPeerId == LocalPeerId && hit.SimulatorPeerId != LocalPeerId
                            && CanAcceptMonsterState?.Invoke(hit.LevelId, hit.AuthorityRevision, hit.SimulatorPeerId, hit.InstanceId) == true
                            && (reliable == false || RememberGhostHit(hit)))
                            OnGhostHit?.Invoke(hit);
                        break;
                    }
                case MsgId.GhostHitResult:
                    {
                        var r = GhostHitResultMsg.Read(_reader);
                        if (r.SimulatorPeerId == LocalPeerId && r.VictimPeerId != LocalPeerId)
                            OnGhostHitResult?.Invoke(r);
                        break;
                    }
                case MsgId.PvpHit:
                    {
                        var hit = PvpHitMsg.Read(_reader);
                        if (hit.VictimPeerId == LocalPeerId && hit.AttackerPeerId != LocalPeerId && RememberPvpHit(hit))
                            OnPvpHit?.Invoke(hit);
                        break;
                    }
                case MsgId.PvpResult:
                    {
                        var result = PvpResultMsg.Read(_reader);
                        if (result.AttackerPeerId == LocalPeerId && result.VictimPeerId != LocalPeerId)
                            OnPvpResult?.Invoke(result);
                        break;
                    }
                case MsgId.BossReward:
                    {
                        var reward = BossRewardMsg.Read(_reader);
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
                case MsgId.PingTable:
                    {
                        var table = PingTableMsg.Read(_reader);
                        for (int i = 0; i < table.Count; i++)
                        {
                            byte pid = table.Peers[i];
                            if (pid == LocalPeerId || pid == 0) continue;
                            var p = GetPeer(pid);
                            if (p != null) p.RttMs = table.Ms[i];
                        }
                        break;
                    }
                case MsgId.Pong:
                    {
                        var pong = PingMsg.Read(_reader);
                        float rttS = Now - pong.SendTime;
                        _hostLink.Arrived(pong.SendTime, Now);
                        if (rttS >= 0 && rttS < 5)
                            _hostRttSeconds = _hostRttSeconds <= 0
                                ? rttS
                                : (_hostRttSeconds * 0.7f + rttS * 0.3f);
                        break;
                    }
                default:
                    Util.Log.Debug($"[Session] client ignoring {id}");
                    break;
            }
        }

        private Peer EnsurePeer(byte id)
        {
            if (id == LocalPeerId || id >= 16 || !_peers.TryGetValue(id, out var p)) return null;
            return p;
        }

        /// A stale packet from an older incarnation arrives after the new one;
        /// a newer generation may displace the current one.
        private void AddPeer(Peer peer)
        {
            if (_peers.TryGetValue(peer.Id, out var existing))
            {
                if (existing.Generation == peer.Generation)
                {
                    Util.LogPrivacy.RegisterName(peer.Name);
                    existing.Name = peer.Name;
                    existing.SteamId = peer.SteamId;
                    return;
                }
                if (unchecked(peer.Generation - existing.Generation) >= 0x80000000u) return;   // older
                RemovePeer(existing, "replaced");
            }
            Util.LogPrivacy.RegisterName(peer.Name);
            _peers[peer.Id] = peer;
            if (peer.ConnectionId >= 0) _peersByConn[peer.ConnectionId] = peer;
            _peerList.Add(peer);
            if (peer.ConnectionId >= 0) Diagnostics.Connection(peer.ConnectionId).LogicalPeer = peer.Id;
            OnPeerJoined?.Invoke(peer);
        }

        private void RemovePeer(Peer peer, string reason)
        {
            if (!_peers.Remove(peer.Id)) return;
            if (peer.ConnectionId >= 0) RemovePendingRewards(peer.ConnectionId);
            Diagnostics.RemovePeer(peer.Id); if (peer.ConnectionId >= 0) _peersByConn.Remove(peer.ConnectionId);
            _peerList.Remove(peer);
            Summons.ForgetPeer(peer.Id);
            DropHelpersOf(peer.Id);
            _guardianDelivered.Remove(peer.Id);
            Util.Log.Msg($"[Session] {peer} left ({reason})");
            OnPeerLeft?.Invoke(peer);
        }

        /// Position-bearing state can arrive through UDP or Steam P2P and may be
        /// stale, duplicated, or reordered. Reject it by strictly increasing
        /// 16-bit modulo sequence number; reliable equipment/fx/combat messages
        /// remain ordered elsewhere.
        private bool StorePlayerState(Peer peer, PlayerStateMsg incoming)
        {
            if (incoming.Generation != peer.Generation || !float.IsFinite(incoming.SendTime)
                || incoming.SendTime < 0f) return false;
            if (peer.LastState == null) peer.LastState = new PlayerStateMsg();
            else if (peer.LastStateReceivedAt >= 0
                && !StateStreamGate.IsNewer(incoming.Seq, peer.LastState.Seq))
            { Diagnostics.Snapshot(peer.Id, MsgId.PlayerState, DiagnosticNow, 0, 1, 0, 0, 0); return false; }
            peer.LastState.CopyFrom(incoming);
            peer.LastStateReceivedAt = Now;
            ApplyBuild(peer);
            Diagnostics.Snapshot(peer.Id, MsgId.PlayerState, DiagnosticNow, 1, 0, 0, 0, 0);
            return true;
        }

        private void ApplyBuild(Peer peer)
        {
            var s = peer.LastState;
            if (s == null) return;
            s.LevelId = SeparateBuild?.Invoke(s.ReportedLevelId, s.Layout) == true
                ? -2 : s.ReportedLevelId;
        }

        /// Re-applies the build test for every held peer state. Call it when
        /// the rule for a separate build changes.
        public void RefreshBuilds()
        { for (int i = 0; i < _peerList.Count; i++) ApplyBuild(_peerList[i]); }

        /// Whether this peer's last state was translated to the apart scene.
        public static bool IsApart(Peer peer)
            => peer?.LastState is { } s && s.LevelId == -2;

        /// Whether the host's last state put it apart.
        public bool HostApart => IsClient && IsApart(GetPeer(0));

        /// True for a host one-shot about the very level the host is apart on;
        /// such messages are not applied here.
        private bool FromApartHost(int level) => HostApart && GetPeer(0).LastState!.ReportedLevelId == level;

        /// The peer behind a hit; the local player when the id is ours.
        private Peer HitAttacker(byte id) => id == LocalPeerId
            ? new Peer { Id = id, Name = LocalName, HandshakeDone = true } : GetPeer(id);

        private float _nextApprovalKeepalive;
        /// True on a client the host has asked to wait for approval.
        private bool _waitingForHost;
        private bool _slowJoinNoticeShown;

        private readonly MonsterBatchBuilder _outgoingMonsters;
        private readonly MonsterBatchBuilder _relayedMonsters;
        private readonly List<Peer> _outgoingMonsterTargets = new(15);
        private readonly List<Peer> _relayedMonsterTargets = new(15);

        /// Cached sender for urgent repeats.
        private Action<int, byte[], int> _sendSpare;

        // -- monster state ---------------------------------------------------

        private void HandleMonsterBatch(Peer from, bool? receivedReliable = default)
        {
            MonsterBatchMsg.ReadHeader(_reader, out int level, out float sendTime, out int count, out byte simulator, out int revision);
            if (IsHost)
            {
                simulator = from.Id;
                if (from.LastState == null)
                {
                    Diagnostics.Snapshot(simulator, MsgId.MonsterBatch, DiagnosticNow, 0, 0, 0, count, 0);
                    return;
                }
                if (from.LastState.LevelId != level)
                {
                    Diagnostics.Snapshot(simulator, MsgId.MonsterBatch, DiagnosticNow, 0, 0, 0, 0, count);
                    return;
                }
            }
            int accepted = 0, stale = 0, refused = 0;
            for (int i = 0; i < count; i++)
            {
                var state = _monsterScratch[accepted];
                state.ReadInto(_reader);
                if (CanAcceptMonsterState != null && !CanAcceptMonsterState(level, revision, simulator, state.InstanceId))
                    refused++;
                else
                {
                    int epoch = MonsterAuthorityEpoch?.Invoke(level, state.InstanceId) ?? revision;
                    if (!_monsterGate.Accept(level, state.InstanceId, epoch, simulator, sendTime)) stale++;
                    else accepted++;
                }
            }
            Diagnostics.Snapshot(simulator, MsgId.MonsterBatch, DiagnosticNow, accepted, stale, refused, 0, 0);
            if (accepted == 0) return;

            _monsterWriter.Reset();
            MonsterBatchMsg.WriteHeader(_monsterWriter, level, sendTime, accepted, simulator, revision);
            bool reliable = receivedReliable.GetValueOrDefault();
            for (int i = 0; i < accepted; i++)
            {
                _monsterScratch[i].Write(_monsterWriter);
                reliable |= MonsterBatchMsg.RequiresReliable(_monsterScratch[i].Flags);
            }
            if (IsHost)
            {
                _relayedMonsterTargets.Clear();
                foreach (var peer in _peerList)
                    if (peer.ConnectionId != from.ConnectionId && IsMonsterRecipient(peer, level))
                        _relayedMonsterTargets.Add(peer);
                try
                {
                    if (_relayedMonsterTargets.Count > 0)
                    {
                        _relayedMonsters.Begin(level, sendTime, simulator, revision, reliable);
                        for (int i = 0; i < accepted; i++) _relayedMonsters.Add(_monsterScratch[i]);
                        _relayedMonsters.Flush();
                    }
                }
                finally
                {
                    _relayedMonsterTargets.Clear();
                }
            }
            // The accepted states are read back from the rewritten batch.
            _monsterReader.Reset(_monsterWriter.Buffer, 0, _monsterWriter.Length);
            _monsterReader.Byte();
            MonsterBatchMsg.ReadHeader(_monsterReader, out _, out _, out _, out _, out _);
            OnMonsterBatch?.Invoke(level, sendTime, accepted, _monsterReader);
        }

        public void ReturnMonsterHit(MonsterHitMsg hit)
        {
            if (!IsClient || !IsConnected) return;
            _writer.Reset();
            _writer.Byte((byte)MsgId.MonsterHitReturn);
            _writer.Byte(hit.AttackerPeerId);
            _writer.UInt(hit.HitId);
            SendToHost(_writer, reliable: true);
        }

        private SendResult SendPacket(int connection, byte[] data, int length, bool reliable)
        {
            SendResult result;
            try
            {
                result = _transport?.Send(connection, data, length, reliable) ?? new SendResult(SendStatus.NotConnected, reliable);
            }
            catch
            {
                result = new SendResult(SendStatus.Error, reliable);
            }
            Diagnostics.Sent(connection, length > 0 ? data[0] : (byte)0, length, reliable, result, DiagnosticNow);
            return result;
        }

        private bool IsMonsterRecipient(Peer peer, int levelId)
            => peer.LastState != null && peer.LastState.LevelId == levelId
            && Now - peer.LastStateReceivedAt < 5f && peer.ConnectionId >= 0;

        public int MonsterRecipientCount(int levelId)
        {
            if (!IsHost) return _peerList.Count;
            int count = 0;
            foreach (var peer in _peerList)
                if (IsMonsterRecipient(peer, levelId)) count++;
            return count;
        }

        public void SendMonsterStates(int levelId, float sendTime, int revision, IReadOnlyList<MonsterState> states)
        {
            if (!IsConnected || states == null) return;
            _outgoingMonsterTargets.Clear();
            if (IsHost)
            {
                foreach (var peer in _peerList)
                    if (IsMonsterRecipient(peer, levelId)) _outgoingMonsterTargets.Add(peer);
            }
            for (int start = 0; start < states.Count; start += 16)
            {
                int end = Math.Min(start + 16, states.Count);
                bool reliable = false;
                for (int i = start; i < end; i++) reliable |= MonsterBatchMsg.RequiresReliable(states[i].Flags);
                _outgoingMonsters.Begin(levelId, sendTime, LocalPeerId, revision, reliable);
                for (int i = start; i < end; i++) _outgoingMonsters.Add(states[i]);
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

        public int UrgentSpares => _urgent.Sent;

        private void SendUrgent(int connection, NetWriter w)
        {
            if (connection < 0) return;
            SendPacket(connection, w.Buffer, w.Length, reliable: true);
            _urgent.Add(connection, w.Buffer, w.Length, DiagnosticNow);
        }

        private void SendToHost(NetWriter w, bool reliable)
        {
            if (_hostConnId < 0) return;
            SendPacket(_hostConnId, w.Buffer, w.Length, reliable);
        }

        private void BroadcastToClients(NetWriter w, bool reliable, int exceptConn)
        {
            foreach (var peer in _peerList)
                if (peer.ConnectionId >= 0 && peer.ConnectionId != exceptConn)
                    SendPacket(peer.ConnectionId, w.Buffer, w.Length, reliable);
        }

        private void RelayPlayerState(byte[] raw, int len, int exceptConn, byte sender, int level)
        {
            double now = Now;
            foreach (var peer in _peerList)
            {
                if (peer.ConnectionId < 0 || peer.ConnectionId == exceptConn) continue;
                int theirs = peer.LastState?.ReportedLevelId ?? int.MinValue;
                // A peer on another level gets this sender's state at a slower rate.
                if (theirs != int.MinValue && theirs != level)
                {
                    var key = (sender, peer.Id);
                    if (_farRelayAt.TryGetValue(key, out double next) && now < next) continue;
                    _farRelayAt[key] = now + FarRelayInterval;
                }
                SendPacket(peer.ConnectionId, raw, len, false);
            }
        }

        private void RelayToOtherClients(byte[] raw, int len, int exceptConn, bool reliable)
        {
            foreach (var peer in _peerList)
                if (peer.ConnectionId >= 0 && peer.ConnectionId != exceptConn)
                    SendPacket(peer.ConnectionId, raw, len, reliable);
        }

        // -- this player's own state -----------------------------------------

        public void SendPlayerState(PlayerStateMsg state)
        {
            if (!IsConnected) return;
            state.PeerId = LocalPeerId;
            state.Generation = LocalGeneration;
            state.Seq = ++_stateSeq;
            state.SendTime = Now;
            _writer.Reset();
            state.Write(_writer);
            if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: false, exceptConn: -1);
            else SendToHost(_writer, reliable: false);
        }

        public void SendPlayerEquip(PlayerEquipMsg equip)
        {
            if (!IsConnected) return;
            equip.PeerId = LocalPeerId;
            _writer.Reset();
            equip.Write(_writer);
            if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
            else SendToHost(_writer, reliable: true);
        }

        public void SendPlayerFx(PlayerFxMsg fx)
        {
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
            pw.PeerId = LocalPeerId;
            _writer.Reset();
            pw.Write(_writer);
            if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: true, exceptConn: -1);
            else SendToHost(_writer, reliable: true);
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

        public void SendPlayerWorldFxMove(PlayerWorldFxMoveMsg mv)
        {
            if (!IsConnected || mv == null || mv.Entries.Count == 0) return;
            mv.PeerId = LocalPeerId;
            _writer.Reset();
            mv.Write(_writer);
            if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: false, exceptConn: -1);
            else SendToHost(_writer, reliable: false);
        }

        public void SendPlayerWorldFxLine(PlayerWorldFxLineMsg ln)
        {
            if (!IsConnected || ln == null || ln.Entries.Count == 0) return;
            ln.PeerId = LocalPeerId;
            _writer.Reset();
            ln.Write(_writer);
            if (Role == SessionRole.Host) BroadcastToClients(_writer, reliable: false, exceptConn: -1);
            else SendToHost(_writer, reliable: false);
        }

        public void SendPlayerWorldFxAnim(PlayerWorldFxAnimMsg an)
        {
            if (!IsConnected || an == null || an.Entries.Count == 0) return;
            an.PeerId = LocalPeerId;
            _writer.Reset();
            an.Write(_writer);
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

        // -- combat ------------------------------------------------------------

        public void SendMonsterHit(MonsterHitMsg hit)
        {
            if (Role != SessionRole.Client || !IsConnected) return;
            _writer.Reset();
            hit.Write(_writer);
            SendUrgent(_hostConnId, _writer);
        }

        public void SendGhostHit(Peer target, GhostHitMsg hit)
        {
            if (!IsConnected || target == null || target.Id == LocalPeerId) return;
            hit.SimulatorPeerId = LocalPeerId;
            hit.VictimPeerId = target.Id;
            if (IsHost) { RouteGhostHit(hit, false); return; }
            _writer.Reset();
            hit.Write(_writer);
            SendUrgent(_hostConnId, _writer);
        }

        public void SendGhostHitResult(GhostHitResultMsg result)
        {
            if (!IsConnected || result.SimulatorPeerId == LocalPeerId) return;
            result.VictimPeerId = LocalPeerId;
            if (IsHost) { RouteGhostHitResult(result, false); return; }
            _writer.Reset();
            result.Write(_writer);
            SendUrgent(_hostConnId, _writer);
        }

        private void RouteGhostHitResult(GhostHitResultMsg result, bool spare)
        {
            if (result.SimulatorPeerId == LocalPeerId) { OnGhostHitResult?.Invoke(result); return; }
            var peer = GetPeer(result.SimulatorPeerId);
            if (peer == null || peer.ConnectionId < 0) return;
            _writer.Reset();
            result.Write(_writer);
            if (spare) { SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, false); return; }
            SendUrgent(peer.ConnectionId, _writer);
        }

        public void SendPvpHit(Peer target, PvpHitMsg hit)
        {
            if (!IsConnected || target == null || target.Id == LocalPeerId || !LocalPvp) return;
            hit.AttackerPeerId = LocalPeerId;
            hit.VictimPeerId = target.Id;
            if (IsHost) { RoutePvpHit(hit); return; }
            _writer.Reset();
            hit.Write(_writer);
            SendUrgent(_hostConnId, _writer);
        }

        public void SendPvpResult(PvpResultMsg result)
        {
            if (!IsConnected || result.AttackerPeerId == LocalPeerId) return;
            result.VictimPeerId = LocalPeerId;
            if (IsHost) { RoutePvpResult(result); return; }
            _writer.Reset();
            result.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RoutePvpHit(PvpHitMsg hit)
        {
            if (!PvpAllowed) return;
            if (hit.AttackerPeerId == LocalPeerId ? !LocalPvp : !PeerWantsPvp(GetPeer(hit.AttackerPeerId))) return;
            if (hit.VictimPeerId == LocalPeerId)
            {
                if (LocalPvp && RememberPvpHit(hit)) OnPvpHit?.Invoke(hit);
                return;
            }
            var victim = GetPeer(hit.VictimPeerId);
            if (victim == null || victim.ConnectionId < 0 || victim.LastState == null
                || victim.LastState.LevelId != hit.LevelId || Now - victim.LastStateReceivedAt >= 5f
                || !PeerWantsPvp(victim) || !RememberPvpHit(hit)) return;
            _writer.Reset();
            hit.Write(_writer);
            SendUrgent(victim.ConnectionId, _writer);
        }

        private void RoutePvpResult(PvpResultMsg result)
        {
            if (result.AttackerPeerId == LocalPeerId) { OnPvpResult?.Invoke(result); return; }
            var attacker = GetPeer(result.AttackerPeerId);
            if (attacker == null || attacker.ConnectionId < 0) return;
            _writer.Reset();
            result.Write(_writer);
            SendPacket(attacker.ConnectionId, _writer.Buffer, _writer.Length, reliable: true);
        }

        private bool RememberPvpHit(PvpHitMsg hit)
        {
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

        private void RouteGhostHit(GhostHitMsg hit, bool spare)
        {
            var victim = GetPeer(hit.VictimPeerId);
            if (hit.VictimPeerId != LocalPeerId
                && (victim == null || victim.ConnectionId < 0 || victim.LastState == null
                    || victim.LastState.LevelId != hit.LevelId || Now - victim.LastStateReceivedAt >= 5f))
                return;
            if (!spare && !RememberGhostHit(hit)) return;
            if (hit.VictimPeerId == LocalPeerId) { OnGhostHit?.Invoke(hit); return; }
            _writer.Reset();
            hit.Write(_writer);
            if (spare) { SendPacket(victim.ConnectionId, _writer.Buffer, _writer.Length, false); return; }
            SendUrgent(victim.ConnectionId, _writer);
        }

        public void SendMonsterFx(MonsterFxMsg fx)
        {
            if (!IsConnected || fx == null) return;
            fx.SimulatorPeerId = LocalPeerId;
            if (IsHost) { RelayMonsterFx(fx, -1); return; }
            _writer.Reset();
            fx.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayMonsterFx(MonsterFxMsg fx, int exceptConn)
        {
            _writer.Reset();
            fx.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && IsMonsterRecipient(peer, fx.LevelId))
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void SendBossProgress(BossProgressMsg progress)
        {
            if (!IsConnected || progress == null || progress.IsEmpty) return;
            if (IsHost) { RelayBossProgress(progress, -1); return; }
            _writer.Reset();
            progress.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayBossProgress(BossProgressMsg progress, int exceptConn)
        {
            _writer.Reset();
            progress.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && IsMonsterRecipient(peer, progress.LevelId))
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        // -- rogue runs -------------------------------------------------------

        public void SendRogueLayout(RogueLayoutMsg layout)
        {
            if (!IsConnected || layout == null || layout.IsEmpty) return;
            if (IsHost) { RelayRogueLayout(layout, -1); return; }
            _writer.Reset();
            layout.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        public bool SendRogueLayoutTo(Peer peer, RogueLayoutMsg layout)
        {
            if (!IsConnected || !IsHost || peer == null || peer.ConnectionId < 0 || layout == null || layout.IsEmpty) return false;
            _writer.Reset();
            layout.Write(_writer);
            SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
            return true;
        }

        private void RelayRogueLayout(RogueLayoutMsg layout, int exceptConn)
        {
            _writer.Reset();
            layout.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void SendRogueTrial(RogueTrialMsg trial)
        {
            if (!IsConnected || trial == null || trial.IsEmpty) return;
            if (IsHost) { RelayRogueTrial(trial, -1); return; }
            _writer.Reset();
            trial.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayRogueTrial(RogueTrialMsg trial, int exceptConn)
        {
            _writer.Reset();
            trial.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void SendRogueStage(RogueStageMsg stage)
        {
            if (!IsConnected || stage == null || !stage.IsValid) return;
            if (IsHost) { RelayRogueStage(stage, -1); return; }
            _writer.Reset();
            stage.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayRogueStage(RogueStageMsg stage, int exceptConn)
        {
            _writer.Reset();
            stage.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void SendRoomClear(RoomClearMsg clear)
        {
            if (!IsConnected || clear == null || !clear.IsValid) return;
            if (IsHost) { RelayRoomClear(clear, -1); return; }
            _writer.Reset();
            clear.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        public void SendRogueRun(RogueRunMsg run)
        {
            if (!IsConnected || !IsHost || run == null || !run.IsValid) return;
            _writer.Reset();
            run.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        private void RelayRoomClear(RoomClearMsg clear, int exceptConn)
        {
            _writer.Reset();
            clear.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        // -- host announcements ----------------------------------------------

        public void SendMonsterEvent(MonsterEventMsg ev)
        {
            if (Role != SessionRole.Host) return;
            _writer.Reset();
            ev.Write(_writer);
            BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        }

        public void SendSceneReset(SceneResetMsg msg)
        {
            if (Role != SessionRole.Host) return;
            Summons.ClearLevel(msg.LevelId);
            _writer.Reset();
            msg.Write(_writer);
            BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        }

        public void SendBossReward(BossRewardMsg reward)
        {
            if (!IsConnected || _bossRewards.Contains(reward.Key)) return;
            _writer.Reset();
            reward.Write(_writer);
            _bossRewards.Add(reward.Key);
            QueueRewardForRecipients(reward.Key, _writer.ToArray());
        }

        public void SendPartyLife(PartyLifeMsg life)
        {
            if (!IsConnected) return;
            if (IsClient && !life.IsReport) return;
            if (life.IsReport) life.PeerId = LocalPeerId;
            if (IsHost && life.PeerId == LocalPeerId) { OnPartyLife?.Invoke(life); return; }
            _writer.Reset();
            life.Write(_writer);
            if (IsClient) { SendToHost(_writer, reliable: true); return; }
            var peer = GetPeer(life.PeerId);
            if (peer != null && peer.ConnectionId >= 0)
                SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void FlushToHost(bool reliable)
        {
            if (Role != SessionRole.Client) return;
            SendToHost(_writer, reliable);
        }

        public void SendMonsterHitTo(Peer target, MonsterHitMsg msg)
        {
            if (!IsHost || target == null || target.ConnectionId < 0) return;
            var key = (msg.AttackerPeerId, msg.HitId);
            int passes = _routedHits.TryGetValue(key, out var route) ? route.Passes + 1 : 1;
            if (!_routedHits.ContainsKey(key)) _routeOrder.Enqueue(key);
            _routedHits[key] = (msg, target.Id, passes);
            while (_routeOrder.Count > 4096) _routedHits.Remove(_routeOrder.Dequeue());
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, true);
        }

        public void SendMonsterOwners(int levelId, List<KeyValuePair<int, byte>> owned, int revision = 0)
        {
            if (Role != SessionRole.Host) return;
            if (owned.Count > 4096) throw new InvalidOperationException("Monster owner table exceeds limit");
            int count = owned.Count;
            _writer.Reset();
            MonsterOwnerMsg.WriteHeader(_writer, levelId, count, revision);
            for (int i = 0; i < count; i++) MonsterOwnerMsg.WriteEntry(_writer, owned[i].Key, owned[i].Value);
            BroadcastToClients(_writer, reliable: true, exceptConn: -1);
        }

        public NetWriter BeginMessage()
        {
            _writer.Reset();
            return _writer;
        }

        public void FlushTo(Peer target, bool reliable)
        {
            if (target == null || target.ConnectionId < 0) return;
            SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, reliable);
        }

        // -- ability procs, ally spells and boss shows ------------------------
        public event Action<AbilityProcMsg> OnAbilityProc;
        public int AbilityProcsSent { get; private set; }
        public int AbilityProcsRelayed { get; private set; }

        public void SendAbilityProc(AbilityProcMsg msg)
        {
            if (!IsConnected || msg == null) return;
            msg.Sender = LocalPeerId;
            if (!msg.IsValid || msg.Target == LocalPeerId) return;
            _writer.Reset();
            msg.Write(_writer);
            if (IsHost)
            {
                var target = GetPeer(msg.Target);
                if (target == null || target.ConnectionId < 0) return;
                SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, true);
            }
            else SendToHost(_writer, reliable: true);
            AbilityProcsSent++;
        }

        private void ReceiveAbilityProcFromClient(Peer from, bool? reliable)
        {
            var msg = AbilityProcMsg.Read(_reader);
            if (reliable == false || IsApart(from)) return;
            msg.Sender = from.Id;
            if (msg.Target == LocalPeerId) { OnAbilityProc?.Invoke(msg); return; }
            var target = GetPeer(msg.Target);
            if (target == null || target.ConnectionId < 0 || target.ConnectionId == from.ConnectionId) return;
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, true);
            AbilityProcsRelayed++;
        }

        private void ReceiveAbilityProcFromHost()
        {
            var msg = AbilityProcMsg.Read(_reader);
            if (msg.Target == LocalPeerId && msg.Sender != LocalPeerId) OnAbilityProc?.Invoke(msg);
        }

        public event Action<AllySpellMsg> OnAllySpell;
        public int AllySpellsRelayed { get; private set; }

        public void SendAllySpell(AllySpellMsg msg)
        {
            if (!IsConnected || msg == null) return;
            msg.Sender = LocalPeerId;
            if (!msg.IsValid) return;
            if (IsHost) { RelayAllySpell(msg, -1); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayAllySpell(AllySpellMsg msg, int exceptConn)
        {
            _writer.Reset();
            msg.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
            AllySpellsRelayed++;
        }

        private void ReceiveAllySpellFromClient(Peer from, bool? reliable)
        {
            var msg = AllySpellMsg.Read(_reader);
            if (reliable == false || IsApart(from)) return;
            msg.Sender = from.Id;
            RelayAllySpell(msg, from.ConnectionId);
            OnAllySpell?.Invoke(msg);
        }

        private void ReceiveAllySpellFromHost()
        {
            var msg = AllySpellMsg.Read(_reader);
            if (msg.Sender != LocalPeerId && !FromApartHost(msg.LevelId)) OnAllySpell?.Invoke(msg);
        }

        public event Action<BossShowMsg> OnBossShow;
        public int BossShowsRouted { get; private set; }

        public void SendBossShow(BossShowMsg msg)
        {
            if (!IsConnected || msg == null || !msg.IsValid || msg.Target == LocalPeerId) return;
            msg.Sender = LocalPeerId;
            if (IsHost) { RouteBossShow(msg); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RouteBossShow(BossShowMsg msg)
        {
            if (msg.Target == LocalPeerId) { OnBossShow?.Invoke(msg); return; }
            var target = GetPeer(msg.Target);
            if (target == null || target.ConnectionId < 0 || target.LastState == null || target.LastState.LevelId != msg.LevelId) return;
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(target.ConnectionId, _writer.Buffer, _writer.Length, true);
            BossShowsRouted++;
        }

        private void ReceiveBossShowFromClient(Peer from, bool? reliable)
        {
            var msg = BossShowMsg.Read(_reader);
            if (reliable == false || from.LastState == null || from.LastState.LevelId != msg.LevelId || msg.Target == from.Id) return;
            msg.Sender = from.Id;
            RouteBossShow(msg);
        }

        private void ReceiveBossShowFromHost()
        {
            var msg = BossShowMsg.Read(_reader);
            if (msg.Target == LocalPeerId && msg.Sender != LocalPeerId && !FromApartHost(msg.LevelId))
                OnBossShow?.Invoke(msg);
        }

        // -- reward delivery and repair ----------------------
        // -- far-recipient relay rate -------------------------------
        private const double FarRelayInterval = 0.5;

        // -- encounter snapshots, host-only publisher, client-only consumer ----
        public event Action<Peer, EncounterReport> OnEncounterReport;
        public event Action<EncounterState> OnEncounterState;

        private void ReceiveEncounterReport(Peer peer, bool? reliable)
        {
            var report = EncounterReport.Read(_reader);
            if (reliable == false || report.Generation != peer.Generation || !WorldPeerReady(peer, report.Level)) return;
            // The first kind subscribes; any other must match the subscription held.
            if (report.Kind == default)
            {
                if (_encounterSubscriptions.TryGetValue(peer.Id, out var existing)
                    && ReferenceEquals(existing.Peer, peer) && report.Subscription != existing.Subscription
                    && !WorldStateMsg.Newer(report.Subscription, existing.Subscription)) return;
                _encounterSubscriptions[peer.Id] = (peer, report.Level, report.Subscription);
            }
            else if (!_encounterSubscriptions.TryGetValue(peer.Id, out var sub) || !ReferenceEquals(sub.Peer, peer)
                     || sub.Level != report.Level || sub.Subscription != report.Subscription) return;
            OnEncounterReport?.Invoke(peer, report);
        }

        public bool SendEncounterReport(EncounterReport m)
        {
            if (!IsClient || !IsConnected) return false;
            m.Generation = LocalGeneration;
            if (!m.Valid) return false;
            _encounterWriter.Reset();
            m.Write(_encounterWriter);
            return SendPacket(_hostConnId, _encounterWriter.Buffer, _encounterWriter.Length, reliable: true).LocallyAccepted;
        }

        public void SendEncounterState(EncounterState snapshot, byte target = 255)
        {
            if (!IsHost || !IsConnected || !snapshot.Valid) return;
            foreach (var peer in _peerList)
            {
                if (target != 255 && peer.Id != target) continue;
                if (!(WorldPeerReady(peer, snapshot.Level)
                    && _encounterSubscriptions.TryGetValue(peer.Id, out var sub)
                    && ReferenceEquals(sub.Peer, peer) && sub.Level == snapshot.Level))
                    continue;
                var copy = snapshot.Copy();
                copy.Generation = peer.Generation;
                copy.Subscription = sub.Subscription;
                _encounterWriter.Reset();
                copy.Write(_encounterWriter);
                SendPacket(peer.ConnectionId, _encounterWriter.Buffer, _encounterWriter.Length, true);
            }
        }

        // -- the guardian fight's shared heartbeat ----------------------
        private GuardianFightMsg _guardianLatest;
        private int _guardianVersion;
        private float _nextGuardianDelivery;
        public event Action<GuardianFightMsg> OnGuardianFight;
        public int GuardianFightsSent { get; private set; }

        public void PublishGuardianFight(GuardianFightMsg msg)
        {
            if (!IsHost || msg == null || !msg.IsValid) return;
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
            if (!IsHost || _transport == null || _guardianLatest == null) return;
            int level = _guardianLatest.LevelId;
            foreach (var peer in _peerList)
            {
                if (!IsMonsterRecipient(peer, level)) continue;
                if (_guardianDelivered.TryGetValue(peer.Id, out var delivered)
                    && delivered.Level == level && delivered.Version == _guardianVersion) continue;
                _writer.Reset();
                _guardianLatest.Write(_writer);
                SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
                _guardianDelivered[peer.Id] = (level, _guardianVersion);
                GuardianFightsSent++;
            }
        }

        private void TickGuardians(float now)
        {
            if (!IsHost || _guardianLatest == null || now < _nextGuardianDelivery) return;
            _nextGuardianDelivery = now + GuardianDeliveryInterval;
            foreach (var peer in _peerList)
                if (_guardianDelivered.TryGetValue(peer.Id, out var delivered) && !IsMonsterRecipient(peer, delivered.Level))
                    _guardianDelivered.Remove(peer.Id);
            DeliverGuardianFight();
        }

        private void ReceiveGuardianFromHost()
        {
            var msg = GuardianFightMsg.Read(_reader);
            if (!FromApartHost(msg.LevelId)) OnGuardianFight?.Invoke(msg);
        }

        public event Action<byte, GuardianFightMsg> OnGuardianRequest;
        public int GuardianRequestsSent { get; private set; }

        public void RequestGuardianFight(int level)
        {
            if (!IsConnected || !IsClient || level <= 0) return;
            _writer.Reset();
            new GuardianFightMsg { LevelId = level, Kind = GuardianFightKind.Request }.Write(_writer);
            SendToHost(_writer, reliable: true);
            GuardianRequestsSent++;
        }

        public event Action<byte, GuardianFightMsg> OnGuardianFromOwner;

        public void SendGuardianFightToHost(GuardianFightMsg msg)
        {
            if (!IsConnected || !IsClient || msg == null || !msg.IsValid) return;
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
            GuardianFightsSent++;
        }

        private void ReceiveGuardianFromClient(Peer from)
        {
            var msg = GuardianFightMsg.Read(_reader);
            if (from == null || IsApart(from) || from.LastState?.LevelId != msg.LevelId) return;
            if (msg.Kind == GuardianFightKind.Request) { OnGuardianRequest?.Invoke(from.Id, msg); return; }
            if (msg.Kind != GuardianFightKind.Grant && msg.Owner == from.Id) OnGuardianFromOwner?.Invoke(from.Id, msg);
        }

        // -- map markers ------------------------------------------------------
        public event Action<MarkerMsg> OnMarker;
        public int MarkersRelayed { get; private set; }

        public void SendMarker(MarkerMsg msg)
        {
            if (!IsConnected || msg == null) return;
            msg.Sender = LocalPeerId;
            if (!msg.IsValid) return;
            if (IsHost) { RelayMarker(msg, -1); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayMarker(MarkerMsg msg, int exceptConn)
        {
            _writer.Reset();
            msg.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
            MarkersRelayed++;
        }

        private void ReceiveMarkerFromClient(Peer from, bool? reliable)
        {
            var msg = MarkerMsg.Read(_reader);
            if (reliable == false || IsApart(from)) return;
            msg.Sender = from.Id;
            RelayMarker(msg, from.ConnectionId);
            OnMarker?.Invoke(msg);
        }

        private void ReceiveMarkerFromHost()
        {
            var msg = MarkerMsg.Read(_reader);
            if (msg.Sender != LocalPeerId && !FromApartHost(msg.LevelId)) OnMarker?.Invoke(msg);
        }

        // -- photo mode poses -------------------------------------------------
        public event Action<PhotoPoseMsg> OnPhotoPose;
        public int PhotoPosesSent { get; private set; }
        public int PhotoPosesRelayed { get; private set; }

        public void SendPhotoPose(PhotoPoseMsg msg)
        {
            if (!IsConnected || msg == null) return;
            msg.Sender = LocalPeerId;
            if (!msg.IsValid) return;
            PhotoPosesSent++;
            if (IsHost) { RelayPhotoPose(msg, -1); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayPhotoPose(PhotoPoseMsg msg, int exceptConn)
        {
            _writer.Reset();
            msg.Write(_writer);
            foreach (var peer in _peerList)
                if (peer.ConnectionId != exceptConn && peer.ConnectionId >= 0)
                    SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
            PhotoPosesRelayed++;
        }

        private void ReceivePhotoPoseFromClient(Peer from, bool? reliable)
        {
            var msg = PhotoPoseMsg.Read(_reader);
            if (reliable == false) return;
            msg.Sender = from.Id;
            RelayPhotoPose(msg, from.ConnectionId);
            OnPhotoPose?.Invoke(msg);
        }

        private void ReceivePhotoPoseFromHost()
        {
            var msg = PhotoPoseMsg.Read(_reader);
            if (msg.Sender != LocalPeerId) OnPhotoPose?.Invoke(msg);
        }

        // --- boss presentation snapshot, host-only --------
        public event Action<BossPresentationMsg> OnBossPresentation;

        public void SendBossPresentation(BossPresentationMsg snapshot, byte target = 255)
        {
            if (!IsHost || !IsConnected || snapshot == null) return;
            foreach (var peer in _peerList)
            {
                if (target != 255 && peer.Id != target) continue;
                if (!(WorldPeerReady(peer, snapshot.Level)
                    && _encounterSubscriptions.TryGetValue(peer.Id, out var sub)
                    && ReferenceEquals(sub.Peer, peer) && sub.Level == snapshot.Level))
                    continue;
                snapshot.Generation = peer.Generation;
                snapshot.Subscription = sub.Subscription;
                if (!snapshot.Valid) return;
                _presentationWriter.Reset();
                snapshot.Write(_presentationWriter);
                SendPacket(peer.ConnectionId, _presentationWriter.Buffer, _presentationWriter.Length, true);
            }
        }

        private void ReceiveBossPresentation()
        {
            var msg = BossPresentationMsg.Read(_reader);
            if (msg.Generation == LocalGeneration) OnBossPresentation?.Invoke(msg);
        }

        // -- PvP finisher, host-routed toward the victim ----------
        public event Action<PvpFinisherMsg> OnPvpFinisher;
        public int PvpFinishersSent { get; private set; }
        public int PvpFinishersRelayed { get; private set; }

        public void SendPvpFinisher(Peer target, PvpFinisherMsg msg)
        {
            if (!IsConnected || target == null || target.Id == LocalPeerId || !LocalPvp) return;
            msg.AttackerPeerId = LocalPeerId;
            msg.VictimPeerId = target.Id;
            if (!msg.IsValid) return;
            PvpFinishersSent++;
            if (IsHost) { RoutePvpFinisher(msg); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RoutePvpFinisher(PvpFinisherMsg msg)
        {
            if (!PvpAllowed) return;
            if (msg.AttackerPeerId == LocalPeerId ? !LocalPvp : !PeerWantsPvp(GetPeer(msg.AttackerPeerId))) return;
            if (msg.VictimPeerId == LocalPeerId)
            {
                if (LocalPvp && RememberPvpFinisher(msg)) OnPvpFinisher?.Invoke(msg);
                return;
            }
            var victim = GetPeer(msg.VictimPeerId);
            if (victim == null || victim.ConnectionId < 0 || victim.LastState == null
                || victim.LastState.LevelId != msg.LevelId || Now - victim.LastStateReceivedAt >= 5f
                || !PeerWantsPvp(victim) || !RememberPvpFinisher(msg)) return;
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(victim.ConnectionId, _writer.Buffer, _writer.Length, true);
            PvpFinishersRelayed++;
        }

        private void ReceivePvpFinisherFromClient(Peer from, bool? reliable)
        {
            var msg = PvpFinisherMsg.Read(_reader);
            if (reliable == false || from.LastState == null || from.LastState.LevelId != msg.LevelId
                || Now - from.LastStateReceivedAt >= 5f) return;
            msg.AttackerPeerId = from.Id;
            if (msg.VictimPeerId == from.Id || !PeerWantsPvp(from)) return;
            RoutePvpFinisher(msg);
        }

        private void ReceivePvpFinisherFromHost()
        {
            var msg = PvpFinisherMsg.Read(_reader);
            if (msg.VictimPeerId == LocalPeerId && msg.AttackerPeerId != LocalPeerId && RememberPvpFinisher(msg))
                OnPvpFinisher?.Invoke(msg);
        }

        // -- PvP break report relay, host-routed like the finisher ----------
        public event Action<PvpBrokenMsg> OnPvpBroken;
        public int PvpBrokenSent { get; private set; }
        public int PvpBrokenRelayed { get; private set; }

        public void SendPvpBroken(int levelId, float seconds)
        {
            if (!IsConnected || !LocalPvp) return;
            var msg = new PvpBrokenMsg { VictimPeerId = LocalPeerId, LevelId = levelId, Seconds = seconds };
            if (!msg.IsValid) return;
            PvpBrokenSent++;
            if (IsHost) { RoutePvpBroken(msg); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RoutePvpBroken(PvpBrokenMsg msg)
        {
            if (!PvpAllowed) return;
            if (msg.VictimPeerId == LocalPeerId ? !LocalPvp : !PeerWantsPvp(GetPeer(msg.VictimPeerId))) return;
            if (msg.VictimPeerId != LocalPeerId && LocalPvp) OnPvpBroken?.Invoke(msg);
            foreach (var peer in _peers.Values)
            {
                if (peer.Id == msg.VictimPeerId || peer.ConnectionId < 0 || peer.LastState == null
                    || peer.LastState.LevelId != msg.LevelId || Now - peer.LastStateReceivedAt >= 5f
                    || !PeerWantsPvp(peer)) continue;
                _writer.Reset();
                msg.Write(_writer);
                SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, true);
                PvpBrokenRelayed++;
            }
        }

        private void ReceivePvpBrokenFromClient(Peer from, bool? reliable)
        {
            var msg = PvpBrokenMsg.Read(_reader);
            if (reliable == false || from.LastState == null || from.LastState.LevelId != msg.LevelId
                || Now - from.LastStateReceivedAt >= 5f) return;
            msg.VictimPeerId = from.Id;
            RoutePvpBroken(msg);
        }

        private void ReceivePvpBrokenFromHost()
        {
            var msg = PvpBrokenMsg.Read(_reader);
            if (msg.VictimPeerId != LocalPeerId && LocalPvp) OnPvpBroken?.Invoke(msg);
        }

        private bool RememberPvpFinisher(PvpFinisherMsg msg)
        {
            var key = (msg.AttackerPeerId, msg.FinisherId);
            if (!_pvpFinishers.Add(key)) return false;
            _pvpFinisherOrder.Enqueue(key);
            while (_pvpFinisherOrder.Count > 256) _pvpFinishers.Remove(_pvpFinisherOrder.Dequeue());
            return true;
        }

        public int PendingRewardDeliveries => _pendingRewards.Count;

        private void QueueReward(int connection, string key, byte[] packet)
        {
            var pending = (connection, key);
            if (_pendingRewards.ContainsKey(pending)) return;

            var reward = new PendingReward { Connection = connection, Packet = packet, RetryAt = Now + 0.5f };
            _pendingRewards.Add(pending, reward);

            // Some transports can synchronously notify the caller while
            // SendPacket still owns the reward record. Do not edit a collection
            // from inside that packet send.
            if (SendPacket(connection, packet, packet.Length, reliable: true).LocallyAccepted)
                _pendingRewards.Remove(pending);
        }

        private void QueueRewardForRecipients(string key, byte[] packet, int exceptConnection = -1)
        {
            if (IsClient)
            {
                if (_hostConnId >= 0) QueueReward(_hostConnId, key, packet);
                return;
            }
            foreach (var peer in _peerList)
                if (peer.ConnectionId >= 0 && peer.ConnectionId != exceptConnection)
                    QueueReward(peer.ConnectionId, key, packet);
        }

        private void RetryRewards(float now)
        {
            if (_pendingRewards.Count == 0) return;
            _rewardRetries.Clear();
            foreach (var kv in _pendingRewards)
                if (now >= kv.Value.RetryAt && _rewardRetries.Count < 8) _rewardRetries.Add(kv.Key);

            foreach (var key in _rewardRetries)
            {
                if (!_pendingRewards.TryGetValue(key, out var reward)) continue;
                reward.RetryAt = now + 0.5f;
                if (SendPacket(reward.Connection, reward.Packet, reward.Packet.Length, reliable: true).LocallyAccepted)
                    _pendingRewards.Remove(key);
            }
        }

        private void RemovePendingRewards(int connection)
        {
            _rewardRetries.Clear();
            foreach (var key in _pendingRewards.Keys) if (key.Item1 == connection) _rewardRetries.Add(key);
            foreach (var key in _rewardRetries) _pendingRewards.Remove(key);
        }

        // -- summon delivery and late-joiner recovery ----------------------
        private float _nextSummonDelivery;
        public event Action<SummonSpawnMsg> OnSummonSpawn;

        public void SendSummonSpawn(SummonSpawnMsg msg)
        {
            if (!IsConnected || msg == null || !msg.IsValid) return;
            msg.Simulator = LocalPeerId;
            if (IsHost)
            {
                if (msg.Gone) { SendSummonGone(msg, Summons.Remove(msg.LevelId, msg.InstanceId, LocalPeerId)); return; }
                if (Summons.Add(msg)) DeliverSummons();
                return;
            }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        /// Sends every summon the host knows to the peers that lack it.
        public void DeliverSummons()
        {
            if (!IsHost || _transport == null || Summons.Count == 0) return;
            _summonPeers.Clear();
            float now = Now;
            foreach (var peer in _peerList)
            {
                if (peer.ConnectionId < 0) continue;
                int level = peer.LastState == null || now - peer.LastStateReceivedAt >= 5f ? -1 : peer.LastState.LevelId;
                _summonPeers.Add((peer.Id, level));
            }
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

        private void SendSummonGone(SummonSpawnMsg gone, List<byte> to)
        {
            if (to == null) return;
            foreach (byte peerId in to) SendSummonTo(peerId, gone);
        }

        public int HelpersDroppedWithPlayer { get; private set; }

        private void DropHelpersOf(byte peer)
        {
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
            if (!IsHost || now < _nextSummonDelivery) return;
            _nextSummonDelivery = now + SummonDeliveryInterval;
            DeliverSummons();
        }

        private void ReceiveSummonFromClient(Peer from, bool? reliable)
        {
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
            if (!FromApartHost(msg.LevelId)) OnSummonSpawn?.Invoke(msg);
        }

        // -- weak-point sync ---------
        public event Action<WeakPointHitMsg> OnWeakPointHit;
        public event Action<WeakPointStateMsg> OnWeakPointState;
        public int WeakPointHitsRouted { get; private set; }

        /// A client's report that it broke one of its own weak points.
        public void SendWeakPointHit(WeakPointHitMsg msg)
        {
            if (!IsConnected || msg == null || !msg.IsValid) return;
            msg.Sender = LocalPeerId;
            if (IsHost) { OnWeakPointHit?.Invoke(msg); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        /// The host relaying a report to one peer's process only.
        public void SendWeakPointHitTo(byte peerId, WeakPointHitMsg msg)
        {
            if (!IsHost || msg == null || !msg.IsValid) return;
            var peer = GetPeer(peerId);
            if (peer == null || peer.ConnectionId < 0 || !IsMonsterRecipient(peer, msg.LevelId)) return;
            _writer.Reset();
            msg.Write(_writer);
            SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, reliable: true);
            WeakPointHitsRouted++;
        }

        public void SendWeakPointState(WeakPointStateMsg msg)
        {
            if (!IsConnected || msg == null || !msg.IsValid) return;
            msg.Simulator = LocalPeerId;
            if (IsHost) { RelayWeakPointState(msg, -1); return; }
            _writer.Reset();
            msg.Write(_writer);
            SendToHost(_writer, reliable: true);
        }

        private void RelayWeakPointState(WeakPointStateMsg msg, int exceptConn)
        {
            foreach (var peer in _peerList)
            {
                if (peer.ConnectionId == exceptConn) continue;
                if (!IsMonsterRecipient(peer, msg.LevelId)) continue;
                _writer.Reset();
                msg.Write(_writer);
                SendPacket(peer.ConnectionId, _writer.Buffer, _writer.Length, reliable: true);
            }
        }

        private void ReceiveWeakPointHitFromClient(Peer from, bool? reliable)
        {
            var msg = WeakPointHitMsg.Read(_reader);
            // A report sent unreliably or from another level is dropped before
            // the game sees it; the sender is always the connection's own peer.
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

        // -- shared-world observation (host-routed) ----
        /// A guest subscribed to world captures.
        public event Action<Peer> OnWorldSubscribe;
        /// A subscribed guest asked the host for a capture.
        public event Action<Peer, WorldRequestMsg> OnWorldRequest;
        /// A capture ready to apply.
        public event Action<WorldStateMsg> OnWorldState;

        /// Whether this guest's latest report is fresh, on this level and not
        /// loading; equality (not recency alone) is the check.
        private bool WorldPeerReady(Peer peer, int level)
            => peer.HandshakeDone && peer.LastState != null && peer.LastState.LevelId == level
            && (peer.LastState.Flags & PlayerFlags.Loading) == 0
            && Now - peer.LastStateReceivedAt < 5f;

        private void ReceiveWorldSubscribe(Peer peer, bool? reliable)
        {
            var m = WorldSubscribeMsg.Read(_reader);
            if (reliable == false || m.Generation != peer.Generation || !WorldPeerReady(peer, m.Level)) return;
            if (_worldSubscriptions.TryGetValue(peer.Id, out var existing)
                && ReferenceEquals(existing.Peer, peer) && m.Subscription != existing.Message.Subscription
                && !WorldStateMsg.Newer(m.Subscription, existing.Message.Subscription)) return;
            _worldSubscriptions[peer.Id] = (peer, m);
            OnWorldSubscribe?.Invoke(peer);
        }

        private void ReceiveWorldRequest(Peer peer, bool? reliable)
        {
            var m = WorldRequestMsg.Read(_reader);
            if (reliable == false || m.Generation != peer.Generation || !WorldPeerReady(peer, m.Level)) return;
            if ((peer.LastState!.Flags & (PlayerFlags.Dead | PlayerFlags.Spectating)) != 0) return;
            if (!_worldSubscriptions.TryGetValue(peer.Id, out var sub) || !ReferenceEquals(sub.Peer, peer)
                || m.Subscription != sub.Message.Subscription || m.Level != sub.Message.Level) return;
            OnWorldRequest?.Invoke(peer, m);
        }

        /// Guest-side: replace its subscription. Zero is not sent.
        public bool SubscribeWorld(int level, uint subscription)
        {
            if (!IsClient || !IsConnected || subscription == 0 || level < 0) return false;
            _worldWriter.Reset();
            new WorldSubscribeMsg { Level = level, Subscription = subscription,
                Generation = LocalGeneration }.Write(_worldWriter);
            return SendPacket(_hostConnId, _worldWriter.Buffer, _worldWriter.Length, reliable: true).LocallyAccepted;
        }

        public bool RequestWorld(WorldRequestMsg m)
        {
            if (!IsClient || !IsConnected) return false;
            m.Generation = LocalGeneration;
            _worldWriter.Reset();
            m.Write(_worldWriter);
            return SendPacket(_hostConnId, _worldWriter.Buffer, _worldWriter.Length, reliable: true).LocallyAccepted;
        }

        /// Host-side: deliver one capture to every recipient it applies to,
        /// addressed to that guest's own current generation. 255 means all.
        public void SendWorldState(WorldStateMsg m, bool reliable, byte target = 255)
        {
            if (!IsHost || !IsConnected || !m.Valid) return;
            foreach (var peer in _peerList)
            {
                if (target != 255 && peer.Id != target) continue;
                // Only a subscribed peer whose own latest report still lands in
                // this level applies the capture at all.
                if (!(WorldPeerReady(peer, m.Level)
                    && _worldSubscriptions.TryGetValue(peer.Id, out var subscribed)
                    && ReferenceEquals(subscribed.Peer, peer) && subscribed.Message.Level == m.Level))
                    continue;
                m.Generation = peer.Generation;
                m.Subscription = subscribed.Message.Subscription;
                _worldWriter.Reset();
                m.Write(_worldWriter);
                SendPacket(peer.ConnectionId, _worldWriter.Buffer, _worldWriter.Length, reliable);
            }
        }

        /// A request made to the host that still awaits its answer, plus the
        /// account the transport read off the newcomer's own packets.
        public sealed class JoinRequest
        {
            public int ConnectionId;
            public ulong SteamId;
            public string Name;
            public float Since;
            internal HelloMsg Hello;
        }
    }
}
