/*
 * Maps native pointers to the host-owned RemoteMonster that owns them, with lookup by monster
 * pointer and removal by instance.
 */
using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// Global pointer registry for host-owned monsters.
/// </summary>
public static class RemoteMonsterRegistry
{
    /// <summary>
    /// Monster pointer to RemoteMonster; Count reads only this map.
    /// </summary>
    private static readonly Dictionary<nint, RemoteMonster> _byMonster = new();

    /// <summary>Physics arm -> owning RemoteMonster.</summary>
    private static readonly Dictionary<nint, RemoteMonster> _byMachine = new();

    public static int Count => _byMonster.Count;

    public static void Unregister(RemoteMonster rm)
    {
        // Keys are gathered before removal because a Dictionary cannot change while enumerated;
        // the list is cleared and reused for the machine map. Matching is by reference.
        var keys = new List<nint>();
        foreach (var kv in _byMonster) if (ReferenceEquals(kv.Value, rm)) keys.Add(kv.Key);
        foreach (var k in keys) _byMonster.Remove(k);
        keys.Clear();
        foreach (var kv in _byMachine) if (ReferenceEquals(kv.Value, rm)) keys.Add(kv.Key);
        foreach (var k in keys) _byMachine.Remove(k);
    }

    public static RemoteMonster? ByMonster(nint p) => _byMonster.TryGetValue(p, out var m) ? m : null;

    public static void Clear()
    {
        // Drops every entry in both maps at once.
        _byMonster.Clear();
        _byMachine.Clear();
    }
}
