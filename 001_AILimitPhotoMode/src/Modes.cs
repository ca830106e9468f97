namespace AILimitPhotoMode;

/// <summary>How the plugin runs: on its own, driven by the co-op plugin, or off beside a co-op build without the bridge.</summary>
internal enum PluginMode
{
    Standalone,
    Hosted,
    StoodDown,
}

/// <summary>The game clock while photo mode is open.</summary>
internal enum TimeMode
{
    Running,
    Stopped,
    Slow,
}

/// <summary>
/// Depth of field focus. NextFocusMode cycles these with % 4, so there must be exactly four, from 0.
/// </summary>
internal enum FocusMode
{
    Off = 0,
    Auto = 1,
    Character = 2,
    Manual = 3,
}
