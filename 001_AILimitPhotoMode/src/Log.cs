using BepInEx.Logging;

namespace AILimitPhotoMode;

/// <summary>Thin wrapper so the rest of the code doesn't depend on ManualLogSource directly.</summary>
internal static class Log
{
    private static ManualLogSource _source;

    public static void Init(ManualLogSource source) => _source = source;

    /// <summary>
    /// Messages sent before Init are discarded.
    /// </summary>
    public static void Info(string msg) => _source?.LogInfo(msg);
    public static void Warn(string msg) => _source?.LogWarning(msg);
    public static void Error(string msg) => _source?.LogError(msg);
    public static void Debug(string msg) => _source?.LogDebug(msg);
}
