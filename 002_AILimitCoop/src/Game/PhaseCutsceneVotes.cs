namespace AILimitCoop.Game;

/// <summary>
/// Tracks which players on this host are watching a boss's phase-change cutscene, and their votes to skip it.
///
/// A player who is watching can vote to skip the rest of the cutscene. The skip starts once every
/// player who is watching has voted.
///
/// Watching is counted optimistically. A player who joins while the cutscene is playing counts as
/// watching it from that point on.
/// </summary>
public sealed class PhaseCutsceneVotes
{
    private readonly Dictionary<(int Level, int Timeline), Entry> _entries = new();

    private Entry Get(int level, int timeline, float now)
    {
        if (!_entries.TryGetValue((level, timeline), out var e))
        {
            e = new Entry { FirstSeen = now };
            _entries[(level, timeline)] = e;
        }
        e.Touched = now;
        return e;
    }

    /// <summary>
    /// The cutscene is playing on `peer`'s machine. Returns true when that peer becomes a watcher.
    /// </summary>
    public bool Watch(int level, int timeline, byte peer, float now) => Get(level, timeline, now).Watching.Add(peer);

    /// <summary>Returns true when the vote set changed.</summary>
    public bool Vote(int level, int timeline, byte peer, float now)
    {
        var e = Get(level, timeline, now);
        // Watching.Add runs before the `||` so it always happens. A peer who had not reported
        // watching still becomes a watcher even when their vote was already counted.
        bool w = e.Watching.Add(peer);          // a voter is watching the cutscene on their screen
        return e.Votes.Add(peer) || w;
    }

    /// <summary>
    /// The cutscene ended on `peer`'s machine, whether it was skipped or not. That player is no
    /// longer watching, so the skip stops waiting for their vote. Returns true when the count changed.
    /// </summary>
    public bool End(int level, int timeline, byte peer, float now)
    {
        if (!_entries.TryGetValue((level, timeline), out var e))
            return false;
        e.Touched = now;
        // The `|` is deliberate so both sets are always cleared. With `||`, the vote would stay
        // when the peer was a watcher.
        bool changed = e.Watching.Remove(peer) | e.Votes.Remove(peer);
        // With the last watcher gone the entry is dropped, along with its Skipped flag. A later
        // Watch starts a fresh entry with a new FirstSeen and a new grace period.
        if (e.Watching.Count == 0)
            _entries.Remove((level, timeline));
        return changed;
    }

    public void PeerLeft(byte peer)
    {
        var drop = new List<(int, int)>();
        foreach (var (key, e) in _entries)
        {
            e.Watching.Remove(peer);
            e.Votes.Remove(peer);
            if (e.Watching.Count == 0)
                drop.Add(key);
        }
        // Keys are removed after the loop because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var k in drop)
            _entries.Remove(k);
    }

    public bool IsSkipped(int level, int timeline)
        => _entries.TryGetValue((level, timeline), out var e) && e.Skipped;

    /// <summary>
    /// Returns the cutscenes whose skip should start now, because everyone watching has voted.
    /// The grace period gives every watcher's machine time to report, or to leave the count.
    /// </summary>
    public List<(int Level, int Timeline)> Due(float now)
    {
        var due = new List<(int, int)>();
        foreach (var (key, e) in _entries)
        {
            // Skipped entries are never reported again. The caller must call MarkSkipped, or the
            // same cutscene comes back every call.
            if (e.Skipped || e.Watching.Count == 0)
                continue;
            // For example, first seen at 10.0, the skip is not due before 11.5, even if every
            // watcher voted at once.
            if (now - e.FirstSeen < Grace)
                continue;
            // Votes from peers who are no longer watching do not matter here. Only watchers
            // without a vote hold the skip back.
            if (!e.Votes.IsSupersetOf(e.Watching))
                continue;
            due.Add(key);
        }
        return due;
    }

    public void MarkSkipped(int level, int timeline)
    {
        if (_entries.TryGetValue((level, timeline), out var e))
            e.Skipped = true;
    }

    /// <summary>Votes and watchers, for the host's chat prompt.</summary>
    public (int Votes, int Watching) Count(int level, int timeline)
    {
        if (!_entries.TryGetValue((level, timeline), out var e))
            return (0, 0);
        // Only votes from current watchers are counted, so the prompt never shows more votes than
        // watchers.
        int v = 0;
        foreach (byte p in e.Votes)
            if (e.Watching.Contains(p))
                v++;
        return (v, e.Watching.Count);
    }

    public void Forget(float now)
    {
        var stale = new List<(int, int)>();
        foreach (var (key, e) in _entries)
            if (now - e.Touched > ForgetAfter)
                stale.Add(key);
        foreach (var k in stale)
            _entries.Remove(k);
    }

    /// <summary>
    /// Counts tracked cutscenes, not votes.
    /// </summary>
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

    /// <summary>
    /// How long after a cutscene is first seen before its skip may start, so that every watcher's
    /// machine has time to report.
    /// </summary>
    public const float Grace = 1.5f;

    /// <summary>An entry that has not been touched for this long is forgotten.</summary>
    public const float ForgetAfter = 90f;
}
