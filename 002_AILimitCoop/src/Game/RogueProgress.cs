using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// A run-progress figure carried as a reserved pool entry on a RogueLayoutMsg.
/// </summary>
public static class RogueProgress
{
    /// <summary>
    /// The leading '#' marks this entry as meta for IsMeta, so it is not taken for an area.
    /// </summary>
    public const string Key = "#progress";

    /// <summary>The highest value ever sent; larger figures are capped to it.</summary>
    public const int MaxValue = 1024;

    /// <summary>True when the pool entry is a meta entry rather than an area.</summary>
    public static bool IsMeta(string area) => !string.IsNullOrEmpty(area) && area[0] == '#';

    /// <summary>Sets (or replaces) this game's progress on the message; negative clears it.</summary>
    public static void Put(RogueLayoutMsg msg, int value)
    {
        if (msg == null) return;
        msg.Picks.RemoveAll(p => p.Item1 == Key);           // a message carries one figure
        if (value < 0) return;                              // "no figure" clears
        // At 64 entries the figure is dropped rather than added, so a full message is sent without
        // one.
        if (msg.Picks.Count >= 64) return;
        // Inserted at the front so TryRead finds it first; 5000 is sent as 1024, 300 as 300.
        msg.Picks.Insert(0, (Key, value > MaxValue ? MaxValue : value));
    }

    /// <summary>True and the value when the message carries a progress figure.</summary>
    public static bool TryRead(RogueLayoutMsg msg, out int value)
    {
        // -1 on every false return, matching Put's rule that a negative value means no figure.
        value = -1;
        if (msg == null) return false;
        foreach (var (area, niche) in msg.Picks)
            if (area == Key) { value = niche; return true; }
        return false;
    }

    /// <summary>
    /// Whether this game's own figure should be restored: it differs from the applied one, and the
    /// current figure is still the applied one.
    /// </summary>
    public static bool ShouldRestore(int own, int applied, int now) => own != applied && now == applied;
}
