namespace AILimitCoop.Net;

/// <summary>
/// Decides which MonsterSoundPlayer method names are forwarded, the replica's source-index
/// sanity guard, and per-sound recast dedup. Kept free of IL2CPP.
/// </summary>
public static class MonsterSoundRules
{
    /// <summary>Window (seconds) within which another cast of the same sound from the
    /// same emitter/source is dropped.</summary>
    public const float DedupWindow = 0.35f;

    /// <summary>
    /// Recast interval in seconds; nothing in this file reads it, so its meaning rests on callers.
    /// </summary>
    public const float TreeRepeat = 0.1f;

    /// <summary>
    /// Exact, case-sensitive match; any other method name, including null, is not forwarded.
    /// </summary>
    public static bool IsSoundMethodName(string name)
        => name == "PlayAudio" || name == "PlayAudioNotRecovery";

    /// <summary>0 = "use the player's own current source" (host index 0 or anything out of
    /// range on this instance), otherwise the 1-based index unchanged.</summary>
    public static int ReplicaSource(int source, int sourceCount)
        => source >= 1 && source <= sourceCount ? source : 0;

    /// <summary>Wire byte for a source index, clamped to 0..255.</summary>
    public static byte WireSource(int source) => (byte)System.Math.Clamp(source, 0, 255);

    /// <summary>True when <paramref name="key"/> played within <paramref name="window"/> seconds
    /// of <paramref name="now"/>.</summary>
    public static bool IsDuplicate<TKey>(System.Collections.Generic.IReadOnlyDictionary<TKey, float> lastPlayed,
                                         TKey key, float now, float window = DedupWindow)
        => lastPlayed.TryGetValue(key, out float last) && now - last >= 0f && now - last < window;
}
