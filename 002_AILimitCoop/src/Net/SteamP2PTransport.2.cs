/*
 * Implements the network transport over Steamworks P2P on one channel. Connections are tracked in
 * two maps, by local connection id and by Steam id, and AddConn and RemoveConn update both
 * together. StartHost or Connect must be called before anything else. Both call Stop first, which
 * closes open Steam sessions and clears state. Each Poll re-accepts friends on the host, drains up
 * to 256 packets and raises Received for each, creates connections for new senders on the host,
 * and removes peers that have been silent for over 20 seconds. Send copies the data into an
 * interop buffer and chooses reliable or unreliable delivery by size.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Steamworks;
using UnityEngine;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Direct peer-to-peer transport carried by Steamworks P2P sockets. The
    /// host pre-accepts its friends; anyone may dial a known Steam id.
    /// </summary>
    public sealed class SteamP2PTransport : INetTransport, ISteamIdentityTransport, ITransportDiagnostics
    {
        /// <summary>
        /// Both sides must use the same channel. Packets on any other channel are never read here.
        /// </summary>
        private const int Channel = 7;
        /// <summary>
        /// Seconds with no received packet before Poll removes a peer with reason "timeout".
        /// </summary>
        private const float PeerTimeout = 20f;
        private const float FriendAcceptInterval = 5f;
        /// <summary>
        /// Both maps hold the same Conn objects and must be kept in step.
        /// </summary>
        private readonly Dictionary<int, Conn> _byId = new();
        private readonly Dictionary<ulong, Conn> _bySteam = new();
        /// <summary>
        /// Timed-out ids are collected here first, because removing from _byId while enumerating it
        /// would throw.
        /// </summary>
        private readonly List<int> _tmp = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Allocated at MaxReliableBytes on first read and kept until Stop.
        /// </summary>
        private Il2CppStructArray<byte>? _readBuf;
        private Il2CppStructArray<byte>? _writeBuf;
        /// <summary>
        /// Reused for every packet, so data handed to Received is overwritten by the next packet.
        /// </summary>
        private byte[] _scratch = Array.Empty<byte>();
        /// <summary>
        /// Stop does not reset this, so connection ids are not reused across sessions.
        /// </summary>
        private int _nextConnId = 1;
        private int _maxConnections;
        private bool _isHost;
        private bool _running;
        private float _nextFriendAccept;

        public event Action<int>? Connected;
        public event Action<int, string>? Disconnected;
        /// <summary>
        /// This transport passes null as the last argument.
        /// </summary>
        public event Action<int, byte[], int, bool?>? Received;

        public string Name => "Steam";

        /// <summary>
        /// Largest payload sent unreliably. Larger frames are carried on
        /// Steam's reliable channel instead of being truncated.
        /// </summary>
        public const int MaxUnreliableBytes = 1200;
        /// <summary>
        /// 1 MiB, which is also the read buffer size. Larger sends return TooLarge.
        /// </summary>
        public const int MaxReliableBytes = 1048576;

        /// <summary>True while the current poll left Steam with queued packets
        /// because the per-poll drain cap was reached.</summary>
        public bool ReceiveBacklog { get; private set; }
        /// <summary>
        /// Counts the polls that hit the drain cap with packets still queued. Stop resets it to
        /// zero.
        /// </summary>
        public long ReceiveBudgetHits { get; private set; }

        public bool IsRunning => _running;
        /// <summary>
        /// Seconds since this object was created, from a monotonic stopwatch.
        /// </summary>
        private float Now => (float)_clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Host side: when set, packets from blocked Steam ids are dropped
        /// and blocked friends are not auto-accepted.
        /// </summary>
        public Func<ulong, bool>? IsSteamIdBlocked { get; set; }

        public static bool IsAvailable
        {
            get
            {
                try
                {
                    return SteamManager.s_instance != null && SteamManager.s_instance.m_bInitialized;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 0 for an unknown connection id.
        /// </summary>
        public ulong GetSteamId(int connectionId)
            => _byId.TryGetValue(connectionId, out var conn) ? conn.SteamId : 0UL;

        /// <summary>This machine's Steam id as a decimal number, or 0 without Steam.</summary>
        public static ulong LocalSteamIdOrZero
        {
            get
            {
                try
                {
                    return IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public string LocalEndpointDescription => "over Steam";

        public bool StartHost(int port, int maxConnections)
        {
            // Stopping first closes any previous session's peers before the role changes.
            Stop();
            if (!IsAvailable)
            {
                Log.Error("[Steam] Steam is not initialised.");
                return false;
            }

            _isHost = true;
            _maxConnections = maxConnections;
            _running = true;
            // Friends are accepted immediately instead of waiting for the first Poll, and the next
            // re-accept is scheduled.
            AcceptFriends();
            Log.Msg($"[Steam] Hosting as Steam id {LocalSteamIdOrZero}. Friends can join with this Steam id.");
            return true;
        }

        public bool Connect(string address, int defaultPort)
        {
            Stop();
            if (!IsAvailable)
            {
                Log.Error("[Steam] Steam is not initialised.");
                return false;
            }

            // The address must be a nonzero decimal Steam id after trimming. A null address fails
            // the parse.
            if (!ulong.TryParse(address?.Trim(), out var target) || target == 0)
            {
                Log.Error($"[Steam] '{address}' is not a Steam id. Ask the host for the number shown in their co-op menu.");
                return false;
            }

            _isHost = false;
            _running = true;
            var conn = AddConn(target);
            Log.Msg($"[Steam] Connecting to Steam id {target} ...");
            // Connected is raised before any packet arrives. If the host never answers, Poll
            // removes this connection with "timeout" after 20 seconds.
            Connected?.Invoke(conn.Id);
            return true;
        }

        public void Stop()
        {
            // Sessions are closed only while running, but maps, counters and buffers are cleared
            // either way. Connections dropped here do not raise Disconnected.
            if (_running)
            {
                foreach (var conn in _byId.Values)
                {
                    try { SteamNetworking.CloseP2PSessionWithUser(new CSteamID { m_SteamID = conn.SteamId }); }
                    catch { }
                }
            }
            _byId.Clear();
            _bySteam.Clear();
            _running = false;
            ReceiveBacklog = false;
            ReceiveBudgetHits = 0;
            _writeBuf = null;
            _readBuf = null;
            _scratch = Array.Empty<byte>();
        }

        private Conn AddConn(ulong steamId)
        {
            // LastReceive starts at creation, so the timeout counts from this moment.
            var conn = new Conn { Id = _nextConnId++, SteamId = steamId, LastReceive = Now, ConnectedAt = Now };
            _byId[conn.Id] = conn;
            _bySteam[steamId] = conn;
            return conn;
        }

        private void RemoveConn(Conn conn, string reason)
        {
            // Both maps are cleared before Disconnected runs, so handlers already see the
            // connection as gone, and Send to it returns NotConnected.
            _byId.Remove(conn.Id);
            _bySteam.Remove(conn.SteamId);
            try { SteamNetworking.CloseP2PSessionWithUser(new CSteamID { m_SteamID = conn.SteamId }); }
            catch { }
            Disconnected?.Invoke(conn.Id, reason);
        }

        private void AcceptFriends()
        {
            // The next accept is scheduled before the Steam calls, so a failure still waits the
            // full interval before retrying.
            _nextFriendAccept = Now + FriendAcceptInterval;
            try
            {
                var count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (var i = 0; i < count; i++)
                {
                    var fid = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                    // With no IsSteamIdBlocked set, null == true is false, so every immediate
                    // friend is accepted.
                    if (IsSteamIdBlocked?.Invoke(fid.m_SteamID) == true)
                    {
                        continue;
                    }
                    SteamNetworking.AcceptP2PSessionWithUser(fid);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Steam] AcceptFriends: " + ex.Message);
            }
        }

        public void Poll()
        {
            if (!_running)
            {
                return;
            }

            var now = Now;
            if (_isHost && now >= _nextFriendAccept)
            {
                AcceptFriends();
            }

            try
            {
                // The cap of 256 packets bounds the work done in one poll. Any remainder stays
                // queued in Steam for the next Poll.
                var drained = 0;
                ReceiveBacklog = false;
                while (_running && drained < 256
                    && SteamNetworking.IsP2PPacketAvailable(out _, Channel))
                {
                    drained++;
                    if (_readBuf == null || _readBuf.Length < MaxReliableBytes)
                    {
                        _readBuf = new Il2CppStructArray<byte>(MaxReliableBytes);
                    }
                    // A failed read ends the drain for this poll.
                    if (!SteamNetworking.ReadP2PPacket(_readBuf, (uint)_readBuf.Length, out var length, out var remote, Channel))
                    {
                        break;
                    }

                    var steamId = remote.m_SteamID;
                    if (_isHost && (IsSteamIdBlocked?.Invoke(steamId) ?? false))
                    {
                        // A blocked id that already has a connection has its packet dropped
                        // without refreshing LastReceive, so that connection later times out. A
                        // blocked id without a connection has its Steam session closed.
                        if (_bySteam.ContainsKey(steamId)) continue;
                        SteamNetworking.CloseP2PSessionWithUser(remote);
                        continue;
                    }

                    if (!_bySteam.TryGetValue(steamId, out var conn))
                    {
                        // A client takes packets only from the Steam id it dialed. Every other
                        // sender is ignored.
                        if (!_isHost)
                        {
                            continue;
                        }

                        // For example, with a maximum of 3, a fourth new sender's packets are
                        // dropped while its session is left open.
                        if (_byId.Count >= _maxConnections)
                        {
                            Log.Warn($"[Steam] rejecting {steamId}: session full");
                            continue;
                        }

                        SteamNetworking.AcceptP2PSessionWithUser(remote);
                        conn = AddConn(steamId);
                        Log.Info($"[Steam] new peer Steam id {steamId} (conn {conn.Id})");
                        Connected?.Invoke(conn.Id);
                    }

                    // Any received packet refreshes the timeout, even if its handler then throws.
                    conn.LastReceive = now;
                    var length32 = (int)length;
                    if (_scratch.Length < length32)
                    {
                        // The buffer grows to the largest of the packet length, 4096, or double
                        // its current size. For example, a 4096-byte buffer and a 5000-byte packet
                        // give 8192.
                        _scratch = new byte[Math.Max(length32, Math.Max(4096, _scratch.Length * 2))];
                    }
                    var packet = _readBuf.AsSpan().Slice(0, length32);
                    packet.CopyTo(_scratch.AsSpan());
                    // Handler exceptions are caught per packet, so one failing packet does not
                    // stop the drain.
                    try { Received?.Invoke(conn.Id, _scratch, length32, null); }
                    catch (Exception ex) { Log.Error("[Steam] receive handler", ex); }
                }

                // The backlog is flagged only when the cap was reached and packets are still
                // waiting. Exactly 256 queued packets, all drained, does not set it.
                if (_running && drained == 256 && SteamNetworking.IsP2PPacketAvailable(out _, Channel))
                {
                    ReceiveBacklog = true;
                    ReceiveBudgetHits++;
                }
            }
            catch (Exception ex)
            {
                // A Steam failure ends this poll's drain, but the timeout sweep below still runs.
                Log.Warn($"[Steam] poll: {ex.Message}");
            }

            _tmp.Clear();
            foreach (var conn in _byId.Values)
            {
                if (now - conn.LastReceive > PeerTimeout)
                {
                    _tmp.Add(conn.Id);
                }
            }
            foreach (var id in _tmp)
            {
                // The id is looked up again because a Disconnected handler from an earlier removal
                // may have removed other connections.
                if (_byId.TryGetValue(id, out var conn))
                {
                    RemoveConn(conn, "timeout");
                }
            }
        }

        public SendResult Send(int connectionId, byte[] data, int length, bool reliable)
        {
            // An unknown connection is reported before any argument errors. Each result carries
            // the reliability actually used.
            if (!_running || !_byId.TryGetValue(connectionId, out var conn))
            {
                return new SendResult(SendStatus.NotConnected, reliable);
            }

            if (data == null || length < 1 || length > data.Length)
            {
                return new SendResult(SendStatus.Error, reliable);
            }

            // For example, a 1500-byte unreliable send goes out reliably, and its result reports
            // reliable as true.
            if (!reliable && length > MaxUnreliableBytes)
            {
                // Oversized frames go on the reliable channel rather than
                // being truncated.
                reliable = true;
            }
            if (length > MaxReliableBytes)
            {
                return new SendResult(SendStatus.TooLarge, reliable);
            }

            try
            {
                // The buffer starts at 4096 and doubles until the data fits. A 10000-byte send
                // grows it 4096 → 8192 → 16384. It is kept for later sends until Stop.
                if (_writeBuf == null || _writeBuf.Length < length)
                {
                    var capacity = _writeBuf?.Length ?? 4096;
                    while (capacity < length)
                    {
                        capacity *= 2;
                    }
                    _writeBuf = new Il2CppStructArray<byte>(capacity);
                }
                data.AsSpan(0, length).CopyTo(_writeBuf.AsSpan());

                var sendType = reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable;
                var target = new CSteamID { m_SteamID = conn.SteamId };
                // When Steam refuses the packet, the refusal is reported as BufferFull.
                var ok = SteamNetworking.SendP2PPacket(target, _writeBuf, (uint)length, sendType, Channel);
                return new SendResult(ok ? SendStatus.Sent : SendStatus.BufferFull, reliable);
            }
            catch (Exception)
            {
                return new SendResult(SendStatus.Error, reliable);
            }
        }

        public void Disconnect(int connectionId)
        {
            // An unknown id does nothing. A known one raises Disconnected with reason "closed".
            if (_byId.TryGetValue(connectionId, out var conn))
            {
                RemoveConn(conn, "closed");
            }
        }

        /// <summary>
        /// Round-trip time to a peer. -1: Steamworks exposes no RTT query on
        /// this surface.
        /// </summary>
        public int GetRttMs(int connectionId) => -1;

        public bool TryGetPeerStatus(int connectionId, out TransportPeerStatus status)
        {
            status = default;
            // Status is filled only for a known connection while running, and only when Steam
            // returns session state. Steam's byte flags become booleans.
            if (!_running || !_byId.TryGetValue(connectionId, out var conn)) return false;
            try
            {
                if (!SteamNetworking.GetP2PSessionState(new CSteamID { m_SteamID = conn.SteamId }, out var sessionState))
                    return false;
                status = new TransportPeerStatus
                {
                    Available = true,
                    Active = sessionState.m_bConnectionActive != 0,
                    Connecting = sessionState.m_bConnecting != 0,
                    UsingRelay = sessionState.m_bUsingRelay != 0,
                    QueuedBytes = sessionState.m_nBytesQueuedForSend,
                    QueuedPackets = sessionState.m_nPacketsQueuedForSend,
                    SessionError = sessionState.m_eP2PSessionError,
                };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns "?" for an unknown connection id.
        /// </summary>
        public string DescribeConnection(int connectionId)
            => _byId.TryGetValue(connectionId, out var conn) ? $"Steam id {conn.SteamId}" : "?";

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Per-peer record shared by both maps. LastReceive drives the timeout sweep in Poll.
        /// </summary>
        private sealed class Conn
        {
            public int Id;
            public ulong SteamId;
            public float LastReceive;
            public float ConnectedAt;
        }
    }
}
