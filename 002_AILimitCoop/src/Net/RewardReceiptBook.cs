using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Receiving halves must not ingest one award twice. For each item the book keeps
/// the total already received and grants only the difference between the total
/// on the wire and that amount, so a retransmission grants nothing while a genuinely
/// higher total still grants the rest.
/// </summary>
public sealed class RewardReceiptBook
{
    /// <summary>
    /// Keyed by the boss instance, the drop and the item. The value is the highest total received
    /// so far.
    /// </summary>
    private readonly Dictionary<(int LevelId, int InstanceId, int BossDefineId, int DropDefineId, byte Type, int Id), int>
        _received = new Dictionary<(int, int, int, int, byte, int), int>();

    /// <summary>
    /// Returns an envelope containing only not-yet-received quantity. Rows of the same
    /// type and id are summed first.
    /// </summary>
    public BossRewardMsg Claim(BossRewardMsg reward)
    {
        // The result carries the same identity, and its Items may end up empty.
        var fresh = new BossRewardMsg
        {
            LevelId = reward.LevelId,
            InstanceId = reward.InstanceId,
            BossDefineId = reward.BossDefineId,
            DropDefineId = reward.DropDefineId,
        };
        // Duplicate rows are summed first, so two rows of 3 are compared as 6 against the book.
        var denomination = new Dictionary<(byte Type, int Id), RewardItem>();
        foreach (var item in reward.Items)
        {
            var key = (item.Type, item.Id);
            var merged = item;
            if (denomination.TryGetValue(key, out var prior)) merged.Count += prior.Count;
            denomination[key] = merged;
        }
        foreach (var item in denomination.Values)
        {
            var key = (reward.LevelId, reward.InstanceId, reward.BossDefineId, reward.DropDefineId, item.Type, item.Id);
            _received.TryGetValue(key, out var had);
            // With 5 already received, a total of 8 grants 3 and records 8. A total of 5 or less
            // grants nothing and never lowers the record.
            if (item.Count <= had) continue;
            _received[key] = item.Count;
            var grant = item;
            grant.Count -= had;
            fresh.Items.Add(grant);
        }
        return fresh;
    }

    public void Clear() => _received.Clear();
}
