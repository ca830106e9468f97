using System.Collections.Generic;

namespace AILimitCoop.Game;

public static partial class HelperRules
{
    /// Whether the native pointer is one of the helpers the last scan found.
    public static bool IsKnown(nint pointer) => _helpers.Count > 0 && _helpers.ContainsKey(pointer);

    /// The helpers the last scan found. This enumerates the live dictionary, so a Refresh during
    /// the loop throws.
    public static IEnumerable<Monster> Known => _helpers.Values;
}
