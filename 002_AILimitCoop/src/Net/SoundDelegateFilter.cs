using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Holds a name lookup and a bounded cache keyed by delegate pointer; only the counters are exposed
/// here.
/// </summary>
public sealed class SoundDelegateFilter
{
    private readonly Func<nint, string> _nameOf;
    private readonly Dictionary<nint, bool> _known = new();
    public const int MaxCached = 4096;

    /// <summary>
    /// The lookup is supplied by the caller so this type stays free of IL2CPP references.
    /// </summary>
    public SoundDelegateFilter(Func<nint, string> nameOf) => _nameOf = nameOf;

    public int Lookups { get; private set; }
    public int Cached => _known.Count;

    /// <summary>
    /// Whether a delegate's method plays a sound: its name says Sound or Audio (a lambda's name
    /// carries its enclosing method's). Each method pointer is looked up once; a method without a
    /// name is not a sound.
    /// </summary>
    public bool IsSound(nint methodPtr, nint method)
    {
        if (_known.TryGetValue(methodPtr, out bool known)) return known;
        Lookups++;
        string name = null;
        try { if (method != 0) name = _nameOf(method); } catch { }
        bool sound = name != null && (name.Contains("Sound", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Audio", StringComparison.OrdinalIgnoreCase));
        // A full cache starts over rather than grow without bound.
        if (_known.Count >= MaxCached) _known.Clear();
        _known[methodPtr] = sound;
        return sound;
    }
}
