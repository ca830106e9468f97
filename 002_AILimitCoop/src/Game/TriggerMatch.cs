using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// Pick which of an owner's stage-trigger roots belongs to the triggered level
/// script. Pure rules, no game types: the hook layer gathers candidates (name + mesh
/// offset from the trigger volume) and applies the winner to its script reference.
/// </summary>
public static class TriggerMatch {
    /// Name to aim an owner's trigger field at. When the level just placed its own
    /// (entered under the level root), prefer that — crowd vehicles share this shape but
    /// live under the owner's own StageTriggerRoot. Otherwise take the level root's trigger.
    public static string Name(string? underLevelRoot, string ownRootName, string? underOwnRoot)
        => underLevelRoot ?? "~" + ownRootName + (string.IsNullOrEmpty(underOwnRoot) ? "" : "/" + underOwnRoot);

    /// Index of the candidate named <paramref name="name"/> whose offset from the trigger
    /// volume is smallest and within <paramref name="radius"/>; -1 when none qualifies.
    public static int Nearest(IReadOnlyList<(string Name, float X, float Y, float Z)> candidates,
                              string name, float x, float y, float z, float radius, out float offset) {
        // Infinity lets the first name match always take the lead; it stays infinity when the list
        // is empty or no name matches.
        offset = float.PositiveInfinity;
        int best = -1;
        for (int k = 0; k < candidates.Count; k++) {
            var c = candidates[k];
            // Ordinal, case-sensitive name match.
            if (c.Name != name) continue;
            float dx = c.X - x, dy = c.Y - y, dz = c.Z - z;
            // Straight-line distance; for example, deltas 3, 0, 4 give 5.
            float o = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Strict less-than keeps the earliest candidate on ties.
            if (o < offset) { offset = o; best = k; }
        }
        // With no name match best is still -1, so even an infinite radius returns -1.
        return offset <= radius ? best : -1;
    }
}
