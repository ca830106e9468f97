namespace AILimitCoop.Game;

public static partial class OverlayHost
{
    /// <summary>
    /// Whether a component is the overlay's own host. While the host is being built its pointer is
    /// not known yet, and the only lifecycle messages that run are those of the component being
    /// added, so they count as the host's.
    /// </summary>
    private static bool IsHost(IntPtr component)
        => component != IntPtr.Zero && (_creating || component == ComponentPtr);
}
