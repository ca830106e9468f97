/*
 * Wraps LiteNetLib as a UDP INetTransport in which one instance is either a host (StartHost binds
 * a fixed port) or a client (Connect dials one address). Starting either role first calls Stop,
 * which discards the previous manager. Nothing happens between calls to Poll: Poll pumps
 * PollEvents, which runs the listener callbacks wired in the constructor. Those callbacks keep the
 * connection-id-to-peer map current and raise Connected, Disconnected and Received. Send,
 * Disconnect, GetRttMs and DescribeConnection look peers up in that map, so they only see peers
 * whose connect callback has already run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AILimitCoop.Util;
using LiteNetLib;
using LiteNetLib.Utils;

namespace AILimitCoop.Net
{
    /// <summary>
    /// INetTransport over LiteNetLib — a C# UDP implementation with reliable-ordered
    /// channels, connection handshake/timeout and direct connections
    /// (only the host needs a reachable port).
    ///
    /// LiteNetLib is pumped manually (PollEvents from Poll) so all
    /// transport callbacks stay on the calling thread.
    /// </summary>
    public sealed class UdpTransport : INetTransport, IDisposable
    {
        public string Name { get { return "UDP"; } }
        /// <summary>
        /// True only between a successful StartHost or Connect and the next Stop, because every
        /// failure path resets _manager to null.
        /// </summary>
        public bool IsRunning { get { return _manager != null && _manager.IsRunning; } }

        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private NetManager _manager;
        /// <summary>
        /// Keyed by the LiteNetLib peer Id, which is the connection id handed out through the
        /// events; filled on connect, removed on disconnect, emptied by Stop.
        /// </summary>
        private readonly Dictionary<int, NetPeer> _peers = new Dictionary<int, NetPeer>();
        private int _maxConnections;
        private bool _isHost;
        private int _port;
        /// <summary>
        /// Receive buffer reused for every incoming packet; grown on demand and never shrunk.
        /// </summary>
        private byte[] _scratch = new byte[2048];

        public event Action<int> Connected;
        public event Action<int, string> Disconnected;
        /// <summary>
        /// The byte array passed here is the shared scratch buffer, valid only for the first length
        /// bytes and only until the next packet arrives, so handlers must copy anything they keep;
        /// the flag tells whether the packet came on a reliable delivery method.
        /// </summary>
        public event Action<int, byte[], int, bool?> Received;

        public UdpTransport()
        {
            // Attached once and kept across every StartHost and Connect, since each new NetManager
            // is built on this same listener.
            _listener.ConnectionRequestEvent += OnConnectionRequest;
            _listener.PeerConnectedEvent += OnPeerConnected;
            _listener.PeerDisconnectedEvent += OnPeerDisconnected;
            _listener.NetworkReceiveEvent += OnReceive;
            _listener.NetworkErrorEvent += OnError;
        }

        public string LocalEndpointDescription
        {
            // Clients return an empty string; only the host binds a known port.
            get { return _isHost ? "on port " + _port : ""; }
        }

        private NetManager CreateManager()
        {
            // AutoRecycle returns each packet reader to the pool after NetworkReceiveEvent
            // returns, which is why OnReceive copies the bytes out first. A peer silent for 15000
            // ms is dropped while pings go out every 1000 ms; a client retries its connect every
            // 500 ms up to 10 times, roughly 5 s in total.
            var m = new NetManager(_listener)
            {
                AutoRecycle = true,
                DisconnectTimeout = 15000,
                PingInterval = 1000,
                UnconnectedMessagesEnabled = false,
                IPv6Enabled = false,
                UpdateTime = 15,
                ReconnectDelay = 500,
                MaxConnectAttempts = 10,
            };
            // Applied to every manager, so the dev settings affect host and client alike.
            ApplySimulation(m);
            return m;
        }

        // DEV ONLY — synthetic latency / packet loss from com.ailimit.coop.dev.cfg.
        // Inert with the shipped defaults (0 ms, 0 %).
        private static void ApplySimulation(NetManager m)
        {
            // A missing config entry counts as 0 and negative values are clamped to 0.
            int latency = Math.Max(0, CoopConfig.SimulatedLatencyMs?.Value ?? 0);
            int jitter = Math.Max(0, CoopConfig.SimulatedJitterMs?.Value ?? 0);
            // Clamped to 0..100, so 150 becomes 100.
            int loss = Math.Min(100, Math.Max(0, CoopConfig.SimulatedPacketLossPercent?.Value ?? 0));
            // Jitter alone does nothing: with latency 0 and loss 0 the manager is left untouched.
            if (latency <= 0 && loss <= 0)
            {
                return;
            }

            try
            {
                if (latency > 0)
                {
                    m.SimulateLatency = true;
                    m.SimulationMinLatency = latency;
                    // The delay range runs from latency to latency+jitter, e.g. 50 ms and 20 ms
                    // give 50..70 ms.
                    m.SimulationMaxLatency = latency + jitter;
                }
                if (loss > 0)
                {
                    m.SimulatePacketLoss = true;
                    m.SimulationPacketLossChance = loss;
                }
                Log.Msg("[UDP] SIMULATED NETWORK CONDITIONS ACTIVE: " + latency + "ms (+" + jitter
                        + "ms jitter) delay, " + loss + "% packet loss. "
                        + "This is a testing aid; set the Simulated* options in "
                        + "com.ailimit.coop.dev.cfg back to 0 for real play.");
            }
            catch (Exception ex)
            {
                // Older LiteNetLib builds without condition simulation.
                Log.Warn("[UDP] this LiteNetLib build does not support condition simulation: " + ex.Message);
            }
        }

        public bool StartHost(int port, int maxConnections)
        {
            // Stop drops any previous host or client socket and the peer entries, so the new role
            // starts with an empty map.
            Stop();
            _isHost = true;
            _port = port;
            _maxConnections = maxConnections;
            _manager = CreateManager();
            try
            {
                // False means the bind failed; the manager is dropped so IsRunning reports false.
                if (!_manager.Start(port))
                {
                    Log.Error("[UDP] Could not bind UDP port " + port + ". Is another host running on this port?");
                    _manager = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[UDP] StartHost", ex);
                _manager = null;
                return false;
            }
            Log.Msg("[UDP] Hosting on UDP port " + port);
            return true;
        }

        public bool Connect(string address, int defaultPort)
        {
            Stop();
            _isHost = false;

            string host;
            int port;
            // On a failed parse no socket is created.
            if (!TryParseAddress(address, defaultPort, out host, out port))
            {
                Log.Error("[UDP] Invalid address '" + address + "'. Use ip:port, e.g. 192.168.1.10:7777");
                return false;
            }

            _manager = CreateManager();
            try
            {
                if (!_manager.Start())
                {
                    Log.Error("[UDP] Could not start client socket.");
                    _manager = null;
                    return false;
                }
                // The key must equal the one OnConnectionRequest checks with AcceptIfKey, or the
                // host rejects the request. A non-null peer only means the attempt started:
                // Connected fires later from Poll once the handshake completes, or Disconnected
                // fires after the retries run out.
                var peer = _manager.Connect(host, port, "AILIMITCOOP");
                if (peer == null)
                {
                    Log.Error("[UDP] Connect returned null.");
                    // Stop rather than just nulling the field, because the socket is already
                    // running here.
                    Stop();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[UDP] Connect", ex);
                Stop();
                return false;
            }

            // True only means the attempt is under way, not that the peer is connected.
            Log.Msg("[UDP] Connecting to " + host + ":" + port + " ...");
            return true;
        }

        /// <summary>
        /// Splits at a single colon; with no colon, or with several as in a bare IPv6 literal, the
        /// whole text becomes the host and defaultPort is kept. "host:7777" gives host and 7777;
        /// "host:" fails because an empty port does not parse; ":7777" has its colon at index 0, so
        /// the whole text becomes the host with defaultPort.
        /// </summary>
        public static bool TryParseAddress(string address, int defaultPort, out string host, out int port)
        {
            host = null;
            port = defaultPort;
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            address = address.Trim();

            int colon = address.LastIndexOf(':');
            if (colon > 0 && address.IndexOf(':') == colon) // exactly one colon -> host:port
            {
                host = address.Substring(0, colon);
                if (!int.TryParse(address.Substring(colon + 1), out port))
                {
                    return false;
                }
            }
            else
            {
                host = address;
            }
            // The port must be 1..65535, so an out-of-range defaultPort also makes the parse fail.
            return host.Length > 0 && port > 0 && port < 65536;
        }

        public void Stop()
        {
            if (_manager != null)
            {
                // Exceptions while stopping are swallowed so that failure paths and Dispose can
                // always call Stop.
                try { _manager.Stop(); } catch { }
                _manager = null;
            }
            // Disconnected is not raised for peers dropped here.
            _peers.Clear();
        }

        public void Poll()
        {
            // Does nothing before a start or after Stop; every connect, disconnect, receive and
            // error callback runs inside this call on the caller's thread.
            _manager?.PollEvents();
        }

        public SendResult Send(int connectionId, byte[] data, int length, bool reliable)
        {
            NetPeer peer;
            // The connection check comes before the argument checks, so an unknown id yields
            // NotConnected even when the data is also bad.
            if (!_peers.TryGetValue(connectionId, out peer) || peer.ConnectionState != LiteNetLib.ConnectionState.Connected)
            {
                return new SendResult(SendStatus.NotConnected, reliable);
            }
            if (data == null || length < 1 || length > data.Length)
            {
                return new SendResult(SendStatus.Error, reliable);
            }

            DeliveryMethod method = reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
            // Unreliable packets that exceed the current PMTU must be fragmented -> switch to reliable send.
            if (!reliable && length > peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable))
            {
                method = DeliveryMethod.ReliableUnordered;
            }

            try
            {
                peer.Send(data, 0, length, method);
                // The flag reports whether the packet actually went reliable, not what the caller
                // asked for.
                return new SendResult(SendStatus.Accepted, method != DeliveryMethod.Unreliable);
            }
            catch (Exception)
            {
                return new SendResult(SendStatus.Error, method != DeliveryMethod.Unreliable);
            }
        }

        public void Disconnect(int connectionId)
        {
            NetPeer peer;
            if (_peers.TryGetValue(connectionId, out peer))
            {
                // The peer stays in the map until OnPeerDisconnected runs during a later Poll.
                peer.Disconnect();
            }
        }

        public int GetRttMs(int connectionId)
        {
            NetPeer peer;
            // -1 means unknown: either no such peer or an RTT that is not above zero.
            if (!_peers.TryGetValue(connectionId, out peer) || peer.RoundTripTime <= 0)
            {
                return -1;
            }
            return peer.RoundTripTime;
        }

        public string DescribeConnection(int connectionId)
        {
            NetPeer peer;
            if (!_peers.TryGetValue(connectionId, out peer))
            {
                return "?";
            }
            return peer.Address + ":" + peer.Port;
        }

        // ---- LiteNetLib callbacks ----

        private void OnConnectionRequest(ConnectionRequest request)
        {
            // A client never accepts incoming connections.
            if (!_isHost)
            {
                request.Reject();
                return;
            }
            // The limit counts only peers whose connect callback has already run.
            if (_peers.Count >= _maxConnections)
            {
                Log.Warn("[UDP] Rejected " + request.RemoteEndPoint + ": session full");
                request.Reject();
                return;
            }
            // The connection key keeps random scanners and other software out.
            request.AcceptIfKey("AILIMITCOOP");
        }

        private void OnPeerConnected(NetPeer peer)
        {
            _peers[peer.Id] = peer;
            Log.Info("[UDP] Connected: " + peer.Address + ":" + peer.Port + " (conn " + peer.Id + ")");
            // Raised after the map entry exists, so handlers can Send to this id right away.
            Connected?.Invoke(peer.Id);
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            _peers.Remove(peer.Id);
            // The text is the DisconnectReason name, with "/" and the socket error appended when
            // one is set, e.g. "Timeout" or "ConnectionFailed/ConnectionRefused".
            string reason = info.Reason.ToString();
            if (info.SocketErrorCode != SocketError.Success)
            {
                reason += "/" + info.SocketErrorCode;
            }
            Log.Info("[UDP] Disconnected: conn " + peer.Id + " (" + reason + ")");
            Disconnected?.Invoke(peer.Id, reason);
        }

        private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            int length = reader.AvailableBytes;
            if (length <= 0)
            {
                return;
            }
            // At least doubles: a 3000-byte packet arriving with the 2048-byte buffer yields a
            // 4096-byte buffer.
            if (_scratch.Length < length)
            {
                _scratch = new byte[Math.Max(length, _scratch.Length * 2)];
            }
            // Copy out before the pooled reader is recycled.
            reader.GetBytes(_scratch, length);
            try
            {
                // Only Unreliable and Sequenced count as unreliable, so all reliable methods
                // report true. Handler exceptions are caught here so they do not escape into
                // PollEvents.
                Received?.Invoke(peer.Id, _scratch, length, method != DeliveryMethod.Unreliable && method != DeliveryMethod.Sequenced);
            }
            catch (Exception ex)
            {
                Log.Error("[UDP] receive handler", ex);
            }
        }

        private void OnError(IPEndPoint endPoint, SocketError error)
        {
            Log.Warn("[UDP] Socket error " + error + " from " + endPoint);
        }

        // ---- helpers ----

        public static List<string> GetLanAddresses()
        {
            // Collects the IPv4 addresses of interfaces that are up and not loopback, skipping
            // 169.254.x.x link-local ones; any exception ends the scan and returns what was found
            // so far.
            var result = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) // IPv4 only
                        {
                            continue;
                        }
                        string text = ip.Address.ToString();
                        if (text.StartsWith("169.254.")) // link-local
                        {
                            continue;
                        }
                        result.Add(text);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
