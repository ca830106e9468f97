/*
 * Connects two sessions for tests without any sockets. Pipe.Pair makes two transports, each
 * queuing what it sends into the other end's inbox. Link hosts one session on one end and joins
 * the other session to the second end. Nothing moves between the ends except during Poll, so
 * Link.Pump polls both sides several times to deliver the handshake and any queued messages.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using Xunit;

namespace Coop.Tests;

/// <summary>Two sessions, one hosting and one joined to it, through an in-memory link.</summary>
internal sealed class Link : IDisposable
{
    public readonly Session Host, Client;

    /// <summary>The host's session with a new one joined to it.</summary>
    public Link(Session host) : this(host, new Session())
    {
    }

    /// <summary>
    /// A host given without a client gets a fresh Session through the other constructor.
    /// </summary>
    public Link(Session host, Session client)
    {
        (Host, Client) = (host, client);
        // End a belongs to the host and end b to the client. The port 0 and the address "pipe" are
        // ignored by Pipe.
        var (a, b) = Pipe.Pair();
        Assert.True(host.Host(a, 0));
        Assert.True(client.Join(b, "pipe", 0));
        // The handshake takes several rounds of polling; the assert checks that Pump's rounds were
        // enough to connect.
        Pump();
        Assert.True(client.IsConnected);
    }

    public void Pump()
    {
        // Each round polls the host and then the client, so a reply sent during one poll is
        // delivered on the other side's next poll.
        for (int i = 0; i < 8; i++) { Host.Poll(); Client.Poll(); }
    }

    public void Dispose()
    {
        Client.Leave();
        Host.Leave();
    }
}

/// <summary>One end of an in-memory link: what one side sends, the other receives on its next poll.</summary>
internal sealed class Pipe : INetTransport
{
    /// <summary>
    /// The opposite end, linked both ways by Pair.
    /// </summary>
    private Pipe _other;
    /// <summary>
    /// Connect raises this flag on both ends, so each end fires Connected once on its next Poll.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Copies of sent bytes with their reliability flag, delivered in order on Poll.
    /// </summary>
    private readonly Queue<(byte[] Data, bool Reliable)> _inbox = new();

    public static (Pipe, Pipe) Pair()
    {
        var a = new Pipe();
        // Only a exists when b is built, so a's own link to b is set on the next line.
        var b = new Pipe { _other = a };
        a._other = b;
        return (a, b);
    }

    public string Name => "pipe";
    public string LocalEndpointDescription => "memory";
    public bool IsRunning { get; private set; }
    /// <summary>
    /// The port and connection limit are ignored; hosting only marks the end as running.
    /// </summary>
    public bool StartHost(int port, int maxConnections) => IsRunning = true;

    public bool Connect(string address, int defaultPort)
    {
        IsRunning = true;
        // Flagging the other end too lets the hosting side see the connection as well.
        _connecting = _other._connecting = true;
        return true;
    }

    public void Stop() => IsRunning = false;

    public void Poll()
    {
        // Connected fires before any queued data, and every connection uses id 1.
        if (_connecting) { _connecting = false; Connected?.Invoke(1); }
        while (_inbox.Count > 0)
        {
            var (data, reliable) = _inbox.Dequeue();
            Received?.Invoke(1, data, data.Length, reliable);
        }
    }

    public SendResult Send(int connectionId, byte[] data, int length, bool reliable)
    {
        // While the other end is stopped, sends report NotConnected and nothing is queued.
        if (!_other.IsRunning) return new SendResult(SendStatus.NotConnected, reliable);
        // Only the first length bytes are copied, so later changes to the sender's buffer don't
        // alter what arrives.
        _other._inbox.Enqueue((data.AsSpan(0, length).ToArray(), reliable));
        return new SendResult(SendStatus.Sent, reliable);
    }

    /// <summary>
    /// Disconnect does nothing, and Disconnected is never raised by this transport.
    /// </summary>
    public void Disconnect(int connectionId) { }
    public int GetRttMs(int connectionId) => 1;
    public string DescribeConnection(int connectionId) => "memory";
    public void Dispose() => Stop();
    public event Action<int> Connected;
    public event Action<int, string> Disconnected;
    public event Action<int, byte[], int, bool?> Received;
}
