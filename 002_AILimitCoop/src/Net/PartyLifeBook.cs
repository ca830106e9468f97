/*
 * Tracks each peer's latest death id and whether that peer is down, plus a per-level timer showing
 * how long everyone has been down. Report applies incoming Down or Alive messages but ignores ones
 * from an older death. Resolve revives a peer only for its current death. WipeReady requires the
 * all-down condition to hold for 3 seconds. Remove and Resolve reset the wipe timers so a roster
 * or life change restarts the wait.
 */
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>Each peer's current death identity and down state.</summary>
public sealed class PartyLifeBook
{
    private readonly Dictionary<byte, Entry> _entries = new();
    private readonly Dictionary<int, float> _wipeSince = new();

    public sealed class Entry
    {
        public byte PeerId;
        public uint DeathId;
        public int LevelId;
        public bool Down;
    }

    public IEnumerable<Entry> Entries => _entries.Values;
    public Entry? Get(byte id) { return _entries.TryGetValue(id, out var e) ? e : null; }

    /// <summary>Ignore state that belongs to an older life. Returns true on a real transition.</summary>
    public bool Report(PartyLifeMsg m)
    {
        // Only Down and Alive change life state. Any other kind is ignored without creating an
        // entry.
        if (m.Kind != PartyLifeKind.Down && m.Kind != PartyLifeKind.Alive) return false;
        if (!_entries.TryGetValue(m.PeerId, out var e))
            _entries[m.PeerId] = e = new Entry { PeerId = m.PeerId };
        // A lower death id is stale. The same id is accepted only while the entry is down, so a
        // death that has already been resolved cannot down the peer again. For example, with death
        // 3 down, Alive 3 returns true and clears Down, a later Down 3 returns false, and Down 4
        // returns true. A new entry starts at death 0 and not down, so a DeathId of 0 is always
        // rejected.
        if (m.DeathId < e.DeathId || (m.DeathId == e.DeathId && !e.Down)) return false;
        e.DeathId = m.DeathId;
        e.LevelId = m.LevelId;
        e.Down = m.Kind == PartyLifeKind.Down;
        return true;
    }

    /// <summary>
    /// Succeeds only if the peer is down with exactly this death id. It also restarts the wipe wait
    /// for that level.
    /// </summary>
    public bool Resolve(byte id, uint death)
    {
        var e = Get(id);
        if (e == null || !e.Down || e.DeathId != death) return false;
        e.Down = false;
        _wipeSince.Remove(e.LevelId);
        return true;
    }

    /// <summary>All confirmed roster peers must be down for a stable 3 seconds.</summary>
    public bool WipeReady(int level, bool allConfirmedDown, float now)
    {
        // The first all-down call records the time and returns false. For example, starting at
        // 10.0 gives false at 12.9 and true at 13.0. Any call that is not all-down clears the
        // timer.
        if (!allConfirmedDown) { _wipeSince.Remove(level); return false; }
        if (!_wipeSince.TryGetValue(level, out var since)) { _wipeSince[level] = now; return false; }
        return now - since >= 3f;
    }

    public void Remove(byte id)
    {
        _entries.Remove(id);
        // All wipe timers are cleared because removing a peer changes who must be down on every
        // level.
        _wipeSince.Clear();
    }

    public void Clear()
    {
        _entries.Clear();
        _wipeSince.Clear();
    }
}
