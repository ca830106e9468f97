/*
 * Collects local send and receive counters per connection, message type and reliability, along
 * with per-peer snapshot acceptance counts and poll timing, and turns them into log lines.
 * Transport code feeds it through Sent, Received, ReceiveError, Snapshot and ObservePoll. Tick is
 * called regularly: about once a second it samples the rate counters and refreshes each
 * connection's RTT and transport status. At each summary interval it logs either the full Report
 * or the shorter CompactReport. Reset clears everything and restarts both schedules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AILimitCoop.Util;

namespace AILimitCoop.Net;

/// <summary>
/// Bounded local telemetry for diagnosing a real session without changing it.
/// All rates are one second averages. Sent bytes are never described as delivered:
/// reliable sends are accepted for eventual delivery, while unreliable sends
/// may still be dropped after acceptance.
/// </summary>
public sealed class NetworkDiagnostics
{
    /// <summary>
    /// Each key keeps its own counter, so one message type sent both reliably and unreliably on one
    /// connection shows up as two rows.
    /// </summary>
    private readonly Dictionary<(int Conn, byte Message, TrafficReliability Reliability), TrafficCounter> _traffic = new();
    private readonly Dictionary<int, ConnectionDiagnostics> _connections = new();
    private readonly Dictionary<(byte Peer, MsgId Type), SnapshotReceipt> _snapshots = new();
    /// <summary>
    /// A value of zero or less turns off periodic summaries in Tick. Positive values below 5
    /// seconds are raised to 5 after the first summary.
    /// </summary>
    public double SummaryInterval = 30.0;
    /// <summary>
    /// A _lastPoll of -1 means no poll has been seen yet, so ObservePoll does not measure a gap.
    /// </summary>
    private double _nextSample, _nextSummary, _lastPoll = -1;
    private bool _receiveBacklog;
    private bool _backlogAvailable;
    private long _receiveBudgetHits;

    public IReadOnlyDictionary<(int Conn, byte Message, TrafficReliability Reliability), TrafficCounter> Traffic => _traffic;
    public IReadOnlyDictionary<int, ConnectionDiagnostics> Connections => _connections;
    public IReadOnlyDictionary<(byte Peer, MsgId Type), SnapshotReceipt> Snapshots => _snapshots;
    public double MaxPollGapMs { get; private set; }
    public double MaxPollWorkMs { get; private set; }

    public void Reset(double now)
    {
        _traffic.Clear(); _connections.Clear(); _snapshots.Clear();
        // The first sample falls one second after the reset. The first summary comes at least one
        // second later, while later summaries use a floor of 5 seconds.
        _nextSample = now + 1.0; _nextSummary = now + Math.Max(1.0, SummaryInterval); _lastPoll = -1;
        MaxPollGapMs = MaxPollWorkMs = 0;
        _receiveBacklog = false; _receiveBudgetHits = 0; _backlogAvailable = false;
    }

    public ConnectionDiagnostics Connection(int id)
    {
        // Creates the entry on first use, so any connection id that is looked up will appear in
        // the reports.
        if (!_connections.TryGetValue(id, out var c)) _connections[id] = c = new ConnectionDiagnostics();
        return c;
    }

    public void RemoveConnection(int id)
    {
        _connections.Remove(id);
        // Matching keys are gathered first because a Dictionary cannot be modified while its Keys
        // are being enumerated.
        var stale = new List<(int, byte, TrafficReliability)>();
        foreach (var key in _traffic.Keys) if (key.Conn == id) stale.Add(key);
        foreach (var key in stale) _traffic.Remove(key);
    }

    public void RemovePeer(byte peer)
    {
        // Snapshot receipts are keyed by logical peer, not connection, so they are removed
        // separately. Only the camera and boss snapshot rows are dropped here.
        _snapshots.Remove((peer, (MsgId)NetMsg.CameraSnap));
        _snapshots.Remove((peer, (MsgId)NetMsg.BossSnap));
    }

    private TrafficCounter Counter(int connection, byte message, TrafficReliability reliability, double now)
    {
        // Registers the connection as well, so every traffic counter has a connection entry that
        // the reports loop over.
        Connection(connection);
        var key = (connection, message, reliability);
        if (!_traffic.TryGetValue(key, out var c)) _traffic[key] = c = new TrafficCounter(now);
        return c;
    }

    /// <summary>Record an attempted send and its immediate local result.</summary>
    public void Sent(int connection, byte message, int bytes, bool requestedReliable, SendResult result, double now)
    {
        // The counter is chosen by the reliability the transport actually used, not the one
        // requested.
        var c = Counter(connection, message, result.Reliable ? TrafficReliability.Reliable : TrafficReliability.Unreliable, now);
        c.AttemptedMessages++; c.AttemptedBytes += bytes; c.MaxSendBytes = Math.Max(c.MaxSendBytes, bytes);
        // Counts sends that asked to be unreliable but went out reliably.
        if (!requestedReliable && result.Reliable) c.PromotedMessages++;
        if (result.LocallyAccepted)
        {
            c.AcceptedMessages++; c.AcceptedBytes += bytes;
        }
        else
        {
            c.FailedMessages++; c.FailedBytes += bytes;
            var peer = Connection(connection);
            peer.Failures++; peer.LastFailure = result.Status;
            // Failure warnings are limited to one per connection every 10 seconds, while the
            // counters above still record every failure.
            if (now >= peer.NextFailureLog)
            {
                peer.NextFailureLog = now + 10; // no queue/failure retry storms from diagnostics
                Log.Warn($"[Net send] conn={connection} type={(MsgId)message} bytes={bytes} reliable={result.Reliable} result={result.Status} localFailures={peer.Failures}; accepted sends do not confirm delivery");
            }
        }
    }

    public void Received(int connection, byte message, int bytes, bool? reliable, double now)
    {
        // A null reliability is stored under Unknown, separate from the Reliable and Unreliable
        // rows.
        var mode = reliable is null ? TrafficReliability.Unknown : reliable.Value ? TrafficReliability.Reliable : TrafficReliability.Unreliable;
        var c = Counter(connection, message, mode, now);
        c.ReceivedMessages++; c.ReceivedBytes += bytes; c.MaxReceiveBytes = Math.Max(c.MaxReceiveBytes, bytes);
    }

    /// <summary>
    /// Returns true only when the caller should log this error. Counting always happens, but the
    /// permission to log is limited to once per connection every 10 seconds.
    /// </summary>
    public bool ReceiveError(int connection, byte message, bool? reliable, bool malformed, double now)
    {
        var mode = reliable is null ? TrafficReliability.Unknown : reliable.Value ? TrafficReliability.Reliable : TrafficReliability.Unreliable;
        var c = Counter(connection, message, mode, now);
        if (malformed) c.MalformedMessages++; else c.DispatchErrors++;
        var peer = Connection(connection);
        if (now < peer.NextReceiveErrorLog) return false;
        peer.NextReceiveErrorLog = now + 10;
        return true;
    }

    public void Snapshot(byte peer, MsgId message, double now, int accepted, int stale = 0, int unauthorized = 0, int unready = 0, int wrongLevel = 0)
    {
        var key = (peer, message);
        if (!_snapshots.TryGetValue(key, out var s)) _snapshots[key] = s = new SnapshotReceipt();
        s.Accepted += accepted; s.StaleRejected += stale; s.AuthorityRejected += unauthorized; s.UnreadyRejected += unready; s.LevelRejected += wrongLevel;
        // LastAcceptedAt moves only when at least one snapshot was accepted, so rejection-only
        // calls leave the freshness age growing.
        if (accepted > 0) s.LastAcceptedAt = now;
    }

    public void ObservePoll(double start, double end)
    {
        // The gap is measured between consecutive poll starts. For example, starts at 10.00 and
        // 10.25 give 250 ms. Both maxima only grow until Reset.
        if (_lastPoll >= 0) MaxPollGapMs = Math.Max(MaxPollGapMs, (start - _lastPoll) * 1000);
        MaxPollWorkMs = Math.Max(MaxPollWorkMs, (end - start) * 1000);
        _lastPoll = start;
    }

    public void Tick(double now, INetTransport? transport, int measuredConn = -1, int measuredRttMs = -1)
    {
        // Because _nextSample starts at 0, a Tick without a prior Reset samples at once.
        if (now >= _nextSample)
        {
            _nextSample = now + 1;
            foreach (var c in _traffic.Values) c.Sample(now);
            var diagnostics = transport as ITransportDiagnostics;
            // Transports that do not implement ITransportDiagnostics mark the backlog fields as
            // unavailable in Report.
            _backlogAvailable = diagnostics is not null;
            _receiveBacklog = diagnostics?.ReceiveBacklog == true;
            _receiveBudgetHits = diagnostics?.ReceiveBudgetHits ?? 0;
            foreach (var pair in _connections)
            {
                var c = pair.Value;
                c.RttMs = transport?.GetRttMs(pair.Key) ?? -1;
                // If the transport has no RTT for this connection, the caller's measured value is
                // used, but only for the one matching connection id.
                if (c.RttMs < 0 && pair.Key == measuredConn) c.RttMs = measuredRttMs;
                // Clearing the status first keeps old status from lingering when the peer status
                // can no longer be read.
                c.Steam = default;
                if (diagnostics?.TryGetPeerStatus(pair.Key, out var steam) == true) c.Steam = steam;
                c.StatusAt = now;
            }
        }
        if (SummaryInterval > 0 && now >= _nextSummary)
        {
            _nextSummary = now + Math.Max(5.0, SummaryInterval);
            if (_connections.Count > 0)
            {
                // Verbose mode logs the full report, otherwise the compact one. Both are split
                // into one log call per line.
                if (Log.Verbose) LogReport(now);
                else foreach (var l in CompactReport(now).Split('\n')) if (l.Length > 0) Log.Info(l.TrimEnd('\r'));
            }
        }
    }

    /// <summary>One bounded sensitive-log record per connection plus freshness outcomes.</summary>
    public string CompactReport(double now)
    {
        var sb = new StringBuilder();
        foreach (var pair in _connections)
        {
            var c = pair.Value;
            // A negative RTT, meaning none is known, prints as "?".
            sb.Append($"[Net] conn={pair.Key} peer={c.LogicalPeer} rttMs={(c.RttMs < 0 ? "?" : c.RttMs.ToString(CultureInfo.InvariantCulture))}");
            if (c.Failures > 0) sb.Append($" failures={c.Failures} last={c.LastFailure}");
            // Steam details appear only when the session is relayed or has queued packets.
            if (c.Steam.Available && (c.Steam.UsingRelay || c.Steam.QueuedPackets > 0))
                sb.Append($" relay={c.Steam.UsingRelay} queued={c.Steam.QueuedPackets}");
            foreach (var pair2 in _traffic)
            {
                if (pair2.Key.Conn != pair.Key) continue;
                var t = pair2.Value;
                if (t.AttemptedMessages == 0 && t.ReceivedMessages == 0) continue;
                // The tx figures are accepted sends, not attempts, so failed sends show only
                // through fail=.
                sb.Append($" | {(MsgId)pair2.Key.Message} tx={t.AcceptedMessages}/{t.AcceptedBytes}B rx={t.ReceivedMessages}/{t.ReceivedBytes}B");
                if (t.FailedMessages > 0) sb.Append($" fail={t.FailedMessages}");
                if (t.MalformedMessages > 0) sb.Append($" malformed={t.MalformedMessages}");
                if (t.DispatchErrors > 0) sb.Append($" dispatchErrors={t.DispatchErrors}");
            }
            sb.AppendLine();
        }
        foreach (var pair in _snapshots)
        {
            var s = pair.Value;
            if (s.StaleRejected + s.AuthorityRejected + s.UnreadyRejected + s.LevelRejected == 0) continue;
            sb.AppendLine($"[Net freshness] peer={pair.Key.Peer} type={pair.Key.Type} stale={s.StaleRejected} authority={s.AuthorityRejected} unready={s.UnreadyRejected} level={s.LevelRejected}");
        }
        return sb.ToString();
    }

    public void LogReport(double now)
    {
        foreach (var line in Report(now).Split('\n')) if (line.Length > 0) Log.Info(line.TrimEnd('\r'));
    }

    /// <summary>
    /// Lists every connection and every traffic row, including zero counts, with attempted,
    /// accepted and received bytes and their per-second rates.
    /// </summary>
    public string Report(double now)
    {
        var sb = new StringBuilder();
        // Backlog fields print "unavailable" when the last sampled transport exposed no
        // diagnostics.
        sb.AppendLine($"[Net] local acceptance only; rates=B/s (last ~1s sample), totals=since connection; pollGapMaxMs={N(MaxPollGapMs)} pollWorkMaxMs={N(MaxPollWorkMs)} receiveBacklog={(_backlogAvailable ? _receiveBacklog.ToString() : "unavailable")} receiveBudgetHits={(_backlogAvailable ? _receiveBudgetHits.ToString(CultureInfo.InvariantCulture) : "unavailable")}");
        foreach (var pair in _connections)
        {
            var c = pair.Value;
            sb.Append($"[Net peer] conn={pair.Key} peer={c.LogicalPeer} rttMs={(c.RttMs < 0 ? "unavailable" : c.RttMs.ToString(CultureInfo.InvariantCulture))} failures={c.Failures} lastFailure={(c.Failures == 0 ? "none" : c.LastFailure.ToString())}");
            if (c.Steam.Available)
                sb.Append($" steamActive={c.Steam.Active} connecting={c.Steam.Connecting} relay={c.Steam.UsingRelay} queuedBytes={c.Steam.QueuedBytes} queuedPackets={c.Steam.QueuedPackets} steamError={c.Steam.SessionError} statusAgeSec={N(Math.Max(0, now - c.StatusAt))}");
            else sb.Append(" steamState=unavailable");
            sb.AppendLine();
            sb.Append($"[Net types] conn={pair.Key}");
            foreach (var pair2 in _traffic)
            {
                if (pair2.Key.Conn != pair.Key) continue;
                var t = pair2.Value;
                sb.Append($" | {(MsgId)pair2.Key.Message}/{pair2.Key.Reliability}: attempt={t.AttemptedMessages}/{t.AttemptedBytes}B accept={t.AcceptedMessages}/{t.AcceptedBytes}B fail={t.FailedMessages}/{t.FailedBytes}B rx={t.ReceivedMessages}/{t.ReceivedBytes}B rateAttempt/Accept/Rx={N(t.AttemptedBytesPerSecond)}/{N(t.AcceptedBytesPerSecond)}/{N(t.ReceivedBytesPerSecond)} maxTx/Rx={t.MaxSendBytes}/{t.MaxReceiveBytes} promoted={t.PromotedMessages} malformed={t.MalformedMessages} dispatchErrors={t.DispatchErrors}");
            }
            sb.AppendLine();
        }
        foreach (var pair in _snapshots)
        {
            var s = pair.Value; double age = s.Age(now);
            // A negative age prints as "unavailable".
            sb.AppendLine($"[Net freshness] peer={pair.Key.Peer} type={pair.Key.Type} lastAcceptedAgeSec={(age < 0 ? "unavailable" : N(age))} accepted={s.Accepted} staleRejected={s.StaleRejected} authorityRejected={s.AuthorityRejected} unreadyRejected={s.UnreadyRejected} levelRejected={s.LevelRejected}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats numbers with at most two decimals, independent of culture. For example, 1.5 prints
    /// "1.5" and 2.0 prints "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
