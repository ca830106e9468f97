using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Host-side memory of peer-spawned extra monsters, capped at
    /// MaxRecords, so peers joining or returning to a level receive them.
    /// </summary>
    public sealed class SummonRegistry
    {
        public const int MaxRecords = 128;

        private sealed class Record
        {
            public SummonSpawnMsg Msg = null!;
            public readonly HashSet<byte> Delivered = new();
        }

        private readonly Dictionary<(int level, int id), Record> _records = new();
        private readonly List<(int level, int id)> _order = new();
        private readonly List<(int level, int id)> _scratch = new();

        public int Count => _records.Count;
        public long Sent { get; private set; }
        public int Evicted { get; private set; }

        public bool Contains(int level, int id) => _records.ContainsKey((level, id));

        /// <summary>
        /// Register a spawn and mark it delivered to its proposer (which
        /// built it locally). Idempotent per instance id. When full, evicts
        /// the oldest record.
        /// </summary>
        public bool Add(SummonSpawnMsg msg)
        {
            // Removal notices and invalid messages are never stored.
            if (msg == null || msg.Gone || !msg.IsValid)
            {
                return false;
            }
            var key = (msg.LevelId, msg.InstanceId);
            if (_records.ContainsKey(key))
            {
                return false;
            }
            // The oldest record by insertion order is evicted once 128 are held.
            if (_records.Count >= MaxRecords && _order.Count > 0)
            {
                _records.Remove(_order[0]);
                _order.RemoveAt(0);
                Evicted++;
            }
            // A clone is stored so later changes to the caller's message do not alter the record.
            var record = new Record { Msg = msg.Clone() };
            // The proposer already built the spawn, so it is never sent back to it.
            record.Delivered.Add(msg.Simulator);
            _records[key] = record;
            _order.Add(key);
            return true;
        }

        /// <summary>
        /// Remove a record and return the peers, other than the requester and
        /// the host, to which its removal should be relayed; null when the
        /// record is unknown or the requester is neither its simulator nor
        /// the host.
        /// </summary>
        public List<byte>? Remove(int level, int id, byte requester)
        {
            if (!_records.TryGetValue((level, id), out var record))
            {
                return null;
            }
            // Only the host (peer 0) or the record's current simulator may remove it.
            if (requester != 0 && requester != record.Msg.Simulator)
            {
                return null;
            }
            _records.Remove((level, id));
            _order.Remove((level, id));
            var peers = new List<byte>();
            foreach (var peer in record.Delivered)
            {
                // The requester already knows, and the host handles removal itself.
                if (peer != requester && peer != 0)
                {
                    peers.Add(peer);
                }
            }
            // Sorted so the relay order is deterministic.
            peers.Sort();
            return peers;
        }

        /// <summary>
        /// Push every record to any listed peer in its level that has not
        /// received it yet (newcomers, and peers still loading when first
        /// announced). Returns the number of spawns sent.
        /// </summary>
        public int Deliver(IReadOnlyList<(byte peer, int level)> peers, Action<byte, SummonSpawnMsg> send)
        {
            var count = 0;
            foreach (var key in _order)
            {
                var record = _records[key];
                foreach (var (peer, level) in peers)
                {
                    // A negative level marks a peer not currently in any level; it keeps its
                    // delivery state.
                    if (level < 0)
                    {
                        continue;
                    }
                    if (level != key.level)
                    {
                        // Not in the recipient's level: resend once they are,
                        // even if they were here before and have come back.
                        record.Delivered.Remove(peer);
                        continue;
                    }
                    // Add returns false if already delivered, so each peer gets each record once
                    // per stay in the level.
                    if (record.Delivered.Add(peer))
                    {
                        send(peer, record.Msg);
                        count++;
                    }
                }
            }
            Sent += count;
            return count;
        }

        /// <summary>Drop a level's records, except helpers.</summary>
        public void ClearLevel(int level)
        {
            _scratch.Clear();
            foreach (var key in _order)
            {
                // Helpers survive a level clear; they are removed only with their owner through
                // RemoveHelpersOf.
                if (key.level == level && !_records[key].Msg.Helper)
                {
                    _scratch.Add(key);
                }
            }
            foreach (var key in _scratch)
            {
                _records.Remove(key);
                _order.Remove(key);
            }
        }

        /// <summary>
        /// Forget that a peer received anything, so the next Deliver pass
        /// resends current-level records to it.
        /// </summary>
        public void ForgetPeer(byte peer)
        {
            foreach (var record in _records.Values)
            {
                record.Delivered.Remove(peer);
            }
        }

        /// <summary>
        /// Reassign a leaving peer's records to another simulator and return
        /// copies of them. Helpers are never adopted.
        /// </summary>
        public List<SummonSpawnMsg> Adopt(byte from, byte to)
        {
            var adopted = new List<SummonSpawnMsg>();
            foreach (var record in _records.Values)
            {
                if (record.Msg.Simulator == from && !record.Msg.Helper)
                {
                    // Changes the stored message in place, so later snapshots carry the new
                    // simulator.
                    record.Msg.Simulator = to;
                    // The new simulator already has the spawn, so Deliver skips it.
                    record.Delivered.Add(to);
                    adopted.Add(record.Msg.Clone());
                }
            }
            return adopted;
        }

        /// <summary>
        /// Remove a leaving peer's helpers and return one removal per helper
        /// with the surviving peers to relay it to. Helpers never migrate.
        /// </summary>
        public List<(SummonSpawnMsg gone, List<byte> peers)> RemoveHelpersOf(byte peer)
        {
            var removed = new List<(SummonSpawnMsg, List<byte>)>();
            _scratch.Clear();
            foreach (var key in _order)
            {
                var msg = _records[key].Msg;
                if (msg.Helper && msg.Simulator == peer)
                {
                    _scratch.Add(key);
                }
            }
            foreach (var key in _scratch)
            {
                var record = _records[key];
                _records.Remove(key);
                _order.Remove(key);
                var peers = new List<byte>();
                foreach (var p in record.Delivered)
                {
                    if (p != peer && p != 0)
                    {
                        peers.Add(p);
                    }
                }
                peers.Sort();
                var gone = SummonSpawnMsg.GoneOf(key.level, key.id, peer);
                // The flag marks the removal as a helper's.
                gone.Flags |= SummonFlags.Helper;
                removed.Add((gone, peers));
            }
            return removed;
        }

        public int HelperCount
        {
            get
            {
                var count = 0;
                foreach (var record in _records.Values)
                {
                    if (record.Msg.Helper)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>Snapshot of a level's records, for a late joiner.</summary>
        public List<SummonSpawnMsg> InLevel(int level)
        {
            var list = new List<SummonSpawnMsg>();
            foreach (var key in _order)
            {
                if (key.level == level)
                {
                    list.Add(_records[key].Msg.Clone());
                }
            }
            return list;
        }

        public void Clear()
        {
            _records.Clear();
            _order.Clear();
        }
    }

    /// <summary>
    /// Peer-spawned instance ids. Each peer owns a disjoint band of BandSize
    /// ids above BandBase; sequence 0 of a band is never used.
    /// </summary>
    public static class SummonIds
    {
        public const int BandBase = 3_000_000;
        public const int BandSize = 100_000;

        /// <summary>
        /// Valid ids lie in the 256 bands above 3,000,000, excluding each band's sequence 0, e.g.
        /// 3,000,000 and 3,100,000 are rejected.
        /// </summary>
        public static bool IsBand(int id)
            => id > BandBase && id < BandBase + BandSize * 256
               && (id - BandBase) % BandSize != 0;

        /// <summary>Which peer's band an instance id belongs to.</summary>
        public static int PeerOf(int id) => (id - BandBase) / BandSize;

        public static int Make(byte peer, int sequence)
        {
            if (sequence <= 0 || sequence >= BandSize)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }
            // Peer 2, sequence 5 gives 3,000,000 + 200,000 + 5 = 3,200,005.
            return BandBase + peer * BandSize + sequence;
        }
    }
}
