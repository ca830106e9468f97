using UnityEngine;
using AILimitCoop.Game;
using AILimitCoop.Util;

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

    /// <summary>The live monster of the current level with this instance id, or null.</summary>
    public Monster Find(int instanceId)
    {
        float now = Time.realtimeSinceStartup;
        var root = GameState.CurrentLevelRoot;
        nint rootPtr = root == null ? 0 : root.Pointer;
        int levelId = GameState.CurrentLevelId;
        // Another level or level root, or an index older than RefreshSeconds, is read again first.
        if (rootPtr != _root || levelId != _levelId || now - _builtAt >= RefreshSeconds)
            Rebuild(root, rootPtr, levelId, now);
        if (_map.TryGetValue(instanceId, out var monster) && Il2CppUtil.Alive(monster)) return monster;
        // A monster spawned or replaced since the last read is picked up by one early rebuild, at
        // most every MissingRetrySeconds, so a run of misses doesn't walk the level each time.
        if (now - _builtAt >= MissingRetrySeconds)
        {
            Rebuild(root, rootPtr, levelId, now);
            if (_map.TryGetValue(instanceId, out monster) && Il2CppUtil.Alive(monster)) return monster;
        }
        MissCount++;
        return null;
    }

    private void Rebuild(LevelRoot root, nint rootPtr, int levelId, float now)
    {
        _map.Clear();
        // Monsters without a readable id (-1) can't be looked up and stay out.
        foreach (var m in GameState.CollectMonsters(root))
        {
            int id = GameState.MonsterInstanceId(m);
            if (id >= 0) _map[id] = m;
        }
        _root = rootPtr;
        _levelId = levelId;
        _builtAt = now;
        RebuildCount++;
    }
}
