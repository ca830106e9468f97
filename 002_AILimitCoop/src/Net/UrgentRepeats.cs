/*
 * Schedules delayed duplicate sends of packets. Add copies the bytes once and queues one entry per
 * Delays value. Tick, called with the current time, sends and removes every due entry, and Forget
 * drops one connection's entries.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    public sealed class UrgentRepeats
    {
        private readonly List<Item> _items = new List<Item>();
        private struct Item { public double At; public int Connection, Length; public byte[] Data; }
        public static readonly double[] Delays = { 0.030, 0.080 };
        public static bool Enabled = true;
        public const int MaxWaiting = 256;
        public int Waiting => _items.Count;
        public int Sent { get; private set; }
        public void Add(int connection, byte[] data, int length, double now)
        {
            // Skipped when disabled, when the packet is empty or over 1200 bytes, or when all
            // repeats would not fit under MaxWaiting.
            if (!Enabled || length <= 0 || length > 1200 || _items.Count + Delays.Length > MaxWaiting)
                return;
            var copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            // Both entries share one copy, fired 30 ms and 80 ms after now.
            foreach (var d in Delays)
                _items.Add(new Item { At = now + d, Connection = connection, Length = length, Data = copy });
        }
        public void Tick(double now, Action<int, byte[], int> send)
        {
            for (int i = 0; i < _items.Count;)
            {
                var item = _items[i];
                if (item.At > now)
                    i++;
                else
                {
                    // i stays put after a removal so the shifted next item is not skipped.
                    _items.RemoveAt(i);
                    Sent++;
                    send(item.Connection, item.Data, item.Length);
                }
            }
        }
        public void Forget(int connection) => _items.RemoveAll(i => i.Connection == connection);
        public void Clear() => _items.Clear();
    }
}
