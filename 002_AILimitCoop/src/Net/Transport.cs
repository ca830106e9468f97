using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// One way of moving the session's packets: UDP (UdpTransport) or Steam (SteamP2PTransport).
    /// Every event fires from Poll, on the caller's thread.
    /// </summary>
    public interface INetTransport : IDisposable
    {
        string Name { get; }
        /// <summary>How others reach this side, for the status line ("on port 7777").</summary>
        string LocalEndpointDescription { get; }
        bool IsRunning { get; }
        bool StartHost(int port, int maxConnections);
        bool Connect(string address, int defaultPort);
        void Stop();
        void Poll();
        SendResult Send(int connectionId, byte[] data, int length, bool reliable);
        void Disconnect(int connectionId);
        /// <summary>-1 while unknown.</summary>
        int GetRttMs(int connectionId);
        string DescribeConnection(int connectionId);
        event Action<int> Connected;
        event Action<int, string> Disconnected;
        /// <summary>Connection, buffer, length and whether it came reliably (null: the transport can't tell).
        /// The buffer is reused for the next packet.</summary>
        event Action<int, byte[], int, bool?> Received;
    }

    /// <summary>A transport whose connections carry a verified Steam id.</summary>
    public interface ISteamIdentityTransport
    {
        /// <summary>0 for an unknown connection.</summary>
        ulong GetSteamId(int connectionId);
        Func<ulong, bool> IsSteamIdBlocked { get; set; }
    }

    /// <summary>What a transport can tell about its links beyond round trips.</summary>
    public interface ITransportDiagnostics
    {
        bool ReceiveBacklog { get; }
        long ReceiveBudgetHits { get; }
        bool TryGetPeerStatus(int connectionId, out TransportPeerStatus status);
    }

    /// <summary>Steam's newer networking (messages to a Steam id), as SteamP2PTransport uses it.</summary>
    public interface ISteamMessages
    {
        /// <summary>False when the newer networking can't be used here.</summary>
        bool Prepare();
        SteamMessageResult Send(ulong steamId, byte[] data, int length, bool reliable, int channel);
        /// <summary>Reads one waiting message into buffer, growing it as needed; false when none waits.</summary>
        bool Receive(int channel, ref byte[] buffer, out int length, out ulong steamId, out bool reliable);
        bool Accept(ulong steamId);
        void Close(ulong steamId);
        bool TryGetStatus(ulong steamId, out SteamMessageStatus status);
    }

    public enum SendStatus
    {
        Sent,
        Accepted,
        NotConnected,
        Error,
        Broken,
        TooLarge,
        BufferFull,
    }

    /// <summary>What became of one send. Reliable is the mode actually used, which may differ from the one asked for.</summary>
    public readonly struct SendResult
    {
        public readonly SendStatus Status;
        public readonly bool Reliable;

        public SendResult(SendStatus status, bool reliable)
        {
            Status = status;
            Reliable = reliable;
        }

        /// <summary>The local side took the packet; nothing is known about its delivery.</summary>
        public bool LocallyAccepted => Status == SendStatus.Sent || Status == SendStatus.Accepted;
    }

    public struct TransportPeerStatus
    {
        public bool Available, Active, Connecting, UsingRelay;
        public int QueuedBytes, QueuedPackets, SessionError;
    }

    public enum SteamMessageResult
    {
        Accepted,
        Full,
        Broken,
        Error,
    }

    public struct SteamMessageStatus
    {
        public int State;
        public bool Connecting, Connected, Closed, ClosedByPeer, Relayed;
        public int EndReason, PingMs, QueuedBytes;
    }

    public enum TrafficReliability : byte
    {
        Unknown,
        Reliable,
        Unreliable,
    }

    public enum SessionRole
    {
        None,
        Host,
        Client,
    }

    public enum SessionState
    {
        Idle,
        Connecting,
        Connected,
        Failed,
    }

    /// <summary>Where the host's game is, for the lobby list.</summary>
    public struct LobbyDetails
    {
        public int Area, NewGame, Level;
    }
}
