using UnityEngine;

namespace AILimitCoop;

public sealed class MonsterIndex
{
    private const float RefreshSeconds = 2f;
    private const float MissingRetrySeconds = .5f;
    private readonly System.Collections.Generic.Dictionary<int, Monster> _map = new();
    private nint _root;
    private float _builtAt = float.NegativeInfinity;
    private int _levelId = -1;

    public int Count => _map.Count;
    public long RebuildCount { get; private set; }
    public long MissCount { get; private set; }

    public void Invalidate()
    {
        _map.Clear();
        // Negative infinity marks the index as never built, whatever time is compared against it.
        _builtAt = float.NegativeInfinity;
    }
}
