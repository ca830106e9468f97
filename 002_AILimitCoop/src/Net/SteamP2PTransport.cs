/*
 * Carries game traffic to peers identified by Steam id over one of two Steam networks, keeping one
 * Conn record per peer in two maps, by connection id and by Steam id. StartHost or Connect resets
 * everything through Stop and then sets the role; the static Messages must already be set for the
 * newer network to be used at all. Poll, run each frame, drains both networks and sends every
 * arrival through Incoming, which creates or refreshes the Conn and raises Connected and Received,
 * then removes links that fell silent. A client whose newer link gets no answer in time is
 * switched by FallBack to the older network, which resends the reliable messages it held. Send
 * picks the network from the Conn's Modern flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Steamworks;
using UnityEngine;
using AILimitCoop.Util;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Two paths to one Steam id: Steam's newer networking messages, and the older
    /// peer-to-peer packets as the fallback. A host answers whichever arrives first.
    /// </summary>
    public sealed class SteamP2PTransport : INetTransport, ISteamIdentityTransport, ITransportDiagnostics
    {
        /// <summary>
        /// Every send and read on both networks uses this channel, so traffic on any other channel
        /// is never read here.
        /// </summary>
        const int Channel = 7;
        /// <summary>
        /// Seconds without any arrival before Poll removes a connection that has been heard from.
        /// </summary>
        const float PeerTimeout = 20f;
        /// <summary>
        /// Poll uses this instead of PeerTimeout until the first arrival sets HeardFrom.
        /// </summary>
        const float FirstPacketTimeout = 50f;   // covers Steam session negotiation/NAT traversal
        /// <summary>
        /// The host re-runs AcceptFriends this often, so friends added during a session are
        /// accepted as well.
        /// </summary>
        const float FriendAcceptInterval = 5f;
        /// <summary>
        /// Send does not refuse a larger unreliable payload; it promotes it to reliable.
        /// </summary>
        public const int MaxUnreliableBytes = 1200; // below Valve's legacy no-fragmentation ceiling
        /// <summary>
        /// Largest payload Send takes on either network; anything larger returns TooLarge.
        /// </summary>
        public const int MaxReliableBytes = 1_048_576;
        /// <summary>
        /// Checked only on the newer network, so a 600,000-byte send passes the 1,048,576 check in
        /// Send but is TooLarge on a modern link, while an older link would send it.
        /// </summary>
        public const int MaxMessageBytes = 512 * 1024;

        // How long the newer network may stay silent to a client before the older one is tried.
        const float MessagesAnswerTimeout = 15f;
        /// <summary>
        /// On the host, every allowed id is accepted again on the newer network this often.
        /// </summary>
        const float AcceptInterval = 0.5f;
        /// <summary>
        /// CheckLinks reads ping, route and closure for the newer links this often.
        /// </summary>
        const float StatusInterval = 0.25f;
        /// <summary>
        /// Used by Incoming to decide whether a newer-network arrival may replace an older link.
        /// </summary>
        const float StalePathSeconds = 3f;
        /// <summary>
        /// Messages beyond the first 16 are still sent but not kept, so a fallback resends at most
        /// 16.
        /// </summary>
        const int MaxUnanswered = 16;        // reliable messages kept per link in case it falls back

        /// <summary>
        /// Shared implementation; PrepareMessages copies it into _messages only when its Prepare
        /// succeeds, and null means the older network only.
        /// </summary>
        public static ISteamMessages Messages;

        /// <summary>
        /// Ids the host has accepted, as friends or through AllowUser; AcceptWaiting accepts them
        /// again on the newer network.
        /// </summary>
        readonly HashSet<ulong> _allowed = new();
        /// <summary>
        /// Both maps hold the same Conn objects; AddConn and RemoveConn always update them
        /// together, so there is one Conn per Steam id.
        /// </summary>
        readonly Dictionary<int, Conn> _byId = new();
        readonly Dictionary<ulong, Conn> _bySteam = new();
        /// <summary>
        /// Ids are gathered here before removal, because RemoveConn changes _byId, which cannot
        /// change while it is being enumerated.
        /// </summary>
        readonly List<int> _tmp = new();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// One receive buffer for both networks, grown as needed and reused, so a Received handler
        /// must copy any bytes it keeps before the next arrival overwrites them.
        /// </summary>
        byte[] _scratch = Array.Empty<byte>();

        /// <summary>
        /// Not reset by Stop, so within one transport a connection id is never handed out twice.
        /// </summary>
        int _nextConnId = 1;
        bool _isHost;
        bool _running;
        float _nextFriendAccept;

        /// <summary>
        /// The newer network for this session; null when it failed to prepare or when a client does
        /// not prefer it.
        /// </summary>
        ISteamMessages _messages;
        float _nextAccept;
        float _nextStatus;

        /// <summary>
        /// Il2Cpp arrays for the older network's read and send calls, grown on demand and reused
        /// across packets.
        /// </summary>
        Il2CppStructArray<byte> _readBuf;
        Il2CppStructArray<byte> _writeBuf;
        /// <summary>
        /// Caps the number of connections across both networks; checked in Incoming.
        /// </summary>
        int _maxConnections;

        /// <summary>
        /// Set during a Poll when a network hit its 256-arrival budget; ReceiveBudgetHits counts
        /// each such hit until Stop resets it.
        /// </summary>
        public bool ReceiveBacklog { get; private set; }
        public long ReceiveBudgetHits { get; private set; }

        /// <summary>
        /// When set, a client connects over the newer network. The host
        /// always offers it.
        /// </summary>
        public bool PreferMessages { get; set; }

        /// <summary>
        /// True only on a host whose newer network prepared successfully.
        /// </summary>
        public bool ServesMessages => _isHost && _messages != null;

        /// <summary>When set, inbound connections from blocked Steam ids are refused at
        /// the transport.</summary>
        public Func<ulong, bool> IsSteamIdBlocked { get; set; }

        // Tests swap in a manual clock; silence is the only way to provoke the fallback.
        internal Func<float> TestClock;
        /// <summary>
        /// Seconds since this transport was created, unless a test clock is set.
        /// </summary>
        float Now => TestClock?.Invoke() ?? (float)_clock.Elapsed.TotalSeconds;

        public string Name => "Steam";
        public bool IsRunning => _running;
        /// <summary>
        /// Any exception while reading Steam's manager counts as unavailable.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                try { var m = SteamManager.s_instance; return m != null && m.m_bInitialized; }
                catch { return false; }
            }
        }

        /// <summary>
        /// 0 when Steam is unavailable or the call throws.
        /// </summary>
        public static ulong LocalSteamIdOrZero
        {
            get
            {
                try { return IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0UL; }
                catch { return 0UL; }
            }
        }

        /// <summary>
        /// 0 for an unknown connection id.
        /// </summary>
        public ulong GetSteamId(int connectionId)
            => _byId.TryGetValue(connectionId, out var c) ? c.SteamId : 0UL;
        public string LocalEndpointDescription => "over Steam";

        public event Action<int> Connected;
        public event Action<int, string> Disconnected;
        /// <summary>
        /// Arguments are connection id, buffer, length and reliability; reliability is null for
        /// older packets, which carry no flag, and true or false for newer messages.
        /// </summary>
        public event Action<int, byte[], int, bool?> Received;

        /// <summary>
        /// One record per peer, whichever network it uses; FallBack can turn Modern off while
        /// keeping the same Id.
        /// </summary>
        sealed class Conn
        {
            public int Id;
            public ulong SteamId;
            public float LastReceive;
            public float ConnectedAt;
            public bool HeardFrom;      // any packet or message ever received
            public bool Modern;         // on the newer network, not the older
            public string Lost;         // newer network only
            public string Route;        // for the log: directly, or through Steam's relays
            /// <summary>
            /// Stays -1 until CheckLinks reads a ping, so older links never report one.
            /// </summary>
            public int PingMs = -1;
            /// <summary>
            /// Created only by a client's Connect; cleared by Incoming on the first arrival or
            /// taken by FallBack.
            /// </summary>
            public List<byte[]> Unanswered;   // newer network only, until the peer is heard from
        }

        // ---- host -------------------------------------------------------------

        public bool StartHost(int port, int maxConnections)
        {
            // Ends any previous session first, so a host never inherits old connections.
            Stop();
            if (!IsAvailable)
            {
                Log.Error("[Steam] Steam is not initialised.");
                return false;
            }
            _isHost = true;
            _maxConnections = maxConnections;
            _running = true;
            // A host always tries the newer network, whatever PreferMessages says; if Prepare
            // fails it serves the older one only.
            PrepareMessages();
            // Accepts friends now and schedules the next pass; the port argument is not used on
            // this transport.
            AcceptFriends();
            var messages = _messages != null ? "newer and older" : "older only";
            Log.Msg($"[Steam] Hosting as Steam id {LocalSteamIdOrZero}. Friends can join with this Steam id. Networking: {messages}.");
            return true;
        }

        // ---- client -----------------------------------------------------------

        /// <summary>
        /// address carries the host's Steam id; the port is not used on this transport.
        /// </summary>
        public bool Connect(string address, int defaultPort)
        {
            // Clears any earlier session before a new one starts.
            Stop();
            if (!IsAvailable)
            {
                Log.Error("[Steam] Steam is not initialised.");
                return false;
            }
            // The address must parse as a nonzero number after trimming, so "0", "abc" or null are
            // rejected.
            if (!ulong.TryParse(address?.Trim(), out var steamId) || steamId == 0)
            {
                Log.Error($"[Steam] '{address}' is not a Steam id. Ask the host for the number " +
                          "shown in their co-op menu.");
                return false;
            }

            _isHost = false;
            _running = true;
            // A client uses the newer network only when it asks for it; otherwise _messages stays
            // null from Stop and the link is older.
            if (PreferMessages) PrepareMessages();
            // The connection exists at once, with no handshake; the host learns of it from the
            // first packet or message that arrives.
            var conn = AddConn(steamId, modern: _messages != null);
            if (conn.Modern)
            {
                // Only this list lets a link fall back, so only a client's newer link can ever
                // switch networks.
                conn.Unanswered = new List<byte[]>();
                _messages.Close(steamId);   // a stale link to this peer must not get in the way
            }
            Log.Msg($"[Steam] Connecting to Steam id {steamId} over {(conn.Modern ? "Steam's newer networking" : "Steam's older networking")} ...");
            // Raised before the host has answered; if nothing comes back, PollMessages falls back
            // or Poll removes the connection on timeout.
            Connected?.Invoke(conn.Id);
            return true;
        }

        // ---- both sides -------------------------------------------------------

        public void Stop()
        {
            // Sessions are closed here without RemoveConn, so Stop raises no Disconnected events.
            if (_running)
                foreach (var c in _byId.Values)
                    Close(c);

            // Cleared only after the loop above, since closing a newer link goes through
            // _messages.
            _messages = null;
            _allowed.Clear();
            _byId.Clear();
            _bySteam.Clear();
            _running = false;
            ReceiveBacklog = false;
            ReceiveBudgetHits = 0;
            _writeBuf = null;
            _readBuf = null;
            _scratch = Array.Empty<byte>();
        }

        /// <summary>
        /// Any exception from Prepare is logged and leaves _messages null, so the session runs on
        /// the older network.
        /// </summary>
        void PrepareMessages()
        {
            _messages = null;
            if (Messages == null) return;
            try
            {
                if (Messages.Prepare()) _messages = Messages;
            }
            catch (Exception ex) { Log.Warn($"[Steam] the newer networking is unavailable: {ex.Message}"); }
        }

        /// <summary>
        /// Closing is best effort; any exception from either network is swallowed.
        /// </summary>
        void Close(Conn c)
        {
            try
            {
                if (c.Modern) _messages?.Close(c.SteamId);
                else SteamNetworking.CloseP2PSessionWithUser(new CSteamID { m_SteamID = c.SteamId });
            }
            catch { }
        }

        /// <summary>
        /// Both timers start now, so the timeouts in Poll and PollMessages count from creation.
        /// </summary>
        Conn AddConn(ulong steamId, bool modern)
        {
            var c = new Conn
            {
                Id = _nextConnId++,
                SteamId = steamId,
                LastReceive = Now,
                ConnectedAt = Now,
                Modern = modern,
            };
            _byId[c.Id] = c;
            _bySteam[steamId] = c;
            return c;
        }

        /// <summary>
        /// The record leaves both maps before Disconnected runs, so a handler already sees the
        /// connection as unknown.
        /// </summary>
        void RemoveConn(Conn c, string reason)
        {
            _byId.Remove(c.Id);
            _bySteam.Remove(c.SteamId);
            Close(c);
            Disconnected?.Invoke(c.Id, reason);
        }

        void AcceptFriends()
        {
            // Scheduled before the calls, so a pass that throws still waits the full interval
            // before trying again.
            _nextFriendAccept = Now + FriendAcceptInterval;
            try
            {
                var n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (int i = 0; i < n; i++)
                {
                    var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                    // Blocked friends are neither accepted nor added to _allowed.
                    if (IsSteamIdBlocked?.Invoke(id.m_SteamID) == true) continue;
                    SteamNetworking.AcceptP2PSessionWithUser(id);
                    _allowed.Add(id.m_SteamID);
                }
            }
            catch (Exception ex) { Log.Debug("[Steam] AcceptFriends: " + ex.Message); }
        }

        /// <summary>
        /// A host accepts the given id, so a member who was never a friend is reachable.
        /// </summary>
        public void AllowUser(ulong steamId)
        {
            // Ignored on a client, when stopped, or for id 0.
            if (!_running || !_isHost || steamId == 0) return;
            SteamNetworking.AcceptP2PSessionWithUser(new CSteamID { m_SteamID = steamId });
            _allowed.Add(steamId);
            _messages?.Accept(steamId);
        }

        /// <summary>
        /// Accepts every allowed peer on the newer network, repeated so a peer's
        /// next attempt is accepted too.
        /// </summary>
        void AcceptWaiting(float now)
        {
            // Only called while _messages is set; the block check runs on every pass, so an id
            // blocked later stops being accepted.
            _nextAccept = now + AcceptInterval;
            foreach (var id in _allowed)
            {
                if (IsSteamIdBlocked?.Invoke(id) == true) continue;
                _messages.Accept(id);
            }
        }

        void CheckLinks(float now)
        {
            // Runs only for newer links, since older ones have no status here.
            _nextStatus = now + StatusInterval;
            foreach (var c in _byId.Values)
            {
                if (!c.Modern || !_messages.TryGetStatus(c.SteamId, out var status)) continue;

                c.PingMs = status.PingMs;

                // A link that delivered something within the last second is not marked lost even
                // when Steam reports it closed.
                if (status.Closed && c.Lost == null && now - c.LastReceive >= 1f)
                {
                    // This string becomes the Disconnected reason when PollMessages removes the
                    // link.
                    c.Lost = status.ClosedByPeer ? "RemoteConnectionClose" : "Timeout";
                    Log.Info($"[Steam] connection {c.Id}: Steam reports the link closed " +
                             $"(state {status.State}, reason {status.EndReason})");
                }

                if (status.Connected)
                {
                    var route = status.Relayed ? "through Steam's relays" : "directly";
                    // The route is logged only when it changes, not on every status pass.
                    if (route != c.Route)
                    {
                        c.Route = route;
                        Log.Info($"[Steam] connection {c.Id} runs {route} (newer networking, ping {status.PingMs} ms)");
                    }
                }
            }
        }

        /// <summary>
        /// Only the asker falls back: it still holds what it sent unanswered.
        /// </summary>
        void FallBack(Conn c, float now)
        {
            Log.Msg($"[Steam] no answer over Steam's newer networking; trying the older one");

            // The same Conn and Id carry on over the older network, so listeners see no
            // disconnect.
            Close(c);
            c.Modern = false;
            c.Lost = null;
            c.PingMs = -1;
            // HeardFrom is still false, so the older link gets the full FirstPacketTimeout from
            // now.
            c.ConnectedAt = c.LastReceive = now;

            var pending = c.Unanswered;
            // Cleared before resending; a non-modern link would not add to it anyway.
            c.Unanswered = null;
            foreach (var message in pending)
                Send(c.Id, message, message.Length, reliable: true);
        }

        /// <summary>
        /// Validation is the same for both networks: a blocked id is refused whichever
        /// network it arrives on.
        /// </summary>
        Conn Incoming(ulong steamId, bool modern, float now)
        {
            // A blocked id that already has a connection keeps it, but its arrivals are dropped,
            // so LastReceive stops advancing and Poll times it out.
            if (_isHost && IsSteamIdBlocked?.Invoke(steamId) == true)
            {
                if (!_bySteam.ContainsKey(steamId))
                {
                    if (modern) _messages.Close(steamId);
                    else SteamNetworking.CloseP2PSessionWithUser(new CSteamID { m_SteamID = steamId });
                }
                return null;
            }

            // A client ignores arrivals on the other network. On a host, an older arrival always
            // replaces a newer link; a newer one is dropped when the older link was heard 1.2 s
            // ago (1.2 < 3) but replaces it once 3 s have passed.
            if (_bySteam.TryGetValue(steamId, out var existing) && existing.Modern != modern)
            {
                // A peer that switched networks replaces its old link, unless the newer path
                // shows up while the older one was heard from within the last few seconds.
                if (!_isHost || (modern && now - existing.LastReceive < StalePathSeconds)) return null;
                RemoveConn(existing, "reconnected");
                existing = null;
            }

            if (existing == null)
            {
                // Only a host creates connections from arrivals; a client answers only on the link
                // Connect made.
                if (!_isHost || !_running) return null;

                // Counts links on both networks, so 4 older plus 0 newer fills a cap of 4.
                if (_byId.Count >= _maxConnections)
                {
                    Log.Warn($"[Steam] rejecting {steamId}: session full");
                    return null;
                }
                // The session is accepted before the record is added, on whichever network the
                // peer used.
                if (modern) _messages.Accept(steamId);
                else SteamNetworking.AcceptP2PSessionWithUser(new CSteamID { m_SteamID = steamId });
                existing = AddConn(steamId, modern);
                Log.Info($"[Steam] new peer Steam id {steamId} (conn {existing.Id}, {(modern ? "newer" : "older")} networking)");
                Connected?.Invoke(existing.Id);
            }

            // Any accepted arrival refreshes the timer, marks the peer heard, and ends the holding
            // of unanswered messages.
            existing.LastReceive = now;
            existing.HeardFrom = true;
            existing.Unanswered = null;
            return existing;
        }

        // ---- per frame --------------------------------------------------------

        public void Poll()
        {
            if (!_running) return;
            var now = Now;

            if (_isHost && now >= _nextFriendAccept) AcceptFriends();
            // Reset every poll; PollMessages and the loop below may set it again.
            ReceiveBacklog = false;

            // The newer network is drained before the older one.
            if (_messages != null) PollMessages(now);

            try
            {
                int received = 0;
                while (_running && received < 256
                       && SteamNetworking.IsP2PPacketAvailable(out var size, Channel))
                {
                    received++;
                    // Grows to at least the packet size and at least 4096 bytes.
                    if (_readBuf == null || _readBuf.Length < size)
                        _readBuf = new Il2CppStructArray<byte>(Math.Max(size, 4096u));

                    uint bytesRead = 0;
                    var remote = default(CSteamID);
                    // A failed read ends the loop for this poll.
                    if (!SteamNetworking.ReadP2PPacket(_readBuf, (uint)_readBuf.Length, ref bytesRead, ref remote, Channel))
                        break;

                    var conn = Incoming(remote.m_SteamID, modern: false, now);
                    if (conn != null)
                    {
                        int len = (int)bytesRead;
                        // Doubles at least: a 4096-byte scratch meeting a 5000-byte packet becomes
                        // max(5000, max(4096, 8192)) = 8192.
                        if (_scratch.Length < len) _scratch = new byte[Math.Max(len, Math.Max(4096, _scratch.Length * 2))];
                        _readBuf.AsSpan().Slice(0, len).CopyTo(_scratch);
                        try { Received?.Invoke(conn.Id, _scratch, len, null); }
                        catch (Exception ex) { Log.Error("[Steam] receive handler", ex); }
                    }
                }
                // Backlog is reported only when a packet is still waiting after the 256th.
                if (_running && received == 256
                    && SteamNetworking.IsP2PPacketAvailable(out _, Channel))
                {
                    ReceiveBacklog = true;
                    ReceiveBudgetHits++;
                }
            }
            catch (Exception ex) { Log.Warn("[Steam] poll: " + ex.Message); }

            _tmp.Clear();
            // A heard peer last reached at 100 s is removed at 120.5 s (20.5 > 20); an unheard one
            // gets 50 s.
            foreach (var conn in _byId.Values)
                if (now - conn.LastReceive > (conn.HeardFrom ? PeerTimeout : FirstPacketTimeout)) _tmp.Add(conn.Id);
            // Looked up again, because a Disconnected handler run by an earlier removal can change
            // _byId.
            foreach (var id in _tmp)
                if (_byId.TryGetValue(id, out var c)) RemoveConn(c, "timeout");
        }

        void PollMessages(float now)
        {
            try
            {
                if (_isHost && now >= _nextAccept) AcceptWaiting(now);

                int n = 0;
                while (_running && n < 256
                       && _messages.Receive(Channel, ref _scratch, out int length, out ulong remote, out bool reliable))
                {
                    n++;
                    // Empty messages are dropped without creating or refreshing a connection.
                    var conn = length > 0 ? Incoming(remote, modern: true, now) : null;
                    if (conn != null)
                    {
                        try { Received?.Invoke(conn.Id, _scratch, length, reliable); }
                        catch (Exception ex) { Log.Error("[Steam] receive handler", ex); }
                    }
                }
                // A handler may have called Stop, leaving _messages null, so nothing more is done.
                if (!_running) return;
                // Unlike the older loop, reaching 256 sets the backlog even if the queue was just
                // emptied.
                if (n == 256)
                {
                    ReceiveBacklog = true;
                    ReceiveBudgetHits++;
                }

                if (now >= _nextStatus) CheckLinks(now);
            }
            catch (Exception ex) { Log.Warn("[Steam] poll (newer networking): " + ex.Message); }

            _tmp.Clear();
            foreach (var conn in _byId.Values)
            {
                if (!conn.Modern) continue;
                // A client that connects at 0 s with no answer falls back after 15 s, well before
                // the 50 s first-packet timeout in Poll, and the older link then runs to about 65
                // s.
                if (conn.Lost != null || (!_isHost && !conn.HeardFrom && now - conn.ConnectedAt > MessagesAnswerTimeout))
                    _tmp.Add(conn.Id);
            }
            foreach (var id in _tmp)
                if (_byId.TryGetValue(id, out var c))
                {
                    // A client never heard from falls back; any other listed link is removed with
                    // its Lost reason.
                    if (!_isHost && !c.HeardFrom) FallBack(c, now);
                    else RemoveConn(c, c.Lost);
                }
        }

        public SendResult Send(int connectionId, byte[] data, int length, bool reliable)
        {
            if (!_running || !_byId.TryGetValue(connectionId, out var c))
                return new SendResult(SendStatus.NotConnected, reliable);
            // Rejects a null buffer, zero length, or a length past the buffer end.
            if (data == null || length < 1 || length > data.Length) return new SendResult(SendStatus.Error, reliable);
            // A 1500-byte unreliable send goes reliable; the returned result carries the
            // reliability actually used.
            if (!reliable && length > MaxUnreliableBytes)
                reliable = true;
            if (length > MaxReliableBytes)
                return new SendResult(SendStatus.TooLarge, reliable);

            // Newer links go through SendMessage; the rest of this method is the older network.
            if (c.Modern) return SendMessage(c, data, length, reliable);

            try
            {
                if (_writeBuf == null || _writeBuf.Length < length)
                {
                    // Grows by doubling from the current size or 4096: 10,000 bytes takes 4096 to
                    // 8192 to 16384.
                    int cap = _writeBuf?.Length ?? 4096;
                    while (cap < length) cap *= 2;
                    _writeBuf = new Il2CppStructArray<byte>(cap);
                }
                new Span<byte>(data, 0, length).CopyTo(_writeBuf.AsSpan());

                var type = reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable;
                var ok = SteamNetworking.SendP2PPacket(
                    new CSteamID { m_SteamID = c.SteamId }, _writeBuf, (uint)length, type, Channel);
                // A false return from Steam reads as a broken link.
                return new SendResult(ok ? SendStatus.Sent : SendStatus.Broken, reliable);
            }
            catch (Exception) { return new SendResult(SendStatus.Error, reliable); }
        }

        SendResult SendMessage(Conn c, byte[] data, int length, bool reliable)
        {
            // The newer network's own cap applies before anything is kept or sent.
            if (length > MaxMessageBytes) return new SendResult(SendStatus.TooLarge, reliable);

            // Reliable copies are kept only while the client holds Unanswered, so FallBack can
            // resend them.
            if (reliable && c.Unanswered != null && c.Unanswered.Count < MaxUnanswered)
                c.Unanswered.Add(new Span<byte>(data, 0, length).ToArray());

            try
            {
                var result = _messages.Send(c.SteamId, data, length, reliable, Channel);
                // Only Broken marks the link lost, so the next PollMessages removes it or falls
                // back; a Full result reads as Broken to the caller without marking it.
                if (result == SteamMessageResult.Broken && c.Lost == null) c.Lost = "Timeout";
                return new SendResult(result switch
                {
                    SteamMessageResult.Accepted => SendStatus.Sent,
                    SteamMessageResult.Error => SendStatus.Error,
                    _ => SendStatus.Broken,
                }, reliable);
            }
            catch (Exception) { return new SendResult(SendStatus.Error, reliable); }
        }

        public void Disconnect(int connectionId)
        {
            // Raises Disconnected with "closed"; an unknown id is ignored.
            if (_byId.TryGetValue(connectionId, out var c))
                RemoveConn(c, reason: "closed");
        }

        public int GetRttMs(int connectionId)
            => _byId.TryGetValue(connectionId, out var c) && c.PingMs > 0 ? c.PingMs : -1;

        public bool TryGetPeerStatus(int connectionId, out TransportPeerStatus status)
        {
            status = default;
            if (!_running || !_byId.TryGetValue(connectionId, out var c)) return false;
            try
            {
                // The newer network reports no packet count or session error, so those stay at
                // their defaults.
                if (c.Modern)
                {
                    if (!_messages.TryGetStatus(c.SteamId, out var m)) return false;
                    status = new TransportPeerStatus
                    {
                        Available = true,
                        Active = m.Connected,
                        Connecting = m.Connecting,
                        UsingRelay = m.Relayed,
                        QueuedBytes = m.QueuedBytes,
                    };
                    return true;
                }
                if (!SteamNetworking.GetP2PSessionState(new CSteamID { m_SteamID = c.SteamId }, out var state))
                    return false;
                status = new TransportPeerStatus
                {
                    Available = true,
                    Active = state.m_bConnectionActive != 0,
                    Connecting = state.m_bConnecting != 0,
                    UsingRelay = state.m_bUsingRelay != 0,
                    QueuedBytes = state.m_nBytesQueuedForSend,
                    QueuedPackets = state.m_nPacketsQueuedForSend,
                    SessionError = state.m_eP2PSessionError,
                };
                return true;
            }
            catch { return false; }
        }

        public string DescribeConnection(int connectionId)
            => _byId.TryGetValue(connectionId, out var c) ? $"Steam id {c.SteamId}" : "?";

        /// <summary>
        /// Disposing only stops, so a disposed transport can be started again.
        /// </summary>
        public void Dispose() => Stop();
    }
}
