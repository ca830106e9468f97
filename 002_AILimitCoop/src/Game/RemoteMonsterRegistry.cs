using System.Collections.Generic;

namespace AILimitCoop.Game;

/// Monster object pointer to RemoteMonster, for routing snapshots and intents.
public static class RemoteMonsterRegistry
{
    static readonly Dictionary<nint, RemoteMonster> _byMonster = new();
    static readonly Dictionary<nint, RemoteMonster> _byMachine = new();
    public static int Count => _byMonster.Count;

    public static void Unregister(RemoteMonster rm)
    {
        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated.
        var dead = new List<nint>();
        foreach (var kv in _byMonster)
        {
            if (kv.Value == rm)
            {
                dead.Add(kv.Key);
            }
        }

        foreach (var pp in dead)
        {
            _byMonster.Remove(pp);
        }

        // The list is emptied so monster keys are not removed from the machine map.
        dead.Clear();
        foreach (var kv in _byMachine)
        {
            if (kv.Value == rm)
            {
                dead.Add(kv.Key);
            }
        }

        foreach (var pp in dead)
        {
            _byMachine.Remove(pp);
        }
    }

    public static RemoteMonster ByMonster(nint p) => _byMonster.TryGetValue(p, out var rm) ? rm : null;
    public static void Clear()
    {
        _byMonster.Clear();
        _byMachine.Clear();
    }
}
