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
}
