using System;
using System.Collections.Generic;

namespace AILimitCoop.Game;

// Matching a level trigger between two machines by name and position.
public static class TriggerMatch
{
    public static string Name(string underLevelRoot, string ownRootName, string underOwnRoot) =>
        underLevelRoot ?? "~" + ownRootName + (string.IsNullOrEmpty(underOwnRoot) ? "" : "/" + underOwnRoot);

    /// The nearest candidate with the same name within the given radius, or -1.
    public static int Nearest(IReadOnlyList<(string Name, float X, float Y, float Z)> candidates,
                              string name, float x, float y, float z, float radius, out float offset)
    {
        offset = float.PositiveInfinity;
        int best = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            if (c.Name != name) continue;
            float dx = c.X - x, dy = c.Y - y, dz = c.Z - z;
            float o = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Ties keep the earlier candidate, since only a strictly smaller offset wins.
            if (o < offset)
            {
                offset = o;
                best = i;
            }
        }
        // The offset is given back even when it is over the radius and the result is -1; with no
        // matching name it stays infinite.
        return offset <= radius ? best : -1;
    }
}
