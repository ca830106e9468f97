using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Authoritative book of who's down, shared by host and clients. Down and Alive both carry the
/// DeathId that starts the current interval, so stale messages cannot overwrite a fresh revive.
/// </summary>
public sealed class PartyLifeBook
{
    /// <summary>
    /// DeathId marks the current interval; Down says whether the peer is still down in it.
    /// </summary>
    public sealed class Entry
    {
        public byte PeerId;
        public uint DeathId;
        public int LevelId;
        public bool Down;
    }

    private readonly Dictionary<byte, Entry> _entries = new();
    /// <summary>
    /// Keyed by level: the time the all-down state was first seen there.
    /// </summary>
    private readonly Dictionary<int, float> _wipeSince = new();

    /// <summary>All entries, including resolved ones (a resolved entry keeps its DeathId, so a
    /// report for the same death cannot revert the resolution).</summary>
    public IEnumerable<Entry> Entries => _entries.Values;

    public Entry? Get(byte id) => _entries.TryGetValue(id, out var e) ? e : null;

    /// <summary>Applies an interval start (Down or Alive). Older deaths are ignored; a report for
    /// the current death is applied only while the entry is still down.</summary>
    public bool Report(PartyLifeMsg m)
    {
        if (m.Kind != PartyLifeKind.Down && m.Kind != PartyLifeKind.Alive) return false;
        if (!_entries.TryGetValue(m.PeerId, out var e))
            _entries[m.PeerId] = e = new Entry { PeerId = m.PeerId };
        // Older deaths are ignored. The same death is applied again only while down, so a late
        // report cannot undo a Resolve or a revive.
        if (m.DeathId < e.DeathId || (m.DeathId == e.DeathId && !e.Down)) return false;
        e.DeathId = m.DeathId;
        e.LevelId = m.LevelId;
        e.Down = m.Kind == PartyLifeKind.Down;
        return true;
    }

    /// <summary>Resolves the entry if it still tracks the same death. True if it was down.</summary>
    public bool Resolve(byte id, uint death)
    {
        var e = Get(id);
        if (e == null || !e.Down || e.DeathId != death) return false;
        e.Down = false;
        // A revive cancels any wipe countdown on the peer's level.
        _wipeSince.Remove(e.LevelId);
        return true;
    }

    /// <summary>
    /// Wipe check: the all-down state must hold for 3 consecutive seconds on a level before
    /// it reports ready.
    /// </summary>
    public bool WipeReady(int level, bool allConfirmedDown, float now)
    {
        // Any break in the all-down state restarts the 3-second countdown from the next call.
        if (!allConfirmedDown) { _wipeSince.Remove(level); return false; }
        // The first all-down call only starts the timer, so a wipe is never reported on the first
        // observation.
        if (!_wipeSince.TryGetValue(level, out var since)) { _wipeSince[level] = now; return false; }
        return now - since >= 3.0f;
    }

    /// <summary>
    /// Clears every level's timer, because removing a member changes who must be down everywhere.
    /// </summary>
    public void Remove(byte id) { _entries.Remove(id); _wipeSince.Clear(); }

    public void Clear() { _entries.Clear(); _wipeSince.Clear(); }
}
