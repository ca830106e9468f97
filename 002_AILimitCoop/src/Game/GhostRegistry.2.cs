/*
 * Maps native pointers (player, machine, hurtbox, object) to the RemotePlayer ghost that owns them
 * and answers lookups by pointer. Unregister moves a ghost's player and machine keys into zombie
 * tables and queues the ghost as a zombie. Prune is called with the current frame and time: it
 * drops zombies whose ghost is gone and forces destruction once after three seconds. Clear empties
 * the live maps and marks their player and machine keys as zombies due a few frames later.
 */
using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// Global object-to-ghost maps, populated from each ghost's Awake.
/// Needed to route monsters aggroed onto a player (monsters store a PlayerController
/// pointer) and equipped weapons (which know only their PlayerController).
/// </summary>
public static class GhostRegistry
{
    /// <summary>
    /// Keyed by PlayerController pointer; Count and All read only this map.
    /// </summary>
    private static readonly Dictionary<nint, RemotePlayer> _byPlayer = new();
    /// <summary>
    /// Filled only by RegisterMachineForOwner, and only while the owner pointer is in _byPlayer.
    /// </summary>
    private static readonly Dictionary<nint, RemotePlayer> _byMachine = new();
    private static readonly Dictionary<nint, RemotePlayer> _byHurtbox = new();
    private static readonly Dictionary<nint, RemotePlayer> _byObject = new();
    private const int ZombieFrames = 10;
    private const float ZombieForceDestroySeconds = 3f;
    private static readonly List<Zombie> _zombies = new();
    /// <summary>
    /// Pointer to due frame: int.MaxValue from Unregister or RegisterMachineForOwner, _frame +
    /// ZombieFrames from Clear.
    /// </summary>
    private static readonly Dictionary<nint, int> _zombiePlayers = new();
    private static readonly Dictionary<nint, int> _zombieMachines = new();
    /// <summary>
    /// Set only by Prune; Unregister stamps zombies with these values and Clear derives due frames
    /// from _frame.
    /// </summary>
    private static int _frame;
    private static float _time;

    public static int Count => _byPlayer.Count;

    /// <summary>
    /// A zero machine is ignored, and an owner that is neither live nor a zombie records nothing. A
    /// zombie owner's machine becomes a zombie key with no due frame.
    /// </summary>
    internal static void RegisterMachineForOwner(nint machinePtr, nint ownerPtr)
    {
        if (machinePtr == nint.Zero) return;
        if (_byPlayer.TryGetValue(ownerPtr, out var owner))
            _byMachine[machinePtr] = owner;
        else if (_zombiePlayers.ContainsKey(ownerPtr))
            _zombieMachines[machinePtr] = int.MaxValue;
    }

    private sealed class Zombie
    {
        public RemotePlayer? Ghost;
        public int SinceFrame;
        public float SinceTime;
        public bool Forced;
        public List<nint> Players = new();
        public List<nint> Machines = new();
    }

    /// <summary>
    /// Keys are matched by reference across all four maps. A second call for the same ghost queues
    /// another entry with empty key lists.
    /// </summary>
    public static void Unregister(RemotePlayer ghost)
    {
        var entry = new Zombie { Ghost = ghost, SinceFrame = _frame, SinceTime = _time };
        entry.Players.AddRange(Remove(_byPlayer, ghost));
        entry.Machines.AddRange(Remove(_byMachine, ghost));
        Remove(_byHurtbox, ghost);
        Remove(_byObject, ghost);
        foreach (var p in entry.Players) _zombiePlayers[p] = int.MaxValue;
        foreach (var m in entry.Machines) _zombieMachines[m] = int.MaxValue;
        _zombies.Add(entry);
    }

    public static void Prune(int frame, float time)
    {
        _frame = frame; _time = time;
        // Runs backwards so RemoveAt does not skip the next entry. Example: a zombie stamped at
        // time 10.0 is force-destroyed on the first Prune after 13.0. Forced stops a repeat, and
        // the zombie stays queued until its ghost is null or IsZombieAlive is false.
        for (int i = _zombies.Count - 1; i >= 0; i--)
        {
            var z = _zombies[i];
            if (z.Ghost == null || !z.Ghost.IsZombieAlive)
            {
                _zombies.RemoveAt(i);
                continue;
            }
            if (!z.Forced && time - z.SinceTime > ZombieForceDestroySeconds)
            {
                z.Forced = true;
                z.Ghost.ForceDestroyZombie();
            }
        }
    }

    /// <summary>
    /// Counts pointer keys, not queued zombies; Prune does not remove these keys.
    /// </summary>
    public static int ZombieCount => _zombiePlayers.Count + _zombieMachines.Count;

    private static List<nint> Remove(Dictionary<nint, RemotePlayer> dict, RemotePlayer ghost)
    {
        // Keys are collected before removal because a Dictionary cannot change while it is being
        // enumerated.
        var keys = new List<nint>();
        foreach (var kv in dict) if (ReferenceEquals(kv.Value, ghost)) keys.Add(kv.Key);
        foreach (var k in keys) dict.Remove(k);
        return keys;
    }

    public static RemotePlayer? ByPlayer(nint p) => _byPlayer.TryGetValue(p, out var g) ? g : null;

    public static RemotePlayer? ByHurtbox(nint p) => _byHurtbox.TryGetValue(p, out var g) ? g : null;

    public static RemotePlayer? ByObject(nint p) => _byObject.TryGetValue(p, out var g) ? g : null;

    public static IEnumerable<RemotePlayer> All => _byPlayer.Values;

    public static void Clear()
    {
        // Example: last pruned frame 500 gives due 510. This overwrites any int.MaxValue entry for
        // the same pointer, drops hurtbox and object keys without a zombie entry, and leaves
        // queued zombies in place.
        int due = _frame + ZombieFrames;
        foreach (var p in _byPlayer.Keys) _zombiePlayers[p] = due;
        foreach (var m in _byMachine.Keys) _zombieMachines[m] = due;
        _byPlayer.Clear(); _byMachine.Clear(); _byHurtbox.Clear(); _byObject.Clear();
    }
}
