namespace AILimitCoop.Game;

/// <summary>Tracks which players are watching a boss phase cutscene and which of them have voted
/// to skip it.
///
/// One phase is a <b>pair</b> of numbers: the level id and the boss phase's timeline id.
///
/// A skip is due once every player still watching has voted and a short grace period has passed
/// since the cutscene was first seen.
///
/// Pure data, no engine, so the threshold is something an ordinary unit test can check, which is
/// what this is for.</summary>
public sealed class PhaseCutsceneVotes
{
    /// <summary>The shortest time after a cutscene is first seen before a skip can be due. It gives
    /// players whose notice is still on its way time to be counted as watching.</summary>
    public const float Grace = 1.5f;

    /// <summary>How many seconds after a record was last touched <see cref="Forget"/> drops it, so
    /// that a boss fought again later starts a fresh count.</summary>
    public const float ForgetAfter = 90f;

    private readonly Dictionary<(int LevelId, int Timeline), Entry> _entries = new();

    private Entry Get(int level, int timeline, float now)
    {
        // FirstSeen is set only when the record is created, so later calls do not restart the
        // grace period. Every call moves Touched forward.
        if (!_entries.TryGetValue((level, timeline), out var e)) _entries[(level, timeline)] = e = new Entry { FirstSeen = now };
        e.Touched = now;
        return e;
    }

    /// <summary>The peer is watching the cutscene. True only when the state changed.</summary>
    public bool Watch(int level, int timeline, byte peer, float now) => Get(level, timeline, now).Watching.Add(peer);

    /// <summary>The peer voted to skip, and a voter is also watching. True only when the state
    /// changed.</summary>
    public bool Vote(int level, int timeline, byte peer, float now)
    {
        var e = Get(level, timeline, now);
        var watching = e.Watching.Add(peer);
        // A non-short-circuit | makes sure the vote is added even when the watch already changed
        // state. Either change counts.
        return e.Votes.Add(peer) | watching;
    }

    /// <summary>The peer stopped watching, and its vote goes with it. True when the peer was counted.
    /// The record is dropped once nobody is watching.</summary>
    public bool End(int level, int timeline, byte peer, float now)
    {
        if (!_entries.TryGetValue((level, timeline), out var e)) return false;
        e.Touched = now;
        // Both removals have to run. With || the vote would stay whenever the peer was still
        // watching.
        var changed = e.Watching.Remove(peer) | e.Votes.Remove(peer);
        // An empty record is dropped, so a later Watch starts a fresh grace period from that time.
        if (e.Watching.Count == 0) _entries.Remove((level, timeline));
        return changed;
    }

    /// <summary>A peer that left no longer watches or votes.</summary>
    public void PeerLeft(byte peer)
    {
        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        List<(int, int)> emptied = [];
        foreach (var (key, e) in _entries)
        {
            e.Watching.Remove(peer);
            e.Votes.Remove(peer);
            if (e.Watching.Count == 0) emptied.Add(key);
        }
        foreach (var key in emptied) _entries.Remove(key);
    }

    public bool IsSkipped(int level, int timeline) => _entries.TryGetValue((level, timeline), out var e) && e.Skipped;

    /// <summary>The cutscenes to skip now. Each is not yet skipped, is still watched, is past the
    /// grace period, and has a vote from every player watching it.</summary>
    public List<(int Level, int Timeline)> Due(float now)
    {
        List<(int, int)> due = [];
        foreach (var (key, e) in _entries)
        {
            // A record with nobody watching is never due. Otherwise IsSupersetOf on an empty set
            // would make it due at once.
            if (e.Skipped || e.Watching.Count == 0 || now - e.FirstSeen < Grace) continue;
            // Extra votes do no harm. For example, 2 watching and 3 votes, including one from a
            // peer who has stopped watching, is still due when both watchers voted.
            if (e.Votes.IsSupersetOf(e.Watching)) due.Add(key);
        }
        return due;
    }

    /// <summary>
    /// This has no effect when the record is already gone, so a dropped cutscene cannot be marked
    /// skipped in advance.
    /// </summary>
    public void MarkSkipped(int level, int timeline)
    {
        if (_entries.TryGetValue((level, timeline), out var e)) e.Skipped = true;
    }

    public (int Done, int Of) Count(int level, int timeline)
    {
        if (!_entries.TryGetValue((level, timeline), out var e)) return (0, 0);
        // Only votes from current watchers are counted. With watching {1,2} and votes {2,3}, the
        // result is (1, 2).
        var n = 0; foreach (var p in e.Watching) if (e.Votes.Contains(p)) n++;
        return (n, e.Watching.Count);
    }

    public void Forget(float now)
    {
        List<(int, int)> stale = [];
        // Strictly greater than: a record touched exactly 90 s ago is kept until the next call.
        foreach (var (key, e) in _entries) if (now - e.Touched > ForgetAfter) stale.Add(key);
        foreach (var key in stale) _entries.Remove(key);
    }

    public int Count() => _entries.Count;
    public void Clear() => _entries.Clear();

    private sealed class Entry
    {
        public float FirstSeen;
        public float Touched;
        public bool Skipped;
        public readonly HashSet<byte> Watching = new();
        public readonly HashSet<byte> Votes = new();
    }
}
