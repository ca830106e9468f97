/*
 * Maps monster and machine pointers to the RemoteMonster behind them. Register fills both maps,
 * and Unregister finds a monster's keys by scanning both maps for its value. Count covers monster
 * entries only.
 */
using System.Collections.Generic;

namespace AILimitCoop.Game;

/// Monster object pointer to RemoteMonster, for routing snapshots and intents.
public static class RemoteMonsterRegistry
{
    static readonly Dictionary<nint, RemoteMonster> _byMonster = new();
    static readonly Dictionary<nint, RemoteMonster> _byMachine = new();
    public static int Count => _byMonster.Count;

    public static void Register(nint monster, nint machine, RemoteMonster rm)
    {
        // Registering a pointer again overwrites it, taking it from the earlier RemoteMonster.
        if (monster != nint.Zero) _byMonster[monster] = rm;
        // A machine that could not be read is registered as zero; it is never looked up.
        if (machine != nint.Zero) _byMachine[machine] = rm;
    }

    public static bool IsRemote(nint monster) => monster != nint.Zero && _byMonster.ContainsKey(monster);
    public static bool IsRemoteMachine(nint machine) => machine != nint.Zero && _byMachine.ContainsKey(machine);

    public static void Unregister(RemoteMonster rm)
    {
        // The keys are collected first because removing from a Dictionary while enumerating it
        // throws. The same list is reused for the machine pass.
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
