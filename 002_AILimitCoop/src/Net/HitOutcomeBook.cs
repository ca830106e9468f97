/*
 * Remembers which (peer, hit id) pairs have been accepted, in insertion order, up to a capacity of
 * at least 16 (4096 by default). Accept adds a new pair and evicts the oldest beyond capacity,
 * after which that evicted pair would be accepted again.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Bounded set of (peer, hit id) pairs already answered; the oldest entries fall out first.
    /// </summary>
    public sealed class HitOutcomeBook
    {
        readonly int _capacity;
        readonly HashSet<(byte, uint)> _seen = new HashSet<(byte, uint)>();
        readonly Queue<(byte, uint)> _order = new Queue<(byte, uint)>();

        public HitOutcomeBook(int capacity = 4096) { _capacity = Math.Max(16, capacity); }
        public int Count { get { return _seen.Count; } }

        public bool Accept(byte peer, uint hitId)
        {
            // Hit id 0 is never accepted.
            if (hitId == 0) return false;
            var k = (peer, hitId);
            if (!_seen.Add(k)) return false;
            _order.Enqueue(k);
            while (_order.Count > _capacity) _seen.Remove(_order.Dequeue());
            return true;
        }
        public bool Contains(byte peer, uint hitId) { return _seen.Contains((peer, hitId)); }
        /// <summary>
        /// Rebuilds the queue without that peer's pairs, visiting every entry.
        /// </summary>
        public void Forget(byte peer)
        {
            if (_seen.Count == 0) return;
            var keep = new Queue<(byte, uint)>();
            while (_order.Count > 0)
            {
                var k = _order.Dequeue();
                if (k.Item1 == peer) _seen.Remove(k); else keep.Enqueue(k);
            }
            while (keep.Count > 0) _order.Enqueue(keep.Dequeue());
        }
        public void Clear() { _seen.Clear(); _order.Clear(); }
    }
}
