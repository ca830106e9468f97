/*
 * Rebuilds a list over many ticks and publishes it only when the scan finishes. A scan starts at
 * most every five seconds, fixes the count once (clamped to 0..4096), reads up to 8 indexes or
 * about 2 ms per tick, skips null items, then swaps buffers.
 */
using System.Diagnostics;

namespace AILimitCoop.Net;

/// <summary>Interruptible periodic full-list refresh: each tick reads at most 8 items
/// or 2 ms worth, and the finished list replaces the published one in a single swap.</summary>
public sealed class IncrementalRefresh<T> where T : class
{
    List<T> _items = new(), _pending = new();
    int _index, _count;
    bool _scanning;
    float _nextScan;

    public IReadOnlyList<T> Items => _items;

    public void Tick(float now, Func<int> count, Func<int, T> read)
    {
        if (!_scanning)
        {
            if (now < _nextScan) return;
            _nextScan = now + 5f;
            _count = Math.Clamp(count(), 0, 4096);
            _index = 0;
            _pending.Clear();
            _scanning = true;
        }
        var start = Stopwatch.GetTimestamp();
        for (var done = 0; _index < _count && done < 8; done++)
        {
            var item = read(_index++);
            if (item != null) _pending.Add(item);
            // The time check follows the read, so each tick reads at least one item while any
            // remain.
            if ((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency >= 0.002)
                break;
        }
        if (_index < _count) return;
        (_items, _pending) = (_pending, _items);
        _pending.Clear();
        _scanning = false;
        _nextScan = now + 5f;
    }

    public void Cancel(float now) { _scanning = false; _pending.Clear(); _nextScan = now + 5f; }
    /// <summary>
    /// Cancel(-5f) sets the next scan time to 0, so the next Tick starts a scan at once.
    /// </summary>
    public void Clear() { Cancel(-5f); _items.Clear(); }
}
