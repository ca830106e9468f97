/*
 * Collects per-connection network statistics and turns them into log reports. Sent, Received and
 * ReceiveError update TrafficCounters keyed by connection, message byte and reliability, and they
 * create the connection's entry on first use. Send failures and receive errors are throttled to
 * one warning per 10 s per connection. Snapshot tallies accepted and rejected state messages per
 * peer and message id. Tick, called regularly, refreshes byte rates, RTT and transport status
 * about once a second. It also emits a summary on a timer, using the full Report when verbose
 * logging is on and CompactReport otherwise.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AILimitCoop.Net;

/// <summary>
/// Running totals for one key since the counter was created. Attempted counts every send, which is
/// then split into accepted or failed according to local acceptance. Promoted counts sends
/// requested as unreliable but carried as reliable.
/// </summary>
public sealed class TrafficCounter
{
    public long AttemptedMessages, AttemptedBytes, AcceptedMessages, AcceptedBytes,
        FailedMessages, FailedBytes, ReceivedMessages, ReceivedBytes, PromotedMessages;
    public long MalformedMessages, DispatchErrors;
    public int MaxSendBytes, MaxReceiveBytes;
    public double AttemptedBytesPerSecond, AcceptedBytesPerSecond, ReceivedBytesPerSecond;
    private long _attemptedBaseline, _acceptedBaseline, _receivedBaseline;
    private double _sampleAt;

    public TrafficCounter(double now) => _sampleAt = now;

    /// <summary>
    /// Rates update only after at least 1 s has elapsed: 3000 more bytes over 1.5 s give 2000 B/s.
    /// The baselines then move to the current totals.
    /// </summary>
    public void Sample(double now)
    {
        double elapsed = now - _sampleAt;
        if (elapsed < 1.0) return;
        AttemptedBytesPerSecond = (AttemptedBytes - _attemptedBaseline) / elapsed;
        AcceptedBytesPerSecond = (AcceptedBytes - _acceptedBaseline) / elapsed;
        ReceivedBytesPerSecond = (ReceivedBytes - _receivedBaseline) / elapsed;
        _attemptedBaseline = AttemptedBytes; _acceptedBaseline = AcceptedBytes;
        _receivedBaseline = ReceivedBytes; _sampleAt = now;
    }
}

public sealed class SnapshotReceipt
{
    /// <summary>
    /// Rejection counts are split by reason and are additive across Snapshot calls.
    /// </summary>
    public long Accepted, StaleRejected, AuthorityRejected, UnreadyRejected, LevelRejected;
    /// <summary>
    /// -1 means nothing has been accepted yet; Age then returns -1 and is otherwise never negative.
    /// </summary>
    public double LastAcceptedAt = -1;
    public double Age(double now) => LastAcceptedAt < 0 ? -1 : System.Math.Max(0, now - LastAcceptedAt);
}

public sealed class ConnectionDiagnostics
{
    /// <summary>
    /// -1 marks an unknown peer or RTT.
    /// </summary>
    public int LogicalPeer = -1, RttMs = -1;
    public TransportPeerStatus Steam;
    /// <summary>
    /// The two log fields are times before which warnings are suppressed; they start at 0, so the
    /// first warning at a non-negative time is emitted immediately.
    /// </summary>
    public double NextFailureLog, NextReceiveErrorLog, StatusAt = -1;
    public long Failures;
    public SendStatus LastFailure;
}

public sealed class NetworkDiagnostics
{
    /// <summary>
    /// Keyed by the reliability actually observed, so one message type can have up to three
    /// counters per connection.
    /// </summary>
    private readonly Dictionary<(int Conn, byte Msg, TrafficReliability Reliability), TrafficCounter>
        _traffic = new();
    private readonly Dictionary<int, ConnectionDiagnostics> _connections = new();
    private readonly Dictionary<(byte Peer, MsgId Msg), SnapshotReceipt> _snapshots = new();
    public double SummaryInterval = 30;
    private double _nextSample, _nextSummary;
    /// <summary>
    /// -1 means no poll has been observed since Reset, so the first ObservePoll records work time
    /// but no gap.
    /// </summary>
    private double _lastPoll = -1;
    private bool _receiveBacklog, _backlogAvailable;
    private long _receiveBudgetHits;

    public IReadOnlyDictionary<(int Connection, byte Message, TrafficReliability Reliability),
        TrafficCounter> Traffic => _traffic;
    public IReadOnlyDictionary<int, ConnectionDiagnostics> Connections => _connections;
    public IReadOnlyDictionary<(byte Peer, MsgId Message), SnapshotReceipt> Snapshots => _snapshots;
    public double MaxPollGapMs { get; private set; }
    public double MaxPollWorkMs { get; private set; }

    public void Reset(double now)
    {
        _traffic.Clear(); _connections.Clear(); _snapshots.Clear();
        // Schedules the first rate sample 1 s out and the first summary after SummaryInterval, but
        // no sooner than 1 s; SummaryInterval itself is kept.
        _nextSample = now + 1; _nextSummary = now + System.Math.Max(1, SummaryInterval);
        _lastPoll = -1; MaxPollGapMs = MaxPollWorkMs = 0; _receiveBacklog = false; _receiveBudgetHits = 0; _backlogAvailable = false;
    }

    public ConnectionDiagnostics Connection(int id)
    {
        // Created on demand, so any id passed here or through Counter appears in the reports from
        // then on.
        if (!_connections.TryGetValue(id, out var value)) _connections[id] = value = new ConnectionDiagnostics();
        return value;
    }

    public void RemoveConnection(int id)
    {
        _connections.Remove(id);
        // Keys are gathered first because the dictionary cannot be modified while it is being
        // enumerated. Snapshot receipts are keyed by peer and are left to RemovePeer.
        var keys = new List<(int, byte, TrafficReliability)>();
        foreach (var key in _traffic.Keys) if (key.Conn == id) keys.Add(key);
        foreach (var key in keys) _traffic.Remove(key);
    }

    public void RemovePeer(byte peer)
    {
        // Only the PlayerState and MonsterBatch receipts are removed for the peer.
        _snapshots.Remove((peer, MsgId.PlayerState)); _snapshots.Remove((peer, MsgId.MonsterBatch));
    }

    private TrafficCounter Counter(int connection, byte message, TrafficReliability reliability, double now)
    {
        // Ensures the connection has a diagnostics entry even when only traffic is being counted.
        Connection(connection);
        var key = (connection, message, reliability);
        if (!_traffic.TryGetValue(key, out var value)) _traffic[key] = value = new TrafficCounter(now);
        return value;
    }

    public void Sent(int connection, byte message, int bytes,
        bool requestedReliable, SendResult result, double now)
    {
        // The bucket comes from the reliability actually used, so a promoted send is counted under
        // Reliable.
        var counter = Counter(connection, message, result.Reliable ? TrafficReliability.Reliable : TrafficReliability.Unreliable, now);
        counter.AttemptedMessages++; counter.AttemptedBytes += bytes; counter.MaxSendBytes = System.Math.Max(counter.MaxSendBytes, bytes);
        if (!requestedReliable && result.Reliable) counter.PromotedMessages++;
        // Locally accepted sends stop here; only failures reach the failure count and the
        // throttled warning.
        if (result.LocallyAccepted) { counter.AcceptedMessages++; counter.AcceptedBytes += bytes; return; }
        counter.FailedMessages++; counter.FailedBytes += bytes;
        var diag = Connection(connection); diag.Failures++; diag.LastFailure = result.Status;
        if (now >= diag.NextFailureLog)
        {
            diag.NextFailureLog = now + 10;
            Util.Log.Warn($"[Net send] conn={connection} type={(MsgId)message} bytes={bytes} " +
                          $"reliable={result.Reliable} result={result.Status} localFailures={diag.Failures}; " +
                          "accepted sends do not confirm delivery");
        }
    }

    public void Received(int connection, byte message, int bytes, bool? reliable, double now)
    {
        // Null reliability goes to the Unknown bucket.
        var counter = Counter(connection, message,
            reliable == true ? TrafficReliability.Reliable : reliable == false ? TrafficReliability.Unreliable :
                               TrafficReliability.Unknown, now);
        counter.ReceivedMessages++; counter.ReceivedBytes += bytes;
        counter.MaxReceiveBytes = System.Math.Max(counter.MaxReceiveBytes, bytes);
    }

    /// <summary>Counts a receive-path failure or malformed message. Returns true when a sampled
    /// warning is due (at most once every 10 seconds per connection).</summary>
    public bool ReceiveError(int connection, byte message, bool? reliable, bool malformed, double now)
    {
        var counter = Counter(connection, message,
            reliable == true ? TrafficReliability.Reliable : reliable == false ? TrafficReliability.Unreliable :
                               TrafficReliability.Unknown, now);
        if (malformed)
            counter.MalformedMessages++;
        else
            counter.DispatchErrors++;
        // The counts above are updated even when the warning is suppressed. The 10 s window is
        // shared by all message types on the connection.
        var diag = Connection(connection);
        if (now < diag.NextReceiveErrorLog) return false;
        diag.NextReceiveErrorLog = now + 10;
        return true;
    }

    public void Snapshot(byte peer, MsgId message, double now, int accepted, int stale = 0,
        int unauthorized = 0, int unready = 0, int wrongLevel = 0)
    {
        var key = (peer, message);
        if (!_snapshots.TryGetValue(key, out var value)) _snapshots[key] = value = new SnapshotReceipt();
        value.Accepted += accepted; value.StaleRejected += stale; value.AuthorityRejected += unauthorized;
        value.UnreadyRejected += unready; value.LevelRejected += wrongLevel;
        // A call that carries only rejections leaves LastAcceptedAt alone, so the reported age
        // keeps growing.
        if (accepted > 0) value.LastAcceptedAt = now;
    }

    /// <summary>
    /// The gap is measured from the start of one poll to the start of the next, and work from start
    /// to end; polls starting at 10.000 and 10.050 give a 50 ms gap. The maxima persist until
    /// Reset.
    /// </summary>
    public void ObservePoll(double start, double end)
    {
        if (_lastPoll >= 0) MaxPollGapMs = System.Math.Max(MaxPollGapMs, (start - _lastPoll) * 1000.0);
        MaxPollWorkMs = System.Math.Max(MaxPollWorkMs, (end - start) * 1000.0);
        _lastPoll = start;
    }

    /// <summary>
    /// measuredConn and measuredRttMs supply an RTT for one connection when the transport reports
    /// none or is null.
    /// </summary>
    public void Tick(double now, INetTransport transport, int measuredConn = -1, int measuredRttMs = -1)
    {
        if (now >= _nextSample)
        {
            _nextSample = now + 1;
            foreach (var counter in _traffic.Values) counter.Sample(now);
            var portableDiagnostics = transport as ITransportDiagnostics;
            // Transports without ITransportDiagnostics leave backlog and budget hits reported as
            // unavailable.
            _backlogAvailable = portableDiagnostics != null;
            _receiveBacklog = portableDiagnostics?.ReceiveBacklog ?? false;
            _receiveBudgetHits = portableDiagnostics?.ReceiveBudgetHits ?? 0;
            foreach (var kv in _connections)
            {
                var diag = kv.Value;
                diag.RttMs = transport?.GetRttMs(kv.Key) ?? -1;
                if (diag.RttMs < 0 && kv.Key == measuredConn) diag.RttMs = measuredRttMs;
                // The status is reset on each sample so that a failed lookup does not leave an
                // older status showing.
                diag.Steam = default;
                if (portableDiagnostics != null &&
                    portableDiagnostics.TryGetPeerStatus(kv.Key, out var status)) diag.Steam = status;
                diag.StatusAt = now;
            }
        }
        // A SummaryInterval of zero or less disables summaries; otherwise later summaries are
        // spaced at least 5 s apart and are skipped while there are no connections.
        if (SummaryInterval > 0 && now >= _nextSummary)
        {
            _nextSummary = now + System.Math.Max(5, SummaryInterval);
            if (_connections.Count > 0)
            {
                if (Util.Log.Verbose) LogReport(now);
                else foreach (string line in CompactReport(now).Split('\n'))
                    if (line.Length > 0) Util.Log.Info(line.TrimEnd('\r'));
            }
        }
    }

    /// <summary>Bounded non-verbose heartbeat. It omits the per-reliability breakdown, rates
    /// and most Steam status fields while retaining failure/queue/freshness evidence.</summary>
    public string CompactReport(double now)
    {
        var sb = new StringBuilder();
        foreach (var kv in _connections)
        {
            var diag = kv.Value;
            sb.Append($"[Net] conn={kv.Key} peer={diag.LogicalPeer} rttMs={(diag.RttMs < 0 ? "?" : diag.RttMs.ToString(CultureInfo.InvariantCulture))}");
            if (diag.Failures > 0) sb.Append($" failures={diag.Failures} last={diag.LastFailure}");
            // Relay and queue details appear only when status is available and relay is in use or
            // packets are queued.
            if (diag.Steam.Available && (diag.Steam.UsingRelay || diag.Steam.QueuedPackets > 0))
                sb.Append($" relay={diag.Steam.UsingRelay} queued={diag.Steam.QueuedPackets}");
            foreach (var traffic in _traffic)
            {
                if (traffic.Key.Conn != kv.Key) continue;
                var t = traffic.Value;
                // Counters with no sends and no receives are left out.
                if (t.AttemptedMessages == 0 && t.ReceivedMessages == 0) continue;
                sb.Append($" | {(MsgId)traffic.Key.Msg} tx={t.AcceptedMessages}/{t.AcceptedBytes}B " +
                          $"rx={t.ReceivedMessages}/{t.ReceivedBytes}B");
                if (t.FailedMessages > 0) sb.Append($" fail={t.FailedMessages}");
                if (t.MalformedMessages > 0) sb.Append($" malformed={t.MalformedMessages}");
                if (t.DispatchErrors > 0) sb.Append($" dispatchErrors={t.DispatchErrors}");
            }
            sb.AppendLine();
        }
        foreach (var kv in _snapshots)
        {
            var s = kv.Value;
            // Freshness lines appear only for keys with at least one rejection.
            if (s.StaleRejected + s.AuthorityRejected + s.UnreadyRejected + s.LevelRejected == 0) continue;
            sb.AppendLine($"[Net freshness] peer={kv.Key.Peer} type={kv.Key.Msg} stale={s.StaleRejected} " +
                          $"authority={s.AuthorityRejected} unready={s.UnreadyRejected} level={s.LevelRejected}");
        }
        return sb.ToString();
    }

    public void LogReport(double now)
    {
        // Splits the report so each line becomes its own log entry, trimming the '\r' that
        // AppendLine can leave at line ends.
        string[] lines = Report(now).Split('\n');
        foreach (string line in lines) if (line.Length > 0) Util.Log.Info(line.TrimEnd('\r'));
    }

    public string Report(double now)
    {
        var sb = new StringBuilder();
        // Invariant culture with up to two decimals: 2000.456 prints as "2000.46" and 3.0 prints
        // as "3".
        string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // The header gives the poll maxima and the backlog figures, printed as unavailable when
        // the last sample found no ITransportDiagnostics.
        sb.AppendLine("[Net] local acceptance only; rates=B/s (last ~1s sample), totals=since connection; " +
                      $"pollGapMaxMs={Fmt(MaxPollGapMs)} " +
                      $"pollWorkMaxMs={Fmt(MaxPollWorkMs)} receiveBacklog={(_backlogAvailable ? _receiveBacklog.ToString() : "unavailable")} " +
                      $"receiveBudgetHits={(_backlogAvailable ? _receiveBudgetHits.ToString(CultureInfo.InvariantCulture) : "unavailable")}");
        foreach (var kv in _connections)
        {
            var diag = kv.Value;
            sb.Append($"[Net peer] conn={kv.Key} peer={diag.LogicalPeer} rttMs={(diag.RttMs < 0 ? "unavailable" : diag.RttMs.ToString(CultureInfo.InvariantCulture))} " +
                      $"failures={diag.Failures} lastFailure={(diag.Failures == 0 ? "none" : diag.LastFailure.ToString())}");
            if (diag.Steam.Available)
                sb.Append($" steamActive={diag.Steam.Active} connecting={diag.Steam.Connecting} " +
                          $"relay={diag.Steam.UsingRelay} queuedBytes={diag.Steam.QueuedBytes} " +
                          $"queuedPackets={diag.Steam.QueuedPackets} steamError={diag.Steam.SessionError} " +
                          $"statusAgeSec={Fmt(System.Math.Max(0, now - diag.StatusAt))}");
            else sb.Append(" steamState=unavailable");
            sb.AppendLine();
            // Lists every counter for the connection, labelled by message and reliability,
            // including counters that have had no traffic.
            sb.Append($"[Net types] conn={kv.Key}");
            foreach (var traffic in _traffic)
            {
                if (traffic.Key.Conn != kv.Key) continue;
                var t = traffic.Value;
                sb.Append($" | {(MsgId)traffic.Key.Msg}/{traffic.Key.Reliability}: attempt={t.AttemptedMessages}/{t.AttemptedBytes}B " +
                          $"accept={t.AcceptedMessages}/{t.AcceptedBytes}B " +
                          $"fail={t.FailedMessages}/{t.FailedBytes}B rx={t.ReceivedMessages}/{t.ReceivedBytes}B " +
                          $"rateAttempt/Accept/Rx={Fmt(t.AttemptedBytesPerSecond)}/{Fmt(t.AcceptedBytesPerSecond)}/{Fmt(t.ReceivedBytesPerSecond)} " +
                          $"maxTx/Rx={t.MaxSendBytes}/{t.MaxReceiveBytes} " +
                          $"promoted={t.PromotedMessages} malformed={t.MalformedMessages} dispatchErrors={t.DispatchErrors}");
            }
            sb.AppendLine();
        }
        foreach (var kv in _snapshots)
        {
            // An age of -1 means nothing has been accepted yet, and it is printed as unavailable.
            var s = kv.Value; double age = s.Age(now);
            sb.AppendLine($"[Net freshness] peer={kv.Key.Peer} type={kv.Key.Msg} lastAcceptedAgeSec={(age < 0 ? "unavailable" : Fmt(age))} " +
                          $"accepted={s.Accepted} staleRejected={s.StaleRejected} " +
                          $"authorityRejected={s.AuthorityRejected} unreadyRejected={s.UnreadyRejected} " +
                          $"levelRejected={s.LevelRejected}");
        }
        return sb.ToString();
    }
}
